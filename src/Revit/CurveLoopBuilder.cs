using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using System.Diagnostics;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Constructs <see cref="CurveLoop"/> objects from decoded contour point arrays.
/// <para>
/// Handles degenerate segments: short segments are dropped with a warning.
/// If dropping leaves fewer than 3 vertices, the contour is rejected.
/// </para>
/// <para>
/// Revit requires outer boundary loops to be counter-clockwise (CCW) and inner hole loops
/// to be clockwise (CW) when using <see cref="IFloorSketchService.CreateFloorInPlan"/>.
/// This builder enforces that winding convention using the shoelace formula.
/// </para>
/// </summary>
public static class CurveLoopBuilder
{
    /// <summary>
    /// 0.01 ft is about 3 mm. Shorter segments are removed before the loop is built.
    /// </summary>
    private const double MinSegmentLength = 0.01;  // feet

    /// <summary>
    /// Converts a list of contours (each an array of vertices) into Revit <see cref="CurveLoop"/> objects.
    /// The first contour is normalized to CCW (valid floor boundary); subsequent contours to CW (holes).
    /// </summary>
    /// <param name="contours">
    /// Each element is one closed polygon. Vertices may include the closing vertex
    /// repeated at the end (common from JSON float arrays).
    /// </param>
    public static IList<CurveLoop> Build(List<List<Point3D>> contours)
    {
        // At least the outer boundary is required. Contour 0 is always treated as the boundary and
        // the rest as holes.
        if (contours.Count == 0)
            throw new ArgumentException("No contours provided");

        var loops = new List<CurveLoop>();

        for (int i = 0; i < contours.Count; i++)
        {
            var contour = contours[i];
            if (contour.Count < 3)
                throw new ArgumentException($"Contour {i} has fewer than 3 points ({contour.Count})");

            // Drop degenerate segments (distance < MinSegmentLength).
            // Build a cleaned vertex list first so we can recount before constructing the loop.
            var cleanVertices = new List<Point3D>();

            // Vertex v is kept only if its segment to the next vertex is long enough. The
            // wrap-around drops a repeated closing vertex: [A,B,C,A] becomes [A,B,C].
            for (int v = 0; v < contour.Count; v++)
            {
                var current = new XYZ(contour[v].X, contour[v].Y, contour[v].Z);
                var next = new XYZ(contour[(v + 1) % contour.Count].X,
                                   contour[(v + 1) % contour.Count].Y,
                                   contour[(v + 1) % contour.Count].Z);

                if (current.DistanceTo(next) < MinSegmentLength)
                {
                    Trace.TraceWarning(
                        $"[CurveLoopBuilder] Skipping degenerate segment in contour {i}: " +
                        $"points {v}→{(v + 1) % contour.Count}, distance={current.DistanceTo(next):F4}ft");
                    continue;
                }

                cleanVertices.Add(contour[v]);
            }

            // Checked again because removing vertices can leave fewer than three, even from a
            // contour that passed the first check.
            if (cleanVertices.Count < 3)
                throw new ArgumentException(
                    $"Contour {i} has only {cleanVertices.Count} valid points after removing degenerates (need at least 3)");

            // Build the CurveLoop from the clean vertex list.
            var loop = new CurveLoop();

            // The modulo closes the loop by joining the last clean vertex back to the first.
            for (int v = 0; v < cleanVertices.Count; v++)
            {
                var start = new XYZ(cleanVertices[v].X, cleanVertices[v].Y, cleanVertices[v].Z);
                var end = new XYZ(cleanVertices[(v + 1) % cleanVertices.Count].X,
                                  cleanVertices[(v + 1) % cleanVertices.Count].Y,
                                  cleanVertices[(v + 1) % cleanVertices.Count].Z);

                loop.Append(Line.CreateBound(start, end));
            }

            // Ensure CCW by default
            bool isCCW = IsCounterClockwise(cleanVertices);

            if (i == 0 && !isCCW)
            {
                // Outer boundary: Revit requires CCW
                loop.Flip();
                Trace.TraceInformation("[CurveLoopBuilder] Flipped outer boundary to CCW");
            }
            else if (i > 0 && isCCW)
            {
                // Inner hole: Revit requires CW
                loop.Flip();
                Trace.TraceInformation($"[CurveLoopBuilder] Flipped hole {i} to CW");
            }

            loops.Add(loop);
        }

        Trace.TraceInformation(
            $"[CurveLoopBuilder] Built {loops.Count} CurveLoop(s): " +
            $"1 boundary + {loops.Count - 1} hole(s)");

        return loops;
    }

    /// <summary>
    /// Shoelace sum over X and Y only. Z is ignored. Square (0,0),(1,0),(1,1),(0,1) gives 0+0−2+0 =
    /// −2, so it is CCW. A zero-area contour sums to 0 and counts as CW.
    /// </summary>
    private static bool IsCounterClockwise(List<Point3D> points)
    {
        double sum = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p1 = points[i];
            var p2 = points[(i + 1) % points.Count];
            sum += (p2.X - p1.X) * (p2.Y + p1.Y);
        }
        return sum < 0;
    }
}
