using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The PURE spec behind the <c>read_connectors</c> verb: where the requested elements' connectors sit, which way they
/// face, and which other elements they connect to.
/// <para>
/// One parameter, <c>elementIds</c> — no <c>viewId</c>: the connector manager needs no view.
/// </para>
/// </summary>
internal static class ReadConnectorsPlan
{
    internal const string VerbName = "read_connectors";

    /// <summary>The most ids one call may carry.</summary>
    internal const int MaxIds = 200;

    /// <summary>Millimetres are the wire contract; Revit speaks feet.</summary>
    internal const double MmPerFoot = 304.8;

    // ---- Phase 1 of 2: read the request off the wire (deliver-time) ----

    internal sealed record Parsed(List<long>? Ids, FamilyEditPlan.FlexArgFailure? Failure);

    /// <summary>
    /// The <c>elementIds</c> array: a non-empty JSON array of element ids, at most <see cref="MaxIds"/>. Every refusal is a
    /// distinct code so the retry tells the agent WHICH fix to make. Duplicate ids are dropped, first occurrence kept.
    /// </summary>
    internal static Parsed Parse(JsonNode node)
    {
        // Each refusal returns before any id is read, so the agent gets one code to act on. Length
        // is checked before elements, so an oversized array is refused without scanning it.
        if (node["elementIds"] is not JsonArray arr)
            return Fail(new("elementIds", "missing", $"{VerbName} requires 'elementIds': an array of element ids."));
        if (arr.Count == 0)
            return Fail(new("elementIds", "empty", $"{VerbName}: 'elementIds' is empty."));
        if (arr.Count > MaxIds)
            return Fail(new("elementIds", "too_many", $"{VerbName} accepts at most {MaxIds} ids per call.", MaxIds, arr.Count));

        // The set only detects repeats. The list keeps the kept ids in request order, so [5, 3, 5]
        // parses as [5, 3].
        var ids = new HashSet<long>();
        var dropped = new List<long>();
        for (var i = 0; i < arr.Count; i++)
        {
            // Any element that is not an integral number fails the whole request and reports its
            // index, e.g. 1.5 or "5" at position 2 gives elementIds[2]. Ids before it are not
            // returned.
            if (arr[i] is not JsonValue val || !val.TryGetValue<long>(out var id))
                return Fail(new($"elementIds[{i}]", "not_a_number", $"elementIds[{i}] must be an element id (an integer)."));
            // Add is false for an id already seen, so only its first occurrence is kept.
            if (ids.Add(id))
                dropped.Add(id);
        }
        return new Parsed(dropped, null);
    }

    // ---- Phase 2 of 2: the pure shape (unit-proven with no host) ----

    /// <summary>One connector on the face of an element.
    /// <paramref name="OriginFt"/> and <paramref name="DirectionFt"/> are native feet, straight off <c>Connector.Origin</c>
    /// and the basis of <c>Connector.CoordinateSystem</c> — converting to mm is the one place that happens, in
    /// <see cref="Shape"/> alone; <paramref name="Refs"/> is the raw <c>AllRefs</c> facts, unfiltered — see
    /// <see cref="Neighbours"/>, which owns the exclusion rule.</summary>
    internal sealed record Connector(int Index, string Domain, bool Connected, double[]? OriginFt, double[]? DirectionFt, IReadOnlyList<Ref> Refs);

    /// <summary>One <c>AllRefs</c> entry with an owner: who it belongs to, whether it is a logical connector, and whether
    /// the owner is an MEP system.</summary>
    internal sealed record Ref(long OwnerId, bool Logical, bool OwnerIsSystem);

    /// <summary>One located element. <paramref name="VerticesFt"/> is non-null for a wire alone: where the cable actually
    /// runs.</summary>
    internal sealed record Element(long Id, IReadOnlyList<Connector> Connectors, IReadOnlyList<double[]>? VerticesFt);

