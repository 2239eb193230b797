/*
 * Turns a divide_wall_layer command into a validated, immutable row and builds the dictionaries
 * that explain why applying such a row failed. Parse checks the required fields first, then builds
 * the host frame, joints and pieces, and passes the joints and pieces to
 * DivideWallLayerPlan.Validate. Any problem becomes an ArgumentException prefixed with the command
 * name. The detail helpers share one shape, keyed by layerIndex, with nullable object values so
 * absent data can be left out or set to null.
 */
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Parse is the construction path shown here, and every row built through it has passed the frame
/// check and piece validation.
/// </summary>
internal sealed record DivideWallLayerRow(
    string OwnerRef,
    int LayerIndex,
    DivideWallLayerPlan.LayerFacts Check,
    DivideWallLayerPlan.HostFrame Frame,
    double GapFt,
    IReadOnlyList<DivideWallLayerPlan.Joint> Joints,
    IReadOnlyList<DivideWallLayerPlan.Piece> Pieces,
    bool ReplaceForeign,
    string? GenerationId)
{
    internal static DivideWallLayerRow Parse(ElementCommand cmd)
    {
        // The checks run in this order and stop at the first failure, so a command missing several
        // fields reports only the first one.
        if (string.IsNullOrWhiteSpace(cmd.OwnerRef))
            throw new ArgumentException("divide_wall_layer: ownerRef (the host wall's Sync ID) is required");
        if (cmd.LayerIndex == null) throw new ArgumentException("divide_wall_layer: layerIndex is required");
        if (cmd.LayerCheck == null) throw new ArgumentException("divide_wall_layer: layerCheck is required");
        if (cmd.Frame == null) throw new ArgumentException("divide_wall_layer: frame is required");
        if (cmd.GapFt == null) throw new ArgumentException("divide_wall_layer: gapFt is required");

        // Each frame point goes through PointV3, so a missing origin or axis fails under its own
        // name before frame.Problem judges the frame as a whole.
        var frame = new DivideWallLayerPlan.HostFrame(
            PointV3(cmd.Frame.Origin, "origin"),
            PointV3(cmd.Frame.UAxis, "uAxis"),
            PointV3(cmd.Frame.VAxis, "vAxis"));
        var frameProblem = frame.Problem();
        if (frameProblem != null) throw new ArgumentException($"divide_wall_layer: {frameProblem}");

        // A null joint list is treated as empty, and a missing joint id becomes "". A command with
        // no joints and no pieces still reaches Validate, with two empty lists.
        var joints = (cmd.Joints ?? new List<DivideJointSpec>()).Select(j =>
        {
            if (j.Start == null || j.End == null)
                throw new ArgumentException($"divide_wall_layer: joint '{j.JointId}' needs start and end");
            return new DivideWallLayerPlan.Joint(
                j.JointId ?? "", new DivideWallLayerPlan.Uv(j.Start.U, j.Start.V), new DivideWallLayerPlan.Uv(j.End.U, j.End.V));
        }).ToList();

        var pieces = (cmd.Pieces ?? new List<DividePieceSpec>()).Select(p =>
        {
            // A missing piece id becomes "" only after this check, so the error message shows the
            // raw id, which may be blank.
            if (p.Extent == null) throw new ArgumentException($"divide_wall_layer: piece '{p.PieceId}' needs an extent");
            return new DivideWallLayerPlan.Piece(
                p.PieceId ?? "", p.FillId, p.Label,
                new DivideWallLayerPlan.Extent(p.Extent.UMin, p.Extent.UMax, p.Extent.VMin, p.Extent.VMax),
                p.StockSize, p.Excluded);
        }).ToList();

        // Validate runs only after every joint and piece has been built, so a missing start, end
        // or extent is reported before any rule that compares pieces.
        var pieceProblem = DivideWallLayerPlan.Validate(cmd.LayerIndex.Value, cmd.GapFt.Value, joints, pieces);
        if (pieceProblem != null) throw new ArgumentException($"divide_wall_layer: {pieceProblem}");

        // ReplaceForeignJoints defaults to false when absent, and GenerationId passes through
        // unchanged and may be null. LayerCheck is copied into LayerFacts without any check of its
        // values here.
        return new DivideWallLayerRow(
            cmd.OwnerRef, cmd.LayerIndex.Value,
            new DivideWallLayerPlan.LayerFacts(cmd.LayerCheck.Function, cmd.LayerCheck.ThicknessFt, cmd.LayerCheck.MaterialName),
            frame, cmd.GapFt.Value, joints, pieces,
            cmd.ReplaceForeignJoints ?? false, cmd.GenerationId);
    }

    internal static DivideWallLayerPlan.V3 PointV3(Point3D? p, string name)
    {
        if (p == null) throw new ArgumentException($"divide_wall_layer: frame.{name} is missing");
        return new DivideWallLayerPlan.V3(p.X, p.Y, p.Z);
    }

    internal static Dictionary<string, object?> LayerMismatchDetail(
        int layerIndex, IReadOnlyList<string> mismatches, DivideWallLayerPlan.LayerFacts actual) => new()
    {
        ["layerIndex"] = layerIndex,
        ["mismatches"] = mismatches.ToList(),
        ["actual"] = new Dictionary<string, object?>
        {
            ["function"] = actual.Function,
            ["thicknessFt"] = actual.ThicknessFt,
            ["materialName"] = actual.MaterialName
        }
    };

    /// <summary>
    /// Reuses the mismatches/actual shape of LayerMismatchDetail, with "layerIndex" as the only
    /// mismatch and the layer count as the actual value, e.g. layerIndex 5 on a wall with 3 layers.
    /// </summary>
    internal static Dictionary<string, object?> LayerIndexMismatchDetail(int layerIndex, int layerCount) => new()
    {
        ["layerIndex"] = layerIndex,
        ["mismatches"] = new List<string> { "layerIndex" },
        ["actual"] = new Dictionary<string, object?> { ["layerCount"] = layerCount }
    };

    internal static Dictionary<string, object?> PartsMatchDetail(
        int layerIndex, DivideWallLayerPlan.MatchResult match, DivideWallLayerPlan.Extent? layerExtent)
    {
        var detail = new Dictionary<string, object?>
        {
            ["layerIndex"] = layerIndex,
            ["unmatchedParts"] = match.UnmatchedParts.ToList(),
            ["unmatchedPieces"] = match.UnmatchedPieces.ToList(),
            ["ambiguous"] = match.Ambiguous.Select(a =>
            {
                // Extents carry the numbers to fix the divergence.
                var d = new Dictionary<string, object?>
                {
                    ["elementIds"] = a.ElementIds.ToList(),
                    ["pieceIds"] = a.PieceIds.ToList()
                };
                // These keys are added only when the extents exist, so a reader sees them absent
                // rather than null.
                if (a.PartExtents != null) d["partExtents"] = a.PartExtents.Select(PartExtentWire).ToList();
                if (a.PieceExtents != null) d["pieceExtents"] = a.PieceExtents.Select(PieceExtentWire).ToList();
                return d;
            }).ToList()
        };
        if (match.UnmatchedPartExtents != null)
            detail["unmatchedPartExtents"] = match.UnmatchedPartExtents.Select(PartExtentWire).ToList();
        if (match.UnmatchedPieceExtents != null)
            detail["unmatchedPieceExtents"] = match.UnmatchedPieceExtents.Select(PieceExtentWire).ToList();
        // Unlike the extent lists, the layerExtent key is always present and holds null when no
        // layer extent is known.
        detail["layerExtent"] = layerExtent == null ? null : ExtentWire(layerExtent);
        return detail;
    }

    private static Dictionary<string, object?> ExtentWire(DivideWallLayerPlan.Extent e) => new()
    {
        ["uMin"] = e.UMin,
        ["uMax"] = e.UMax,
        ["vMin"] = e.VMin,
        ["vMax"] = e.VMax
    };

    /// <summary>
    /// Puts the element id and the four bounds side by side in one flat dictionary, instead of
    /// nesting the extent the way ExtentWire's output would be nested.
    /// </summary>
    private static Dictionary<string, object?> PartExtentWire(DivideWallLayerPlan.PartExtent p) =>
        new Dictionary<string, object?>
        {
            ["elementId"] = p.ElementId,
            ["uMin"] = p.Extent.UMin,
            ["uMax"] = p.Extent.UMax,
            ["vMin"] = p.Extent.VMin,
            ["vMax"] = p.Extent.VMax
        };

    private static Dictionary<string, object?> PieceExtentWire(DivideWallLayerPlan.PieceExtent p) =>
        new Dictionary<string, object?>
        {
            ["pieceId"] = p.PieceId,
            ["uMin"] = p.Extent.UMin,
            ["uMax"] = p.Extent.UMax,
            ["vMin"] = p.Extent.VMin,
            ["vMax"] = p.Extent.VMax
        };

    /// <summary>
    /// The part layer indices are deduplicated and sorted, so parts on layers 2, 0 and 2 give [0,
    /// 2].
    /// </summary>
    internal static Dictionary<string, object?> PartNotFoundDetail(
        long hostId, int layerIndex, IEnumerable<int> partLayerIndices, int layerCount) => new()
    {
        ["hostId"] = hostId,
        ["layerIndex"] = layerIndex,
        ["partLayerIndices"] = partLayerIndices.Distinct().OrderBy(x => x).ToList(),
        ["layerCount"] = layerCount
    };

    /// <summary>The same detail, plus — when enough parts could be enumerated to trust
    /// their layer mapping — the parts' geometry. `parts` is omitted when the
    /// enumeration likely missed parts (see <see cref="PartInstrument.CanReport"/>):
    /// half a picture of things left in the model is worse than none.</summary>
    internal static Dictionary<string, object?> PartNotFoundDetail(
        long hostId, int layerIndex, IReadOnlyList<PartInstrument.PartInfo> parts, int layerCount)
    {
        // OfType<int> drops parts whose LayerIndex is null. Those parts count toward partCount and
        // appear in parts, but not in partLayerIndices.
        var detail = PartNotFoundDetail(
            hostId, layerIndex,
            parts.Select(p => p.LayerIndex).OfType<int>(), layerCount);
        if (!PartInstrument.CanReport(parts)) return detail;
        detail["partCount"] = parts.Count;
        detail["parts"] = parts.Select(PartInstrument.ToWire).ToList();
        return detail;
    }

    internal static Dictionary<string, object?> DuplicateSyncIdDetail(int layerIndex, string syncId) => new()
    {
        ["layerIndex"] = layerIndex,
        ["syncId"] = syncId
    };

    internal static Dictionary<string, object?> ForeignJointsDetail(int layerIndex, int foreignJointCount) => new()
    {
        ["layerIndex"] = layerIndex,
        ["foreignJointCount"] = foreignJointCount
    };
}
