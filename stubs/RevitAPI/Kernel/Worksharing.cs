// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ModelPath : APIObject
    {
        internal ModelPath(string userVisiblePath)
        {
            UserVisiblePath = userVisiblePath;
        }

        internal string UserVisiblePath { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new ModelPath(strPath);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.UserVisiblePath ?? string.Empty;
    }

    public class BasicFileInfo : APIObject
    {
        internal BasicFileInfo() { }

        public bool IsWorkshared { get; internal set; }

        public static BasicFileInfo Extract(string file) => new BasicFileInfo();
    }

    public class OpenOptions : APIObject
    {
        internal WorksetConfiguration WorksetConfiguration { get; private set; }

        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public bool Audit { get; set; }

        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) => WorksetConfiguration = config;
    }

    public class WorksetConfiguration : APIObject
    {
        public WorksetConfiguration(WorksetConfigurationOption option)
        {
            Option = option;
        }

        internal WorksetConfigurationOption Option { get; }
    }

    public class WorksetId
    {
        public WorksetId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }
    }

    public class Workset : APIObject
    {
        internal Workset(WorksetId id)
        {
            Id = id;
        }

        public WorksetId Id { get; }
        public bool IsOpen { get; internal set; } = true;
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>, IDisposable
    {
        private readonly List<Workset> _worksets = new List<Workset>();

        public FilteredWorksetCollector(Document document)
        {
            Document = document;
        }

        internal Document Document { get; }

        public FilteredWorksetCollector OfKind(WorksetKind worksetKind) => this;

        public IEnumerator<Workset> GetEnumerator() => _worksets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => CheckoutStatus.OwnedByCurrentUser;

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = string.Empty;
            return CheckoutStatus.OwnedByCurrentUser;
        }
    }

    public enum CheckoutStatus
    {
        OwnedByCurrentUser = 0,
        OwnedByOtherUser = 1,
        NotOwned = 2,
    }

    public enum DetachFromCentralOption
    {
        DoNotDetach = 0,
        DetachAndPreserveWorksets = 1,
    }

    public enum WorksetConfigurationOption
    {
        OpenAllWorksets = 0,
        CloseAllWorksets = 1,
    }

    public enum WorksetKind
    {
        UserWorkset,
    }
}
