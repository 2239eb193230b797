using System.Diagnostics;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The per-document change journal behind <c>read_walls</c> versions and <c>read_changes</c>: every
/// DocumentChanged is recorded under a new version, and a caller holding a version asks what was
/// added, modified and deleted since. Versions come from one process-wide clock, so a version from a
/// forgotten or replaced journal is never mistaken for one of the current journal.
/// </summary>
internal static class ChangeJournals
{
    /// <summary>Recorded changes kept per document; older ones are dropped and answer with a reset.</summary>
    internal const int MaxEntries = 5000;

    /// <summary>What <see cref="Since"/> answers: the current version, and either a reset reason (the
    /// caller rebases from <see cref="Version"/>) or the net element changes.</summary>
    internal sealed record Answer(long Version, string? ResetReason,
        IReadOnlyList<long> Added, IReadOnlyList<long> Modified, IReadOnlyList<long> Deleted);

    private sealed record Entry(long Version, long[] Added, long[] Modified, long[] Deleted);

    private sealed class Journal
    {
        /// <summary>Versions at or below the floor cannot be answered from the entries kept.</summary>
        public long Floor;
        /// <summary>Why a version at or below the floor is refused.</summary>
        public string FloorReason = "journal_started";
        public long Version;
        public readonly LinkedList<Entry> Entries = new();
        public readonly Dictionary<long, (string Tag, int? Bic)> Seen = new();
    }

    private static long _clock;
    // Keyed by Document.Equals: Revit can hand out more than one instance for one open document.
    private static readonly Dictionary<Document, Journal> Journals = new();
    private static readonly object Gate = new();

    private static Journal For(Document doc)
    {
        if (Journals.TryGetValue(doc, out var journal)) return journal;
        var v = Interlocked.Increment(ref _clock);
        journal = new Journal { Floor = v, Version = v };
        Journals.Add(doc, journal);
        return journal;
    }

    /// <summary>The document's current version (a new journal starts at a fresh version).</summary>
    internal static long VersionOf(Document doc)
    {
        lock (Gate) return For(doc).Version;
    }

    /// <summary>Records one DocumentChanged under a new version. A change with no ids records nothing.</summary>
    internal static void Record(Document doc, IEnumerable<long> added, IEnumerable<long> modified, IEnumerable<long> deleted)
    {
        var a = added.ToArray();
        var m = modified.ToArray();
        var d = deleted.ToArray();
        if (a.Length + m.Length + d.Length == 0) return;
        lock (Gate)
        {
            var journal = For(doc);
            journal.Version = Interlocked.Increment(ref _clock);
            journal.Entries.AddLast(new Entry(journal.Version, a, m, d));
            // The oldest entry goes; a caller holding a version older than what is left is reset.
            while (journal.Entries.Count > MaxEntries)
            {
                journal.Floor = journal.Entries.First!.Value.Version;
                journal.FloorReason = "journal_trimmed";
                journal.Entries.RemoveFirst();
            }
        }
    }

    /// <summary>
    /// Marks a wholesale replace (sync with central, reload latest): the model changed in ways the
    /// journal did not see, so every earlier version answers with a reset.
    /// </summary>
    internal static void MarkSynced(Document doc)
    {
        lock (Gate)
        {
            var journal = For(doc);
            journal.Version = Interlocked.Increment(ref _clock);
            journal.Floor = journal.Version;
            journal.FloorReason = "document_synced";
            journal.Entries.Clear();
        }
        Trace.TraceInformation("[Dralelor.Pipe] change journal marked synced");
    }

    /// <summary>Drops the document's journal (on close).</summary>
    internal static void Forget(Document doc)
    {
        lock (Gate) Journals.Remove(doc);
    }

    /// <summary>
    /// The net changes after <paramref name="sinceVersion"/>: an element added and then deleted in that
    /// span is in no list, one added and then modified is only added, one modified and then deleted is
    /// only deleted. A version this journal cannot answer from gives a reset.
    /// </summary>
    internal static Answer Since(Document doc, long sinceVersion)
    {
        lock (Gate)
        {
            var journal = For(doc);
            if (sinceVersion > journal.Version)
                return Reset(journal.Version, "unknown_version");
            if (sinceVersion < journal.Floor)
                return Reset(journal.Version, journal.FloorReason);

            var added = new HashSet<long>();
            var modified = new HashSet<long>();
            var deleted = new HashSet<long>();
            foreach (var entry in journal.Entries)
            {
                if (entry.Version <= sinceVersion) continue;
                foreach (var id in entry.Added)
                {
                    // A deleted id that comes back is a change to something the caller knew.
                    if (deleted.Remove(id)) modified.Add(id);
                    else added.Add(id);
                }
                foreach (var id in entry.Modified)
                    if (!added.Contains(id)) modified.Add(id);
                foreach (var id in entry.Deleted)
                {
                    modified.Remove(id);
                    // Added and deleted within the span: the caller never saw it.
                    if (!added.Remove(id)) deleted.Add(id);
                }
            }
            return new Answer(journal.Version, null, added.Order().ToList(), modified.Order().ToList(), deleted.Order().ToList());
        }
    }

    private static Answer Reset(long version, string reason) =>
        new(version, reason, Array.Empty<long>(), Array.Empty<long>(), Array.Empty<long>());

    /// <summary>Remembers what kind each shipped element was, so its later deletion can be tagged.</summary>
    internal static void SeenMany(Document doc, List<(long Id, string Tag, int? Bic)> seen)
    {
        lock (Gate)
        {
            var journal = For(doc);
            foreach (var (id, tag, bic) in seen) journal.Seen[id] = (tag, bic);
        }
    }

    /// <summary>The kind recorded for an id, or null when it was never shipped.</summary>
    internal static (string Tag, int? Bic)? SeenAs(Document doc, long id)
    {
        lock (Gate)
            return For(doc).Seen.TryGetValue(id, out var seen) ? seen : null;
    }
}
