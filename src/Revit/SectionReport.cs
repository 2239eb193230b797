using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Cross-section rectangle serialization shared by every element-reader that
/// reports one, in whatever internal coordinate frame Revit natively uses.
/// </summary>
internal static class SectionReport
{
    /// <summary>
    /// A plan-view (Revit global X/Y) point; the Z coordinate is dropped.
    /// </summary>
    internal static (double X, double Y) ToPlan(double x, double y, double z) => (x, y);

    /// <summary>
    /// Writes the plan-view section readouts into a row, or a
    /// sectionUnavailable code when they could not be determined — no
    /// placeholder/zero value invented.
    /// </summary>
    internal static void Write(IReadOnlyList<(double X, double Y)> plan, IDictionary<string, object?> row)
    {
        // Fewer than three points cannot enclose an area; the points source yields none when no
        // solid has volume, hence NoSolid.
        if (plan.Count < 3) { row["sectionUnavailable"] = Unavailable.NoSolid; return; }
        // Degenerate covers collinear points and sections thinner than MinAxisSeparationFt.
        if (SectionRectangle.Of(plan) is not { } section)
        {
            row["sectionUnavailable"] = Unavailable.Degenerate; return;
        }
        // Long extent first, then short, both in feet.
        row["sectionExtentsFt"] = new[] { section.LongFt, section.ShortFt };
        // Written even when null, for a near-square section, so the key is always present on
        // success.
        row["sectionPrincipalAxisDeg"] = section.PrincipalAxisDeg;
        row["sectionAxisFrame"] = AxisFrame.Plan;
    }

    /// <summary>
    /// Writes the section readouts measured in the plane perpendicular to an
    /// element's own axis, for elements whose cross-section cannot be read in
    /// the plan-view frame.
    /// </summary>
    internal static void WriteAcrossAxis(
        (double X, double Y, double Z) axis,
        IReadOnlyList<(double X, double Y, double Z)> points,
        IDictionary<string, object?> row)
    {
        if (points.Count < 3) { row["sectionUnavailable"] = Unavailable.NoSolid; return; }
        // NoAxis when the axis is near-zero length or not finite, so no basis exists.
        if (SectionProjection.Of(axis.X, axis.Y, axis.Z, points) is not { } rect)
            { row["sectionUnavailable"] = Unavailable.NoAxis; return; }
        if (SectionRectangle.Of(rect) is not { } section)
        {
            row["sectionUnavailable"] = Unavailable.Degenerate; return;
        }
        // principalAxisDeg deliberately omitted: the projected 2D basis is
        // arbitrarily oriented, so a rotation measured in it has no world meaning.
        row["sectionExtentsFt"] = new[] { section.LongFt, section.ShortFt };
        row["sectionAxisFrame"] = AxisFrame.MemberPerpendicular;
    }

    /// <summary>Which cross-section frame a reading's extents/axis live in —
    /// plan-view sections and member-perpendicular sections are different
    /// measurements and must not be compared with each other.</summary>
    internal static class AxisFrame
    {
        /// <summary>
        /// These strings are what readers of a row see; changing them changes the serialized
        /// output.
        /// </summary>
        internal const string Plan = "plan";
        internal const string MemberPerpendicular = "member_perpendicular";
    }

    /// <summary>Every `sectionUnavailable` code this layer can emit.</summary>
    internal static class Unavailable
    {
        internal const string NotVertical = "not_vertical";
        internal const string NoLocation = "no_location";
        internal const string Slanted = "slanted";
        internal const string NoSolid = "no_solid";
        internal const string NoAxis = "no_axis";
        internal const string Unreadable = "geometry_unreadable";
        internal const string Error = "geometry_error";
        internal const string Degenerate = "degenerate_section";
    }
}
