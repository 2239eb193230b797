using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure logic behind the per-Part report: projecting points along the Wall
/// normal, measuring each Part's extents, rendering the geometry diagnostic
/// line, and shaping a Part for the wire. No Revit API calls live here.
/// </summary>
internal static class PartInstrument
{
    /// <summary>
    /// Decimal places for a length rendered into event text.
    /// </summary>
    private const int Places = 7;

    /// <summary>
    /// Per-element geometry summary of the Part instrument, one event per Part in
    /// a pass.
    /// </summary>
    internal const string GeometryEvent = "part_geometry_diag";

    /// <summary>
    /// One Part of a Wall: its element, its Layer data, and where it sits along
    /// the Wall's normal when its geometry could be measured.
    /// </summary>
    internal sealed record PartInfo(
        long ElementId,
        int? LayerIndex,
        double? LayerWidthFt,
        int LayerFunctionRaw,
        string? LayerFunction,
        long? MaterialId,
        double? NormalWidthFt,
        double? OffsetFromExteriorFt);

    /// <summary>
    /// The scalar projection of a point onto an axis.
    /// </summary>
    /// <returns>
    /// The point dotted with the axis.
    /// </returns>
    internal static double Along(double x, double y, double z,
        double nx, double ny, double nz) => (x * nx) + (y * ny) + (z * nz);

    /// <summary>
    /// How wide a Part is along the Wall normal and how far its outer side lies
    /// from the Wall's exterior face.
    /// </summary>
    /// <param name="wallAlongNormal">
    /// Each Wall face dotted with the wall normal.
    /// </param>
    /// <param name="partAlongNormal">
    /// Each Part solid vertex dotted with the wall normal.
    /// </param>
    /// <returns>
    /// Both widths, or nulls when either list was empty.
    /// </returns>
    internal static (double? NormalWidthFt, double? OffsetFromExteriorFt) Extents(
        IReadOnlyCollection<double> wallAlongNormal,
        IReadOnlyCollection<double> partAlongNormal)
    {
        // Both lists must be non-empty, because Max and Min throw on an empty sequence. A Part
        // whose solids give no vertices therefore gets no extents at all, rather than one extent
        // without the other.
        if (wallAlongNormal.Count == 0 || partAlongNormal.Count == 0)
        {
            return (null, null);
        }

        // The exterior face is taken as the Wall's largest projection, and a Part's outer side as
        // its own largest one, so partMax serves both results. Example: Wall faces at 0.0 and
        // 0.75, Part vertices from 0.5 to 0.75, gives width 0.25 and offset 0.0.
        double partMax = partAlongNormal.Max();

        // Both values pass through Round, so a Part flush with the exterior renders offset 0,
        // never -0. Tiny float noise is also trimmed before the values are compared with Layer
        // widths.
        return (
            Round(partMax - partAlongNormal.Min()),
            Round(wallAlongNormal.Max() - partMax));
    }

    /// <summary>
    /// Whether the Parts can be told apart: true when every Part either carries
    /// its own Layer index or yields both extents.
    /// </summary>
    /// <param name="parts">
    /// Every Part the wall carries.
    /// </param>
    /// <returns>
    /// Whether none of the Parts has unreadable geometry.
    /// </returns>
    internal static bool CanReport(IReadOnlyList<PartInfo> parts)
        => parts.All(p => p is { LayerIndex: not null } || p is { NormalWidthFt: not null, OffsetFromExteriorFt: not null });

    /// <summary>
    /// One event line for one Part's geometry: whether its geometry is present,
    /// how many solids it carries, how many of those have edges, the instance
    /// and edge counts, the rounded volume, and whether the Part is excluded.
    /// </summary>
    /// <returns>
    /// The single line.
    /// </returns>
    internal static string GeometryLine(
        long wallId,
        long partId,
        bool geometryNull,
        int solids,
        int solidsWithEdges,
        int instances,
        int edges,
        double volumeFt3,
        bool excluded)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"evt={GeometryEvent} wall={wallId} part={partId} geometry={(geometryNull ? "null" : "present")} solids={solids} solidsWithEdges={solidsWithEdges} "
            + $"instances={instances} edges={edges} volumeFt3={Round(volumeFt3)} "
            + $"excluded={(excluded ? "true" : "false")}");

    /// <summary>
    /// The Parts whose geometry yielded no normal width or no offset from the
    /// exterior.
    /// </summary>
    internal static IReadOnlyList<PartInfo> NullExtentParts(IReadOnlyList<PartInfo> parts)
        => parts.Where(p => p.NormalWidthFt is null || p.OffsetFromExteriorFt is null).ToList();

    /// <summary>
    /// One Part in its wire shape: the element, its Layer index, width and
    /// function, its material, and the measured extents.
    /// </summary>
    /// <param name="part">
    /// The gathered part; its Layer index must be set.
    /// </param>
    /// <returns>
    /// The wire-shaped part.
    /// </returns>
    internal static Dictionary<string, object?> ToWire(PartInfo part) => new()
    {
        ["elementId"] = part.ElementId,
        ["layerIndex"] = part.LayerIndex.Value,
        ["layerWidthFt"] = part.LayerWidthFt,
        ["layerFunctionRaw"] = part.LayerFunctionRaw,
        ["layerFunction"] = NullIfEmpty(part.LayerFunction),
        ["materialId"] = part.MaterialId,
        ["normalWidthFt"] = part.NormalWidthFt,
        ["offsetFromExteriorFt"] = part.OffsetFromExteriorFt,
    };

/// <summary>
/// Narrows an empty Layer function string to absent.
/// </summary>
/// <param name="text">
/// The text, which may be empty.
/// </param>
/// <returns>
/// The text, or null when it is empty.
/// </returns>
internal static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>
    /// Rounds to the wire's decimal place count. Adding positive zero between
    /// rounding and return clears a negative zero the rounding produced, so the
    /// rendered text never reads "-0".
    /// </summary>
    /// <param name="value">
    /// The value.
    /// </param>
    /// <returns>
    /// It, rounded.
    /// </returns>
    private static double Round(double value) => Math.Round(value, Places) + 0.0;
}
