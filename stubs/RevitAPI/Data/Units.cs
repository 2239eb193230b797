// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A versioned Autodesk type id; == compares names and ignores the "-x.y.z" version.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>, IDisposable
    {
        public ForgeTypeId()
        {
            TypeId = string.Empty;
        }

        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? string.Empty;
        }

        public string TypeId { get; set; }

        public bool Empty() => string.IsNullOrEmpty(TypeId);

        public bool Equals(ForgeTypeId other) =>
            other is not null && string.Equals(Versionless(TypeId), Versionless(other.TypeId), StringComparison.Ordinal);
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Versionless(TypeId));
        /// <summary>
        /// Dispose does nothing in this stub, while Revit's ForgeTypeId releases the native object
        /// it wraps when disposed.
        /// </summary>
        public void Dispose() { }

        public static bool operator ==(ForgeTypeId source, ForgeTypeId target) =>
            source is null ? target is null : source.Equals(target);
        public static bool operator !=(ForgeTypeId source, ForgeTypeId target) => !(source == target);

        /// <summary>The id without its "-x.y.z" version suffix.</summary>
        internal static string Versionless(string typeId)
        {
            var dash = typeId.LastIndexOf('-');
            return dash > 0 && dash < typeId.Length - 1 && typeId.Skip(dash + 1).All(c => char.IsDigit(c) || c == '.')
                ? typeId.Substring(0, dash)
                : typeId;
        }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Angle => new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Currency => new ForgeTypeId("autodesk.spec.aec:currency-2.0.0");
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId Volume => new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");

        public static class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static class Reference
        {
            public static ForgeTypeId Material => new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
        }

        public static class Int
        {
            public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId CubicFeet => new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId FeetFractionalInches => new ForgeTypeId("autodesk.unit.unit:feetFractionalInches-1.0.0");
        public static ForgeTypeId FractionalInches => new ForgeTypeId("autodesk.unit.unit:fractionalInches-1.0.0");
        public static ForgeTypeId Inches => new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId Megapascals => new ForgeTypeId("autodesk.unit.unit:megapascals-1.0.1");
        public static ForgeTypeId SquareFeet => new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId UsSurveyFeet => new ForgeTypeId("autodesk.unit.unit:usSurveyFeet-1.0.0");
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Constraints => new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
        public static ForgeTypeId Construction => new ForgeTypeId("autodesk.parameter.group:construction-1.0.0");
        public static ForgeTypeId Data => new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId General => new ForgeTypeId("autodesk.parameter.group:general-1.0.0");
        public static ForgeTypeId Geometry => new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId IdentityData => new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Materials => new ForgeTypeId("autodesk.parameter.group:materials-1.0.0");
        public static ForgeTypeId Structural => new ForgeTypeId("autodesk.parameter.group:structural-1.0.0");
        public static ForgeTypeId Visibility => new ForgeTypeId("autodesk.parameter.group:visibility-1.0.0");
    }

    public enum DisplayUnit
    {
        IMPERIAL,
    }

    public enum RoundingMethod
    {
        Nearest,
    }

    public class FormatOptions : APIObject
    {
        private readonly ForgeTypeId _unitTypeId;

        public FormatOptions()
            : this(new ForgeTypeId())
        {
            UseDefault = true;
        }

        public FormatOptions(ForgeTypeId unitTypeId)
        {
            // A null unit becomes an empty id here, and nothing checks that the id names a unit;
            // Revit's constructor throws for a null or invalid unit instead.
            _unitTypeId = unitTypeId ?? new ForgeTypeId();
            Accuracy = UnitUtils.DefaultAccuracyOf(_unitTypeId);
        }

        public bool UseDefault { get; set; }
        /// <summary>The rounding step in the display unit (for fractional inches, a fraction of an inch).</summary>
        public double Accuracy { get; set; }
        public RoundingMethod RoundingMethod { get; set; }
        public bool SuppressTrailingZeros { get; set; }

        public ForgeTypeId GetUnitTypeId() => _unitTypeId;
    }

    /// <summary>A document's display units, one FormatOptions per spec (a new document's are imperial).</summary>
    public class Units : APIObject
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _formatOptions = new Dictionary<ForgeTypeId, FormatOptions>();

        /// <summary>
        /// This stub's Units can only be built inside the library and takes no unit system, and
        /// GetFormatOptions fills in imperial defaults on first use; Revit's public Units
        /// constructor takes a UnitSystem.
        /// </summary>
        internal Units()
        {
        }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (specTypeId == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The spec is null.");
            // A spec that is not measurable is stored here with an empty unit instead of being
            // rejected, whereas Revit throws an ArgumentException for such a spec.
            if (!_formatOptions.TryGetValue(specTypeId, out var options))
                _formatOptions[specTypeId] = options = new FormatOptions(UnitUtils.DefaultUnitFor(specTypeId));
            return options;
        }
    }

    public static class UnitUtils
    {
        private const string Length = "autodesk.spec.aec:length";
        private const string Area = "autodesk.spec.aec:area";
        private const string Volume = "autodesk.spec.aec:volume";
        private const string Angle = "autodesk.spec.aec:angle";
        private const string Number = "autodesk.spec.aec:number";
        private const string Stress = "autodesk.spec.aec.structural:stress";

        /// <summary>Unit id → (spec, factor to Revit's internal units, symbol shown after a formatted value).</summary>
        private static readonly Dictionary<string, (string Spec, double Factor, string Symbol)> KnownUnits =
            new Dictionary<string, (string, double, string)>
            {
                // Only the units listed here are known, so IsMeasurableSpec, IsValidUnit,
                // GetAllUnits, GetLabelForUnit and both conversions treat every other Revit unit
                // or spec, such as kilometers or force, as unknown, and conversion throws for it,
                // where Revit handles them.
                ["autodesk.unit.unit:feet-1.0.1"] = (Length, 1.0, "'"),
                ["autodesk.unit.unit:feetFractionalInches-1.0.0"] = (Length, 1.0, string.Empty),
                ["autodesk.unit.unit:usSurveyFeet-1.0.0"] = (Length, 1200.0 / 3937.0 / 0.3048, " USft"),
                ["autodesk.unit.unit:inches-1.0.1"] = (Length, 1.0 / 12.0, "\""),
                ["autodesk.unit.unit:fractionalInches-1.0.0"] = (Length, 1.0 / 12.0, "\""),
                ["autodesk.unit.unit:millimeters-1.0.1"] = (Length, 1.0 / 304.8, " mm"),
                ["autodesk.unit.unit:centimeters-1.0.1"] = (Length, 1.0 / 30.48, " cm"),
                ["autodesk.unit.unit:meters-1.0.1"] = (Length, 1.0 / 0.3048, " m"),
                ["autodesk.unit.unit:squareFeet-1.0.1"] = (Area, 1.0, " SF"),
                ["autodesk.unit.unit:squareInches-1.0.1"] = (Area, 1.0 / 144.0, " in²"),
                ["autodesk.unit.unit:squareMillimeters-1.0.1"] = (Area, 1.0 / (304.8 * 304.8), " mm²"),
                ["autodesk.unit.unit:squareCentimeters-1.0.1"] = (Area, 1.0 / (30.48 * 30.48), " cm²"),
                ["autodesk.unit.unit:squareMeters-1.0.1"] = (Area, 1.0 / (0.3048 * 0.3048), " m²"),
                ["autodesk.unit.unit:cubicFeet-1.0.1"] = (Volume, 1.0, " CF"),
                ["autodesk.unit.unit:cubicInches-1.0.1"] = (Volume, 1.0 / 1728.0, " in³"),
                ["autodesk.unit.unit:cubicMillimeters-1.0.1"] = (Volume, 1.0 / (304.8 * 304.8 * 304.8), " mm³"),
                ["autodesk.unit.unit:cubicCentimeters-1.0.1"] = (Volume, 1.0 / (30.48 * 30.48 * 30.48), " cm³"),
                ["autodesk.unit.unit:cubicMeters-1.0.1"] = (Volume, 1.0 / (0.3048 * 0.3048 * 0.3048), " m³"),
                ["autodesk.unit.unit:degrees-1.0.1"] = (Angle, Math.PI / 180.0, "°"),
                ["autodesk.unit.unit:radians-1.0.1"] = (Angle, 1.0, " rad"),
                ["autodesk.unit.unit:general-1.0.0"] = (Number, 1.0, string.Empty),
                // Internal stress is kg/(ft·s²): 1 MPa = 1e6 kg/(m·s²) = 304800 kg/(ft·s²).
                ["autodesk.unit.unit:megapascals-1.0.1"] = (Stress, 304800.0, " MPa"),
            };

        /// <summary>Converts a value in the unit to Revit's internal units; a unit that is not a measurable one throws, as in Revit.</summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * FactorOf(unitTypeId);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / FactorOf(unitTypeId);

        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) =>
            specTypeId is not null && KnownUnits.Values.Any(u => u.Spec == ForgeTypeId.Versionless(specTypeId.TypeId));

        public static bool IsValidUnit(ForgeTypeId specTypeId, ForgeTypeId unitTypeId) =>
            specTypeId is not null && Find(unitTypeId) is { } unit && unit.Spec == ForgeTypeId.Versionless(specTypeId.TypeId);

        public static IList<ForgeTypeId> GetAllUnits() => KnownUnits.Keys.Select(id => new ForgeTypeId(id)).ToList();

        /// <summary>The display unit a new document uses for a spec (imperial template); empty when not measurable.</summary>
        internal static ForgeTypeId DefaultUnitFor(ForgeTypeId specTypeId) =>
            ForgeTypeId.Versionless(specTypeId?.TypeId ?? string.Empty) switch
            {
                Length => UnitTypeId.FeetFractionalInches,
                Area => UnitTypeId.SquareFeet,
                Volume => UnitTypeId.CubicFeet,
                Angle => new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1"),
                Number => new ForgeTypeId("autodesk.unit.unit:general-1.0.0"),
                Stress => UnitTypeId.Megapascals,
                _ => new ForgeTypeId(),
            };

        /// <summary>A unit's default rounding step: 1/256" for fractional inches, whole millimetres, else hundredths.</summary>
        internal static double DefaultAccuracyOf(ForgeTypeId unitTypeId)
        {
            var name = ForgeTypeId.Versionless(unitTypeId?.TypeId ?? string.Empty);
            if (name.EndsWith("ractionalInches", StringComparison.Ordinal)) return 1.0 / 256.0;
            if (name.EndsWith(":millimeters", StringComparison.Ordinal)) return 1.0;
            if (name.EndsWith(":meters", StringComparison.Ordinal)) return 0.001;
            return 0.01;
        }

        internal static string SymbolOf(ForgeTypeId unitTypeId) => Find(unitTypeId)?.Symbol ?? string.Empty;

        private static (string Spec, double Factor, string Symbol)? Find(ForgeTypeId unitTypeId)
        {
            if (unitTypeId is null) return null;
            var name = ForgeTypeId.Versionless(unitTypeId.TypeId);
            foreach (var known in KnownUnits)
            {
                if (ForgeTypeId.Versionless(known.Key) == name) return known.Value;
            }
            return null;
        }

        private static double FactorOf(ForgeTypeId unitTypeId) =>
            Find(unitTypeId)?.Factor
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"'{unitTypeId?.TypeId}' is not a measurable unit.");
    }

    public static class UnitFormatUtils
    {
        /// <summary>
        /// A value in internal units as the document shows it: in the spec's display unit, rounded to
        /// its accuracy, with the unit's symbol; feet and fractional inches read like 5' - 3 1/2".
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            // The forEditing argument is ignored in this stub, unlike Revit, where it selects text
            // meant for editing rather than for display.
            if (units == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The units are null.");
            if (!UnitUtils.IsMeasurableSpec(specTypeId))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"'{specTypeId?.TypeId}' is not a measurable spec.");
            var options = units.GetFormatOptions(specTypeId);
            // Only Accuracy and SuppressTrailingZeros shape the text here, so RoundingMethod and
            // UseDefault make no difference, while Revit's formatting also applies options such as
            // the rounding method and digit grouping.
            return FormatIn(options.GetUnitTypeId(), value, options.Accuracy, options.SuppressTrailingZeros);
        }

        /// <summary>A parameter's value as the document shows it (Parameter.AsValueString), or null when the spec is not measurable.</summary>
        internal static string DisplayString(Document document, ForgeTypeId specTypeId, double value)
        {
            if (specTypeId == null || !UnitUtils.IsMeasurableSpec(specTypeId)) return null;
            var options = (document?.GetUnits() ?? new Units()).GetFormatOptions(specTypeId);
            return FormatIn(options.GetUnitTypeId(), value, options.Accuracy, options.SuppressTrailingZeros);
        }

        /// <summary>The display unit of a spec in the document (Parameter.GetUnitTypeId); empty when not measurable.</summary>
        internal static ForgeTypeId DisplayUnit(Document document, ForgeTypeId specTypeId) =>
            specTypeId == null || !UnitUtils.IsMeasurableSpec(specTypeId)
                ? new ForgeTypeId()
                : (document?.GetUnits() ?? new Units()).GetFormatOptions(specTypeId).GetUnitTypeId();

        /// <summary>Formats a value in internal units in one display unit.</summary>
        internal static string FormatIn(ForgeTypeId unitTypeId, double value, double accuracy, bool suppressTrailingZeros)
        {
            var name = ForgeTypeId.Versionless(unitTypeId?.TypeId ?? string.Empty);
            if (accuracy <= 0) accuracy = UnitUtils.DefaultAccuracyOf(unitTypeId);
            if (name.EndsWith(":feetFractionalInches", StringComparison.Ordinal))
                return FeetAndInches(value, accuracy);
            if (name.EndsWith(":fractionalInches", StringComparison.Ordinal))
                return FractionalInches(value * 12.0, accuracy) + "\"";
            var display = UnitUtils.ConvertFromInternalUnits(value, unitTypeId);
            var rounded = Math.Round(display / accuracy, MidpointRounding.AwayFromZero) * accuracy;
            int decimals = Math.Max(0, (int)Math.Ceiling(-Math.Log10(accuracy) - 1e-9));
            var format = decimals == 0 ? "0" : "0." + new string(suppressTrailingZeros ? '#' : '0', decimals);
            var text = rounded.ToString(format, CultureInfo.InvariantCulture);
            if (text == "-0") text = "0";
            return text + UnitUtils.SymbolOf(unitTypeId);
        }

        private static string FeetAndInches(double feet, double accuracy)
        {
            var sign = feet < 0 ? "-" : string.Empty;
            var steps = Math.Round(Math.Abs(feet) * 12.0 / accuracy, MidpointRounding.AwayFromZero);
            var inchesTotal = steps * accuracy;
            var whole = Math.Floor(inchesTotal / 12.0 + 1e-9);
            var inches = inchesTotal - whole * 12.0;
            if (steps == 0) sign = string.Empty;
            return $"{sign}{whole.ToString("0", CultureInfo.InvariantCulture)}' - {FractionalInches(inches, accuracy)}\"";
        }

        /// <summary>Inches as a whole number and a reduced fraction of the accuracy's denominator ("3 1/2").</summary>
        private static string FractionalInches(double inches, double accuracy)
        {
            var sign = inches < 0 ? "-" : string.Empty;
            long denominator = Math.Max(1, (long)Math.Round(1.0 / accuracy));
            long steps = (long)Math.Round(Math.Abs(inches) * denominator, MidpointRounding.AwayFromZero);
            long whole = steps / denominator;
            long numerator = steps % denominator;
            if (steps == 0) sign = string.Empty;
            if (numerator == 0) return sign + whole.ToString(CultureInfo.InvariantCulture);
            long d = denominator;
            for (long a = numerator, b = d; b != 0;)
            {
                (a, b) = (b, a % b);
                if (b == 0) { numerator /= a; d /= a; }
            }
            return whole == 0 ? $"{sign}{numerator}/{d}" : $"{sign}{whole} {numerator}/{d}";
        }
    }

    public static class LabelUtils
    {
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            ["autodesk.unit.unit:feetFractionalInches"] = "Feet and fractional inches",
            ["autodesk.unit.unit:usSurveyFeet"] = "US survey feet",
            ["autodesk.parameter.group:identityData"] = "Identity Data",
            ["autodesk.parameter.group:geometry"] = "Dimensions",
            ["autodesk.parameter.group:materials"] = "Materials and Finishes",
            ["autodesk.parameter.group:visibility"] = "Visibility",
        };

        /// <summary>The group's user-visible name; the empty group id is "Other", as in Revit.</summary>
        public static string GetLabelForGroup(ForgeTypeId groupTypeId) =>
            groupTypeId == null || groupTypeId.Empty() ? "Other" : LabelOf(groupTypeId, titleCase: true);

        /// <summary>The unit's user-visible name ("Millimeters", "Square meters").</summary>
        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            if (unitTypeId == null || unitTypeId.Empty() || !UnitUtils.GetAllUnits().Contains(unitTypeId))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"'{unitTypeId?.TypeId}' is not a unit.");
            return LabelOf(unitTypeId, titleCase: false);
        }

        /// <summary>The name part of a type id in words, e.g. "squareMeters" → "Square meters".</summary>
        private static string LabelOf(ForgeTypeId typeId, bool titleCase)
        {
            var name = ForgeTypeId.Versionless(typeId?.TypeId ?? string.Empty);
            if (Labels.TryGetValue(name, out var label)) return label;
            var words = System.Text.RegularExpressions.Regex.Replace(name.Substring(name.IndexOf(':') + 1), "(?<=[a-z])(?=[A-Z])", " ").Split(' ');
            for (int i = 0; i < words.Length; i++)
                words[i] = i == 0 || titleCase
                    ? char.ToUpperInvariant(words[i][0]) + words[i].Substring(1)
                    : words[i].ToLowerInvariant();
            return string.Join(" ", words);
        }
    }
}
