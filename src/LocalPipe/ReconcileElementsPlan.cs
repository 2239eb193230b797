using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The pure half of "reconcile_elements" — which Revit elements (or Sync
/// IDs) an assistant thinks still back content, and what each one actually
/// is now. Counterpart of <see cref="DocumentSearchPlan"/> and
/// <see cref="InspectElementPlan"/>: no Revit API beyond element metadata,
/// no IO, no main-thread assumption, so the whole contract is unit-testable
/// on synthetic input.
///
/// The host side resolves every requested target in ONE vault-wide pass and
/// returns an "exists" snapshot per target. Nothing is renamed, relinked, or
/// deleted: identity continuity across Revit sessions is the Sync ID's job,
/// and this read is how an old reference learns where its target went.
/// </summary>
internal static class ReconcileElementsPlan
{
    /// <summary>
    /// The MCP tool name this surface serves — one constant the host router
    /// and the advertised tool descriptor share, so they can never drift
    /// apart.
    /// </summary>
    internal const string Verb = "reconcile_elements";

    /// <summary>
    /// Hard cap on targets per request. A typical reconcile checks a
    /// handful to a few dozen; a larger list is almost certainly a caller
    /// bug accumulating over a long session, and the rejection names it
    /// rather than grinding through the vault.
    /// </summary>
    internal const int Cap = 500;

    /// <summary>
    /// Maximum candidate element ids echoed per ambiguous Sync ID — an echo,
    /// not a result: a corrupted PBS_SyncID pattern could otherwise make one
    /// reply enormous.
    /// </summary>
    internal const int MatchesCap = 50;

    /// <summary>The rejection result name when a request exceeds the cap.</summary>
    internal const string TooManyTargets = "too_many_targets";

    /// <summary>
    /// Parses the wire form. Key-specific diagnostics (type name included)
    /// because "inputSchema" is client-visible-only: a caller that ignores it
    /// — or the host's relay path — diagnoses from THIS message, so a type
    /// slip must not read as "nothing sent". Both arrays may be present: an
    /// assistant often mixes ids it saw with Sync IDs it holds.
    /// </summary>
    internal static Request Parse(JsonNode node)
    {
        // A missing key and an explicit JSON null both leave this node null, so either counts as
        // "not sent" rather than as a type error.
        var revitIds = new List<long>();
        var revitIdsNode = node["revitIds"];
        if (revitIdsNode is not null)
        {
            if (revitIdsNode is not JsonArray ids)
            {
                throw new ArgumentException(
                    "reconcile_elements: 'revitIds' must be an array of integer element ids.");
            }
            foreach (var entry in ids)
            {
                // A null, string, object or nested-array entry fails the whole request here rather
                // than being skipped, so a caller never gets fewer rows than it sent.
                if (entry is not JsonValue value || !value.TryGetValue<long>(out var id))
                {
                    throw new ArgumentException(
                        "reconcile_elements: every 'revitIds' entry must be an integer element id.");
                }
                revitIds.Add(id);
            }
        }

        var elementRefs = new List<string>();
        var elementRefsNode = node["elementRefs"];
        if (elementRefsNode is not null)
        {
            if (elementRefsNode is not JsonArray refs)
            {
                throw new ArgumentException(
                    "reconcile_elements: 'elementRefs' must be an array of Sync ID strings.");
            }
            foreach (var entry in refs)
            {
                // Whitespace-only strings are refused, but accepted ones are kept untrimmed; the
                // reader matches them ordinally, so surrounding spaces would keep a reference from
                // matching.
                if (entry is not JsonValue value || !value.TryGetValue<string>(out var reference)
                    || string.IsNullOrWhiteSpace(reference))
                {
                    throw new ArgumentException(
                        "reconcile_elements: every 'elementRefs' entry must be a non-empty string.");
                }
                elementRefs.Add(reference);
            }
        }

        // Empty arrays count as not sent: {"revitIds": []} alone is rejected just like {}.
        if (revitIds.Count == 0 && elementRefs.Count == 0)
        {
            throw new ArgumentException(
                "reconcile_elements needs at least one of 'revitIds' (integers) or 'elementRefs' " +
                "(Sync ID strings), non-empty.");
        }

        return new Request(RevitIds: revitIds, ElementRefs: elementRefs);
    }

    /// <summary>
    /// The rejection result when <paramref name="request"/> exceeds
    /// <see cref="Cap"/>, else <c>null</c> — checked BEFORE any Revit read,
    /// so an accidental mega-batch never walks the project.
    /// </summary>
    internal static Dictionary<string, object?>? Rejection(Request request)
    {
        // The cap covers both lists together, duplicates included: 500 targets pass, while 300 ids
        // plus 201 Sync IDs (501) are rejected.
        if (request.Count <= Cap) return null;
        return new Dictionary<string, object?>
        {
            ["count"] = request.Count,
            ["cap"] = Cap,
            ["rejected"] = TooManyTargets,
        };
    }

    /// <summary>
    /// Shapes the host's resolution of a whole request. Two deliberately
    /// asymmetric row kinds, ONE resolution pass: a requested revit id is
    /// resolved directly (no match list — the answer is exactly that
    /// element), while a Sync ID is resolved by SEARCH and may legitimately
    /// hit 0 elements ("it no longer exists"), 1 ("moved/renamed underneath"),
    /// or N — N is REPORTED, never an error and never a tolerance. Every
    /// input target yields exactly one output row, so a caller's N references
    /// map to N answers in order; duplicates are that caller's to coalesce.
    /// No side effects.
    /// </summary>
    internal static Dictionary<string, object?> Result(
        Request request,
        Func<long, Resolution> byRevitId,
        Func<string, Resolution> byElementRef)
    {
        // Rows come out as every revit id first, then every Sync ID, each block in request order;
        // the two lists are not interleaved by how the caller mixed them.
        var rows = new List<object?>(request.Count);
        foreach (var id in request.RevitIds)
        {
            // Ambiguity is switched off for revit ids, so any Matches a resolver returns for one
            // are ignored and only One decides the row.
            rows.Add(Row(new Dictionary<string, object?> { ["revitId"] = id }, byRevitId(id), allowAmbiguous: false));
        }
        foreach (var reference in request.ElementRefs)
        {
            rows.Add(Row(new Dictionary<string, object?> { ["elementRef"] = reference }, byElementRef(reference), allowAmbiguous: true));
        }
        return new Dictionary<string, object?> { ["count"] = rows.Count, ["rows"] = rows };
    }

    private static Dictionary<string, object?> Row(Dictionary<string, object?> requested, Resolution resolution, bool allowAmbiguous)
    {
        var row = new Dictionary<string, object?> { ["requested"] = requested };
        // Only a list of two or more counts as ambiguous; otherwise the row falls through to One.
        if (allowAmbiguous && resolution.Matches is { Count: > 1 } matches)
        {
            row["exists"] = true;
            row["ambiguous"] = true;
            // Sorting before the cap keeps the echo stable across calls: with 120 carriers, the 50
            // lowest ids are returned.
            row["matches"] = matches.OrderBy(static m => m).Take(MatchesCap).ToList();
            return row;
        }

        // Resolution.Missing lands here, and the row then carries only the echoed request and
        // exists=false.
        if (resolution.One is not { } found)
        {
            row["exists"] = false;
            return row;
        }

        row["exists"] = true;
        row["revitId"] = found.RevitId;
        row["category"] = found.Category;
        row["name"] = found.Name;
        row["uniqueId"] = found.UniqueId;
        // Absent values omit the key rather than writing null, and an empty Sync ID is omitted
        // too.
        if (found.LevelId is { } levelId) row["levelId"] = levelId;
        if (found.ElementRef is { Length: > 0 } foundRef) row["elementRef"] = foundRef;
        return row;
    }

    internal sealed record Request(IReadOnlyList<long> RevitIds, IReadOnlyList<string> ElementRefs)
    {
        internal int Count => RevitIds.Count + ElementRefs.Count;
    }

    /// <summary>
    /// One resolved element as the host reports it now. <see cref="LevelId"/>
    /// is <c>null</c> when the element has no level (point-based families).
    /// </summary>
    internal sealed record Found(long RevitId, string Category, string Name, string UniqueId, long? LevelId, string? ElementRef);

    /// <summary>
    /// What resolving one target yielded: exactly one element
    /// (<see cref="One"/>), nothing (both null), or a Sync ID that
    /// legitimately names several — the ambiguity is the answer, not an
    /// error, so it rides as <see cref="Matches"/> for the plan to cap.
    /// </summary>
    internal sealed record Resolution(Found? One, IReadOnlyList<long>? Matches = null)
    {
        /// <summary>
        /// One shared instance is enough because records are immutable.
        /// </summary>
        internal static readonly Resolution Missing = new(One: null);
    }
}
