using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// Plan geometry for a list of element ids, serialized as plain data.
    /// </summary>
    internal static class GeometryService
    {
        // Geometry payloads carry two strings + coordinates per element; cap
        // the batch so a giant request can't build an unbounded dictionary.
        private const int MaxElements = 1000;

        public static Dictionary<string, object?> GetGeometry(
            Document doc, IReadOnlyCollection<long> ids)
        {
            var elements = new List<Dictionary<string, object?>>();
            var truncated = false;
            foreach (var id in ids)
            {
                // The cap is checked before reading the next id, so `truncated` becomes true only
                // when at least one id is left over. Exactly 1000 ids returns all of them with
                // `truncated` false. Rows for missing ids count toward the cap.
                if (elements.Count >= MaxElements)
                {
                    truncated = true;
                    break;
                }

                var el = doc.GetElement(new ElementId(id));
                if (el is null)
                {
                    // A missing id still gets a row, so the output keeps the request order and
                    // holds one entry for each id read before the cap.
                    elements.Add(new Dictionary<string, object?>
                    {
                        ["id"] = id, ["missing"] = true,
                    });
                    continue;
                }

                var row = new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["category"] = el.Category?.Name,
                    ["typeName"] = BenchQueryService.GetTypeName(el),
                    ["familyName"] = (el as FamilyInstance)?.Symbol?.FamilyName,
                };

                // A LocationCurve whose Curve is null matches neither branch and is reported as
                // "none".
                if (el.Location is LocationCurve lc && lc.Curve is { } c)
                {
                    LocationGeometry.CurveEnds e = LocationGeometry.Of(c);
                    row["locationType"] = "curve";
                    row["curveType"] = c.GetType().Name;
                    row["start"] = Xyz(e.Start);
                    row["end"] = Xyz(e.End);
                    row["lengthFt"] = e.LengthFt;
                    row["directionDeg"] = e.DirectionDeg;
                }
                else if (el.Location is LocationPoint lp)
                {
                    row["locationType"] = "point";
                    row["point"] = Xyz(lp.Point);
                    row["rotationDeg"] = RotationDeg(lp);
                }
                else
                {
                    row["locationType"] = "none";
                }

                if (el is Grid g && g.Curve is { } gc)
                {
                    LocationGeometry.CurveEnds e = LocationGeometry.Of(gc);
                    GridReadPlan.Apply(row, gc.GetType().Name,
                        e.Start, e.End, e.LengthFt);
                }

                // Bounding box covers plan size when there is no real
                // curve (batten lines etc.).
                if (el.get_BoundingBox((View?)null) is { } bb)
                {
                    row["bbox"] = new Dictionary<string, object>
                    {
                        ["min"] = Xyz(bb.Min),
                        ["max"] = Xyz(bb.Max),
                    };
                }

                // AddSection catches every exception itself, so one element with bad geometry
                // cannot abort the rest of the batch.
                AddSection(el, row);

                row["level"] = BenchQueryService.GetLevelName(doc, el);

                // Only view-specific elements have an owner view; model elements carry
                // InvalidElementId and get no view keys.
                if (el.OwnerViewId != ElementId.InvalidElementId)
                {
                    row["ownerViewId"] = el.OwnerViewId.Value;
                    row["ownerViewName"] = (doc.GetElement(el.OwnerViewId)
                        as View)?.Name;
                }

                if (el is FamilyInstance fi && fi.Host is { } host)
                {
                    row["hostId"] = host.Id.Value;
                    row["hostCategory"] = host.Category?.Name;
                }

                // The `coverMm` key is left out entirely, not set to null, when none of the three
                // cover parameters resolves.
                var cover = ReadCoverMm(doc, el);
                if (cover is not null)
                    row["coverMm"] = cover;

                elements.Add(row);
            }

            // `count` is the number of rows emitted, missing ones included, not the number of ids
            // requested.
            return new Dictionary<string, object?>
            {
                ["count"] = elements.Count,
                ["units"] = "feet (Revit internal); angles in degrees",
                ["truncated"] = truncated,
                ["elements"] = elements,
            };
        }

        private static Dictionary<string, object?>? ReadCoverMm(
            Document doc, Element el)
        {
            // (reported key, parameter). BuiltInParameter rather than name
            // strings — parameter names are localized.
            var probes = new[]
            {
                ("topFace", BuiltInParameter.CLEAR_COVER_TOP),
                ("bottomFace", BuiltInParameter.CLEAR_COVER_BOTTOM),
                ("otherFaces", BuiltInParameter.CLEAR_COVER_OTHER),
            };
            Dictionary<string, object?>? cover = null;
            foreach (var (key, bip) in probes)
            {
                var p = el.get_Parameter(bip);
                // A cover parameter whose id does not resolve to a RebarCoverType is skipped like
                // an absent one.
                if (p is null || !p.HasValue
                    || doc.GetElement(p.AsElementId()) is not RebarCoverType ct)
                    continue;
                // The dictionary is created only on the first hit, so the method returns null when
                // nothing resolves.
                cover ??= new Dictionary<string, object?>();
                // Cover distance is feet internally; everything published
                // on this service is mm.
                cover[key] = System.Math.Round(
                    ct.CoverDistance * 304.8, 3);
                cover[key + "TypeName"] = ct.Name;
            }

            return cover;
        }

        // Vertical members only: floor plan (x, y) is the member's plan
        // footprint and (focal, z) its section. A slanted member overlaps
        // the column line it stands beside in plan while poking above the
        // floor level cut, so accepting it would draw a phantom dimension
        // between elements that join nothing. Its section is still real —
        // the member's own axis is the cut — so it gets the across report.
        //
        // The refusal reason is reported in the section itself, so a
        // consumer can tell geometry Revit would not read apart from a
        // category this service does not measure.
        private static void AddSection(Element el, Dictionary<string, object?> row)
        {
            try
            {
                Measure(el, row);
            }
            catch (Autodesk.Revit.Exceptions.InvalidObjectException ex)
            {
                // Revit refusing one element's geometry is expected (a
                // degraded model); anything else is a bug here, not
                // Revit's, and must not be swallowed as one.
                System.Diagnostics.Trace.TraceWarning(
                    $"[GeometryService] Geometry unreadable for element " +
                    $"{el.Id.Value}: {ex.Message}");
                row["sectionUnavailable"] = "geometry_unreadable";
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[GeometryService] Geometry unreadable for element " +
                    $"{el.Id.Value}: {ex.Message}");
                row["sectionUnavailable"] = "geometry_unreadable";
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(
                    $"[GeometryService] Section measurement FAILED for element " +
                    $"{el.Id.Value} — this is a bug here, not Revit refusing: " +
                    $"{ex}");
                row["sectionUnavailable"] = "geometry_error";
            }
        }

        private static void Measure(Element el, Dictionary<string, object?> row)
        {
            string? reason = AxisIsVertical(el);
            if (reason is null)
            {
                SectionReport.Write(SectionPlanPoints.Of(el), row);
                return;
            }

            // Only a curve member that is not vertical gets the across-axis report. "slanted"
            // point members and "no_location" are reported as unavailable. A curve with an
            // unusable direction keeps "not_vertical".
            if (reason == "not_vertical" && MemberDirection(el) is { } axis)
                SectionReport.WriteAcrossAxis(
                    axis, SectionPlanPoints.Of3D(el), row);
            else
                row["sectionUnavailable"] = reason;
        }

        // Why the member has no vertical section reading; null means it
        // has one.
        private static string? AxisIsVertical(Element el)
        {
            switch (el.Location)
            {
                case LocationCurve lc when lc.Curve is { } c:
                {
                    LocationGeometry.CurveEnds e = LocationGeometry.Of(c);
                    return MemberAxis.IsVertical(
                        e.Start.X, e.Start.Y, e.Start.Z,
                        e.End.X, e.End.Y, e.End.Z)
                        ? null
                        : "not_vertical";
                }
                case LocationPoint:
                {
                    var slanted = el.get_Parameter(
                        BuiltInParameter.SLANTED_COLUMN_TYPE_PARAM);
                    // The slant flag counts only when the parameter exists, is writable and is
                    // nonzero. Any other case is read as a vertical column.
                    return slanted is not null && !slanted.IsReadOnly
                        && slanted.AsInteger() != 0
                        ? "slanted"
                        : null;
                }
                default:
                    return "no_location";
            }
        }

        private static Dictionary<string, object?> Xyz(XYZ p) => new()
        {
            ["x"] = Round(p.X), ["y"] = Round(p.Y), ["z"] = Round(p.Z),
        };

        // A slanted member's across axis. Revit curves are straight lines,
        // so two endpoints are the whole direction; null when that reading
        // is unusable and the reason then stays the one floor plans use.
        private static (double X, double Y, double Z)? MemberDirection(Element el)
        {
            if (el.Location is not LocationCurve lc || lc.Curve is not { } c)
                return null;
            var e = LocationGeometry.Of(c);
            var dx = e.End.X - e.Start.X;
            var dy = e.End.Y - e.Start.Y;
            var dz = e.End.Z - e.Start.Z;
            // Coincident endpoints (squared length 0) or non-finite ordinates give no usable axis.
            // The vector is not normalised: a start of (0,0,0) and an end of (3,0,4) gives
            // (3,0,4).
            if (!double.IsFinite(dx) || !double.IsFinite(dy) || !double.IsFinite(dz)
                || dx * dx + dy * dy + dz * dz <= 0d)
                return null;
            return (dx, dy, dz);
        }

        private static Dictionary<string, object?> Xyz(Point3D p) => new()
        {
            ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z,
        };

        // Six decimals on every ordinate this service reports.
        private static double Round(double v) =>
            System.Math.Round(v, 6);

        private static double? RotationDeg(LocationPoint lp)
        {
            try
            {
                // Rotation is in radians. π/2 gives 90.0, rounded to 3 decimals.
                return System.Math.Round(
                    lp.Rotation * 180d / System.Math.PI,
                    3);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // A point location whose rotation Revit will not read reports null rather than
                // failing the element.
                return null;
            }
        }
    }
}
