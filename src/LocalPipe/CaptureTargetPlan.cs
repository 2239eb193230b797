namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Which of a set capture's targets the captured view shows, and the note for the ones it does not.
/// </summary>
internal static class CaptureTargetPlan
{
    /// <summary>The targets split by whether the view holds them.</summary>
    internal sealed record Split(HashSet<long> InView, List<long> OutOfView);

    /// <summary>Splits the targets by membership of the view's element ids.</summary>
    internal static Split Partition(List<long> targetIds, HashSet<long> viewElementIds)
    {
        var inView = new HashSet<long>();
        var outOfView = new List<long>();
        foreach (var id in targetIds)
        {
            if (viewElementIds.Contains(id)) inView.Add(id);
            else outOfView.Add(id);
        }
        return new Split(inView, outOfView);
    }

    /// <summary>How many targets the view does not show; null when it shows them all.</summary>
    internal static string? Note(int targetCount, Split split, string viewName) =>
        split.OutOfView.Count == 0
            ? null
            : $"{split.OutOfView.Count} of {targetCount} target(s) are not in view '{viewName}' and cannot be highlighted there";

    /// <summary>Both notes joined with "; ", or the one that is present, or null.</summary>
    internal static string? Join(string? a, string? b) =>
        string.IsNullOrEmpty(a) ? (string.IsNullOrEmpty(b) ? null : b)
        : string.IsNullOrEmpty(b) ? a
        : a + "; " + b;
}
