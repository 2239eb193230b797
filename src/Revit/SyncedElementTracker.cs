using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Observes Revit document changes and, when Dralelor-stamped elements are deleted,
/// re-announces the active project so the server re-reconciles the exported elements.
/// <list type="number">
///   <item><b>Seed</b> — record the live set of sync-stamped elements and the document GUID.</item>
///   <item><b>Observe</b> — on each document change, fold deletions, additions and modifications
///   into the tracked map; a deleted sync-id that no live element still carries is a genuine
///   deletion.</item>
///   <item><b>Announce</b> — after a debounce window, re-send <c>set_active_project</c>.</item>
/// </list>
/// Wrong-model guard: a change whose document GUID differs from the one captured by
/// <see cref="Seed"/> is ignored.
/// </summary>
public static class SyncedElementTracker
{
    /// <summary>Debounce window (ms) before the single coalesced reconcile announce flushes.</summary>
    private const int DebounceMs = 2500;

    /// <summary>Element id (<c>Element.Id.Value</c>) -&gt; sync-id for every tracked element.</summary>
    private static readonly Dictionary<long, string> Map = new();

    /// <summary>Serializes the debounce timer + announce stash across Revit's main thread and the
    /// timer callback thread.</summary>
    private static readonly object Gate = new();

    /// <summary>The document GUID (<c>Document.CreationGUID.ToString()</c>) the tracked elements live in.
    /// Set by <see cref="Seed"/>; a change whose document GUID differs is ignored.</summary>
    private static volatile string? _trackedDocGuid;

    /// <summary>Single in-flight debounce timer; null when no reconcile is pending.</summary>
    private static Timer? _pending;

    /// <summary>Stashed (projectId, title, documentGuid) for the flushed
    /// announce; null when no reconcile is pending.</summary>
    private static (string ProjectId, string Title, string DocumentGuid)? _announce;

    /// <summary>The categories whose elements are inspected on a document change
    /// (<see cref="ModelQueryService.SyncScanCategories"/>).</summary>
    private static readonly HashSet<BuiltInCategory> Categories = new(ModelQueryService.SyncScanCategories);

    /// <summary>Seed the tracked set from the live document. Replaces any prior seed and records the
    /// document GUID (<c>Document.CreationGUID.ToString()</c>) as the wrong-model guard.</summary>
    public static void Seed(Document doc)
    {
        try
        {
            // Clearing first makes a reseed replace the previous document's entries instead of
            // merging with them.
            Map.Clear();
            _trackedDocGuid = doc.CreationGUID.ToString();
            foreach (var cat in ModelQueryService.SyncScanCategories)
            {
                var collector = new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType();
                foreach (var element in collector)
                {
                    // Only stamped elements enter Map. Unstamped elements in the scan categories
                    // are never tracked.
                    var syncId = SharedParameterHelper.ReadSyncId(element);
                    if (syncId is not null)
                        Map[element.Id.Value] = syncId;
                }
            }

            Trace.TraceInformation(
                $"[SyncedElementTracker] Seeded {Map.Count} sync-stamped element(s) " +
                $"for document {_trackedDocGuid} (CAI-1792).");
        }
        catch (Exception ex)
        {
            // Never fatal — a failed seed just means deletions before the next seed go unobserved.
            Trace.TraceWarning($"[SyncedElementTracker] Seed failed: {ex.Message}");
        }
    }

    /// <summary>Document.DocumentChanged handler — folds the change into the pure core, then
    /// schedules a reconcile re-announce when a genuine tracked deletion appears.</summary>
    public static void OnDocumentChanged(DocumentChangedEventArgs e)
    {
        var doc = e.GetDocument();
        // Wrong-model guard: only act on changes to the SAME document the seed captured.
        if (doc is null || _trackedDocGuid is null || doc.CreationGUID.ToString() != _trackedDocGuid)
            return;

        var client = PluginWebSocketClient.Instance;
        // Returning here also skips folding this change into Map, so the tracked set is not
        // updated while there is no connected project.
        if (!client.IsConnected || client.CurrentProjectId is null)
            return; // no project to reconcile — nothing to announce

        // Added elements are always inspected; modified elements only when they are not already
        // tracked. Each inspected element in a tracked category is recorded with its current
        // sync-id (or null when it carries none).
        var addedOrModified = new List<KeyValuePair<long, string?>>();
        // A modified element that is already in Map keeps its stored sync-id. Only untracked
        // modified elements are read again.
        void Inspect(ElementId id, bool skipTracked)
        {
            if (skipTracked && Map.ContainsKey(id.Value))
                return;
            var element = doc.GetElement(id);
            if (element is null)
                return;
            // Elements with no category, or outside the scan categories, are ignored.
            var cat = element.Category?.BuiltInCategory;
            if (cat is null || !Categories.Contains(cat.Value))
                return;
            // A null sync-id is still recorded so that ApplyChange removes that id from Map.
            addedOrModified.Add(new KeyValuePair<long, string?>(id.Value, SharedParameterHelper.ReadSyncId(element)));
        }

        foreach (var id in e.GetAddedElementIds())
            Inspect(id, skipTracked: false);
        foreach (var id in e.GetModifiedElementIds())
            Inspect(id, skipTracked: true);
        // Deleted elements can no longer be fetched, so only their ids are passed and Map supplies
        // their sync-ids.
        var deletedIds = e.GetDeletedElementIds().Select(id => id.Value).ToList();

        // ApplyChange handles deletions before additions, so a copy added in the same change with
        // the same sync-id keeps that id from counting as deleted.
        var stale = SyncTrackerCore.ApplyChange(Map, deletedIds, addedOrModified);
        if (stale.Count == 0)
            return; // no genuine deletion of an Dralelor-stamped element — nothing to announce

        Trace.TraceInformation(
            $"[SyncedElementTracker] {stale.Count} Dralelor-stamped " +
            "element(s) deleted in Revit — scheduling a reconcile re-announce (CAI-1792).");
        ScheduleReannounce(doc);
    }

