namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// Where the leading <c>create_wall_parts</c> / <c>divide_wall_layer</c> run of an
/// <c>apply_operations</c> batch ends, and which walls that run touches out of order.
/// </summary>
internal static class BatchPrefix
{
    /// <param name="actions">The <c>operations[].action</c> values, in batch order.</param>
    /// <returns>
    /// The length of the leading <c>create_wall_parts</c> + <c>divide_wall_layer</c> run.
    /// </returns>
    internal static int End(IReadOnlyList<string> actions)
    {
        // The run stops at the first other action and anything after it is not counted, so
        // ["create_wall_parts","divide_wall_layer","x","create_wall_parts"] gives 2. An empty list
        // gives 0.
        var i = 0;
        while (i < actions.Count &&
               actions[i] is "create_wall_parts" or "divide_wall_layer")
        {
            i++;
        }

        return i;
    }

    /// <param name="prefix">
    /// The leading prefix's operations as <c>(action, wall_id)</c> pairs, in batch order.
    /// </param>
    /// <returns>
    /// The <c>wall_id</c>s that get a <c>create_wall_parts</c> after a
    /// <c>divide_wall_layer</c> on the same wall, each once. Blank ids are skipped.
    /// </returns>
    internal static HashSet<string> OutOfOrderOwners(
        IReadOnlyList<(string Action, string WallId)> prefix)
    {
        var divided = new HashSet<string>(StringComparer.Ordinal);
        var heals = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (action, owner) in prefix)
        {
            // Blank ids are dropped before the action is looked at, so they never enter either
            // set.
            if (string.IsNullOrWhiteSpace(owner)) continue;
            if (action == "divide_wall_layer")
            {
                divided.Add(owner);
            }
            else if (action == "create_wall_parts" && divided.Contains(owner))
            {
                // Only a create that follows a divide on the same wall counts; a create before
                // that divide does not. A wall repeated in this way is still listed once.
                heals.Add(owner);
            }
        }

        return heals;
    }

    /// <summary>
    /// Whether a cancellation is honoured at the given operation: always when nothing of
    /// the prefix was done ahead, otherwise only at or past the end of the prefix.
    /// </summary>
    /// <param name="index">Index of the operation being taken, in batch order.</param>
    /// <param name="prefixEnd">One past the prefix, as <see cref="End"/>.</param>
    /// <param name="prefixDoneAhead">Whether any part of the prefix has already been applied.</param>
    internal static bool HonoursCancelAt(int index, int prefixEnd, bool prefixDoneAhead) =>
        !prefixDoneAhead || index >= prefixEnd;
}
