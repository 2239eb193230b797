using System.Globalization;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Drift between the reference curves a writer recorded at prepare time and the claimant's live
/// ones. Each recorded reference is looked up by uid. The largest endpoint deviation, taken in
/// either orientation, and the largest angle between plane normals decide whether anything moved.
/// </summary>
/// <remarks>
/// A claimant that only adds curves of its own leaves every recorded curve in place. Only the
/// recorded uids are therefore compared, and extra live curves are ignored.
/// </remarks>
internal static class DivisionDrift
{
  /// <summary>Angle, in radians, above which two reference planes count as different.</summary>
  internal const double NormalToleranceRad = 1e-6;

  /// <summary>
  /// Angle, in radians, between two vectors, 0..pi. It is the Atan2 of the cross and dot
  /// magnitudes, which stays accurate near both ends where a straight acos does not.
  /// </summary>
  internal static double AngleRad(Vec a, Vec b)
  {
    // The cross magnitude and the dot are |a||b| sin and |a||b| cos, so neither vector needs
    // normalising. For (1,0,0) and (0,1,0) the cross is 1, the dot 0, and the angle pi/2.
    var cx = a.Y * b.Z - a.Z * b.Y;
    var cy = a.Z * b.X - a.X * b.Z;
    var cz = a.X * b.Y - a.Y * b.X;
    var cross = Math.Sqrt(cx * cx + cy * cy + cz * cz);
    var dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    return Math.Atan2(cross, dot);
  }

  /// <summary>
  /// The largest endpoint deviation, in feet, between each recorded reference and the live
  /// reference with the same uid. Returns null when nothing moved beyond tolerance, when no uid
  /// matched, or when a comparison was not finite.
  ///
  /// Each live curve is also compared reversed, and the lesser deviation is taken. A straight
  /// line is the same whichever way its ends run.
  /// </summary>
  internal static double? MaxDriftFt(
    IReadOnlyList<RefCurve> recorded,
    IReadOnlyDictionary<string, RefCurve> live)
  {
    var worst = 0.0;
    // Only the endpoint maximum is returned, so a plane that turned while no endpoint moved yields
    // a non-null 0.
    var worstNormal = 0.0;
    var found = 0;
    foreach (var before in recorded)
    {
      // A recorded uid missing from the live set is skipped, not counted as drift.
      if (!live.TryGetValue(before.Uid, out var now)) continue;
      found++;
      var reversed = new DivisionRefDigest.Seg(now.Seg.U1, now.Seg.V1, now.Seg.W1,
                                               now.Seg.U0, now.Seg.V0, now.Seg.W0);
      var deviation = Math.Min(DivisionRefDigest.Deviation(before.Seg, now.Seg),
                               DivisionRefDigest.Deviation(before.Seg, reversed));
      var normal = AngleRad(before.PlaneNormal, now.PlaneNormal);
      // Math.Max would carry a NaN forward, so one non-finite comparison makes the whole answer
      // null instead.
      if (!double.IsFinite(deviation) || !double.IsFinite(normal)) return null;
      worst = Math.Max(worst, deviation);
      worstNormal = Math.Max(worstNormal, normal);
    }

    // A live list that shares not one uid with the recorded one proves nothing.
    if (found == 0) return null;

    // Equal endpoints do not fix the plane: a plane turned about the line moves no endpoint,
    // so the normal is checked alongside the positional tolerance.
    return DivisionRefDigest.Moved(worst) || worstNormal > NormalToleranceRad
      ? worst
      : null;
  }

  /// <summary>
  /// One reference curve: its uid, its segment, and the origin and normal of its plane.
  /// </summary>
  internal sealed record RefCurve(
    string Uid,
    DivisionRefDigest.Seg Seg,
    Vec PlaneOrigin,
    Vec PlaneNormal);

  internal readonly record struct Vec(double X, double Y, double Z);

  /// <summary>
  /// Round-trip form parses back to the same double, so a stored curve compares exactly.
  /// </summary>
  private static string R(double v) => v.ToString("R", CultureInfo.InvariantCulture);

  /// <summary>The twelve numbers of a reference curve in round-trip form (<c>"R"</c>), invariant culture.</summary>
  internal static string[] Numbers(RefCurve c) =>
  [
    R(c.Seg.U0), R(c.Seg.V0), R(c.Seg.W0),
    R(c.Seg.U1), R(c.Seg.V1), R(c.Seg.W1),
    R(c.PlaneOrigin.X), R(c.PlaneOrigin.Y), R(c.PlaneOrigin.Z),
    R(c.PlaneNormal.X), R(c.PlaneNormal.Y), R(c.PlaneNormal.Z),
  ];

  /// <summary>
  /// Strict parse of a reference curve from its twelve numbers. Returns null unless the uid is
  /// present and every number is present and finite.
  /// </summary>
  internal static RefCurve? Parse(string? uid, IReadOnlyList<string> numbers)
  {
    // The twelve numbers are read in the order Numbers writes them: start, end, plane origin,
    // plane normal.
    if (string.IsNullOrEmpty(uid) || numbers.Count != 12) return null;
    var v = new double[12];
    for (var i = 0; i < 12; i++)
    {
      // Text such as NaN, Infinity or an overflowing exponent parses successfully, so finiteness
      // is checked separately.
      if (!double.TryParse(numbers[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])
          || !double.IsFinite(v[i])) return null;
    }
    return new RefCurve(uid,
      new DivisionRefDigest.Seg(v[0], v[1], v[2], v[3], v[4], v[5]),
      new Vec(v[6], v[7], v[8]),
      new Vec(v[9], v[10], v[11]));
  }
}
