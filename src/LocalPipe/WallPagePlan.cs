using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The pure rules of <c>read_walls</c> paging: its arguments, the per-level wall counts, which walls a
/// level filter keeps, the tag an element is remembered by, and the byte budget of one page.
/// </summary>
internal static class WallPagePlan
{
    /// <summary>The bytes one page may hold.</summary>
    internal const long PageLimitBytes = 4L * 1024 * 1024;

    /// <summary>read_walls arguments: the level filter (null = every level), the id the page starts
    /// after, and whether every wall is measured rather than derived from its type.</summary>
    internal sealed record Args(IReadOnlySet<long>? LevelIds, long After, bool MeasureAll);

    /// <summary>
    /// Reads <c>levelIds</c> (an array of element ids), <c>cursor</c> (the <c>nextCursor</c> a page
    /// answered) and <c>measureAll</c>. Null when refused; the message and code say why.
    /// </summary>
    internal static Args? ParseArgs(JsonNode node, out string message, out string? code)
    {
        message = "";
        code = null;
        HashSet<long>? levelIds = null;
        if (node["levelIds"] is { } levelsNode)
        {
            if (levelsNode is not JsonArray levels || levels.Count == 0)
                return Refuse("read_walls 'levelIds' must be a non-empty array of level element ids.", out message, out code);
            levelIds = new HashSet<long>();
            foreach (var item in levels)
            {
                if (item is not JsonValue v || !v.TryGetValue<long>(out var id))
                    return Refuse("read_walls 'levelIds' must hold only integer element ids.", out message, out code);
                levelIds.Add(id);
            }
        }

        // The cursor is the first id of the next page, so the page starts after the id before it.
        long after = long.MinValue;
        if (node["cursor"] is { } cursorNode)
        {
            long start;
            if (cursorNode is JsonValue cv && cv.TryGetValue<string>(out var text)
                && long.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out start)) { }
            else if (cursorNode is JsonValue nv && nv.TryGetValue<long>(out start)) { }
            else return Refuse("read_walls 'cursor' must be the nextCursor a previous page answered.", out message, out code);
            after = start - 1;
        }

        bool measureAll = false;
        if (node["measureAll"] is { } measureNode
            && (measureNode is not JsonValue mv || !mv.TryGetValue<bool>(out measureAll)))
            return Refuse("read_walls 'measureAll' must be true or false.", out message, out code);
        return new Args(levelIds, after, measureAll);
    }

    private static Args? Refuse(string why, out string message, out string? code)
    {
        message = why;
        code = "argument_shape";
        return null;
    }

    /// <summary>Walls per level id; walls without a level are not counted.</summary>
    internal static Dictionary<long, int> WallCountByLevel(IEnumerable<long?> levelIds)
    {
        var counts = new Dictionary<long, int>();
        foreach (var id in levelIds)
            if (id is { } level) counts[level] = counts.GetValueOrDefault(level) + 1;
        return counts;
    }

    /// <summary>True when a wall on this level passes the filter; with a filter, a wall without a level
    /// does not.</summary>
    internal static bool Listed(long? levelId, IReadOnlySet<long>? filter) =>
        filter is null || (levelId is { } id && filter.Contains(id));

    /// <summary>The tag an element is remembered by, first match wins.</summary>
    internal static string Tag(bool level, bool wallType, bool wall, bool opening) =>
        level ? "level" : wallType ? "wallType" : wall ? "wall" : opening ? "opening" : "other";

    /// <summary>A wall's geometry as a page ships it.</summary>
    internal static JsonNode Geometry(JsonObject geometry) => geometry;

    /// <summary>
    /// The byte budget of one page. Walls are offered in ascending id order; the first that does not
    /// fit ends the page and becomes the next page's cursor.
    /// </summary>
    internal sealed class Budget
    {
        internal enum Outcome { Fits, TooLarge, Break }

        private readonly long _initial;
        private bool _shippedAny;

        internal Budget(long initialBytes)
        {
            _initial = initialBytes;
            Used = initialBytes;
        }

        /// <summary>The bytes charged so far.</summary>
        internal long Used { get; private set; }

        /// <summary>The first id not shipped when the page broke off; null when it ran to the end.</summary>
        internal string? NextCursor { get; private set; }

        /// <summary>An id left out by the level filter: nothing is charged.</summary>
        internal void Skip(long id) { }

        /// <summary>An id that failed to read: its entry in <c>failed</c> is charged.</summary>
        internal void Fail(long id, string message) => Used += System.Text.Encoding.UTF8.GetByteCount(message) + 64;

        /// <summary>Bytes written to the page whatever ships (type self-checks).</summary>
        internal void Reserve(long bytes) => Used += bytes;

        /// <summary>
        /// Offers one wall of <paramref name="size"/> bytes. TooLarge when it could never fit a page,
        /// Break when it does not fit what is left (the page's first wall always fits), else it is
        /// charged.
        /// </summary>
        internal Outcome Offer(long id, int size)
        {
            if (_initial + size > PageLimitBytes) return Outcome.TooLarge;
            if (_shippedAny && Used + size > PageLimitBytes)
            {
                NextCursor = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return Outcome.Break;
            }
            Used += size;
            _shippedAny = true;
            return Outcome.Fits;
        }

        /// <summary>The failure text of a wall too large for any page.</summary>
        internal static string TooLargeMessage(long id, int size) =>
            $"Wall {id} serializes to {size} bytes, more than a read_walls page holds ({PageLimitBytes} bytes); read it alone with query_wall_geometry and read_wall_assembly.";
    }
}
