/*
 * Records that define the camelCase JSON result of a wall-layer divide: counts of joint changes,
 * the changed pieces with their element ids, boundary extents per piece side, and two optional
 * blocks left out of output when null. The optional made block is built through DivideMade.Of,
 * which caps the part id list and fills in default readback counts when none are given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Result of <c>Divide.WallLayer</c>. Wire shape is camelCase with an additive,
/// nullable <see cref="Made"/> block. <c>Made</c> is omitted from the wire when null,
/// so an old-shape artifact (no <c>made</c> key) deserializes to <c>null</c>.
/// </summary>
public record DivideWallLayerResult(
    [property: JsonPropertyName("ownerRef")] string OwnerRef,
    [property: JsonPropertyName("layerIndex")] int LayerIndex,
    [property: JsonPropertyName("jointsMoved")] int JointsMoved,
    [property: JsonPropertyName("jointsAdded")] int JointsAdded,
    [property: JsonPropertyName("jointsRemoved")] int JointsRemoved,
    [property: JsonPropertyName("foreignJointsRemoved")] int ForeignJointsRemoved,
    [property: JsonPropertyName("recreated")] bool Recreated,
    [property: JsonPropertyName("piecesStamped")] int PiecesStamped,
    [property: JsonPropertyName("changedIds")] List<DividePieceElement> ChangedIds,
    [property: JsonPropertyName("boundaryExtents")] List<DivideBoundaryExtent> BoundaryExtents,
    [property: JsonPropertyName("excludedPartsKept")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? ExcludedPartsKept = null,
    [property: JsonPropertyName("made")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DivideMade? Made = null);

/// <summary>Optional Revit-geometry telemetry for a divide run (additive).</summary>
public record DivideMade(
    [property: JsonPropertyName("partCount")] int PartCount,
    [property: JsonPropertyName("partIds")] List<long> PartIds,
    [property: JsonPropertyName("partIdsTruncated")] bool PartIdsTruncated,
    [property: JsonPropertyName("makerIds")] List<long> MakerIds,
    [property: JsonPropertyName("readback")] DivideMadeReadback Readback)
{
    /// <summary>Cap on the <c>partIds</c> list (avoid a huge telemetry payload).</summary>
    public const int PartIdsCap = 1000;

    /// <summary>
    /// For 1500 parts, 3 makers and no readback, this gives PartCount 1500, the first 1000 ids,
    /// PartIdsTruncated true, all 3 maker ids and readback (1503, 0, 0, 0).
    /// </summary>
    public static DivideMade Of(IReadOnlyList<long>? parts, IReadOnlyList<long>? makers, DivideMadeReadback? readback = null)
    {
        // A null list counts as empty, so Of(null, null) yields PartCount 0, empty id lists and
        // readback (0, 0, 0, 0).
        IReadOnlyList<long> p = parts ?? System.Array.Empty<long>();
        IReadOnlyList<long> m = makers ?? System.Array.Empty<long>();
        // Truncation is a strict greater-than, so exactly 1000 parts are all kept and not flagged;
        // maker ids are never capped.
        return new DivideMade(
            PartCount: p.Count,
            PartIds: p.Take(PartIdsCap).ToList(),
            PartIdsTruncated: p.Count > PartIdsCap,
            MakerIds: m.ToList(),
            Readback: readback ?? new DivideMadeReadback(p.Count + m.Count, 0, 0, 0));
    }
}

/// <summary>Readback counts over a divide's parts + makers (additive).</summary>
public record DivideMadeReadback(
    [property: JsonPropertyName("n")] int N,
    [property: JsonPropertyName("sourceUidMatch")] int SourceUidMatch,
    [property: JsonPropertyName("hashPresent")] int HashPresent,
    [property: JsonPropertyName("userEdited")] int UserEdited);

/// <summary>
/// Pairs a piece id string with its Revit element id as a long; the result's ChangedIds list holds
/// these.
/// </summary>
public record DividePieceElement(
    [property: JsonPropertyName("pieceId")] string PieceId,
    [property: JsonPropertyName("elementId")] long ElementId);

/// <summary>
/// One entry per piece and named side, carrying the measured Actual value; the result's
/// BoundaryExtents list holds these.
/// </summary>
public record DivideBoundaryExtent(
    [property: JsonPropertyName("pieceId")] string PieceId,
    [property: JsonPropertyName("side")] string Side,
    [property: JsonPropertyName("actual")] double Actual);
