namespace Dralelor.RevitPlugin.Revit;

// The split of a divide_wall generation: which built element belongs to which instance row.
// Pure, so the partition is checked without Revit.
internal static class DivideBatchPlan
{
    // Each element goes to the row that declares it. An element no row names is the
    // parent's own surface, the remainder left between the joints; it is placed under the
    // first row and also reported as remainder. A row that built nothing keeps an empty list.
    internal static (Dictionary<int, IReadOnlyList<long>> Placed, List<long> Remainder) Split(
        IReadOnlyList<long> madeIds, IReadOnlyList<(int Mark, IEnumerable<long> DirectShapeIds)> rows)
    {
        // With no row, there is nowhere to place the remainder.
        if (rows.Count == 0) throw new ArgumentException("a wall in the batch has at least one row", nameof(rows));

        var owned = new Dictionary<long, int>();
        foreach (var (mark, ids) in rows)
        {
            // An id declared by two rows goes to the first row that declares it.
            foreach (long id in ids) owned.TryAdd(id, mark);
        }

        // Marks must be unique, because ToDictionary throws on a repeated mark.
        var placedLists = rows.ToDictionary(r => r.Mark, _ => new List<long>());
        var remainder = new List<long>();
        foreach (long id in madeIds)
        {
            // Example: rows (1,[10]) and (2,[11]) with made [10,11,12] give 1:[10,12], 2:[11] and
            // remainder [12]. Row ids that are absent from madeIds never appear.
            if (owned.TryGetValue(id, out int mark)) placedLists[mark].Add(id);
            else { placedLists[rows[0].Mark].Add(id); remainder.Add(id); }
        }

        return (placedLists.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<long>)kv.Value), remainder);
    }
}
