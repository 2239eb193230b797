// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FailureHandlingOptions : APIObject
    {
        internal FailureHandlingOptions() { }

        internal bool ClearAfterRollback { get; private set; }
        internal IFailuresPreprocessor FailuresPreprocessor { get; private set; }

        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback)
        {
            ClearAfterRollback = clearAfterRollback;
            return this;
        }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor failuresPreprocessor)
        {
            FailuresPreprocessor = failuresPreprocessor;
            return this;
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureDefinitionId : APIObject
    {
        public FailureDefinitionId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
    }

    public class FailureMessage : APIObject
    {
        public FailureMessage(FailureDefinitionId id)
        {
            _definitionId = id;
        }

        private readonly FailureDefinitionId _definitionId;
        private readonly ICollection<ElementId> _failingElements = new List<ElementId>();

        internal FailureDefinitionId DefinitionId => _definitionId;
        internal string DescriptionText { get; set; } = string.Empty;
        internal FailureSeverity Severity { get; set; } = FailureSeverity.Warning;

        public string GetDescriptionText() => DescriptionText;
        public ICollection<ElementId> GetFailingElements() => _failingElements;
        public FailureSeverity GetSeverity() => Severity;
    }

    public class FailureMessageAccessor : APIObject
    {
        internal FailureMessageAccessor(FailureMessage message)
        {
            Message = message;
        }

        internal FailureMessage Message { get; }

        public string GetDescriptionText() => Message.GetDescriptionText();
        public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
        public FailureDefinitionId GetFailureDefinitionId() => Message.DefinitionId;
        public FailureSeverity GetSeverity() => Message.GetSeverity();
        public bool HasResolutions() => false;
    }

    public class FailuresAccessor : APIObject
    {
        private readonly Document _document;
        private readonly List<FailureMessageAccessor> _messages = new List<FailureMessageAccessor>();

        internal FailuresAccessor(Document document)
        {
            _document = document;
        }

        public Document GetDocument() => _document;
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(_messages);
        public void DeleteWarning(FailureMessageAccessor failure) => _messages.Remove(failure);
        public void ResolveFailure(FailureMessageAccessor failure) => _messages.Remove(failure);
        public bool IsElementsDeletionPermitted(IList<ElementId> idsToDelete) => true;
        public void DeleteElements(IList<ElementId> idsToDelete) { }
    }

    public enum FailureProcessingResult
    {
        Continue = 0,
        ProceedWithCommit = 1,
        ProceedWithRollBack = 2,
    }

    public enum FailureSeverity
    {
        None = 0,
        Warning = 1,
        Error = 2,
    }
}
