/*
 * Persists row-index-to-element-id maps as one JSON list in a single file, keyed by apply id and
 * document identity. Save reads the whole list, replaces any entry with the same key, keeps the
 * newest MaxEntries, and rewrites the file through a temporary file. TryGet rereads the file. The
 * static lock serialises both methods across all instances.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Keeps, per apply id and document, the map from row index to element id, so a
/// later call can find the elements an apply created. At most
/// <see cref="MaxEntries"/> maps are kept; the oldest go first.
/// </summary>
internal sealed class ApplyMapStore
{
    internal const int MaxEntries = 200;
    private const string FileName = "apply-maps.json";

    private static readonly object Gate = new();

    private readonly string _directory;

    internal static ApplyMapStore Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "Revit", "Dralelor"));

    internal ApplyMapStore(string directory)
    {
        _directory = directory;
    }

    private string PathOf => Path.Combine(_directory, FileName);

    /// <summary>
    /// A missing, unreadable or malformed file reads as an empty list, so the next Save overwrites
    /// it instead of failing.
    /// </summary>
    private List<Entry> ReadAll()
    {
        try
        {
            if (!File.Exists(PathOf)) return new List<Entry>();
            return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(PathOf)) ?? new List<Entry>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Trace.TraceWarning("[ApplyMapStore] could not read the apply maps: " + ex.GetType().Name);
            return new List<Entry>();
        }
    }

    internal bool Save(string applyId, string docIdentity, IReadOnlyDictionary<int, long> ids)
    {
        lock (Gate)
        {
            try
            {
                var entries = ReadAll();
                entries.RemoveAll(e => e.ApplyId == applyId && e.Doc == docIdentity);
                // JSON object keys are strings, so row indices are stored as invariant-culture
                // text and parsed back to ints in TryGet.
                entries.Add(new Entry
                {
                    ApplyId = applyId,
                    Doc = docIdentity,
                    Utc = DateTime.UtcNow,
                    Ids = ids.ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => kv.Value),
                });
                if (entries.Count > MaxEntries)
                {
                    // Ordering oldest first and skipping the surplus keeps the newest entries. For
                    // example, 201 entries skip 1, which drops the oldest.
                    entries = entries.OrderBy(e => e.Utc).Skip(entries.Count - MaxEntries).ToList();
                }
                Directory.CreateDirectory(_directory);
                // Writing a .tmp file and then moving it over the target leaves the previous file
                // intact if the write fails partway.
                var temp = PathOf + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(entries));
                File.Move(temp, PathOf, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning("[ApplyMapStore] could not save the map for " + applyId + ": " + ex.GetType().Name);
                return false;
            }
        }
    }

    internal IReadOnlyDictionary<int, long>? TryGet(string applyId, string docIdentity)
    {
        lock (Gate)
        {
            // Returns null when no entry matches this apply id and document.
            var entry = ReadAll().LastOrDefault(e => e.ApplyId == applyId && e.Doc == docIdentity);
            return entry?.Ids.ToDictionary(
                kv => int.Parse(kv.Key, CultureInfo.InvariantCulture),
                kv => kv.Value);
        }
    }

    private sealed class Entry
    {
        public DateTime Utc { get; set; }
        public string ApplyId { get; set; } = "";
        public string Doc { get; set; } = "";
        public Dictionary<string, long> Ids { get; set; } = new();
    }
}
