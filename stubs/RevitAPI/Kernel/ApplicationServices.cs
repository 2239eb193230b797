// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application : APIObject
    {
        internal Application() { }

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public DocumentSet Documents { get; } = new DocumentSet();
        public string SharedParametersFilename { get; set; } = string.Empty;
        public string VersionNumber { get; internal set; } = "2025";
        public string SubVersionNumber { get; internal set; } = "2025.0";
        public string VersionBuild { get; internal set; } = string.Empty;
        public string FamilyTemplatePath { get; internal set; } = string.Empty;
        public LanguageType Language { get; internal set; } = LanguageType.English_USA;

        public DefinitionFile OpenSharedParameterFile() => null;
        public IDictionary<string, string> GetLibraryPaths() => new Dictionary<string, string>();
        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions) => null;
    }

    public class ControlledApplication : APIObject
    {
        internal ControlledApplication() { }

        public string VersionNumber { get; internal set; } = "2025";
        public string VersionBuild { get; internal set; } = string.Empty;
        public LanguageType Language { get; internal set; } = LanguageType.English_USA;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
    }

    public class DocumentSet : APIObject, IEnumerable
    {
        private readonly List<Document> _items = new List<Document>();

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public enum LanguageType
    {
        English_USA = 0,
    }
}
