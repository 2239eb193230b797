using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The warnings a reply carries when a provenance stamp did not land
/// on a placed element. Each warning says what did not land.
/// </summary>
internal static class ProvenanceGap
{
    internal const string FingerprintNotLanded =
        "planFingerprint was sent but did not land on the element — it carries no " +
        "provenance stamp and cannot be traced back to its plan.";

    internal const string AuditEntryNotLanded =
        "auditEntry was not stamped on the element — the write is applied and " +
        "audited, but the model cannot be joined to its audit-chain line from the element.";

    internal static string PassFailed(string reason) =>
        $"the provenance pass failed after the write committed ({reason}) — " +
        $"the element stands, but carries no provenance stamp this reply can confirm.";

    /// <summary>
    /// Returns a new list, leaving the input untouched; a null input starts an empty list.
    /// </summary>
    internal static List<string> With(List<string>? warnings, string warning) =>
        new List<string>(warnings ?? new List<string>()) { warning };

    /// <summary>
    /// Every created element gets the same failure warning. The records are copied with `with`, and
    /// the input list is not changed.
    /// </summary>
    internal static List<CreatedElement> MarkAll(List<CreatedElement> created, string reason) =>
        created.Select(ce => ce with { Warnings = With(ce.Warnings, PassFailed(reason)) }).ToList();
}
