using System.Diagnostics;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Position helpers for host projection and bounds clamping.
///
/// Two public surfaces:
///   - <see cref="ProjectOntoWall"/> — project a 3D point onto the wall's LocationCurve
///   - <see cref="ClampToWallBounds"/> — ensure a point is within wall extents with margin
/// </summary>
public static class PositionHelper
{
    /// <summary>
    /// Maximum distance (feet) to project an opening onto a host wall.
    /// A small gap that's normal authoring tolerance.
    /// </summary>
    public const double MaxProjectionDistance = 3.0;

    /// <summary>
    /// Minimum distance (feet) from wall endpoints when clamping.
    /// Prevents openings from being placed exactly at the wall end.
    /// </summary>
    public const double MinWallMargin = 0.25;

    /// <summary>
    /// Distance (feet) that triggers a projection warning even if within MaxProjectionDistance.
    /// </summary>
    public const double ProjectionWarningThreshold = 0.1;

    /// <summary>
    /// Result of a point-to-wall projection.
    /// </summary>
    public record ProjectionResult(XYZ Point, double Distance, double Parameter);

    /// <summary>
    /// Projects a 3D point onto the wall's LocationCurve, returning the nearest
    /// point on the wall axis with the distance traveled.
    /// The returned point lies at Z=0, and the distance is measured in XY only.
    /// </summary>
    public static ProjectionResult ProjectOntoWall(XYZ point, Wall hostWall)
    {
        // A wall with no LocationCurve cannot be projected, so this throws rather than returning a
        // guessed point.
        var locationCurve = (hostWall.Location as LocationCurve)
            ?? throw new InvalidOperationException($"Wall {hostWall.Id} has no LocationCurve — cannot project position onto wall.");

        var wallCurve = locationCurve.Curve;
        var startPoint = wallCurve.GetEndPoint(0);
        var endPoint = wallCurve.GetEndPoint(1);

        // Curve.Project's own distance is 3D. The XY distance below ignores height, so a point at
        // sill height right above the axis measures 0.
        var projectionResult = wallCurve.Project(point);
        // Z is always set to 0, whatever the wall's base elevation or the input's height.
        var projectedPoint = new XYZ(projectionResult.XYZPoint.X, projectionResult.XYZPoint.Y, 0);
        // Example: point (3, 4, 10) projecting to (0, 0, 0) gives xyDistance 5, while the API
        // distance is about 11.18.
        var xyDistance = Math.Sqrt(
            Math.Pow(point.X - projectionResult.XYZPoint.X, 2) +
            Math.Pow(point.Y - projectionResult.XYZPoint.Y, 2));

        Trace.TraceInformation(
            $"[PositionHelper] ProjectOntoWall: wallId={hostWall.Id}, " +
            $"wallStart=({startPoint.X:F3}, {startPoint.Y:F3}, {startPoint.Z:F3}), " +
            $"wallEnd=({endPoint.X:F3}, {endPoint.Y:F3}, {endPoint.Z:F3}), " +
            $"original=({point.X:F3}, {point.Y:F3}, {point.Z:F3}), " +
            $"projectedXY=({projectionResult.XYZPoint.X:F3}, {projectionResult.XYZPoint.Y:F3}, {projectionResult.XYZPoint.Z:F3}), " +
            $"xyDistance={xyDistance:F4}ft, apiDistance={projectionResult.Distance:F4}ft");

        return new ProjectionResult(projectedPoint, xyDistance, projectionResult.Parameter);
    }

    /// <summary>
    /// Clamps a point to stay within the wall's start/end extents with a minimum
    /// margin from either endpoint. Returns the clamped point on the wall axis.
    /// </summary>
    public static XYZ ClampToWallBounds(XYZ point, Wall hostWall, double margin = MinWallMargin)
    {
        var locationCurve = hostWall.Location as LocationCurve;
        var wallCurve = locationCurve!.Curve;
        var startPoint = wallCurve.GetEndPoint(0);
        var endPoint = wallCurve.GetEndPoint(1);

        // Offsets are measured along the straight line from start to end, so on a curved wall the
        // clamped point lies on that chord.
        var wallDirection = (endPoint - startPoint).Normalize();
        var wallLength = startPoint.DistanceTo(endPoint);

        // Signed offset: it is negative before the start and larger than wallLength past the end.
        var offsetFromStart = (point - startPoint).DotProduct(wallDirection);
        // Example: on a 10ft wall with a 0.25ft margin, -1 becomes 0.25, 12 becomes 9.75, and 5
        // stays 5. On a wall shorter than twice the margin, Max wins and the offset is the margin.
        var clampedOffset = Math.Max(margin, Math.Min(wallLength - margin, offsetFromStart));

        // The 0.001ft tolerance keeps floating-point noise from logging a clamp that did not
        // really move the point.
        if (Math.Abs(offsetFromStart - clampedOffset) > 0.001)
        {
            Trace.TraceWarning(
                $"[PositionHelper] Clamped position by {Math.Abs(offsetFromStart - clampedOffset):F3}ft " +
                $"to stay within wall bounds (wall length={wallLength:F2}ft, margin={margin}ft, " +
                $"original offset={offsetFromStart:F3}ft, clamped offset={clampedOffset:F3}ft)");
        }

        var clampedPoint = startPoint + (wallDirection * clampedOffset);
        // Flattened to Z=0, the same as ProjectOntoWall.
        return new XYZ(clampedPoint.X, clampedPoint.Y, 0);
    }
}
