using System.Text;
using System.Text.RegularExpressions;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The pure half of <c>search_family_catalog</c>: path canonicalization and containment, the
/// result limit, name and category matching, type-catalog parsing and the reply rows. The
/// filesystem walk lives in <see cref="FamilyCatalogService"/>.
/// </summary>
internal static class FamilyCatalogPlan
{
    /// <summary>Rows returned when the caller names no limit.</summary>
    internal const int DefaultLimit = 100;

    /// <summary>The most rows one search returns; a larger request is capped to it.</summary>
    internal const int MaxLimit = 1000;

    /// <summary>Revit's own backups: "Door.0001.rfa".</summary>
    private static readonly Regex BackupName = new(@"\.\d{4}\.rfa$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex DrivePrefix = new("^[A-Za-z]:", RegexOptions.Compiled);

    /// <summary>
    /// Type catalogs are read as UTF-8 unless a byte-order mark says otherwise (Revit writes
    /// UTF-16 with a mark).
    /// </summary>
    internal static Encoding CatalogEncoding { get; } = new UTF8Encoding(false);

    /// <summary>The full, normalized path without a trailing separator; null if it is unusable.</summary>
    internal static string? Canonical(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var full = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(full) ?? "";
            // A drive or filesystem root keeps its separator: "C:\" and "/" stay usable.
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// The index of the root that holds <paramref name="canonicalPath"/> (the root itself
    /// included); the deepest root wins when roots nest. Empty roots never match.
    /// </summary>
    internal static int? RootIndexFor(IReadOnlyList<string> roots, string canonicalPath)
    {
        int? best = null;
        for (int i = 0; i < roots.Count; i++)
        {
            if (roots[i].Length == 0 || !IsUnder(roots[i], canonicalPath))
            {
                continue;
            }

            if (best is not { } b || roots[i].Length > roots[b].Length)
            {
                best = i;
            }
        }

        return best;
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> or lies below it (case-insensitive).</summary>
    internal static bool IsUnder(string root, string path)
    {
        if (root.Length == 0)
        {
            return false;
        }

        if (string.Equals(root, path, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var prefix = root.EndsWith(Path.DirectorySeparatorChar) || root.EndsWith(Path.AltDirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The row limit: the default when absent, at least 1, at most <see cref="MaxLimit"/> (then Capped).</summary>
    internal static (int Limit, bool Capped) Limit(int? requested) => requested switch
    {
        null => (DefaultLimit, false),
        < 1 => (1, false),
        > MaxLimit => (MaxLimit, true),
        { } n => (n, false),
    };

    /// <summary>Whether a family file name is one of Revit's numbered backups.</summary>
    internal static bool IsBackupFile(string fileName) => BackupName.IsMatch(fileName);

    /// <summary>The file's path below the root, '/'-separated.</summary>
    internal static string RelativePath(string root, string file) =>
        Path.GetRelativePath(root, file).Replace('\\', '/');

    /// <summary>
    /// Whether a family file matches: every word of the query occurs in its name or folder, and the
    /// category occurs in its folder or name (all case-insensitive). Blank filters match everything.
    /// </summary>
    internal static bool Matches(string? query, string? category, string fileName, string folder)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        bool Has(string word) =>
            name.Contains(word, StringComparison.OrdinalIgnoreCase) || folder.Contains(word, StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(category) && !Has(category.Trim()))
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(query)
            || query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(Has);
    }

    /// <summary>One result row.</summary>
    internal static Dictionary<string, object?> Row(
        int rootIndex, string relativePath, string folderName, bool hasTypeCatalog, List<string>? typeNames) => new()
    {
        ["rootIndex"] = rootIndex,
        ["relativePath"] = relativePath,
        ["name"] = Path.GetFileNameWithoutExtension(relativePath.Replace('/', Path.DirectorySeparatorChar)),
        ["folder"] = folderName,
        ["hasTypeCatalog"] = hasTypeCatalog,
        ["typeCount"] = typeNames?.Count,
    };

    /// <summary>The reply's extra fields: the limit used and how the walk ended.</summary>
    internal static Dictionary<string, object?> Extras(int limit, bool limitCapped, int entriesVisited, bool stopped,
        bool scanCapped, int dirsSkipped, List<Dictionary<string, object?>> usedRoots) => new()
    {
        ["limit"] = limit,
        ["limitCapped"] = limitCapped,
        ["entriesVisited"] = entriesVisited,
        // More matches exist past the limit.
        ["truncated"] = stopped,
        ["scanCapped"] = scanCapped,
        ["dirsSkipped"] = dirsSkipped,
        ["roots"] = usedRoots,
    };

    /// <summary>
    /// The type names of a type catalog (.txt beside the .rfa): the first field of every line after
    /// the header. Null when there is no header line.
    /// </summary>
    internal static List<string>? ParseCatalogTypes(IEnumerable<string> lines)
    {
        List<string>? names = null;
        foreach (var line in lines)
        {
            if (names is null)
            {
                // The header ",Width##LENGTH##MILLIMETERS,..." names the parameters, not a type.
                if (line.Trim().Length > 0)
                {
                    names = new List<string>();
                }

                continue;
            }

            var first = FirstField(line);
            if (first.Length > 0)
            {
                names.Add(first);
            }
        }

        return names;
    }

    /// <summary>Whether a library-relative path is made of plain segments only: not rooted, no "." or "..".</summary>
    internal static bool RelativeIsBounded(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath) || DrivePrefix.IsMatch(relativePath))
        {
            return false;
        }

        var segments = relativePath.Split('/', '\\');
        return segments.All(s => s.Length > 0 && s != "." && s != "..");
    }

    // The first CSV field, unquoted ("a, b" → a, b).
    private static string FirstField(string line)
    {
        var text = line.Trim();
        if (text.StartsWith('"'))
        {
            var close = text.IndexOf('"', 1);
            return close < 0 ? text[1..].Trim() : text[1..close].Trim();
        }

        var comma = text.IndexOf(',');
        return (comma < 0 ? text : text[..comma]).Trim();
    }
}
