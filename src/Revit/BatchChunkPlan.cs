using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure chunk seam: the window guard, apply_id derivation and the
/// host-unresolved bookkeeping, testable with no Revit in reach.
/// </summary>
internal static class BatchChunkPlan
{
    /// <summary>The cap on reported unresolved-host rows.</summary>
    internal const int UnresolvedCap = 50;

    /// <summary>
    /// The chunk-window guard: refused BEFORE any Revit state is touched.
    /// Null = acceptable (null chunk = whole batch; `to` strictly above
    /// `from` also bars the zero-elements window).
    /// </summary>
    internal static string? Validate(BatchChunk? chunk, int count)
    {
        if (chunk is null) return null;
        // Example with count 10: [0,10) is accepted, while [3,3), [-1,2) and [8,11) are all
        // refused.
        if (chunk.From < 0 || chunk.To <= chunk.From || chunk.To > count)
            return $"chunk [{chunk.From}, {chunk.To}) is not a window of the batch's " +
                $"{count} elements (need 0 <= from < to <= elements.length)";
        return null;
    }

    /// <summary>
    /// apply_id: derived from the request's envelope id — one apply, one id,
    /// every chunk of it.
    /// </summary>
    internal static string ApplyIdFor(string envelopeRequestId) =>
        $"apl_{(envelopeRequestId.StartsWith("req_", StringComparison.Ordinal) ? envelopeRequestId[4..] : envelopeRequestId)}";

    /// <summary>
    /// Host-unresolved derivation: every hosted element (place_door/place_window)
    /// INSIDE the window whose host_wall_index lands outside it; such a host must be
    /// covered by this chunk's `resolved` set or a merged prior's reconciliation.
    /// </summary>
    internal static List<(int Index, int HostIndex)> OutsideHosts(
        IReadOnlyList<ElementCommand> elements, BatchChunk chunk)
    {
        var residual = new List<(int Index, int HostIndex)>();
        // Only commands inside the window are scanned; hosts outside it are what gets reported.
        for (var i = chunk.From; i < chunk.To; i++)
        {
            var cmd = elements[i];
            if (!IsHosted(cmd.Action)) continue;
            // A hosted command with no host_wall_index has nothing to reconcile.
            if (cmd.HostWallIndex is not { } host) continue;
            if (host < 0 || host >= elements.Count) continue; // malformed host index
            if (host >= chunk.From && host < chunk.To) continue; // inside — committed atomically
            residual.Add((i, host));
        }

        return residual;
    }

    internal static bool IsHosted(string action) => action is "place_door" or "place_window";

    /// <summary>
    /// Report-first with a cap, deterministic. Returns the capped rows
    /// (ascending by index) and the exact truncation flag; `resolved` is the committed
    /// reconciliation set (this chunk's + every merged prior's).
    /// </summary>
    /// <param name="outside">Elements inside the window whose host lies outside it (OutsideHosts' output).</param>
    /// <param name="resolved">Committed host indices covered by reconciliation (this chunk's + all merged priors).</param>
    internal static (List<HostUnresolvedRow> Rows, bool Truncated)
        Unresolved(IEnumerable<(int Index, int HostIndex)> outside, ISet<int> resolved)
    {
        // Filtering and sorting happen before the cap, so the rows kept are always the lowest
        // indices.
        var unresolved = outside.Where(o => !resolved.Contains(o.HostIndex))
            .OrderBy(o => o.Index).ToList();
        // The truncation flag counts the full list. With 60 unresolved rows, 50 are returned and
        // Truncated is true; with exactly 50, it is false.
        return (unresolved.Take(UnresolvedCap)
            .Select(o => new HostUnresolvedRow(o.Index, o.HostIndex)).ToList(),
            unresolved.Count > UnresolvedCap);
    }

    /// <summary>Merges every chunk response's id map into the ONE map this apply_id
    /// reports (a later map's entry wins).</summary>
    internal static Dictionary<int, long> Merge(
        IEnumerable<IReadOnlyDictionary<int, long>> priorMaps)
    {
        // Maps are applied in enumeration order, so the caller's ordering decides which id an
        // index keeps.
        var merged = new Dictionary<int, long>();
        foreach (var map in priorMaps)
            foreach (var (index, id) in map)
                merged[index] = id;
        return merged;
    }
}
