namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The <c>count_by_group</c> <c>groupAggregates</c> object contract.
///
/// <para>Pure, so it can be tested without linking Revit API assemblies.</para>
/// </summary>
internal static class GroupAggregatesPlan
{
    /// <summary>The response key. One word, one place.</summary>
    internal const string Key = "groupAggregates";

    /// <summary>
    /// True when the query emits <c>groupAggregates</c>: a grouped query with at
    /// least one aggregate.
    /// </summary>
    internal static bool Emits(bool hasGroupBy, int aggregateCount)
    {
        // Ungrouped queries and grouped queries with no aggregates omit the key. A zero or
        // negative count counts as none.
        return hasGroupBy && aggregateCount > 0;
    }
}
