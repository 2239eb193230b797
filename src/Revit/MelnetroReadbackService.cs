using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Read back what this model actually holds: every Melnetro-styled Detail Line, in its
/// REAL drawing units.
///
/// Revit's API speaks decimal feet. One foot is not "a Revit unit" — it is 304.8 mm, and
/// the whole Melnetro chain is built on millimetres. So every coordinate this service
/// hands back has been converted to mm HERE, exactly once, at the seam where the feet
/// leave Revit.
/// </summary>
public static class MelnetroReadbackService
{
    /// <summary>The denominator of gross fractional inches — thirty-seconds.</summary>
    public const int FractionDenominator = 32;

    /// <summary>
    /// Read every Melnetro-styled Detail Line in the model, in mm, in one deterministic
    /// order — sorted by element id, since document order alone is not stable.
    /// </summary>
    public static List<MelnetroBaselineInfo> Read(Document doc)
    {
        var result = new List<MelnetroBaselineInfo>();
        foreach (var curve in CollectLineElements(doc))
        {
            // Curves whose line style is missing pass a null name to the style check.
            if (!MelnetroLineStyle.IsMelnetroStyleName(curve.LineStyle?.Name))
            {
                continue;
            }

            var geom = curve.GeometryCurve;
            if (geom is null)
            {
                Trace.TraceWarning(
                    $"[MelnetroReadbackService] Curve {curve.Id.Value} carries the Melnetro style " +
                    "but exposes no geometry — skipped.");
                continue;
            }

            // Only X and Y of each endpoint are kept, so any Z is dropped.
            var start = geom.GetEndPoint(0);
            var end = geom.GetEndPoint(1);

            result.Add(new MelnetroBaselineInfo(
                curve.Id.Value,
                new List<double> { MelnetroPlanMath.FtToMm(start.X), MelnetroPlanMath.FtToMm(start.Y) },
                new List<double> { MelnetroPlanMath.FtToMm(end.X), MelnetroPlanMath.FtToMm(end.Y) },
                MelnetroPlanMath.FtToMm(geom.Length),
                LengthDisplay(curve, geom.Length),
                OwnerViewName(doc, curve)));
        }

        // Sorting last makes the output order independent of the collector's order.
        result.Sort((x, y) => x.ElementId.CompareTo(y.ElementId));
        Trace.TraceInformation(
            $"[MelnetroReadbackService] '{doc.Title}': {result.Count} MFX-BM LINE baseline(s) read.");
        return result;
    }

    /// <summary>
    /// The Melnetro-styled curves owned by <paramref name="viewId"/>.
    /// </summary>
    public static List<CurveElement> MelnetroCurvesInView(Document doc, ElementId viewId)
        => CollectLineElements(doc)
            .Where(c => c.OwnerViewId == viewId && MelnetroLineStyle.IsMelnetroStyleName(c.LineStyle?.Name))
            .ToList();

    /// <summary>
    /// Every Detail-Line element in the model — the Lines category AND all of its
    /// subcategories. Detail curves can land on subcategories, and a Melnetro baseline
    /// could be on any of them; collecting against OST_Lines alone silently skips those.
    /// </summary>
    private static IEnumerable<CurveElement> CollectLineElements(Document doc)
    {
        var linesCategory = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        if (linesCategory is null)
        {
            // With no Lines category in the document, nothing is collected and Read returns an
            // empty list.
            return Array.Empty<CurveElement>();
        }

        var categoryIds = new List<ElementId> { linesCategory.Id };
        foreach (Category sub in linesCategory.SubCategories)
        {
            categoryIds.Add(sub.Id);
        }

        return new FilteredElementCollector(doc)
            .WherePasses(new ElementMulticategoryFilter(categoryIds))
            .WhereElementIsNotElementType()
            .OfType<CurveElement>();
    }

    /// <summary>The owner view's Name, or "" for a model curve (no owner).</summary>
    private static string OwnerViewName(Document doc, CurveElement curve)
    {
        // Model curves carry InvalidElementId as their owner view.
        if (curve.OwnerViewId == ElementId.InvalidElementId)
        {
            return "";
        }

        return (doc.GetElement(curve.OwnerViewId) as View)?.Name ?? "";
    }

    /// <summary>
    /// The gross length exactly as the user would read it — taken from the element's own
    /// Length parameter when it carries a value string, otherwise composed here to the
    /// 32nd of an inch.
    /// </summary>
    private static string LengthDisplay(CurveElement curve, double lengthFt)
    {
        // The parameter's value string follows the document's unit settings; the mm fallback runs
        // only when it is null or blank.
        var display = curve.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsValueString();
        return string.IsNullOrWhiteSpace(display)
            ? FormatFractionalInches(MelnetroPlanMath.FtToMm(lengthFt))
            : display;
    }

    /// <summary>
    /// Gross length → the string a person reads on the sheet, to the 32nd of an inch:
    /// 288 mm → 11 11/32", 1219.2 mm → 48", 1050 mm → 41 11/32". Pure millimetres in, with
    /// no Revit types; midpoints round away from zero.
    /// </summary>
    public static string FormatFractionalInches(double lengthMm)
    {
        // 25.4 mm per inch. For 288 mm: 11.3386 in × 32 = 362.83, rounded to 363 thirty-seconds,
        // giving 11 whole and 11 over.
        double inches = lengthMm / 25.4;
        // The sign is taken before rounding, and rounding works on the magnitude, so −x and x
        // format alike apart from the minus.
        string sign = inches < 0 ? "-" : "";
        long totalThirtySeconds = (long)Math.Round(
            Math.Abs(inches) * FractionDenominator, MidpointRounding.AwayFromZero);
        long whole = totalThirtySeconds / FractionDenominator;
        long numerator = totalThirtySeconds % FractionDenominator;
        if (numerator == 0)
        {
            return $"{sign}{whole}\"";
        }

        // Reduce the fraction — nobody reads 8/32".
        int den = FractionDenominator;
        // Because 32 is a power of two, halving stops once the numerator is odd: 8/32 → 4/16 → 2/8
        // → 1/4.
        while (numerator % 2 == 0 && den % 2 == 0)
        {
            numerator /= 2;
            den /= 2;
        }

        // Under one inch the whole part is left out, so the result reads 11/32" rather than 0
        // 11/32".
        return whole != 0 ? $"{sign}{whole} {numerator}/{den}\"" : $"{sign}{numerator}/{den}\"";
    }
}
