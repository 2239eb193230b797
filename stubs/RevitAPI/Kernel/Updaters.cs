// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    public class UpdaterId : APIObject
    {
        public UpdaterId(AddInId addInId, Guid updaterGuid)
        {
            AddInId = addInId;
            Guid = updaterGuid;
        }

        internal AddInId AddInId { get; }
        internal Guid Guid { get; }
    }

    public class UpdaterData : APIObject
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _modified;
        private readonly ICollection<ElementId> _deleted;

        internal UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            _document = document;
            Added = added;
            _modified = modified;
            _deleted = deleted;
        }

        /// <summary>The added ids (Revit's GetAddedElementIds, which the add-in does not call).</summary>
        internal ICollection<ElementId> Added { get; }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
    }

    /// <summary>Registered updaters and their triggers; each committing transaction runs the triggered ones before failure processing.</summary>
    public class UpdaterRegistry
    {
        private static readonly List<Registration> Registrations = new List<Registration>();

        private UpdaterRegistry() { }

        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            var id = updater?.GetUpdaterId() ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is null.");
            lock (Registrations)
            {
                if (Registrations.Any(r => r.Id.Guid == id.Guid))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The updater '{updater.GetUpdaterName()}' is already registered.");
                Registrations.Add(new Registration(updater, id, isOptional));
            }
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            lock (Registrations)
            {
                var registration = Registrations.FirstOrDefault(r => r.Id.Guid == id?.Guid)
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.");
                registration.Triggers.Add(new KeyValuePair<ElementFilter, ChangeType>(filter, change));
            }
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            lock (Registrations)
            {
                if (Registrations.RemoveAll(r => r.Id.Guid == id?.Guid) == 0)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.");
            }
        }

        /// <summary>Runs, inside the commit, each updater whose triggers match the transaction's changes.</summary>
        internal static void RunUpdaters(Document document, ChangeSet changes)
        {
            if (changes.IsEmpty) return;
            List<Registration> registrations;
            lock (Registrations) registrations = Registrations.ToList();
            foreach (var registration in registrations)
            {
                var triggers = registration.Triggers.ToList();
                bool Matches(Element element, bool deletion) =>
                    element != null && triggers.Any(t => (deletion || !t.Value.DeletionOnly) && KernelFilters.Passes(t.Key, element));
                var added = changes.Added.Where(id => Matches(document.GetElement(id), false)).ToList();
                var modified = changes.Modified.Where(id => Matches(document.GetElement(id), false)).ToList();
                var deleted = changes.DeletedElements.Where(e => Matches(e, true)).Select(e => e.Id).ToList();
                if (added.Count == 0 && modified.Count == 0 && deleted.Count == 0) continue;
                try
                {
                    registration.Updater.Execute(new UpdaterData(document, added, modified, deleted));
                }
                catch (Exception ex)
                {
                    // Revit reports a throwing updater as a failure that the user may answer by
                    // disabling it. Here the exception is only traced, and the remaining updaters
                    // still run in registration order.
                    System.Diagnostics.Trace.TraceWarning($"[RevitAPI stand-in] Updater '{registration.Updater.GetUpdaterName()}' threw: {ex.Message}");
                }
            }
        }

        private sealed class Registration
        {
            internal Registration(IUpdater updater, UpdaterId id, bool isOptional)
            {
                Updater = updater;
                Id = id;
                IsOptional = isOptional;
            }

            internal IUpdater Updater { get; }
            internal UpdaterId Id { get; }
            internal bool IsOptional { get; }
            internal List<KeyValuePair<ElementFilter, ChangeType>> Triggers { get; } = new List<KeyValuePair<ElementFilter, ChangeType>>();
        }
    }

    public enum ChangePriority
    {
        Annotations,
    }
}
