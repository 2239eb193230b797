using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit
{
    public static class ColumnSymbolResolution
    {
        /// <summary>
        /// Lengths arrive in feet. One foot is exactly 304.8 mm, so 1 ft becomes 305 mm after
        /// rounding.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// Picks the family and type for a requested column. A family that is not loaded falls back to
        /// the first available family; a type that is not found is reported as needing a duplicate.
        public static Decision Resolve(
            string requestedFamily,
            string requestedType,
            IReadOnlyList<AvailableSymbol> available)
        {
            if (available == null || available.Count == 0)
                return new Decision(null, null, false, false,
                    "No structural column family is loaded in the model — load one "
                    + "(e.g. M_Concrete-Rectangular-Column) and re-export");

            // An empty or unmatched family name yields null here, and the first available symbol's
            // family is used instead, flagged by FamilyFallback.
            string familyPick = PickFamily(requestedFamily, available);
            bool familyFallback;
            if (familyPick != null)
            {
                familyFallback = false;
            }
            else
            {
                familyPick = available[0].FamilyName;
                familyFallback = true;
            }

            var typesOfFamily = new List<string>();
            foreach (AvailableSymbol s in available)
                if (s.FamilyName == familyPick) typesOfFamily.Add(s.TypeName);

            string typePick = null;
            if (!string.IsNullOrEmpty(requestedType))
            {
                // An exact match is tried before a case-insensitive one, so a differently cased
                // name never wins over an exact one. The model's own spelling is returned either
                // way.
                foreach (string t in typesOfFamily)
                    if (t == requestedType) { typePick = t; break; }
                if (typePick == null)
                    foreach (string t in typesOfFamily)
                        if (string.Equals(t, requestedType, StringComparison.OrdinalIgnoreCase)) { typePick = t; break; }
            }
            if (typePick != null)
                return new Decision(familyPick, typePick, false, familyFallback, null);

            // An unmatched requested type is kept as the name for the duplicate. With no requested
            // type, a duplicate is still asked for, named after the family's first type.
            string typeFallback = !string.IsNullOrEmpty(requestedType) ? requestedType
                : (typesOfFamily.Count > 0 ? typesOfFamily[0] : familyPick);
            return new Decision(familyPick, typeFallback, true, familyFallback, null);
        }

        private static string PickFamily(string requestedFamily, IReadOnlyList<AvailableSymbol> available)
        {
            // An empty request never matches, which makes Resolve fall back to the first family.
            if (string.IsNullOrEmpty(requestedFamily)) return null;
            foreach (AvailableSymbol s in available)
                if (s.FamilyName == requestedFamily) return s.FamilyName;
            foreach (AvailableSymbol s in available)
                if (string.Equals(s.FamilyName, requestedFamily, StringComparison.OrdinalIgnoreCase))
                    return s.FamilyName;
            return null;
        }

        /// <summary>
        /// DimensionParamCandidates and DescribeTriedParams both read these arrays, so the names
        /// tried and the names reported stay in step.
        /// </summary>
        public static readonly IReadOnlyList<string> RectWidthParamCandidates = new[] { "b", "Width", "Ancho", "Base", "bw" };
        public static readonly IReadOnlyList<string> RectDepthParamCandidates = new[] { "h", "Depth", "Peralte", "Altura", "d" };

        public static IReadOnlyList<string> DimensionParamCandidates(string shape)
        {
            if (string.Equals(shape, "rect", StringComparison.OrdinalIgnoreCase))
                return RectWidthParamCandidates.Concat(RectDepthParamCandidates).ToArray();
            if (string.Equals(shape, "circle", StringComparison.OrdinalIgnoreCase))
                return new[] { "b", "Diameter", "d" };
            // An unknown or null shape has no candidates rather than an error.
            return Array.Empty<string>();
        }

        public static string DescribeTriedParams(string shape)
        {
            if (string.Equals(shape, "rect", StringComparison.OrdinalIgnoreCase))
            {
                // For "rect" this gives "b/Width/Ancho/Base/bw × h/Depth/Peralte/Altura/d".
                return string.Join("/", RectWidthParamCandidates) + " × " + string.Join("/", RectDepthParamCandidates);
            }
            if (string.Equals(shape, "circle", StringComparison.OrdinalIgnoreCase))
                return string.Join("/", DimensionParamCandidates(shape));
            return "no candidate parameters for this shape";
        }

        /// A section is confirmed circular only when it has a diameter parameter and no rect pair.
        public static bool IsConfirmedCircularSection(bool hasRectPair, bool hasDiameterParam)
        {
            // A type with both a diameter and a rect pair is not confirmed circular.
            return hasDiameterParam && !hasRectPair;
        }

        /// Shape "circle" requested over a type that has a rect pair but no diameter parameter.
        public static bool IsCrossShapeCircleIntoRect(string shape, bool hasRectPair, bool hasDiameterParam)
        {
            return string.Equals(shape, "circle", StringComparison.OrdinalIgnoreCase)
                   && hasRectPair
                   && !hasDiameterParam;
        }

        /// Decide whether stamping the request label as Type Mark is safe.
        /// Duplicated symbols always get the label; any other symbol gets it only when it has no mark.
        public static bool ShouldStampTypeMark(string label, bool wasDuplicated, string existingTypeMark)
        {
            // A blank label is never stamped. On a symbol that was not duplicated, an existing
            // mark is kept.
            return !string.IsNullOrWhiteSpace(label) && (wasDuplicated || string.IsNullOrWhiteSpace(existingTypeMark));
        }

        /// Builds a type name from the label and the shape's dimensions in millimetres.
        /// Returns null when there is neither a usable dimension nor a label.
        public static string SynthesizeTypeName(
            string label,
            string shape,
            double? widthFt,
            double? depthFt,
            double? diameterFt)
        {
            string labelPart = string.IsNullOrWhiteSpace(label) ? "" : label.Trim() + " - ";
            // A null, zero or negative dimension skips the sized name and falls through to the
            // label. A 1 ft diameter with label "C1" gives "C1 - Ø305mm".
            if (string.Equals(shape, "circle", StringComparison.OrdinalIgnoreCase) && diameterFt is > 0)
            {
                int d = FeetToMm(diameterFt.Value);
                return $"{labelPart}Ø{d}mm";
            }
            if (string.Equals(shape, "rect", StringComparison.OrdinalIgnoreCase)
                && widthFt is > 0 && depthFt is > 0)
            {
                // Width 1 ft and depth 2 ft give "305x610mm", since 609.6 rounds to 610.
                return $"{labelPart}{FeetToMm(widthFt.Value)}x{FeetToMm(depthFt.Value)}mm";
            }
            if (!string.IsNullOrWhiteSpace(label)) return label.Trim(); // label alone names it
            return null;
        }

        /// <summary>
        /// Halves round up, so 2.5 mm becomes 3, not 2.
        /// </summary>
        private static int FeetToMm(double feet) => (int)Math.Round(feet * MmPerFoot, MidpointRounding.AwayFromZero);

        public readonly record struct AvailableSymbol(string FamilyName, string TypeName);

        /// <summary>
        /// Error is set only when nothing is loaded, and then both picks are null.
        /// </summary>
        public readonly record struct Decision(
            string FamilyPick,
            string TypePick,
            bool NeedsDuplicate,
            bool FamilyFallback,
            string Error);

    }
}
