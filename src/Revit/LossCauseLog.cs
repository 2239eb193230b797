namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Why a wall loses its PartMakers, from what the document observed.
/// </summary>
internal static class LossCauseLog
{
    /// <summary>The failure definition for parts that are not intersected.</summary>
    internal const string PartsNotIntersectedGuid = "306b523c-1844-44ff-b32c-6244ca689fec";

    /// <summary>The most items a store keeps; the oldest go first.</summary>
    internal const int Capacity = 512;

    /// <summary>
    /// One session-wide counter updated with Interlocked, so concurrent callers get distinct,
    /// increasing numbers starting at 1.
    /// </summary>
    private static long _seq;

    /// <summary>The order things were observed in this session, shared by every store.</summary>
    internal static long NextSeq() => Interlocked.Increment(ref _seq);

    internal enum Kind
    {
        /// <summary>A PartMaker deletion, reported to the anchor updater's Execute.</summary>
        Updater,

        /// <summary>A failure message, with the elements it says failed.</summary>
        Failure,

        /// <summary>A failures-processing event firing.</summary>
        Firing,
    }

    /// <param name="Ids">
    /// For a <see cref="Kind.Updater"/>, the element ids the updater says were
    /// deleted; for a <see cref="Kind.Failure"/>, the element ids the failure
    /// says failed. The recording-time element ids, as long.
    /// </param>
    internal sealed record Item(Kind Kind, long Seq, DateTime Utc, IReadOnlyList<long> Ids, string? Guid = null);

    /// <summary>
    /// The updater nearest before a failure in the session's own order, unless
    /// a firing was observed between the two; then null.
    /// </summary>
    internal static Item? JoinedUpdater(IReadOnlyList<Item> log, Item failure)
    {
        // Scans the whole log rather than relying on its order, so items added slightly out of
        // sequence still join correctly.
        Item? updater = null;
        foreach (var item in log)
        {
            if (item.Kind == Kind.Updater && item.Seq < failure.Seq && (updater is null || item.Seq > updater.Seq))
            {
                updater = item;
            }
        }

        // Example: updater 5, firing 6, failure 8 gives null; updater 5, firing 6 with failure 6
        // joins updater 5.
        return updater is not null && log.Any(item => item.Kind == Kind.Firing && item.Seq > updater.Seq && item.Seq < failure.Seq) is false
            ? updater
            : null;
    }

    /// <summary>
    /// Does any parts-not-intersected failure whose failing element maps to the
    /// host's layer join an updater that deleted one of the
    /// <paramref name="recordedMakerIds">record's PartMakers</paramref>?
    /// </summary>
    /// <remarks>
    /// A failure item's Ids are at most 200 of its <c>GetFailingElementIds</c>.
    /// </remarks>
    internal static bool ReferencesMovedProved(IReadOnlyList<Item> log,
                                               IReadOnlySet<long> recordedMakerIds,
                                               Func<long, bool> failingPartMapsToHostLayer) =>
        log.Any(failure =>
            failure.Kind == Kind.Failure
            && failure.Guid == PartsNotIntersectedGuid
            && failure.Ids.Any(failingPartMapsToHostLayer)
            && JoinedUpdater(log, failure) is { } joined
            && joined.Ids.Any(recordedMakerIds.Contains));

    /// <summary>
    /// Coverage that began when the record was taken or earlier. Null coverage,
    /// or a record older than the coverage, proves nothing: silence means
    /// nothing observed, not nothing happened.
    /// </summary>
    internal static bool Covers(DateTime? coverageStartUtc, DateTime? recordTakenUtc) =>
        coverageStartUtc is { } start && recordTakenUtc is { } taken && start <= taken;

    /// <summary>
    /// One document's observations, in the session's order, and the ids of the
    /// PartMakers it has seen.
    /// </summary>
    /// <remarks>
    /// A record names PartMakers by UniqueId; deletions and failures carry ids.
    /// The two meet only through the ids remembered here.
    /// </remarks>
    internal sealed class Store
    {
        private readonly object _gate = new();
        private readonly List<Item> _items = [];
        /// <summary>
        /// UniqueIds are matched exactly, case included.
        /// </summary>
        private readonly Dictionary<string, long> _makerIds = new(StringComparer.Ordinal);

        /// <summary>When this store began to observe, the floor a proof requires its record to cover.</summary>
        internal DateTime CoverageStartUtc { get; } = DateTime.UtcNow;

        internal void Add(Item item)
        {
            lock (_gate)
            {
                _items.Add(item);
                // Removes items by insertion order. Example: the 513th Add drops the first item.
                // Once an updater is evicted, failures that joined it can no longer prove
                // anything.
                if (_items.Count > Capacity)
                {
                    _items.RemoveRange(0, _items.Count - Capacity);
                }
            }
        }

        internal List<Item> Snapshot()
        {
            lock (_gate)
            {
                // A copy, so callers iterate without the lock and do not see later additions.
                return [.. _items];
            }
        }

        internal void Observe(string uniqueId, long id)
        {
            lock (_gate)
            {
                // This map is not bounded by Capacity and grows until the store is dropped.
                _makerIds[uniqueId] = id;
            }
        }

        internal long? IdOf(string uniqueId)
        {
            lock (_gate)
            {
                return _makerIds.TryGetValue(uniqueId, out var id) ? id : null;
            }
        }
    }

    /// <summary>
    /// One <see cref="Store"/> per document, by its identity key.
    /// </summary>
    internal sealed class Registry
    {
        private readonly object _gate = new();
        private readonly Dictionary<string, Store> _stores = new(StringComparer.Ordinal);

        internal Store Of(string key) => Of(key, out _);

        internal Store Of(string key, out bool created)
        {
            lock (_gate)
            {
                // The caller learns whether this call created the store, so coverage is announced
                // once.
                created = !_stores.TryGetValue(key, out var store);
                if (created)
                {
                    _stores[key] = store = new Store();
                }

                return store!;
            }
        }

        internal Store? Existing(string key)
        {
            lock (_gate)
            {
                return _stores.GetValueOrDefault(key);
            }
        }

        internal void Drop(string key)
        {
            lock (_gate)
            {
                // Dropping an unknown key does nothing.
                _stores.Remove(key);
            }
        }
    }
}