    /// <summary>The distinct element ids the peer comes from — logical edges, self-loops on one element, and MEP systems
    /// all contribute none; duplicates fold in id order.</summary>
    internal static List<long> Neighbours(long selfId, IEnumerable<Ref> refs) =>
        refs.Where(r => !r.Logical && !r.OwnerIsSystem && r.OwnerId != selfId)
            .Select(r => r.OwnerId)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

    /// <summary>Feet to millimetres, rounded to a tenth.</summary>
    internal static double[] Mm(double[] ft) =>
        ft.Select(v => Math.Round(v * MmPerFoot, 1)).ToArray();

    /// <summary>The vector unit-normalised to 4dp, so a Revit <c>Transform.Identity</c> basis reads back as exactly
    /// (0, 0, 1). Null for a zero vector: never a divide-by-zero, and never a fabricated axis from a defective coordinate
    /// system.</summary>
    internal static double[]? Unit(double[] v)
    {
        // Worked example: (3, 0, 4) has length 5 and reads back as (0.6, 0, 0.8). (0, 0, 2) reads
        // back as (0, 0, 1).
        var length = Math.Sqrt(v.Sum(c => c * c));
        return length < 1e-12 ? null : v.Select(c => Math.Round(c / length, 4) + 0.0).ToArray(); // + 0.0 turns -0 into 0
    }

    /// <summary>The agent-visible contract, in MILLIMETRES: one entry per resolved element (connectors sorted by index, so
    /// the wire is stable), plus ids Revit does not hold at all (<c>missing</c>) and ids it holds but that carry no
    /// connector manager (<c>noConnectors</c>). Keeping them apart from <c>elements</c> stops a sparse list being mistaken
    /// for the whole answer.
    /// Keys: element <c>elementId</c>, <c>connectors</c> [<c>index</c>, <c>domain</c> (<c>Domain.ToString()</c>),
    /// <c>connected</c>, <c>originMm</c> (omitted when null), <c>direction</c> — always a UNIT vector, omitted for a missing
    /// or zero basis — and <c>connectedElementIds</c> (logical refs, self-loops, and MEP systems excluded)], <c>vertices</c>
    /// (mm; a wire alone, else omitted).</summary>
    internal static Dictionary<string, object?> Shape(
        IReadOnlyList<Element> elements, IReadOnlyList<long> noConnectors, IReadOnlyList<long> missing) =>
        new()
        {
            ["elements"] = elements.Select(e =>
            {
                // Connectors are ordered by Index here, so the output order does not depend on how
                // Revit enumerates its set.
                var row = new Dictionary<string, object?>
                {
                    ["elementId"] = e.Id,
                    ["connectors"] = e.Connectors.OrderBy(c => c.Index).Select(c => ConnectorRow(e.Id, c)).ToList(),
                };
                // Vertices are emitted only when the element supplied a list. A non-null empty
                // list still emits an empty array.
                if (e.VerticesFt is { } vs)
                    row["vertices"] = vs.Select(Mm).ToList();
                return row;
            }).ToList(),
            ["noConnectors"] = noConnectors,
            ["missing"] = missing,
        };

    private static Dictionary<string, object?> ConnectorRow(long selfId, Connector c)
    {
        var row = new Dictionary<string, object?>
        {
            ["index"] = c.Index,
            ["domain"] = c.Domain,
            ["connected"] = c.Connected,
        };
        // A null origin drops the key entirely, so absence is never read as the point (0, 0, 0).
        // Worked example: 1 ft gives 304.8 mm, and 0.5 ft gives 152.4 mm.
        if (c.OriginFt is { } origin)
            row["originMm"] = Mm(origin);
        // A zero basis passes the null check but Unit turns it into null, so the key is dropped
        // instead of carrying a made-up axis.
        if (c.DirectionFt is { } dir && Unit(dir) is { } u)
            row["direction"] = u;
        row["connectedElementIds"] = Neighbours(selfId, c.Refs);
        return row;
    }

    /// <summary>
    /// Ids is null whenever Failure is set. Callers must test Failure before using Ids.
    /// </summary>
    private static Parsed Fail(FamilyEditPlan.FlexArgFailure failure) => new(null, failure);
}
