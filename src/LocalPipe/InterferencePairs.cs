namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The pure pair bookkeeping behind
/// <see cref="InterferenceService.CheckInterference"/>, kept apart so it can
/// be tested without a Revit document.
/// </summary>
internal static class InterferencePairs
{
    /// <summary>
    /// Collapse echoed pairs to unordered id pairs with self-pairs removed,
    /// keeping the first-seen order.
    /// </summary>
    internal static List<(long A, long B)> Dedup(IEnumerable<(long A, long B)> raw)
    {
        var seen = new HashSet<(long A, long B)>();
        var result = new List<(long A, long B)>();
        foreach (var (a, b) in raw)
        {
            // A self-pair is dropped before it can claim a key.
            if (a == b)
            {
                continue;
            }

            // Keys put the smaller id first, so (7, 3) and (3, 7) both become (3, 7), and the
            // result keeps that order.
            var key = a < b ? (a, b) : (b, a);
            if (seen.Add(key))
            {
                result.Add(key);
            }
        }

        return result;
    }
}
