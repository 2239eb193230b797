using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Observation of framing joins: counts the geometry joins of a placed member
/// and, for non-vertical members, whether a join is allowed at each end.
/// </summary>
internal static class JoinSample
{
    public static void Record(Document doc, FamilyInstance instance, bool isVertical)
    {
        using var span = Profile.Span("framing.join_sample");
        Profile.Count("joins.sampled");
        // A Revit API failure counts joins.read_failed and is swallowed, so sampling never throws
        // to the caller. Counts made before the failure stay recorded.
        try
        {
            Profile.Count("joins.geometry", JoinGeometryUtils.GetJoinedElements(doc, instance).Count);
            if (isVertical) return;                       // posts have no end joins
            for (var end = 0; end < 2; end++)
            {
                Profile.Count("joins.ends_read");
                if (StructuralFramingUtils.IsJoinAllowedAtEnd(instance, end)) Profile.Count("joins.end_allowed");
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { Profile.Count("joins.read_failed"); }
    }
}

// Insulation batt wall-layer placement: pure checks for the request, the level
// moves to issue and the readback of the placed instance.  Z is an argument,
// `levelElevation + offsetFromLevelFt`, with the expected elevation and the
// readback compared per call, so a write the family will not take is measured
// and noted, never guessed.

internal static class InsulationBattPlan
{
    internal const string CauseNotWritable = "not_writable";
    internal const string CauseReadbackOff = "readback_off";
    internal const double LevelToleranceFt = 1.0 / 1000000.0;   // a whole level already at its planned elevation moves nothing
    internal const double ReadbackToleranceFt = 1.0 / 256.0;    // ~3.9 mm

    /// <summary>
    /// A level whose elevation is not planZ: the LevelId move to issue as
    /// { levelUniqueId, plannedElevationFt, currentElevationFt }, or null when
    /// the level already sits within the tolerance and nothing moves.
    /// </summary>
    internal static Dictionary<string, object?>? LevelMoved(string levelUniqueId, double startZ, double offsetFromLevelFt, double currentElevationFt)
    {
        // The level has to sit this far below the line. Example: startZ 10.5 ft and offset 0.5 ft
        // give a planned elevation of 10.0 ft.
        var plannedElevationFt = startZ - offsetFromLevelFt;
        if (Math.Abs(plannedElevationFt - currentElevationFt) <= LevelToleranceFt) return null;
        return new Dictionary<string, object?>
        {
            ["levelUniqueId"] = levelUniqueId,
            ["plannedElevationFt"] = plannedElevationFt,
            ["currentElevationFt"] = currentElevationFt,
        };
    }

    /// <summary>
    /// The per-instance readback check: null when the placed instance measures
    /// on the plan line at the sent elevation, else a not-verified block
    /// carrying the plan offset.  Pure.
    /// </summary>
    internal static Dictionary<string, object?>? Readback((double X, double Y, double Z) start, (double X, double Y, double Z) end, (double X, double Y, double Z) boxMin, (double X, double Y, double Z) boxMax, long levelId, double levelElevation)
    {
        // The bottom of the placed box must sit at the sent line's Z, within 1/256 ft.
        var zOk = Math.Abs(boxMin.Z - start.Z) <= ReadbackToleranceFt;
        // Plan offset is the distance in XY between the bounding box centre and the sent line's
        // midpoint; Z is ignored here. Example: box centre (5, 0.01), midpoint (5, 0) gives 0.01
        // ft, which is over 1/256 ft and fails.
        var planOffFt = Math.Sqrt(Math.Pow((boxMin.X + boxMax.X) / 2.0 - (start.X + end.X) / 2.0, 2) + Math.Pow((boxMin.Y + boxMax.Y) / 2.0 - (start.Y + end.Y) / 2.0, 2));
        var planOk = planOffFt <= ReadbackToleranceFt;
        if (zOk && planOk) return null;                                                    // the plan line exactly
        // readZ is the bounding box bottom. A Z failure and a plan failure give the same cause, so
        // planOffFt is what tells them apart.
        var block = PlacementNotVerified(CauseReadbackOff, start.Z, boxMin.Z, levelId, levelElevation);
        block["planOffFt"] = planOffFt;
        return block;
    }

    /// <summary>
    /// The line the placed instance keeps, compared against the line the call
    /// sent: null when length and both ends agree within 1/256 ft, else a
    /// note (never an error) giving the differences in inches.  Pure.
    /// </summary>
    internal static string? LineKeptWarning((double X, double Y, double Z) sentStart, (double X, double Y, double Z) sentEnd, (double X, double Y, double Z) placedStart, (double X, double Y, double Z) placedEnd)
    {
        var sentLengthFt = Dist(sentStart, sentEnd);
        var placedLengthFt = Dist(placedStart, placedEnd);
        var startOffFt = Dist(sentStart, placedStart);
        var endOffFt = Dist(sentEnd, placedEnd);
        // Length and both endpoints must all agree. Any single miss produces the note.
        if (Math.Abs(placedLengthFt - sentLengthFt) <= ReadbackToleranceFt && startOffFt <= ReadbackToleranceFt && endOffFt <= ReadbackToleranceFt) return null;   // the line as sent
        // Lengths are shown in inches (ft × 12) with invariant formatting, so the decimal
        // separator never depends on culture. The tolerance 1/256 ft is about 0.0469 in.
        return FormattableString.Invariant($"line_not_kept: sent length {sentLengthFt * 12.0:0.####} in, placed {placedLengthFt * 12.0:0.####} in (start moved {startOffFt * 12.0:0.####} in, end moved {endOffFt * 12.0:0.####} in); the instance's line differs from the line sent beyond 1/256 ft.");
    }

    private static double Dist((double X, double Y, double Z) a, (double X, double Y, double Z) b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>The family refused the Z write: the same not-verified block from the call side.  Pure.</summary>
    internal static Dictionary<string, object?> NotWritable(double sentZ, long levelId, double levelElevation) =>
        PlacementNotVerified(CauseNotWritable, sentZ, null, levelId, levelElevation);

    private static Dictionary<string, object?> PlacementNotVerified(string cause, double sentZ, double? readZ, long levelId, double levelElevation)
    {
        var block = new Dictionary<string, object?> { ["cause"] = cause, ["sentZ"] = sentZ };
        // readZ is only added when it was measured, so the NotWritable block has no readZ key.
        if (readZ is { } z) block["readZ"] = z;
        block["levelId"] = levelId;
        block["levelElevation"] = levelElevation;
        return block;
    }

    /// <summary>
    /// Family-vocabulary check: the family part of "family : type" must be one
    /// of the allowed wall-layer families; a family that has its own verb is
    /// pointed to that verb.  Null when the value is empty or allowed.  Pure.
    /// </summary>
    internal static string? LayerFamilyProblem(string? familyType, IReadOnlyList<string> allowedFamilies, string? otherVerbFamily = null, string? otherVerb = null)
    {
        // An empty value is not reported here. RequestProblem reports a missing familyType.
        if (string.IsNullOrWhiteSpace(familyType)) return null;
        var idx = familyType.IndexOf(':');
        // Only the text before the first ':' is the family, trimmed. With no ':', the whole value
        // is the family. Example: "Batt : 6in" gives "Batt".
        var fam = (idx < 0 ? familyType : familyType[..idx]).Trim();
        // Case-sensitive match, so a family differing only in case is not allowed.
        if (allowedFamilies.Contains(fam, StringComparer.Ordinal)) return null;
        if (otherVerbFamily is not null && string.Equals(fam, otherVerbFamily, StringComparison.Ordinal))
            return $"names the family '{fam}', which has its own verb: use {otherVerb}";
        var allowed = allowedFamilies.Count == 0 ? "none yet" : string.Join(", ", allowedFamilies);
        return $"names the family '{fam}', which is not a bundled wall-layer family (allowed: {allowed})";
    }

    /// <summary>
    /// Whole-request precondition: start and end points (world feet, the
    /// line's true Z), the level's unique id, the offset from the level, the
    /// family type, positive height and depth, and a horizontal line of
    /// non-zero plan length.  Null when acceptable.  Pure.
    /// </summary>
    internal static string? RequestProblem((double X, double Y, double Z)? start, (double X, double Y, double Z)? end, string? levelUniqueId, double? offsetFromLevelFt, double? heightFt, double? depthFt, string? familyType, string familyHint = "DRALELOR_Insulation-Batt : <type>")
    {
        // Checks run in order and only the first failure is returned.
        if (start is null || end is null) return "requires 'startPoint' and 'endPoint' (world feet, the line's true Z)";
        if (string.IsNullOrWhiteSpace(levelUniqueId)) return "requires 'levelUniqueId' (the host wall's base level)";
        if (offsetFromLevelFt is null) return "requires 'offsetFromLevelFt'";
        if (string.IsNullOrWhiteSpace(familyType)) return $"requires 'familyType' as \"{familyHint}\"";
        // `is not > 0` rejects null, zero, negative and NaN alike.
        if (heightFt is not > 0 || depthFt is not > 0) return "requires positive 'heightFt' and 'depthFt'";

        // Horizontality is checked before plan length, using the same 1/256 ft tolerance as the
        // readback.
        if (Math.Abs(start.Value.Z - end.Value.Z) > ReadbackToleranceFt) return $"the line must be horizontal (start z {start.Value.Z:0.######}, end z {end.Value.Z:0.######})";
        var dx = end.Value.X - start.Value.X;
        var dy = end.Value.Y - start.Value.Y;
        var planLengthFt = Math.Sqrt(dx * dx + dy * dy);
        if (planLengthFt <= ReadbackToleranceFt) return $"the line has no length ({planLengthFt:0.######} ft)";
        return null;
    }
}
