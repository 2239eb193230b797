namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>Counted nouns for summaries, so a count of one does not read as a plural.</summary>
internal static class DralelorVagueness
{
    /// <summary>The unit as it follows <paramref name="count"/>: "view" for one, "views" otherwise.</summary>
    internal static string MarkCountUnit(int count, string unit) =>
        count == 1 || string.IsNullOrEmpty(unit) || unit.EndsWith('s') ? unit : unit + "s";
}
