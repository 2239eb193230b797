/*
 * Reduces a Revit element to a short, comparable string so that callers can tell whether its model
 * state changed. Of picks a recipe by runtime type: part makers and family symbols gather their
 * own inputs, and other elements go through Capture and then Compute. Each Compute method builds a
 * text key with invariant-culture numbers and hashes it. Any Revit ApplicationException or
 * InvalidOperationException along the way gives an empty string (or a box-less fingerprint, which
 * also gives an empty string), so "" means the state could not be read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Revit;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using Element = Autodesk.Revit.DB.Element;
using FamilySymbol = Autodesk.Revit.DB.FamilySymbol;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Compresses one element's model-side state into a short, value-comparable
/// string. Three recipes exist, each tagged with its own version prefix:
///
/// - "h1" for ordinary elements: the bounding box quantized to a 1 mm-ish grid
///   (round(foot / 0.001)), the type id, the level id and the part-exclusion
///   flag (x0 / x1, x? where the element is not a part), joined by '|';
/// - "h1t" for family types: name, family, the header dimensions, product,
///   ply count and ply width;
/// - "h1m" for part makers: the sketch curves' endpoints keyed by joint mark,
///   plus the ids of the parts the maker produces.
///
/// The value is the version prefix, ':' and the first 12 bytes of
/// SHA-256(key) as lowercase hex. The formats are fixed; a change must bump
/// the version instead.
/// </summary>
internal static class AgentStateHash
{
    internal const string Version = "h1";
    internal const double QuantumFeet = 0.001;

    internal const string TypeVersion = "h1t";
    internal const double TypeQuantumFeet = 8.138020833333333e-05;

    internal const string MakerVersion = "h1m";
    internal const double MakerQuantumFeet = 0.0026041666666666665;

    /// <summary>
    /// Each of the six box coordinates is quantized, so a move smaller than half a quantum leaves
    /// the hash unchanged. For example, MinX 2.3456 ft becomes 2345.6 and rounds to 2346.
    /// </summary>
    internal static string Compute(Fingerprint f)
    {
        // Capture sets HasBox to false when there is no bounding box or the read fails, so those
        // elements all give "" rather than a hash of zeros.
        if (!f.HasBox)
        {
            return "";
        }

        var key = new StringBuilder();
        foreach (var value in new[] { f.MinX, f.MinY, f.MinZ, f.MaxX, f.MaxY, f.MaxZ })
        {
            key.Append(Quantize(value).ToString(CultureInfo.InvariantCulture)).Append('|');
        }

        // A null type or level id reaches this point as 0, as set in Capture.
        key.Append(f.TypeId.ToString(CultureInfo.InvariantCulture)).Append('|')
           .Append(f.LevelId.ToString(CultureInfo.InvariantCulture)).Append('|')
           .Append(f.PartExcluded switch
           {
               null => "x?",
               true => "x1",
               false => "x0",
           });

        // Convert.ToHexString writes uppercase, so the result is lowered; 12 bytes give 24 hex
        // characters after the prefix.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString()));
        return Version + ":" + Convert.ToHexString(digest, 0, 12).ToLowerInvariant();
    }

    /// <summary>
    /// Case order matters: a PartMaker or FamilySymbol never falls through to the bounding-box
    /// recipe.
    /// </summary>
    internal static string Of(Element element) => element switch
    {
        PartMaker maker => OfMaker(maker),
        FamilySymbol symbol => OfType(symbol),
        _ => Compute(Capture(element)),
    };

    internal static string ComputeType(TypeFingerprint f)
    {
        // Absent lengths become "~", so a missing dimension hashes differently from a zero one,
        // which would be "0".
        static string Len(double? feet) =>
            feet is double value
                ? ((long)Math.Round(value / TypeQuantumFeet, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture)
                : "~";

        // Name and family are required; without either the type gets no hash.
        if (string.IsNullOrEmpty(f.Name) || string.IsNullOrEmpty(f.Family))
        {
            return "";
        }

        // Each field carries a letter label, so a value cannot be mistaken for a neighbouring
        // field's value even when some are "~".
        var key = new StringBuilder()
            .Append("n=").Append(f.Name).Append('|')
            .Append("f=").Append(f.Family).Append('|')
            .Append("b=").Append(Len(f.BFt)).Append('|')
            .Append("d=").Append(Len(f.DFt)).Append('|')
            .Append("p=").Append(f.Product ?? "~").Append('|')
            .Append("k=").Append(f.Plies?.ToString(CultureInfo.InvariantCulture) ?? "~").Append('|')
            .Append("w=").Append(Len(f.PlyWidthFt));

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString()));
        return TypeVersion + ":" + Convert.ToHexString(digest, 0, 12).ToLowerInvariant();
    }

    internal static string OfType(FamilySymbol symbol)
    {
        try
        {
            return ComputeType(EngineeredHeaderTypes.Fingerprint(symbol));
        }
        catch (ApplicationException)
        {
            return "";
        }
        catch (InvalidOperationException)
        {
            return "";
        }
    }

    /// <summary>
    /// Callers may pass curves and part ids in any order: the key is built from sorted copies.
    /// </summary>
    internal static string ComputeMaker(IEnumerable<MakerCurve> curves, IEnumerable<long> partIds)
    {
        // The ordinal sort fixes the curve order. OrderBy is stable, so curves with the same key
        // keep their input order, and that order then affects the hash.
        var ordered = curves.OrderBy(c => c.Key, StringComparer.Ordinal).ToList();
        if (ordered.Count == 0)
        {
            return "";
        }

        var key = new StringBuilder();
        foreach (var curve in ordered)
        {
            key.Append(curve.Key).Append('=');
            foreach (var value in new[] { curve.X0, curve.Y0, curve.Z0, curve.X1, curve.Y1, curve.Z1 })
            {
                // Every coordinate ends with ',', and every curve ends with '|' after its six
                // values.
                key.Append(((long)Math.Round(value / MakerQuantumFeet, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture)).Append(',');
            }
            key.Append('|');
        }

        // Part ids are deduplicated and sorted numerically. With no parts the key ends in
        // "parts=", which still hashes.
        key.Append("parts=").Append(string.Join(",",
            partIds.Distinct().OrderBy(id => id).Select(id => id.ToString(CultureInfo.InvariantCulture))));

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString()));
        return MakerVersion + ":" + Convert.ToHexString(digest, 0, 12).ToLowerInvariant();
    }

    internal static string OfMaker(PartMaker maker)
    {
        try
        {
            var doc = maker.Document;
            var joints = DivideWallLayerService.ReadJointMap(maker);
            var curves = new List<MakerCurve>();

            // Ids that do not resolve to a ModelCurve, or whose GeometryCurve is null, are
            // skipped, so they add nothing to the key.
            foreach (var id in DivideWallLayerService.SketchCurveIds(doc, maker))
            {
                if (doc.GetElement(id) is not ModelCurve modelCurve)
                {
                    continue;
                }

                var geometry = modelCurve.GeometryCurve;
                if (geometry == null)
                {
                    continue;
                }

                var start = geometry.GetEndPoint(0);
                var end = geometry.GetEndPoint(1);
                // A curve with no joint mark is keyed by "~" plus its element id, for example
                // "~4512". This keeps it apart from marked curves and from other unmarked curves.
                var key = joints.TryGetValue(id.Value, out var mark)
                    ? mark
                    : "~" + id.Value.ToString(CultureInfo.InvariantCulture);

                curves.Add(new MakerCurve(key, start.X, start.Y, start.Z, end.X, end.Y, end.Z));
            }

            // Only dependent elements of class Part are collected; their ids feed the "parts="
            // section.
            var partIds = maker.GetDependentElements(new ElementClassFilter(typeof(Part)))
                .Select(id => id.Value);

            return ComputeMaker(curves, partIds);
        }
        catch (ApplicationException)
        {
            return "";
        }
        catch (InvalidOperationException)
        {
            return "";
        }
    }

    internal static Fingerprint Capture(Element element)
    {
        try
        {
            var box = element.get_BoundingBox(null);
            if (box == null)
            {
                // An element without a box returns an all-zero fingerprint with HasBox false,
                // which Compute turns into "".
                return new Fingerprint(0d, 0d, 0d, 0d, 0d, 0d, 0L, 0L, null, false);
            }

            // A null type id or level id is recorded as 0.
            var typeId = element.GetTypeId()?.Value ?? 0L;
            var levelId = element.LevelId?.Value ?? 0L;
            // Only Part elements carry a flag; every other element stays null and hashes as "x?".
            bool? partExcluded = element is Part part ? part.Excluded : null;

            return new Fingerprint(
                box.Min.X, box.Min.Y, box.Min.Z,
                box.Max.X, box.Max.Y, box.Max.Z,
                typeId, levelId, partExcluded, true);
        }
        catch (ApplicationException)
        {
            return new Fingerprint(0d, 0d, 0d, 0d, 0d, 0d, 0L, 0L, null, false);
        }
        catch (InvalidOperationException)
        {
            return new Fingerprint(0d, 0d, 0d, 0d, 0d, 0d, 0L, 0L, null, false);
        }
    }

    /// <summary>
    /// Midpoints round away from zero, so negative coordinates round symmetrically with positive
    /// ones.
    /// </summary>
    private static long Quantize(double feet) =>
        (long)Math.Round(feet / QuantumFeet, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Raw inputs of the "h1" recipe in feet. HasBox defaults to true, so only the failure paths in
    /// Capture set it to false.
    /// </summary>
    internal readonly record struct Fingerprint(
        double MinX,
        double MinY,
        double MinZ,
        double MaxX,
        double MaxY,
        double MaxZ,
        long TypeId,
        long LevelId,
        bool? PartExcluded,
        bool HasBox = true);

    /// <summary>
    /// Inputs of the "h1t" recipe. Nullable members stand for values that may be absent and are
    /// written as "~" in the key.
    /// </summary>
    internal readonly record struct TypeFingerprint(
        string Name,
        string Family,
        double? BFt,
        double? DFt,
        string Product,
        int? Plies,
        double? PlyWidthFt);

    /// <summary>
    /// One sketch curve of a part maker: its sort key and both endpoints, in feet.
    /// </summary>
    internal readonly record struct MakerCurve(
        string Key,
        double X0,
        double Y0,
        double Z0,
        double X1,
        double Y1,
        double Z1);
}
