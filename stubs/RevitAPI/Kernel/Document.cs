// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A project or family document: an element store by increasing id (ids start above the
    /// built-in negative ones), changed only inside a transaction.
    /// Seams for the other areas of the stand-in: <c>GetElements()</c> (every element, by id),
    /// setting <c>Element.Document</c> (or <c>AddElement</c>) adds a new element, <c>AddDependant</c>
    /// for deletion cascades beyond the built-in rules, <c>HostEdit()</c> for Revit's own changes;
    /// on Element, override <c>GetBuiltInParameter</c> (with <c>StoredParameter</c>/<c>LiveParameter</c>),
    /// <c>GetBoundingBox</c>, <c>GetGeometry</c> and <c>MaterialIds</c>, and use <c>AddNamedParameter</c>.
    /// </summary>
    public partial class Document : APIObject
    {
        private static int _nextRuntimeId;
        private readonly Dictionary<string, Element> _byUniqueId = new Dictionary<string, Element>();
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();
        private readonly Guid _episode = Guid.NewGuid();
        private int _hostEdits;
        private Units _units;

        internal Document()
        {
            RuntimeId = System.Threading.Interlocked.Increment(ref _nextRuntimeId);
            Settings = new Settings(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            ParameterBindings = new BindingMap(this);
        }

        public Application Application { get; internal set; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Settings Settings { get; }
        public string Title { get; internal set; } = string.Empty;
        public string PathName { get; internal set; } = string.Empty;
        public Guid CreationGUID { get; internal set; } = Guid.NewGuid();
        public bool IsFamilyDocument { get; internal set; }
        public bool IsWorkshared { get; internal set; }
        public bool IsLinked { get; internal set; }
        public bool IsModelInCloud { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsModifiable => ActiveTransaction != null || _hostEdits > 0;
        public bool IsValidObject { get; internal set; } = true;
        public View ActiveView { get; internal set; }
        public ProjectInfo ProjectInformation { get; internal set; }
        public BindingMap ParameterBindings { get; internal set; }
        public DisplayUnit DisplayUnitSystem { get; internal set; } = DisplayUnit.IMPERIAL;
        public bool IsModified { get; internal set; }
        public bool IsDetached { get; internal set; }

        // ---- the stand-in's own state (not Revit API) ----

        /// <summary>The id that DocumentClosing/DocumentClosed report for this document.</summary>
        internal int RuntimeId { get; }
        internal ElementStore Store { get; } = new ElementStore();
        /// <summary>The next element id; ids only increase, a rollback does not hand them out again.</summary>
        internal long NextId { get; set; } = 100001;
        internal Transaction ActiveTransaction { get; set; }
        internal TransactionGroup ActiveGroup { get; set; }
        internal Stack<SubTransaction> SubTransactions { get; } = new Stack<SubTransaction>();
        internal List<FailureMessage> PendingFailures { get; } = new List<FailureMessage>();
        /// <summary>Above zero while DocumentChanged handlers run (the document is read-only to them).</summary>
        internal int InChangedEvent { get; set; }
        /// <summary>The element ids selected in this document's window (UIDocument.Selection).</summary>
        internal List<ElementId> SelectedIds { get; } = new List<ElementId>();

        /// <summary>Elements in id order: the seam that collectors and the file form read.</summary>
        internal IEnumerable<Element> GetElements() => Store.Elements.Values.ToList();

        /// <summary>Adds an element to the store (also done by setting an element's Document); returns it.</summary>
        internal T AddElement<T>(T element) where T : Element
        {
            if (element is null || (element.Id.Value > 0 && Store.Elements.TryGetValue(element.Id.Value, out var held) && ReferenceEquals(held, element))) return element;
            RequireModifiable("create an element");
            if (element.Document != this) element.AttachLoaded(this);
            long id = NextId++;
            element.Id = new ElementId(id);
            element.UniqueId = $"{_episode}-{id:x8}";
            element.IsValidObject = true;
            Store.Elements[id] = element;
            _byUniqueId[element.UniqueId] = element;
            return element;
        }

        /// <summary>Puts an element read from a file into the store under its saved id.</summary>
        internal void LoadElement(Element element, long id, string uniqueId)
        {
            element.AttachLoaded(this);
            element.Id = new ElementId(id);
            element.UniqueId = string.IsNullOrEmpty(uniqueId) ? $"{_episode}-{id:x8}" : uniqueId;
            Store.Elements[id] = element;
            _byUniqueId[element.UniqueId] = element;
            if (id >= NextId) NextId = id + 1;
        }

        /// <summary>Records that deleting <paramref name="owner"/> deletes <paramref name="dependant"/> too.</summary>
        internal void AddDependant(ElementId owner, ElementId dependant)
        {
            if (owner is null || dependant is null) return;
            if (!Store.Dependants.TryGetValue(owner.Value, out var list)) Store.Dependants[owner.Value] = list = new List<long>();
            if (!list.Contains(dependant.Value)) list.Add(dependant.Value);
        }

        /// <summary>Elements that go when <paramref name="element"/> goes: explicit dependants, elements owned by a
        /// view, instances of a type, elements on a level, inserts of a host.</summary>
        internal IEnumerable<Element> DependantsOf(Element element)
        {
            var id = element.Id;
            if (Store.Dependants.TryGetValue(id.Value, out var explicitIds))
                foreach (var d in explicitIds)
                    if (Store.Elements.TryGetValue(d, out var e)) yield return e;
            foreach (var e in Store.Elements.Values)
            {
                if (ReferenceEquals(e, element)) continue;
                if (e.OwnerViewId == id || e.GetTypeIdUnchecked() == id || (element is Level && e.LevelId == id) || ReferenceEquals(e.HostElement, element))
                    yield return e;
            }
        }

        /// <summary>The non-element objects whose state a transaction saves and restores with the elements.</summary>
        internal IEnumerable<object> StoreExtras()
        {
            yield return Store;
            yield return _byUniqueId;
            yield return Settings.Categories;
            if (ParameterBindings != null) yield return ParameterBindings;
        }

        /// <summary>Throws as Revit does when the document is changed outside a transaction.</summary>
        internal void RequireModifiable(string what)
        {
            if (!IsModifiable)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(
                    $"Attempt to modify the model outside of transaction ({what}).");
        }

        /// <summary>Lets Revit's own side (opening a file, building a new document) change the store without a transaction.</summary>
        internal IDisposable HostEdit()
        {
            _hostEdits++;
            return new HostEditScope(this);
        }

        private sealed class HostEditScope : IDisposable
        {
            private Document _document;
            internal HostEditScope(Document document) => _document = document;
            public void Dispose()
            {
                if (_document != null) _document._hostEdits--;
                _document = null;
            }
        }

        internal void AddWarnings(IEnumerable<FailureMessage> warnings) => _warnings.AddRange(warnings);

        // ---- Revit API ----

        public Element GetElement(ElementId id) =>
            id != null && Store.Elements.TryGetValue(id.Value, out var element) ? element : null;

        public Element GetElement(string uniqueId) =>
            uniqueId != null && _byUniqueId.TryGetValue(uniqueId, out var element) && element.IsValidObject
                && Store.Elements.ContainsKey(element.Id.Value) ? element : null;

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            RequireModifiable("delete elements");
            var deleted = new List<ElementId>();
            var queue = new Queue<Element>();
            foreach (var id in elementIds ?? new List<ElementId>())
            {
                var element = GetElement(id);
                if (element is null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} does not exist in the document.");
                queue.Enqueue(element);
            }
            while (queue.Count > 0)
            {
                var element = queue.Dequeue();
                if (!Store.Elements.Remove(element.Id.Value)) continue;
                deleted.Add(element.Id);
                foreach (var dependant in DependantsOf(element).ToList()) queue.Enqueue(dependant);
                element.IsValidObject = false;
            }
            return deleted;
        }

        /// <summary>Recomputes what Revit derives: the cells of divided parts follow their sketch curves.</summary>
        public void Regenerate() => PartUtils.Regenerate(this);

        public Units GetUnits() => _units ??= new Units();
        public IList<FailureMessage> GetWarnings() => new List<FailureMessage>(_warnings);

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            defaultTypeId == ElementTypeGroup.WallType
                ? Store.Elements.Values.OfType<WallType>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId
                : ElementId.InvalidElementId;

        public ModelPath GetWorksharingCentralModelPath() =>
            IsWorkshared ? new ModelPath(CentralPath ?? PathName) : null;

        /// <summary>The central model's path of a workshared document (the stand-in's file form records it).</summary>
        internal string CentralPath { get; set; }

        /// <summary>Writes blank PNGs of the asked size for the current view or the set of views (ImageExporter).</summary>
        public void ExportImage(ImageExportOptions options) => ImageExporter.Export(this, options);

        /// <summary>Posts a failure to the open transaction; the transaction's failure processing sees it at commit.</summary>
        public FailureMessageKey PostFailure(FailureMessage failure)
        {
            if (ActiveTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A failure can only be posted inside an open transaction.");
            PendingFailures.Add(failure);
            return new FailureMessageKey(PendingFailures.Count);
        }

        /// <summary>Saves to the document's path (DocumentSaved); a document never saved has none.</summary>
        public void Save()
        {
            RequireNoTransaction("saved");
            if (string.IsNullOrEmpty(PathName))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved; use SaveAs.");
            Application.SaveDocument(this, null);
        }

        /// <summary>Saves to a new path (DocumentSavingAs, DocumentSavedAs); an existing file there is not overwritten.</summary>
        public void SaveAs(string filepath)
        {
            RequireNoTransaction("saved");
            if (string.IsNullOrWhiteSpace(filepath))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file path is empty.");
            if (System.IO.File.Exists(filepath) && !string.Equals(System.IO.Path.GetFullPath(filepath), PathName, StringComparison.OrdinalIgnoreCase))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The file '{filepath}' already exists.");
            Application.SaveDocument(this, filepath);
        }

        private void RequireNoTransaction(string what)
        {
            if (ActiveTransaction != null || ActiveGroup != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The document cannot be {what} while a transaction is open.");
        }

        public bool Close(bool saveModified)
        {
            if (Application == null) { IsValidObject = false; return true; }
            return Application.CloseDocument(this, saveModified);
        }
    }
}
