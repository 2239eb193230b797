using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// One element id removed from a document, with its category and class:
/// the ids-only line forced a
/// coordinate re-scan for any id without a ledger record.
/// <c>Class</c> is the canonicalized class from acceptance / persisted
/// ledger evidence, or "unknown" when no evidence carried it.
/// </summary>
internal readonly record struct DeletedIdFact(
    long Id,
    string Category,
    string Class,
    string Provenance);

/// <summary>
/// The deletion-visibility wire grammar — PURE so the auditor's
/// evidence signature (multi/dirty/skipped sites) is pinned by
/// fixtures. One <c>evt=deleted_ids</c> line per deletion site:
/// the ids PLUS their category/class provenance, so a future operator reads
/// "what a processed step deleted, and which records are STALE" straight off
/// the rec without re-scanning coordinates.
/// </summary>
internal static class DeletedIdsLine
{
    /// <param name="site">"multi" | "dirty" | "skipped".</param>
    /// <returns>The line; ids in the caller's order.</returns>
    internal static string Format(string site, System.Collections.Generic.IReadOnlyList<DeletedIdFact> facts) =>
        $"evt=deleted_ids site={Clean(site)} count={facts.Count} ids=" +
        string.Join(";", facts.Select(f => $"{f.Id}:{Clean(f.Category)}:{Clean(f.Class)}:{f.Provenance}"));

    /// <summary>Field-safe token: empty → "none"; spaces/colons/semicolons
    /// → underscore so the fields stay splitting-safe for a future parser.</summary>
    private static string Clean(string value) =>
        string.IsNullOrEmpty(value)
            ? "none"
            : value.Replace(' ', '_').Replace(':', '_').Replace(';', '_');
}
