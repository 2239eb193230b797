// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
    }

    public class RevitAPISingleEventArgs : RevitAPIEventArgs
    {
    }

    /// <summary>
    /// Revit's pre-event arguments also have Cancel and Cancellable; this stub has neither, so no
    /// handler can cancel.
    /// </summary>
    public class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
    }

    public class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
        public RevitAPIEventStatus Status { get; internal set; } = RevitAPIEventStatus.Succeeded;
    }

    public class RevitAPIPreDocEventArgs : RevitAPIPreEventArgs
    {
        public Document Document { get; internal set; }
    }

    public class RevitAPIPostDocEventArgs : RevitAPIPostEventArgs
    {
        public Document Document { get; internal set; }
    }

    public class DocumentChangedEventArgs : RevitAPISingleEventArgs
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _added;
        private readonly ICollection<ElementId> _modified;
        private readonly ICollection<ElementId> _deleted;

        internal DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            _document = document;
            _added = added;
            _modified = modified;
            _deleted = deleted;
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
    }

    public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs
    {
        public int DocumentId { get; internal set; }
    }

    public class DocumentClosedEventArgs : RevitAPIPostEventArgs
    {
        public int DocumentId { get; internal set; }
    }

    public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
    {
    }

    public class DocumentSavedEventArgs : RevitAPIPostDocEventArgs
    {
    }

    public class DocumentSavedAsEventArgs : RevitAPIPostDocEventArgs
    {
    }

    public class DocumentSavingAsEventArgs : RevitAPIPreDocEventArgs
    {
    }

    public class DocumentReloadedLatestEventArgs : RevitAPIPostDocEventArgs
    {
    }

    public class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs
    {
    }

    public class FailuresProcessingEventArgs : RevitAPIPreEventArgs
    {
        private readonly FailuresAccessor _failuresAccessor;

        internal FailuresProcessingEventArgs(FailuresAccessor failuresAccessor)
        {
            _failuresAccessor = failuresAccessor;
        }

        public FailuresAccessor GetFailuresAccessor() => _failuresAccessor;

        /// <summary>
        /// Revit handlers set this through SetProcessingResult; this stub has no public setter, so
        /// a handler cannot change it.
        /// </summary>
        internal FailureProcessingResult ProcessingResult { get; set; } = FailureProcessingResult.Continue;
    }

    public enum RevitAPIEventStatus
    {
        /// <summary>
        /// Revit's enum also has Failed and Cancelled; this stub has only Succeeded.
        /// </summary>
        Succeeded = 0,
    }
}
