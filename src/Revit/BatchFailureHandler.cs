using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Warnings are deleted. Errors are resolved by Revit's default resolution (opt-in), or by deleting
/// sacrificial elements, or else roll the transaction back.
/// </summary>
public class BatchFailureHandler : IFailuresPreprocessor
{
    private readonly IReadOnlySet<long> _sacrificialElementIds;
    private readonly bool _resolveResolvableErrors;

    /// <summary>
    /// Texts of failures that roll the transaction back.
    /// </summary>
    public List<string> CapturedErrors { get; } = new();
    /// <summary>
    /// Every deleted warning's text is kept, duplicates included.
    /// </summary>
    public List<string> CapturedWarnings { get; } = new();

    /// <summary>
    /// Distinct texts of error-severity failures resolved by deleting sacrificial
    /// elements.
    /// </summary>
    public List<string> ResolvedByDeletion { get; } = new();

    /// <summary>
    /// Sacrificial id sets deleted to resolve a failure, with the failure text each
    /// resolved.
    /// </summary>
    public List<(string Label, IReadOnlyList<long> ids)> ResolvedDeletions { get; } = new();

    /// <summary>
    /// Distinct texts of error-severity failures resolved with Revit's own
    /// default resolution — opt-in via <c>resolveResolvableErrors</c>.
    /// </summary>
    public List<string> ResolvedByDefaultResolution { get; } = new();

    public BatchFailureHandler(IReadOnlySet<long>? sacrificialElementIds = null,
        bool resolveResolvableErrors = false)
    {
        // A null set leaves the deletion path permanently closed, because it requires a non-empty
        // set.
        _sacrificialElementIds = sacrificialElementIds ?? new HashSet<long>();
        _resolveResolvableErrors = resolveResolvableErrors;
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        using var _ = Profile.Span("failures.preprocess");
        Profile.Count("failures.rounds", 1L);
        var doc = failuresAccessor.GetDocument();
        var hasErrors = false;

        // Compute phase: a round may hold several error-severity failures, so every
        // deletion candidate is computed against the pre-resolution element state
        // and only deleted afterwards — never mid-loop. Warnings are deleted inline.
        var permittedDeletions =
            new List<(FailureMessageAccessor Failure, IList<ElementId> Ids)>();
        var resolvedAny = false; // an error resolved with a default resolution
        foreach (var fma in failuresAccessor.GetFailureMessages())
        {
            var severity = fma.GetSeverity();
            var text = fma.GetDescriptionText();
            Trace.TraceWarning($"[BatchFailureHandler] {severity}: {text}");

            // Forensic hook: names the element BEFORE any resolution of this round
            // mutates the doc.
            LossCauseCapture.OnPreprocess(failuresAccessor, fma);

            if (severity == FailureSeverity.Warning)
            {
                CapturedWarnings.Add(text);
                // The warning is deleted so it cannot hold up the commit; only its text is kept.
                failuresAccessor.DeleteWarning(fma);
                Profile.Count("failures.warnings_deleted", 1L);
                continue;
            }

            if (severity != FailureSeverity.Error)
            {
                // Defensive: an unknown severity is neither resolvable nor
                // deletable here — record and roll back.
                Trace.TraceError($"[BatchFailureHandler] non-error-severity failure '{severity}': {text}. Rolling back transaction.");
                CapturedErrors.Add(text);
                hasErrors = true;
                Profile.Count("failures.errors", 1L);
                continue;
            }

            // Opt-in: an error that has Revit's own resolution is resolved with it
            // before the sacrificial-deletion path is considered.
            if (_resolveResolvableErrors && fma.HasResolutions())
            {
                failuresAccessor.ResolveFailure(fma);
                resolvedAny = true;
                Profile.Count("failures.resolved_default", 1L);
                // The text is read again after resolution, and the distinct-text list records that
                // read.
                var resolvedText = fma.GetDescriptionText();
                if (!ResolvedByDefaultResolution.Contains(resolvedText))
                    ResolvedByDefaultResolution.Add(resolvedText);
                Trace.TraceWarning($"[BatchFailureHandler] resolved with Revit's default resolution: {resolvedText}");
                continue;
            }

            var failingIds = fma.GetFailingElementIds();

            // Deletion is allowed only when every failing element is one of the
            // batch's sacrificial elements; those already gone are skipped.
            if (failingIds.Count > 0 && _sacrificialElementIds.Count > 0
                && failingIds.All(id => _sacrificialElementIds.Contains(id.Value)))
            {
                var aliveIds = failingIds.Where(id => doc.GetElement(id) != null).ToList();
                // When every failing element is already gone, the failure is dropped without being
                // recorded as an error.
                if (aliveIds.Count == 0) continue;
                // If Revit refuses the deletion, control falls through to the rollback path below.
                if (failuresAccessor.IsElementsDeletionPermitted(aliveIds))
                {
                    permittedDeletions.Add((fma, aliveIds));
                    continue;
                }
            }

            Trace.TraceError($"[BatchFailureHandler] Error encountered: {text}. Rolling back transaction.");
            CapturedErrors.Add(text);
            hasErrors = true;
            Profile.Count("failures.errors", 1L);
        }

        // Any error discards every collected deletion, so none of them is ever applied on a
        // rolled-back round.
        if (hasErrors) return FailureProcessingResult.ProceedWithRollBack;

        // Deletion phase: sacrificial elements only.
        if (permittedDeletions.Count > 0)
        {
            var deletedIds = new HashSet<long>();
            foreach (var (failure, ids) in permittedDeletions)
            {
                // One entry per failure goes into ResolvedDeletions, but ResolvedByDeletion keeps
                // each text only once.
                var toDelete = ids.Where(id => deletedIds.Add(id.Value)).ToList();
                if (toDelete.Count > 0) failuresAccessor.DeleteElements(toDelete);
                Profile.Count("failures.resolved_deletion", 1L);
                var deletedText = failure.GetDescriptionText();
                if (!ResolvedByDeletion.Contains(deletedText))
                    ResolvedByDeletion.Add(deletedText);
                ResolvedDeletions.Add((deletedText, ids.Select(id => id.Value).ToList()));
                Trace.TraceWarning($"[BatchFailureHandler] resolved by deleting {ids.Count} " +
                                   $"sacrificial element(s): {deletedText}");
            }

            return FailureProcessingResult.ProceedWithCommit;
        }

        // A round that only resolved errors with Revit's default resolution(s)
        // commits; otherwise processing continues.
        return resolvedAny ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
    }
}
