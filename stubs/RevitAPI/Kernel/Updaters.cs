// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;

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

        internal UpdaterData(Document document, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            _document = document;
            _modified = modified;
            _deleted = deleted;
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
    }

    public class UpdaterRegistry
    {
        private UpdaterRegistry() { }

        public static void RegisterUpdater(IUpdater updater, bool isOptional) { }
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) { }
        public static void UnregisterUpdater(UpdaterId id) { }
    }

    public enum ChangePriority
    {
        Annotations,
    }
}
