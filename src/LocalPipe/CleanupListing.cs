namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The payload shape for <c>cleanup_agent_artifacts</c>. Pure, so the dry-run contract is testable without a
/// Revit process.
/// </summary>
internal static class CleanupListing
{
    /// <summary>The bound on the sample. <c>total</c> carries the real count so the caller still knows how many
    /// exist; without a bound the list is unbounded and one sweep serialises every artifact in the document.</summary>
    public const int Cap = 100;

    /// <summary>
    /// A full listing with its own <c>listingDigest</c>, computed over every artifact, so a caller can pair a
    /// dry run with a live one.
    /// </summary>
    public static Dictionary<string, object?> Fields(IReadOnlyList<Artifact> all) =>
        Fields(all, CleanupGuard.Digest(all.Select(a => a.Id)));

    /// <summary>
    /// A listing with the caller's digest, passed through rather than recomputed.
    /// </summary>
    public static Dictionary<string, object?> Fields(IReadOnlyList<Artifact> all, string listingDigest) => new()
    {
        ["artifacts"] = all.Take(Cap).Select(a => new Dictionary<string, object?>
        {
            ["id"] = a.Id,
            ["kind"] = a.Kind,
            ["name"] = a.Name,
        }).ToList(),
        ["total"] = all.Count,
        ["truncated"] = all.Count > Cap,

        // Over the FULL set, not the sample: the dry run always enumerates everything (it just does not send
        // it all). So the caller's live run is checked against the set that was actually listed.
        ["listingDigest"] = listingDigest,
    };

    /// <summary>The kind reported for an artifact: the stamped kind when there is one, otherwise the class name.</summary>
    public static string KindOf(string? stampKind, string className) =>
        !string.IsNullOrWhiteSpace(stampKind) ? stampKind : className;

    /// <summary>
    /// Only Id feeds listingDigest, so renaming or re-kinding an artifact leaves a listing valid.
    /// Kind and Name appear only in the sample, which is the first Cap entries in the order the
    /// list was given.
    /// </summary>
    public readonly record struct Artifact(long Id, string Kind, string Name);
}
