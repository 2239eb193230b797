using System.Globalization;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure rendering of the per-wall layer telemetry, kept free of Revit so the
/// format and range logic can be pinned by the contract test rather than
/// asserted by eye in a journal.
/// </summary>
/// <remarks>
/// <para>
/// <c>layer_area_undercovers</c> counts outside-perimeter UNMATCHED walling in
/// square feet, which cannot say whether the fix is one wall with one bad part
/// or several. A one-sided undercover is by construction on the pass-1 ray, so
/// a pass-2 fix that never runs on it proves nothing; these records identify the
/// parts instead, and carry the two geometries the window search actually
/// compared.
/// </para>
/// <para>
/// <see cref="Line"/> is domain-neutral for the same reason
/// <c>StructuralLayeredWallTypeService.AuditLine</c> is: the embedded-part
/// audit's <c>material</c> field failed serialization on every live wall and
/// lost the one value that would have named the culprit.
/// </para>
/// </remarks>
internal static class UnmatchedPartLog
{
    /// <summary>
    /// Every line starts with evt= and this value, so renaming it changes the key each record is
    /// found by.
    /// </summary>
    internal const string Event = "layer_parts_unmatched";

    /// <summary>
    /// One unmatched-part line. <paramref name="layerWidthsFt"/> is
    /// the assembly's structural widths in exterior->interior order, the same
    /// frame <paramref name="offsetFromExteriorFt"/> is measured in.
    /// </summary>
    internal static string Line(
        long wallId,
        long partId,
        double? normalWidthFt,
        double? offsetFromExteriorFt,
        bool excluded,
        string? layerFunction,
        IReadOnlyList<double> layerWidthsFt,
        (double Min, double Max)? wallAlongNormal,
        (double Min, double Max)? partAlongNormal)
        => $"evt={Event} wall={wallId} part={partId} width={Num(normalWidthFt)} offset={Num(offsetFromExteriorFt)} " +
           $"excluded={(excluded ? "true" : "false")} function={layerFunction ?? "null"} " +
           $"layerWidths=[{string.Join(",", layerWidthsFt.Select(w => Num(w)))}] " +
           $"wallAlong={Range(wallAlongNormal)} partAlong={Range(partAlongNormal)}";

    /// <summary>Min/max of a set in feet, or <c>null</c> for an empty one.</summary>
    internal static (double Min, double Max)? RangeOf(IReadOnlyCollection<double> values)
        => values.Count == 0 ? null : (values.Min(), values.Max());

    /// <summary>
    /// The parts worth logging out of <paramref name="unmatched"/>, widest first.
    /// A wall's full set can run to two hundred parts, so the log is capped; the
    /// structural ones always win the cap because they are the ones a layer
    /// assignment exists to explain.
    /// </summary>
    internal static (List<PartInstrument.PartInfo> Shown, int Elided) Select(
        IReadOnlyList<PartInstrument.PartInfo> unmatched,
        int cap)
    {
        // Structural parts sort ABOVE missing function metadata. Where a wall's
        // types carry no CompoundStructureLayer.Function at all every part
        // reads null, and a flat width sort would let one non-structural part
        // out-rank a genuine structural layer and put the evidence being
        // collected off the cap. ToList forces each order where it is consumed.
        bool Structural(PartInstrument.PartInfo p) =>
            string.Equals(p.LayerFunction, "Structure",
                          StringComparison.OrdinalIgnoreCase);

        // A missing width sorts as -1, below any real width, so parts without a normal width land
        // at the end of their group.
        var structural = unmatched.Where(Structural).OrderByDescending(p => p.NormalWidthFt ?? -1).ToList();
        var rest = unmatched.Where(p => !Structural(p)).OrderByDescending(p => p.NormalWidthFt ?? -1).ToList();
        // Only the non-structural parts are limited by cap; every structural part is kept. With 3
        // structural and 10 others at cap 4, Shown holds 7 and Elided is 6.
        var shown = structural.Concat(rest.Take(cap)).ToList();

        // Elided is whatever was not shown, so Shown.Count + Elided always equals unmatched.Count.
        return (shown, unmatched.Count - shown.Count);
    }

    /// <summary>
    /// Example: (0.5, 1.25) renders as "[0.5000000,1.2500000]". A missing range renders as null,
    /// never as an empty bracket.
    /// </summary>
    private static string Range((double Min, double Max)? r)
        => r is (var min, var max) ? $"[{Num(min)},{Num(max)}]" : "null";

    /// <summary>
    /// Fixed seven places, invariant culture: these lines are diffed and parsed,
    /// so a locale's decimal separator would make the same geometry compare
    /// unequal across machines.
    /// </summary>
    private static string Num(double? value)
        => value is { } v ? v.ToString("0.0000000", CultureInfo.InvariantCulture) : "null";
}
