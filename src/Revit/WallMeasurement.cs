using System.Collections.Generic;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure derivation of a wall's measurement outcome from values already extracted out
/// of the Revit API. The command maps Revit parameters, elements and materials onto
/// these inputs; each decline carries a named reason.
/// </summary>
internal static class WallMeasurement
{
    /// <summary>
    /// These strings are the reasons written into Unavailable fields; renaming one changes the
    /// reported value.
    /// </summary>
    internal const string HeightParameterMissing = "height_parameter_missing";
    internal const string HeightNotPositive = "height_not_positive";
    internal const string BaseLevelUnresolved = "base_level_unresolved";
    internal const string BaseOffsetMissing = "base_offset_missing";
    internal const string NoCompoundStructure = "no_compound_structure";
    internal const string WidthReadFailed = "width_read_failed";
    internal const string FunctionCodeUnknown = "function_code_unknown";

    /// <summary>
    /// Wall function type codes and their names. Only Exterior counts as a weather barrier.
    /// </summary>
    internal static readonly IReadOnlyDictionary<int, string> WallFunctions =
        new Dictionary<int, string>
        {
            [0] = "Interior",
            [1] = "Exterior",
            [2] = "Foundation",
            [3] = "Retaining",
            [4] = "Soffit",
            [5] = "Coreshaft"
        };

    /// <summary>
    /// Named function and its weather-barrier verdict for a recorded type code.
    /// An unrecorded code is a named decline, not a quiet default.
    /// </summary>
    internal static (string? Name, bool IsWeatherBarrier, string? Unavailable) Function(int typeFunctionCode)
    {
        // A code outside the table never defaults to Interior; it reports no name and no weather
        // barrier.
        if (!WallFunctions.TryGetValue(typeFunctionCode, out var name))
            return (null, false, FunctionCodeUnknown);

        // Only code 1 (Exterior) is a weather barrier; Foundation and Retaining are not.
        return (name, typeFunctionCode == 1, null);
    }

    /// <summary>
    /// Unconnected height. A present parameter that reads non-finite or non-positive
    /// is a decline, not a zero: height is the quantity every downstream take-off
    /// multiplies with.
    /// </summary>
    internal static (double? HeightFt, string? Unavailable) Height(double? unconnectedHeightRead)
    {
        if (unconnectedHeightRead is not { } value)
            return (null, HeightParameterMissing);

        // NaN, infinities, zero and negatives all decline. Example: 0 gives height_not_positive,
        // 9.5 passes unchanged.
        return double.IsFinite(value) && value > 0
            ? (value, null)
            : (null, HeightNotPositive);
    }

    /// <summary>
    /// Absolute base elevation = base level's elevation + base offset. A missing or
    /// non-finite base level or offset is a named decline.
    /// </summary>
    internal static (double? BaseElevationFt, string? Unavailable) BaseElevation(
        double? baseLevelElevation,
        double? baseOffset)
    {
        // The level is checked first, so when both inputs are missing the level reason is the one
        // reported.
        if (baseLevelElevation is not { } elevation || !double.IsFinite(elevation))
            return (null, BaseLevelUnresolved);
        if (baseOffset is not { } offset || !double.IsFinite(offset))
            return (null, BaseOffsetMissing);
        return (elevation + offset, null);
    }

    /// <summary>Display name of the base level.</summary>
    internal static (string? LevelName, string? Unavailable) LevelName(string? baseLevelName) =>
        baseLevelName is { } name
            ? (name, null)
            : (null, BaseLevelUnresolved);

    /// <summary>Stamps the resolved datums onto the result and applies the base-level consequence.</summary>
    internal static WallGeometryResult Report(
        WallGeometryResult result,
        (double? HeightFt, string? Unavailable) height,
        (string? LevelName, string? Unavailable) level,
        (double? BaseElevationFt, string? Unavailable) baseElevation,
        int unplacedOpenings)
    {
        // Only reported values are rounded, to six decimals; the decline reasons pass through
        // unchanged.
        result.WallHeightFt = height.HeightFt is { } heightFt ? Math.Round(heightFt, 6) : null;
        result.WallHeightUnavailable = height.Unavailable;
        result.LevelName = level.LevelName;
        result.LevelNameUnavailable = level.Unavailable;
        result.BaseElevationFt = baseElevation.BaseElevationFt is { } elevation ? Math.Round(elevation, 6) : null;
        result.BaseElevationUnavailable = baseElevation.Unavailable;

        // An unknowable base elevation is interpretation-changing only when openings
        // exist to place — with none, nothing is asked of it and the wall stands whole.
        if (baseElevation.Unavailable is { } reason && unplacedOpenings > 0)
        {
            result.Success = false;
            result.Error =
                $"{reason}: the wall's base elevation is unknown, so the vertical position of its {unplacedOpenings} opening" +
                $"{(unplacedOpenings == 1 ? "" : "s")} cannot be computed. Nothing is assumed.";
        }

        return result;
    }

    /// <summary>A wall type's summary with its resolved width or the reason it has none.</summary>
    internal static WallTypeInfo TypeInfo(long id, string name, string kind, (double? WidthFt, string? Unavailable) width) =>
        new(id, name, kind, width.WidthFt, width.Unavailable);

    /// <summary>
    /// Overall width from the wall type's own compound structure — the sum of its
    /// layers, i.e. what the wall reports. A read that throws is a decline; a read
    /// that returns nothing is the standard "no usable structure" decline.
    /// </summary>
    internal static (double? WidthFt, string? Unavailable) Width(Func<double?> readCompoundWidth)
    {
        double? read;
        try
        {
            read = readCompoundWidth();
        }
        catch (Exception)
        {
            return (null, WidthReadFailed);
        }

        // The width is not range-checked: a zero or negative read is returned as a width.
        return read is { } width
            ? (width, null)
            : (null, NoCompoundStructure);
    }
}
