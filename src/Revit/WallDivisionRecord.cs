/*
 * Keeps a per-wall record of which division makers were created for each layer, and later reports
 * layers whose makers are no longer all live, with a cause for each. With merges a new layer
 * snapshot into an immutable Record. Lost checks a Record against the current wall uid, maker
 * liveness and host fingerprint, and DroppedLine formats the resulting log event. ToStrings and
 * FromStrings turn a Record into tagged, separator-delimited lines and back, and FromStrings
 * rejects the whole input if any line cannot be read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit
{
    internal static class WallDivisionRecord
    {
        /// <summary>
        /// Cause strings returned by Lost and written into the cause field of DroppedLine.
        /// </summary>
        internal const string HostEdit = "host_edit";
        internal const string UnknownCause = "unknown";
        internal const string ReferencesMovedCause = "references_moved";

        /// <summary>
        /// One snapshot per layer; Refs and TakenUtc stay null when the caller or the stored data
        /// gives none.
        /// </summary>
        internal sealed record Entry(
            int Layer,
            string HostFingerprint,
            IReadOnlyList<string> MakerUids,
            IReadOnlyList<DivisionDrift.RefCurve> Refs = null,
            System.DateTime? TakenUtc = null);

        internal sealed record Record(string WallUid, IReadOnlyList<Entry> Entries)
        {
            internal static Record Empty(string wallUid) =>
                new Record(wallUid, System.Array.Empty<Entry>());
        }

        /// <summary>
        /// Returns a new Record in which the given layer's entry is replaced, and never mutates
        /// existing. If existing belongs to another wall, its entries are dropped. An empty
        /// makerUids list removes the layer instead of storing it. Example: existing layers 0 and
        /// 2, called for layer 2 with makers b,a,b, gives layers 0 and 2, where layer 2 now holds
        /// a,b.
        /// </summary>
        internal static Record With(
            Record existing,
            string wallUid,
            int layer,
            IReadOnlyList<string> makerUids,
            string hostFingerprint,
            IReadOnlyList<DivisionDrift.RefCurve> refs = null,
            System.DateTime? takenUtc = null)
        {
            var entries = existing != null && existing.WallUid == wallUid
                ? existing.Entries.Where(e => e.Layer != layer).ToList()
                : new List<Entry>();

            // Makers are deduplicated and sorted ordinally, so the same set always serializes to
            // the same L line.
            if (makerUids.Count > 0)
                entries.Add(new Entry(layer, hostFingerprint,
                    makerUids.Distinct(System.StringComparer.Ordinal)
                        .OrderBy(u => u, System.StringComparer.Ordinal).ToList(), refs, takenUtc));

            // Sorting by layer keeps ToStrings output in layer order, whatever order entries were
            // added in.
            return new Record(wallUid, entries.OrderBy(e => e.Layer).ToList());
        }

        /// <summary>
        /// Maps each layer that has at least one maker no longer live to a cause. Layers whose
        /// makers are all live, or that recorded no makers, are absent. A null record, or a record
        /// for a different wall, yields an empty map.
        /// </summary>
        internal static Dictionary<int, string> Lost(
            Record record,
            string wallUidNow,
            System.Func<string, bool> makerIsLive,
            string hostNow,
            System.Func<Entry, bool> referencesMoved = null)
        {
            var lost = new Dictionary<int, string>();
            if (record == null || record.WallUid != wallUidNow) return lost;

            foreach (var e in record.Entries)
            {
                if (e.MakerUids.All(makerIsLive)) continue;
                var freshness = HostFingerprint.Freshness(e.HostFingerprint, hostNow);
                // A "stale" fingerprint gives host_edit. A "fresh" one gives references_moved when
                // the callback reports moved references. Any other freshness value, or no
                // callback, gives unknown.
                lost[e.Layer] = freshness == "stale"
                    ? HostEdit
                    : freshness == "fresh" && referencesMoved != null && referencesMoved(e)
                        ? ReferencesMovedCause
                        : UnknownCause;
            }
            return lost;
        }

        /// <summary>
        /// Builds one space-separated key=value event line with invariant culture, so the numbers
        /// never pick up locale separators.
        /// </summary>
        internal static string DroppedLine(
            long wallId, int layer, string cause, int makersRecorded,
            System.DateTime? coverageStartUtc = null, System.DateTime? takenUtc = null) =>
            string.Create(CultureInfo.InvariantCulture,
                $"evt=division_dropped wall={wallId} layer={layer} cause={cause} makersRecorded={makersRecorded} coverageStart={Iso(coverageStartUtc)} takenAt={Iso(takenUtc)}");

        /// <summary>
        /// A missing timestamp prints as "-". A present one is converted to UTC and written in
        /// round-trip "O" format.
        /// </summary>
        private static string Iso(System.DateTime? utc) =>
            utc.HasValue
                ? utc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
                : "-";

        /// <summary>
        /// The Unit Separator control character splits the fields within each stored line;
        /// MakerUids inside an L field are joined with commas instead.
        /// </summary>
        private const char Sep = '\u001F';
        internal const string StoredVersion = "3";

        /// <summary>
        /// FromStrings accepts these version tags, while ToStrings always writes StoredVersion.
        /// </summary>
        private static readonly string[] ReadableVersions = { "2", StoredVersion };

        /// <summary>
        /// Emits V and W header lines, then for each entry an L line, one G line per reference
        /// curve and an optional T line. Each of these is tagged with the entry's layer so
        /// FromStrings can reattach them.
        /// </summary>
        internal static IList<string> ToStrings(Record record)
        {
            var output = new List<string>
            {
                string.Join(Sep, "V", StoredVersion),
                string.Join(Sep, "W", record.WallUid)
            };

            foreach (var entry in record.Entries)
            {
                var layer = entry.Layer.ToString(CultureInfo.InvariantCulture);
                output.Add(string.Join(Sep, "L",
                    layer, entry.HostFingerprint,
                    string.Join(",", entry.MakerUids)));

                foreach (var r in entry.Refs ?? System.Array.Empty<DivisionDrift.RefCurve>())
                {
                    var parts = new List<string> { "G", layer, r.Uid };
                    parts.AddRange(DivisionDrift.Numbers(r));
                    output.Add(string.Join(Sep, parts));
                }

                if (entry.TakenUtc.HasValue)
                    output.Add(string.Join(Sep, "T", layer,
                        entry.TakenUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
            }
            return output;
        }

        /// <summary>
        /// Returns null for null input, an unreadable version, any unrecognised or malformed line,
        /// a G or T line whose layer has no L line, or a missing wall uid. Input without a V line
        /// is still accepted.
        /// </summary>
        internal static Record FromStrings(IEnumerable<string> stored)
        {
            if (stored == null) return null;

            string wallUid = null;
            var entries = new List<Entry>();
            var refsByLayer = new Dictionary<int, List<DivisionDrift.RefCurve>>();
            var takenByLayer = new Dictionary<int, System.DateTime>();

            foreach (var line in stored)
            {
                var parts = line.Split(Sep);
                if (parts.Length == 2 && parts[0] == "V")
                {
                    if (ReadableVersions.Contains(parts[1])) continue;
                    return null;
                }

                if (parts.Length == 2 && parts[0] == "W") wallUid = parts[1];
                else if (parts.Length == 4 && parts[0] == "L" &&
                         int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var layer))
                {
                    // An empty makers field becomes an empty list rather than a list holding one
                    // empty uid.
                    entries.Add(new Entry(layer, parts[2],
                        parts[3].Length == 0 ? System.Array.Empty<string>() : parts[3].Split(','), null));
                }
                else if (parts.Length == 15 && parts[0] == "G" &&
                         int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var l2) &&
                         DivisionDrift.Parse(parts[2], parts[3..]) is { } rc)
                {
                    if (!refsByLayer.TryGetValue(l2, out var list)) refsByLayer[l2] = list = new List<DivisionDrift.RefCurve>();
                    list.Add(rc);
                }
                else if (parts.Length == 3 && parts[0] == "T" &&
                         int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var l3) &&
                         System.DateTime.TryParseExact(parts[2], "O", CultureInfo.InvariantCulture,
                             DateTimeStyles.RoundtripKind, out var taken) &&
                         taken.Kind == System.DateTimeKind.Utc)
                {
                    takenByLayer[l3] = taken;
                }
                else
                {
                    return null;
                }
            }

            if (refsByLayer.Keys.Concat(takenByLayer.Keys).Any(l => entries.All(e => e.Layer != l))) return null;   // orphan line
            if (string.IsNullOrEmpty(wallUid)) return null;
            // G and T data are attached to their layer's entry only after every line has been
            // read, so they may appear before or after their L line.
            return new Record(wallUid,
                entries.Select(e => e with
                {
                    Refs = refsByLayer.TryGetValue(e.Layer, out var r) ? r : e.Refs,
                    TakenUtc = takenByLayer.TryGetValue(e.Layer, out var t) ? t : null
                }).ToList());
        }
    }
}
