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
        public static ForgeTypeId Data => new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId IdentityData => new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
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
        }

        public FormatOptions(ForgeTypeId unitTypeId)
        {
            _unitTypeId = unitTypeId;
        }

        public bool UseDefault { get; set; }
        public double Accuracy { get; set; }
        public RoundingMethod RoundingMethod { get; set; }
        public bool SuppressTrailingZeros { get; set; }

        public ForgeTypeId GetUnitTypeId() => _unitTypeId;
    }

    /// <summary>A document's display units, one FormatOptions per spec.</summary>
    public class Units : APIObject
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _formatOptions = new Dictionary<ForgeTypeId, FormatOptions>();

        internal Units()
        {
        }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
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
        private const string Stress = "autodesk.spec.aec.structural:stress";

        /// <summary>Unit id → (spec, factor to Revit's internal units).</summary>
        private static readonly Dictionary<string, (string Spec, double Factor)> KnownUnits =
            new Dictionary<string, (string, double)>
            {
                ["autodesk.unit.unit:feet-1.0.1"] = (Length, 1.0),
                ["autodesk.unit.unit:feetFractionalInches-1.0.0"] = (Length, 1.0),
                ["autodesk.unit.unit:usSurveyFeet-1.0.0"] = (Length, 1200.0 / 3937.0 / 0.3048),
                ["autodesk.unit.unit:inches-1.0.1"] = (Length, 1.0 / 12.0),
                ["autodesk.unit.unit:fractionalInches-1.0.0"] = (Length, 1.0 / 12.0),
                ["autodesk.unit.unit:millimeters-1.0.1"] = (Length, 1.0 / 304.8),
                ["autodesk.unit.unit:centimeters-1.0.1"] = (Length, 1.0 / 30.48),
                ["autodesk.unit.unit:meters-1.0.1"] = (Length, 1.0 / 0.3048),
                ["autodesk.unit.unit:squareFeet-1.0.1"] = (Area, 1.0),
                ["autodesk.unit.unit:squareInches-1.0.1"] = (Area, 1.0 / 144.0),
                ["autodesk.unit.unit:squareMillimeters-1.0.1"] = (Area, 1.0 / (304.8 * 304.8)),
                ["autodesk.unit.unit:squareCentimeters-1.0.1"] = (Area, 1.0 / (30.48 * 30.48)),
                ["autodesk.unit.unit:squareMeters-1.0.1"] = (Area, 1.0 / (0.3048 * 0.3048)),
                ["autodesk.unit.unit:cubicFeet-1.0.1"] = (Volume, 1.0),
                ["autodesk.unit.unit:cubicInches-1.0.1"] = (Volume, 1.0 / 1728.0),
                ["autodesk.unit.unit:cubicMillimeters-1.0.1"] = (Volume, 1.0 / (304.8 * 304.8 * 304.8)),
                ["autodesk.unit.unit:cubicCentimeters-1.0.1"] = (Volume, 1.0 / (30.48 * 30.48 * 30.48)),
                ["autodesk.unit.unit:cubicMeters-1.0.1"] = (Volume, 1.0 / (0.3048 * 0.3048 * 0.3048)),
                ["autodesk.unit.unit:degrees-1.0.1"] = (Angle, Math.PI / 180.0),
                ["autodesk.unit.unit:radians-1.0.1"] = (Angle, 1.0),
                // Internal stress is kg/(ft·s²): 1 MPa = 1e6 kg/(m·s²) = 304800 kg/(ft·s²).
                ["autodesk.unit.unit:megapascals-1.0.1"] = (Stress, 304800.0),
            };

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
                _ => new ForgeTypeId(),
            };

        private static (string Spec, double Factor)? Find(ForgeTypeId unitTypeId)
        {
            if (unitTypeId is null) return null;
            var name = ForgeTypeId.Versionless(unitTypeId.TypeId);
            foreach (var known in KnownUnits)
            {
                if (ForgeTypeId.Versionless(known.Key) == name) return known.Value;
            }
            return null;
        }

        private static double FactorOf(ForgeTypeId unitTypeId) => Find(unitTypeId)?.Factor ?? 1.0;
    }

    public static class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) =>
            UnitUtils.ConvertFromInternalUnits(value, units.GetFormatOptions(specTypeId).GetUnitTypeId())
                .ToString(CultureInfo.InvariantCulture);
    }

    public static class LabelUtils
    {
        public static string GetLabelForGroup(ForgeTypeId groupTypeId) => LabelOf(groupTypeId);

        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => LabelOf(unitTypeId);

        /// <summary>The name part of a type id, e.g. "identityData" for "autodesk.parameter.group:identityData-1.0.0".</summary>
        private static string LabelOf(ForgeTypeId typeId)
        {
            var name = ForgeTypeId.Versionless(typeId?.TypeId ?? string.Empty);
            return name.Substring(name.IndexOf(':') + 1);
        }
    }
}
