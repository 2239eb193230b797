// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// The Revit session: its open documents and the one in front. Revit's own actions on documents
    /// (new, open, save, close) are the internal members here, which raise the document events of
    /// the <see cref="ControlledApplication"/>; the stand-in's RevitHost (RevitAPIUI) drives them.
    /// </summary>
    public partial class Application : APIObject
    {
        private readonly Dictionary<string, DefinitionFile> _sharedParameterFiles = new Dictionary<string, DefinitionFile>(StringComparer.OrdinalIgnoreCase);

        internal Application() { }

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public DocumentSet Documents { get; } = new DocumentSet();
        public string SharedParametersFilename { get; set; } = string.Empty;
        public string VersionNumber { get; internal set; } = "2025";
        public string SubVersionNumber { get; internal set; } = "2025.0";
        public string VersionBuild { get; internal set; } = "20250101_0000(x64)";
        public string FamilyTemplatePath { get; internal set; } = string.Empty;
        public LanguageType Language { get; internal set; } = LanguageType.English_USA;
        public string DefaultProjectTemplate { get; internal set; } = string.Empty;

        // ---- the stand-in's own state (not Revit API) ----

        /// <summary>The application whose events this session raises.</summary>
        internal ControlledApplication ControlledApplication { get; set; }

        /// <summary>The document in front (UIApplication.ActiveUIDocument), or null.</summary>
        internal Document ActiveDocument { get; set; }

        /// <summary>Subscribers of UIApplication.DialogBoxShowing (kept here: every UIApplication of the session shares them).</summary>
        internal Delegate DialogBoxShowingHandlers { get; set; }

        /// <summary>Library paths that GetLibraryPaths reports.</summary>
        internal Dictionary<string, string> LibraryPaths { get; } = new Dictionary<string, string>();

        /// <summary>The shared parameter file named by SharedParametersFilename; null when the name is empty or the file is missing.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            var path = SharedParametersFilename;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            lock (_sharedParameterFiles)
            {
                // Read afresh on each open, as Revit does (null for a file not in the shared parameter form).
                var file = DefinitionFile.Load(path);
                _sharedParameterFiles[Path.GetFullPath(path)] = file;
                return file;
            }
        }

        /// <summary>Writes a family file's part atom (XML).</summary>
        public void ExtractPartAtomFromFamilyFile(string familyFilePath, string xmlFilePath) => FamilyFile.WritePartAtom(familyFilePath, xmlFilePath);

        public IDictionary<string, string> GetLibraryPaths() => new Dictionary<string, string>(LibraryPaths);

        /// <summary>Opens a document in the stand-in's file form (in the background; the document in front stays).</summary>
        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
            bool detach = openOptions != null && openOptions.DetachFromCentralOption != DetachFromCentralOption.DoNotDetach;
            return OpenDocument(path, detach);
        }

        /// <summary>A new project from a template (a document in the stand-in's file form, or any file for an empty project).</summary>
        public Document NewProjectDocument(string templateFileName) => NewFromTemplate(templateFileName, isFamily: false);

        /// <summary>A new family document from a family template (as for projects).</summary>
        public Document NewFamilyDocument(string templateFileName) => NewFromTemplate(templateFileName, isFamily: true);

        // ---- Revit's own side (called by the stand-in's RevitHost) ----

        private int _untitled;

        private Document NewFromTemplate(string templateFileName, bool isFamily)
        {
            if (string.IsNullOrWhiteSpace(templateFileName) || !File.Exists(templateFileName))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The template '{templateFileName}' does not exist.");
            string title = (isFamily ? "Family" : "Project") + (++_untitled);
            if (DocumentFile.ReadHeader(templateFileName) == null) return NewDocument(title, isFamily);
            var document = DocumentFile.Read(this, templateFileName, detach: false);
            document.PathName = string.Empty;
            document.Title = title;
            document.CreationGUID = Guid.NewGuid();
            document.IsFamilyDocument = isFamily;
            document.IsWorkshared = false;
            Documents.Insert(document);
            return document;
        }

        /// <summary>A new, unsaved project (or family) document holding its project information; a project also has the
        /// phases Existing and New Construction and a 3D view "{3D}", its active view.</summary>
        internal Document NewDocument(string title, bool isFamily)
        {
            var document = new Document
            {
                Application = this,
                Title = string.IsNullOrEmpty(title) ? (isFamily ? "Family1" : "Project1") : title,
                IsFamilyDocument = isFamily,
            };
            using (document.HostEdit())
            {
                document.ProjectInformation = new ProjectInfo { Document = document };
                document.ProjectInformation.SetNameUnchecked("Project Information");
                if (isFamily) _ = document.OwnerFamily;
                else
                {
                    foreach (var phaseName in new[] { "Existing", "New Construction" })
                        new Phase { Document = document }.SetNameUnchecked(phaseName);
                    ViewFactory.AddDefaultTypes(document);
                    MepConnections.AddDefaultTypes(document);
                    HostDefaults.AddDefaultTypes(document);
                    var view = new View3D { Document = document, ViewType = ViewType.ThreeD };
                    view.ChangeTypeId(document.GetElements().OfType<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional).Id);
                    view.SetNameUnchecked("{3D}");
                    document.ActiveView = view;
                }
            }
            Documents.Insert(document);
            return document;
        }

        /// <summary>Opens a file (raising DocumentOpened); a file already open returns its document.</summary>
        internal Document OpenDocument(string path, bool detach)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The file '{path}' does not exist.");
            var full = Path.GetFullPath(path);
            var open = Documents.Cast<Document>().FirstOrDefault(d => string.Equals(d.PathName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null && !detach) return open;
            var document = DocumentFile.Read(this, full, detach);
            document.IsDetached = detach && DocumentFile.ReadHeader(full)?["isWorkshared"]?.GetValue<bool>() == true;
            Documents.Insert(document);
            ControlledApplication?.Raise(this, new DocumentOpenedEventArgs { Document = document });
            return document;
        }

        /// <summary>Saves a document to its path, or to a new one (SavingAs/SavedAs); raises the save events.</summary>
        internal void SaveDocument(Document document, string path)
        {
            bool saveAs = !string.IsNullOrEmpty(path) && !string.Equals(Path.GetFullPath(path), document.PathName, StringComparison.OrdinalIgnoreCase);
            if (!saveAs && string.IsNullOrEmpty(document.PathName))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved; save it to a path first.");
            if (saveAs) ControlledApplication?.Raise(this, new DocumentSavingAsEventArgs { Document = document });
            if (saveAs)
            {
                document.PathName = Path.GetFullPath(path);
                document.Title = Path.GetFileNameWithoutExtension(path);
            }
            DocumentFile.Write(document, document.PathName);
            document.IsModified = false;
            if (saveAs) ControlledApplication?.Raise(this, new DocumentSavedAsEventArgs { Document = document });
            else ControlledApplication?.Raise(this, new DocumentSavedEventArgs { Document = document });
        }

        /// <summary>Closes a document (DocumentClosing, DocumentClosed). Through the API the document in front cannot be closed.</summary>
        internal bool CloseDocument(Document document, bool saveModified, bool byUser = false)
        {
            if (!document.IsValidObject) return false;
            if (!byUser && ReferenceEquals(ActiveDocument, document))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active document cannot be closed through the API.");
            if (document.ActiveTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has an open transaction and cannot be closed.");
            if (saveModified && document.IsModified && !string.IsNullOrEmpty(document.PathName)) SaveDocument(document, null);
            ControlledApplication?.Raise(this, new DocumentClosingEventArgs { Document = document, DocumentId = document.RuntimeId });
            Documents.Erase(document);
            if (ReferenceEquals(ActiveDocument, document)) ActiveDocument = null;
            document.IsValidObject = false;
            ControlledApplication?.Raise(this, new DocumentClosedEventArgs { DocumentId = document.RuntimeId });
            return true;
        }

        /// <summary>Raises DocumentChanged; as in Revit, its handlers cannot start a transaction on the document.</summary>
        internal void RaiseDocumentChanged(Document document, ChangeSet changes)
        {
            document.InChangedEvent++;
            try
            {
                ControlledApplication?.Raise(this, new DocumentChangedEventArgs(document, changes.Added, changes.Modified, changes.Deleted));
            }
            finally
            {
                document.InChangedEvent--;
            }
        }

        internal FailureProcessingResult RaiseFailuresProcessing(Document document, FailuresAccessor accessor)
        {
            var args = new FailuresProcessingEventArgs(accessor);
            ControlledApplication?.Raise(this, args);
            return args.ProcessingResult;
        }
    }

    /// <summary>The application as an add-in sees it at startup: version and the document events.</summary>
    public class ControlledApplication : APIObject
    {
        internal ControlledApplication() { }

        public string VersionNumber { get; internal set; } = "2025";
        public string VersionBuild { get; internal set; } = "20250101_0000(x64)";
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

        /// <summary>Raises the event that matches the arguments. Each handler runs on its own: one that throws is
        /// reported and the rest still run, as Revit does with add-in handlers.</summary>
        internal void Raise(object sender, RevitAPIEventArgs args)
        {
            Delegate handler = args switch
            {
                DocumentChangedEventArgs => DocumentChanged,
                DocumentClosingEventArgs => DocumentClosing,
                DocumentClosedEventArgs => DocumentClosed,
                DocumentOpenedEventArgs => DocumentOpened,
                DocumentReloadedLatestEventArgs => DocumentReloadedLatest,
                DocumentSavedEventArgs => DocumentSaved,
                DocumentSavedAsEventArgs => DocumentSavedAs,
                DocumentSavingAsEventArgs => DocumentSavingAs,
                DocumentSynchronizedWithCentralEventArgs => DocumentSynchronizedWithCentral,
                FailuresProcessingEventArgs => FailuresProcessing,
                _ => null,
            };
            InvokeEach(handler, sender, args);
        }

        /// <summary>Calls each subscriber; an exception is traced, not passed on to Revit's side.</summary>
        internal static void InvokeEach(Delegate handler, object sender, EventArgs args)
        {
            if (handler == null) return;
            foreach (var single in handler.GetInvocationList())
            {
                try
                {
                    single.DynamicInvoke(sender, args);
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[RevitAPI stand-in] A handler of {args.GetType().Name} threw: {ex.InnerException}");
                }
            }
        }
    }

    /// <summary>The open documents, in the order they were opened.</summary>
    public class DocumentSet : APIObject, IEnumerable
    {
        private readonly List<Document> _items = new List<Document>();

        public IEnumerator GetEnumerator()
        {
            lock (_items) return _items.ToList().GetEnumerator();
        }

        internal void Insert(Document document)
        {
            lock (_items) if (!_items.Contains(document)) _items.Add(document);
        }

        internal void Erase(Document document)
        {
            lock (_items) _items.Remove(document);
        }
    }

    public enum LanguageType
    {
        English_USA = 0,
    }
}
