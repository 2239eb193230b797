namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Decides what to do about a beam's Reference Level that no longer matches its host's base level. It also
/// words the warnings for a placed member's level and measures a height's offset from a level.
/// </summary>
internal static class BeamLevelPlan
{
    internal enum Step
    {
        /// <summary>The member is already where it belongs.</summary>
        Keep,
        /// <summary>Set the member's Reference Level back to its host's level.</summary>
        Reset,
    }

    /// <summary>Keep when the member already references the host's level, Reset otherwise.</summary>
    internal static Step Decide(long? referencedLevelId, long hostLevelId) =>
        referencedLevelId == hostLevelId ? Step.Keep : Step.Reset;

    /// <summary>
    /// The warning for a beam whose Reference Level could not be set back to its host's base level.
    /// <paramref name="referencedLevel"/> and <paramref name="hostLevel"/> are names, not ids.
    /// </summary>
    internal static string StillWrongWarning(string bimElementId, string? referencedLevel, string hostLevel) =>
        $"beam '{bimElementId}' is on level '{referencedLevel ?? "(unreadable)"}', not its host's base level " +
        $"'{hostLevel}'; the Reference Level could not be re-set.";

    /// <summary>
    /// What reading a placed member's Reference Level back concluded. It gives the level read back, the
    /// level that was requested, and a warning when the two differ or the level could not be read.
    /// <c>level_unread</c> is the warning for a level that could not be read, and <c>level_not_kept</c> for
    /// a member placed on a level other than the one requested.
    /// </summary>
    internal static (string? level, string? requestedLevel, string? warning) ReadBackLevel(string requestedLevel, string? readBackLevel) =>
        readBackLevel is null
            ? (null, requestedLevel, $"level_unread: the placed member's Reference Level could not be read back, so `level` is null; the level requested was '{requestedLevel}'.")
            : (readBackLevel, requestedLevel, readBackLevel == requestedLevel ? null :
                $"level_not_kept: requested level '{requestedLevel}', placed on Reference Level '{readBackLevel}'. " +
                "start/end Z are absolute project Z, so the member is where the wire said; Revit associated it with the nearer level.");

    /// <summary>
    /// The offset of a height from a level's elevation.
    /// </summary>
    internal static double Offset(double z, double levelElevation) => z - levelElevation;
}