    /// <summary>Stash the project identity and schedule the single debounced announce. All
    /// deletions reported while a flush is pending coalesce into ONE <c>set_active_project</c>.</summary>
    private static void ScheduleReannounce(Document doc)
    {
        var projectId = PluginWebSocketClient.Instance.CurrentProjectId;
        if (projectId is null) return;

        // FlushAnnounce runs on a timer thread, so the stash and the timer are only touched under
        // Gate.
        lock (Gate)
        {
            // A later deletion overwrites the stash, so the flush sends the latest project, title
            // and GUID.
            _announce = (projectId, doc.Title, doc.CreationGUID.ToString());
            // Arm the timer only when none is pending; later deletions just refresh the stash.
            if (_pending is null)
                _pending = new Timer(FlushAnnounce, null, DebounceMs, Timeout.Infinite);
        }
    }

    /// <summary>Timer callback: take the stashed announce and re-send <c>set_active_project</c> when
    /// the client is still connected to the same project and the tracked document is unchanged.</summary>
    private static void FlushAnnounce(object? state)
    {
        (string ProjectId, string Title, string DocumentGuid) announce;
        lock (Gate)
        {
            // Once _pending is cleared, a deletion arriving after this point arms a fresh timer.
            _pending?.Dispose();
            _pending = null;
            if (_announce is not { } stashed)
                return;
            announce = stashed;
            _announce = null;
        }

        var client = PluginWebSocketClient.Instance;
        // The connection, project or tracked document may change during the 2500 ms window. A
        // stash that no longer matches is dropped, not sent.
        if (!client.IsConnected || client.CurrentProjectId != announce.ProjectId || _trackedDocGuid != announce.DocumentGuid)
            return;

        Trace.TraceInformation(
            "[SyncedElementTracker] Re-announcing set_active_project so the server re-reconciles exported elements (CAI-1792).");
        // This is fire-and-forget: the returned task is not awaited, and its exceptions are not
        // observed here.
        _ = client.SendSetActiveProjectAsync(announce.ProjectId, announce.Title, announce.DocumentGuid, null);
    }
}

/// <summary>
/// Pure, Revit-independent core of sync tracking. The element-id → sync-id map and the
/// change-decision live here with every Revit API dependency injected as IDs / sync-ids, so the
/// logic is unit-testable without a Revit document.
/// </summary>
public static class SyncTrackerCore
{
    /// <summary>Fold one Revit document change into the tracked <c>id → sync-id</c> map and return
    /// the genuine deletions (sync-ids of deleted tracked elements that no remaining element
    /// carries — empty when nothing qualifies).</summary>
    /// <param name="map">The tracked index, mutated in place.</param>
    /// <param name="deletedIds">Element ids Revit reports deleted in this change.</param>
    /// <param name="addedOrModified">Added/modified ids inspected by the plugin: each id paired with
    /// the element's stamped sync-id, or <c>null</c> when it carries none.</param>
    public static List<string> ApplyChange(
        Dictionary<long, string> map,
        IReadOnlyCollection<long> deletedIds,
        IReadOnlyCollection<KeyValuePair<long, string?>> addedOrModified)
    {
        // Using a set means two deleted elements with the same sync-id yield only one candidate.
        var candidates = new HashSet<string>();
        foreach (var id in deletedIds)
        {
            // Only ids present in Map produce candidates, so deleting untracked elements never
            // triggers an announce.
            if (map.Remove(id, out var syncId))
                candidates.Add(syncId);
        }

        // Added/modified elements are (re-)indexed with their current sync-id; an element whose
        // sync-id is null/empty is dropped from the map.
        foreach (var (id, syncId) in addedOrModified)
        {
            // An empty sync-id is treated the same as null.
            if (string.IsNullOrEmpty(syncId))
                map.Remove(id);
            else
                map[id] = syncId;
        }

        if (candidates.Count == 0)
            return [];

        // A candidate whose sync-id is still carried by a tracked element is not a genuine deletion.
        var liveIds = new HashSet<string>(map.Values);
        // Example: ids 1 and 2 both carry "A". Deleting 1 leaves "A" on 2, so nothing is returned.
        // Deleting both returns ["A"].
        return candidates.Where(s => !liveIds.Contains(s)).ToList();
    }
}
