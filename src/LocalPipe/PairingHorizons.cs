namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The three pairing durations on offer. This is data, not decision logic, and the dialogs
/// render it.
/// </summary>
internal static class PairingHorizons {
    /// <summary>The answer id is the horizon in days.</summary>
    internal readonly record struct Choice(string Id, string Title, string Subtitle, bool Recommended);

    /// <summary>
    /// Each Id is a horizonDays value, so 0.5 days is 12 hours. Only 7 is recommended, matching
    /// Remember's default.
    /// </summary>
    internal static readonly Choice[] All = {
        new("0.5", "For 12 hours", "Today's work. Gone by tomorrow.", false),
        new("7", "For 7 days", "One working week. The default.", true),
        new("14", "For 14 days", "A fortnight — the longest, and the one to think twice about.", false),
    };
}
