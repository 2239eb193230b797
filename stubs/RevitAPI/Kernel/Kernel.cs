// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application : APIObject
    {
    }
    public class ControlledApplication : APIObject
    {
    }
    public class DocumentSet : APIObject
    {
    }
}

namespace Autodesk.Revit.Attributes
{
    public class TransactionAttribute : System.Attribute
    {
    }
    public enum TransactionMode
    {
        Manual,
        ReadOnly,
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application : APIObject
    {
    }
    public class Document : ItemFactoryBase
    {
    }
    public class ItemFactoryBase : APIObject
    {
    }
}

namespace Autodesk.Revit.DB
{
    public class AddInId : APIObject
    {
    }
    public class BasicFileInfo : APIObject
    {
    }
    public class Categories : APIObject
    {
    }
    public class Category : APIObject
    {
    }
    public class CategoryNameMap : APIObject
    {
    }
    public class CategorySet : APIObject
    {
    }
    public class Color : APIObject
    {
    }
    public class DesignOption : Element
    {
    }
    public class Document : APIObject
    {
    }
    public class Element
    {
    }
    public class ElementArray : APIObject
    {
    }
    public class ElementId
    {
    }
    public class ElementSet : APIObject
    {
    }
    public class ElementType : Element
    {
    }
    public class FailureDefinitionId : APIObject
    {
    }
    public class FailureHandlingOptions : APIObject
    {
    }
    public class FailureMessage : APIObject
    {
    }
    public class FailureMessageAccessor : APIObject
    {
    }
    public class FailuresAccessor : APIObject
    {
    }
    public class FilteredWorksetCollector
    {
    }
    public interface IFailuresPreprocessor
    {
    }
    public interface IUpdater
    {
    }
    public class LinkElementId
    {
    }
    public class ModelPath : APIObject
    {
    }
    public static class ModelPathUtils
    {
    }
    public class OpenOptions : APIObject
    {
    }
    public class Parameter : APIObject
    {
    }
    public class ParameterSet : APIObject
    {
    }
    public class Phase : Element
    {
    }
    public class Settings : APIObject
    {
    }
    public class SubTransaction
    {
    }
    public class Transaction
    {
    }
    public class TransactionGroup
    {
    }
    public class UpdaterData : APIObject
    {
    }
    public class UpdaterId : APIObject
    {
    }
    public class UpdaterRegistry
    {
    }
    public class Workset : APIObject
    {
    }
    public class WorksetConfiguration : APIObject
    {
    }
    public class WorksetId
    {
    }
    public static class WorksharingUtils
    {
    }
    public enum CategoryType
    {
        Annotation,
    }
    public enum ChangePriority
    {
        Annotations,
    }
    public enum CheckoutStatus
    {
        OwnedByCurrentUser,
        OwnedByOtherUser,
    }
    public enum DetachFromCentralOption
    {
        DetachAndPreserveWorksets,
        DoNotDetach,
    }
    public enum ElementTypeGroup
    {
        WallType,
    }
    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithCommit,
        ProceedWithRollBack,
    }
    public enum FailureSeverity
    {
        Error,
        Warning,
    }
    public enum StorageType
    {
        Double,
        ElementId,
        Integer,
        String,
    }
    public enum TransactionStatus
    {
        Committed,
        Error,
        RolledBack,
        Started,
    }
    public enum WorksetConfigurationOption
    {
        CloseAllWorksets,
    }
    public enum WorksetKind
    {
        UserWorkset,
    }
    public class APIObject
    {
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : RevitAPISingleEventArgs
    {
    }
    public class DocumentClosedEventArgs : RevitAPIPostEventArgs
    {
    }
    public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs
    {
    }
    public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
    {
    }
    public class DocumentSavedAsEventArgs : RevitAPIPostDocEventArgs
    {
    }
    public class DocumentSavedEventArgs : RevitAPIPostDocEventArgs
    {
    }
    public class DocumentSavingAsEventArgs : RevitAPIPreDocEventArgs
    {
    }
    public class FailuresProcessingEventArgs : RevitAPIPreEventArgs
    {
    }
    public class RevitAPIPostDocEventArgs : RevitAPIPostEventArgs
    {
    }
    public class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
    }
    public class RevitAPIPreDocEventArgs : RevitAPIPreEventArgs
    {
    }
    public enum RevitAPIEventStatus
    {
        Succeeded,
    }
    public class RevitAPIEventArgs
    {
    }
    public class RevitAPIPreEventArgs
    {
    }
    public class RevitAPISingleEventArgs
    {
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception
    {
    }
    public class ArgumentException : ApplicationException
    {
    }
    public class InvalidObjectException : InvalidOperationException
    {
    }
    public class InvalidOperationException : ApplicationException
    {
    }
}
