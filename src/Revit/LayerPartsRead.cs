using Autodesk.Revit.DB;
using DB = Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Serializes a laid-out stack into the `tool::read_layer_parts` result shape:
/// per layer its index, divided flag, shared joints (parent-frame (u,v)) and the
/// leaves' perimeter-height (u,v) extents with their sum identities. Pure shape
/// mapping, no RevitAPI. Joint dedupe is the caller's job (see <see cref="DistinctJoints"/>;
/// per-leaf <see cref="JointFeatures"/> polylines carry ends as Uv, not wall-element ids).
/// </summary>
internal static class LayerPartsRead
{
    /// <summary>A shared joint: its id and both end points in the parent frame.</summary>
    internal sealed record JointIn(string JointId, DivideWallLayerPlan.Uv Start, DivideWallLayerPlan.Uv End);

    /// <summary>Per-end offsettable seat state (the STUB_MINIMUMS handshake) for the
    /// vertical-family end faces that sit fully on a divider in exactly one frame.</summary>
    internal sealed record EndFaceIn(int FaceNormalU, double UFt, double OffsetFt, bool Offsettable);

    /// <summary>A member/sketch leaf. AreaSqFt is the payload name;
    /// EndFaces is the vertical-family per-end state — null for kinds it
    /// doesn't apply to, and omitted from the payload then (absent = "not determined").</summary>
    internal sealed record LeafIn(
        long ElementId,
        string? SyncId,
        string? FillId,
        DivideWallLayerPlan.Extent Extent,
        double AreaSqFt,
        double VolumeCuFt,
        bool Excluded,
        IReadOnlyList<EndFaceIn>? EndFaces = null,
        string Source = "geometry",
        string? StampFreshness = null,
        string? StampTakenUtc = null);

    /// <summary>One layer of a (possibly multi-layer promoted) stack.</summary>
    internal sealed record LayerIn(int LayerIndex, bool Divided, IReadOnlyList<JointIn> Joints,
        IReadOnlyList<LeafIn> Leaves, string? DivisionLost = null, double? DivisionDriftMaxFt = null);

    /// <summary>Keeps the first joint per id (ordinal); joints without an id are all kept.</summary>
    internal static List<JointIn> DistinctJoints(IEnumerable<JointIn> joints)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A null JointId never reaches seen.Add, so every id-less joint survives; HashSet.Add
        // returns false on a repeat id. Example: ids A, A, null, null yield A, null, null.
        return joints.Where(j => j.JointId == null || seen.Add(j.JointId)).ToList();
    }

    /// <summary>Adds the stamp state and the per-end offsettable seat state; end faces are omitted
    /// from the payload when null or empty.</summary>
    private static Dictionary<string, object?> WithEndFaces(Dictionary<string, object?> leaf, LeafIn x)
    {
        // For stamp-sourced leaves StampFreshness/StampTakenUtc pass through as protocol
        // values; an absent stamp omits stampFreshness/stampTakenUtc so pre-amendment consumers keep
        // working unchanged.
        if (x.Source == "stamp" && x.StampFreshness is string f)
        {
            // The "stamp" match is ordinal and case-sensitive. stampTakenUtc is written only
            // alongside stampFreshness, so a taken time without a freshness value is dropped.
            leaf["stampFreshness"] = f;
            if (x.StampTakenUtc is string t) leaf["stampTakenUtc"] = t;
        }
        // End faces are serialized only when populated, including faces
        // that are not offsettable.
        if (x.EndFaces is { Count: > 0 } faces)
        {
            // An empty list is treated like null: the key is omitted, never written as [], so
            // consumers read both as "not determined".
            leaf["endFaces"] = faces.Select(f => new Dictionary<string, object?>
            {
                ["faceNormalU"] = f.FaceNormalU,
                ["uFt"] = f.UFt,
                ["offsetFt"] = f.OffsetFt,
                ["offsettable"] = f.Offsettable,
            }).ToList();
        }
        return leaf;
    }

    /// <summary>
    /// Zero drift counts (drift &gt;= 0), so 0.0 still emits "references_moved". NaN, infinities,
    /// negatives, undivided layers and any non-empty divisionLost all leave both keys out. The
    /// check reads the layer rather than the row, so it does not depend on running after
    /// WithDivisionLost.
    /// </summary>
    private static Dictionary<string, object?> WithDivisionDrift(Dictionary<string, object?> row, LayerIn l)
    {
        // Additive disclosure - serialized only for a finite non-negative drift on a
        // divided layer (null = never attempted). Suppressed wholesale when divisionLost is set.
        if (l.DivisionDriftMaxFt is double drift && double.IsFinite(drift) && drift >= 0 && l.Divided &&
            string.IsNullOrEmpty(l.DivisionLost))
        {
            row["divisionDrift"] = "references_moved";
            row["divisionDriftMaxFt"] = drift;
        }
        return row;
    }

    private static Dictionary<string, object?> WithDivisionLost(Dictionary<string, object?> row, LayerIn l)
    {
        // Partial division loss is surfaced per layer. A divided=false beside a set
        // divisionLost is NOT the unsplit case; the unsplit case is divided:false AND divisionLost absent.
        if (l.DivisionLost is { Length: > 0 } lost) row["divisionLost"] = lost;
        return row;
    }

    /// <summary>
    /// Layers are sorted by LayerIndex and leaves by ElementId, so the payload order does not
    /// depend on input order. Joints keep their given order and are not deduplicated here.
    /// </summary>
    internal static List<Dictionary<string, object?>> Rows(IEnumerable<LayerIn> layers) =>
        layers.OrderBy(l => l.LayerIndex).Select(l => WithDivisionDrift(WithDivisionLost(new Dictionary<string, object?>
        {
            ["layerIndex"] = l.LayerIndex,
            ["divided"] = l.Divided,
            ["joints"] = l.Joints.Select(j => new Dictionary<string, object?>
            {
                ["jointId"] = j.JointId,
                ["start"] = Uv(j.Start),
                ["end"] = Uv(j.End),
            }).ToList(),
            ["leaves"] = l.Leaves.OrderBy(x => x.ElementId).Select(x => WithEndFaces(new Dictionary<string, object?>
            {
                ["elementId"] = x.ElementId,
                ["syncId"] = string.IsNullOrEmpty(x.SyncId) ? null : x.SyncId,
                ["fillId"] = string.IsNullOrEmpty(x.FillId) ? null : x.FillId,
                ["extent"] = new Dictionary<string, object?>
                {
                    ["uMin"] = x.Extent.UMin, ["uMax"] = x.Extent.UMax,
                    ["vMin"] = x.Extent.VMin, ["vMax"] = x.Extent.VMax,
                },
                ["areaSqFt"] = x.AreaSqFt,
                ["volumeCuFt"] = x.VolumeCuFt,
                ["excluded"] = x.Excluded,
                // layerSource tag: the leaf's source, published as producer metadata.
                ["layerSource"] = x.Source,
            }, x)).ToList(),
        }, l), l)).ToList();

    private static Dictionary<string, object?> Uv(DivideWallLayerPlan.Uv p) => new()
    {
        ["u"] = p.U, ["v"] = p.V,
    };
}
