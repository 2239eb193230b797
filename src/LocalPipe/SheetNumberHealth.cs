namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The grouping half of <c>sheet_number_health</c>: which sheet numbers more than one sheet holds, with their ids
/// (at most <see cref="SheetIdCap"/> each), most-shared first.
/// </summary>
internal static class SheetNumberHealth
{
    internal const int SheetIdCap = 50;

    /// <summary>
    /// Grouping is ordinal, so "A101" and "a101" form separate groups here. A null number groups
    /// under "". Equal counts are ordered by number. Ids are sorted before the cap, so "count" can
    /// exceed the number of ids listed.
    /// </summary>
    internal static List<Dictionary<string, object?>> Duplicates(IEnumerable<(string Number, long SheetId)> sheets) => sheets
        .GroupBy(s => s.Number ?? "", StringComparer.Ordinal)
        .Where(g => g.Count() > 1)
        .OrderByDescending(g => g.Count())
        .ThenBy(g => g.Key, StringComparer.Ordinal)
        .Select(g => new Dictionary<string, object?>
        {
            ["number"] = g.Key,
            ["count"] = g.Count(),
            ["sheetIds"] = g.Select(s => s.SheetId).Order().Take(SheetIdCap).ToList(),
        })
        .ToList();
}
