// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;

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

    /// <summary>A failure type and its severity and text; tests register theirs the way an add-in does.</summary>
    public class FailureDefinition : APIObject
    {
        private static readonly Dictionary<Guid, FailureDefinition> Registry = new Dictionary<Guid, FailureDefinition>();

        private FailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            Id = id;
            Severity = severity;
            MessageString = messageString ?? string.Empty;
        }

        internal FailureDefinitionId Id { get; }
        internal FailureSeverity Severity { get; }
        internal string MessageString { get; }

        /// <summary>
        /// Any caller may register a definition here at any time, whereas Revit accepts failure
        /// definitions only during an add-in's OnStartup and throws otherwise; a repeated id throws
        /// in both.
        /// </summary>
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(id.Guid))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("A failure definition with this id is already registered.");
                return Registry[id.Guid] = new FailureDefinition(id, severity, messageString);
            }
        }

        internal static FailureDefinition Find(FailureDefinitionId id)
        {
            lock (Registry) return id != null && Registry.TryGetValue(id.Guid, out var definition) ? definition : null;
        }
    }

    public class FailureMessage : APIObject
    {
        public FailureMessage(FailureDefinitionId id)
        {
            _definitionId = id;
            var definition = FailureDefinition.Find(id);
            if (definition != null)
            {
                DescriptionText = definition.MessageString;
                Severity = definition.Severity;
            }
        }

        private readonly FailureDefinitionId _definitionId;
        private readonly List<ElementId> _failingElements = new List<ElementId>();

        internal FailureDefinitionId DefinitionId => _definitionId;
        internal string DescriptionText { get; set; } = string.Empty;
        internal FailureSeverity Severity { get; set; } = FailureSeverity.Warning;

        public string GetDescriptionText() => DescriptionText;
        public ICollection<ElementId> GetFailingElements() => new List<ElementId>(_failingElements);
        public FailureSeverity GetSeverity() => Severity;

        public FailureMessage SetFailingElements(ICollection<ElementId> idsToReport)
        {
            _failingElements.Clear();
            _failingElements.AddRange(idsToReport ?? new List<ElementId>());
            return this;
        }
    }

    /// <summary>The handle PostFailure returns for a posted failure.</summary>
    public class FailureMessageKey : APIObject
    {
        internal FailureMessageKey(int number)
        {
            Number = number;
        }

        internal int Number { get; }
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
        /// <summary>
        /// This always returns false in this stub, so no failure ever offers a resolution; in Revit
        /// it reports whether the failure has a resolution that can be applied.
        /// </summary>
        public bool HasResolutions() => false;
    }

    /// <summary>The failures of the transaction being committed, as the preprocessor and FailuresProcessing see them.</summary>
    public class FailuresAccessor : APIObject
    {
        private readonly Document _document;
        private readonly List<FailureMessageAccessor> _messages;

        internal FailuresAccessor(Document document, IEnumerable<FailureMessage> failures)
        {
            _document = document;
            _messages = failures.Select(f => new FailureMessageAccessor(f)).ToList();
        }

        internal IList<FailureMessageAccessor> Remaining => _messages;

        public Document GetDocument() => _document;
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(_messages);

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure?.GetSeverity() != FailureSeverity.Warning)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only a warning can be deleted.");
            _messages.Remove(failure);
        }

        /// <summary>
        /// Here the message is only dropped from the list, and no resolution is applied to the
        /// model; Revit's ResolveFailure applies the failure's current resolution type.
        /// </summary>
        public void ResolveFailure(FailureMessageAccessor failure) => _messages.Remove(failure);

        public bool IsElementsDeletionPermitted(IList<ElementId> idsToDelete) =>
            idsToDelete != null && idsToDelete.All(id => _document.GetElement(id) != null);

        /// <summary>Deletes the elements; failures whose failing elements are all gone are resolved with them.</summary>
        public void DeleteElements(IList<ElementId> idsToDelete)
        {
            var deleted = new HashSet<ElementId>(_document.Delete(idsToDelete.ToList()));
            _messages.RemoveAll(m => m.GetFailingElementIds().Count > 0 && m.GetFailingElementIds().All(deleted.Contains));
        }
    }

    /// <summary>Failure processing at commit: the preprocessor, the FailuresProcessing event, then what remains.</summary>
    internal static class FailureProcessing
    {
        /// <summary>Returns false when the transaction must roll back.</summary>
        internal static bool Process(Document document, FailureHandlingOptions options)
        {
            if (document.PendingFailures.Count == 0) return true;
            var accessor = new FailuresAccessor(document, document.PendingFailures);
            for (int round = 0; round < 5 && accessor.Remaining.Count > 0; round++)
            {
                var result = options?.FailuresPreprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
                if (result == FailureProcessingResult.ProceedWithRollBack) return false;
                var processing = document.Application?.RaiseFailuresProcessing(document, accessor) ?? FailureProcessingResult.Continue;
                if (processing == FailureProcessingResult.ProceedWithRollBack) return false;
                if (result != FailureProcessingResult.ProceedWithCommit && processing != FailureProcessingResult.ProceedWithCommit) break;
            }
            // No one is there to answer an error: the transaction rolls back, as Revit's unattended commit does.
            if (accessor.Remaining.Any(m => m.GetSeverity() == FailureSeverity.Error)) return false;
            document.AddWarnings(accessor.Remaining.Select(m => m.Message));
            return true;
        }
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
