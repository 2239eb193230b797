using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

using static Dralelor.RevitPlugin.Support.Profile;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>Why a wall loses its PartMakers, by what the document does.</summary>
internal static class LossCauseCapture
{
    private static readonly LossCauseLog.Registry Stores = new();

    /// <summary>
    /// A document without an identity gets no key, so nothing is recorded or proved for it.
    /// </summary>
    private static string? KeyOf(Document doc) =>
        DocumentIdentity.HasIdentity(doc.PathName, doc.Title) ? DocumentIdentity.KeyOf(doc.PathName, doc.Title) : null;

    /// <summary>
    /// Any first touch creates the store, not only Begin, so coverage can start at whatever event
    /// reaches this document first.
    /// </summary>
    private static LossCauseLog.Store? StoreOf(Document doc, string feed)
    {
        var key = KeyOf(doc);
        if (key is null)
        {
            return null;
        }

        var store = Stores.Of(key, out var created);
        if (created)
        {
            Trace.TraceInformation($"[LossCauseCapture] evt=loss_cause_begin key={key} coverageStart={store.CoverageStartUtc:O}");
        }

        return store;
    }

    /// <summary>
    /// Never creates a store, so a query neither begins coverage nor leaves an entry for Drop to
    /// clear.
    /// </summary>
    private static LossCauseLog.Store? Existing(Document doc)
    {
        var key = KeyOf(doc);
        return key is null ? null : Stores.Existing(key);
    }

    /// <summary>
    /// Announce coverage at open, before any change. Later coverage proves less.
    /// </summary>
    /// <remarks>
    /// A claim whose record predates <see cref="LossCauseLog.Store.CoverageStartUtc"/>
    /// remains unprovable.
    /// </remarks>
    internal static void Begin(Document doc) => StoreOf(doc, "begin");

    /// <summary>
    /// When coverage of this document's losses began in this session, or null when
    /// it never did.
    /// </summary>
    internal static DateTime? CoverageStartOf(Document doc) =>
        Existing(doc)?.CoverageStartUtc;

    /// <summary>Forget the document's proof, without announcing coverage.</summary>
    /// <remarks>
    /// The key is the document's identity, so an unforgotten entry would outlive
    /// the file: reopening a path would inherit the losses observed under it
    /// before, and the stores would only grow.
    /// </remarks>
    internal static void Drop(Document doc)
    {
        var key = KeyOf(doc);
        if (key is not null)
        {
            Stores.Drop(key);
        }
    }

    /// <summary>Record each PartMaker present at this moment, down to its id.</summary>
    /// <remarks>
    /// A record names its PartMakers by UniqueId, and the proof needs their ids,
    /// so the id is remembered while the element is still there.
    /// </remarks>
    internal static void Observe(Document doc, IEnumerable<PartMaker> makers)
    {
        var store = StoreOf(doc, "observe");
        if (store is null)
        {
            return;
        }

        foreach (var maker in makers)
        {
            // Reading UniqueId or Id of a deleted element throws, so only live makers are
            // remembered.
            if (maker.IsValidObject)
            {
                // Observing the same UniqueId again replaces its id.
                store.Observe(maker.UniqueId, maker.Id.Value);
            }
        }
    }

    internal static PartMakerDeletionAnchor Register(AddInId addInId)
    {
        var anchor = new PartMakerDeletionAnchor(addInId);
        // Registered as optional, so documents do not prompt when this updater is absent.
        UpdaterRegistry.RegisterUpdater(anchor, true);
        UpdaterRegistry.AddTrigger(anchor.GetUpdaterId(), new ElementClassFilter(typeof(PartMaker)), Element.GetChangeTypeElementDeletion());
        return anchor;
    }

    internal static void Unregister(PartMakerDeletionAnchor? anchor)
    {
        if (anchor is not null)
        {
            UpdaterRegistry.UnregisterUpdater(anchor.GetUpdaterId());
        }
    }

    /// <summary>
    /// Record a failure message as preprocessing sees it. Observation only.
    /// </summary>
    internal static void OnPreprocess(FailuresAccessor accessor, FailureMessageAccessor failure)
    {
        try
        {
            // The sequence number is shared by every document, so one store's numbers have gaps.
            var seq = LossCauseLog.NextSeq();
            var utc = DateTime.UtcNow;
            StoreOf(accessor.GetDocument(), "preprocess")?.Add(FailureItem(failure, seq, utc));
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"[LossCauseCapture] evt=preprocess_failure failed={e.GetType().Name}: {e.Message}");
        }
    }

    internal static void OnFailuresProcessing(object? sender, FailuresProcessingEventArgs e)
    {
        using var span = Span("handler.failures_processing");
        try
        {
            var accessor = e.GetFailuresAccessor();
            var store = StoreOf(accessor.GetDocument(), "failures_processing");
            var failures = accessor.GetFailureMessages();

            // The firing itself, then each of its failures under the same sequence number.
            var seq = LossCauseLog.NextSeq();
            var utc = DateTime.UtcNow;
            store?.Add(new LossCauseLog.Item(LossCauseLog.Kind.Firing, seq, utc, Array.Empty<long>()));
            if (store is not null)
            {
                foreach (var failure in failures)
                {
                    store.Add(FailureItem(failure, seq, utc));
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"[LossCauseCapture] evt=failures_processing failed={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps at most 200 failing ids; a part beyond them can never take part in a proof.
    /// </summary>
    private static LossCauseLog.Item FailureItem(FailureMessageAccessor failure, long seq, DateTime utc) =>
        new(LossCauseLog.Kind.Failure, seq, utc, failure.GetFailingElementIds().Select(id => id.Value).Take(200).ToList(), failure.GetFailureDefinitionId().Guid.ToString());

    /// <summary>
    /// Whether this document's observations prove that the wall's recorded
    /// PartMakers were lost because their parts no longer intersect its layers.
    /// </summary>
    /// <remarks>
    /// False without coverage of the record, without a known id for any of the
    /// record's PartMakers, or when Revit refuses a lookup.
    /// </remarks>
    internal static bool ReferencesMovedProved(Document doc, Wall wall, WallDivisionRecord.Entry entry, IReadOnlySet<long> layerPartIds)
    {
        try
        {
            var store = Existing(doc);
            // With no layer parts nothing can map to the host, so an empty set is treated like no
            // store.
            if (store is null || layerPartIds is null || layerPartIds.Count == 0)
            {
                return false;
            }

            if (!LossCauseLog.Covers(store.CoverageStartUtc, entry.TakenUtc))
            {
                return false;
            }

            // UniqueIds that were never observed are skipped; one known id is enough to go on.
            var makerIds = entry.MakerUids
                .Select(store.IdOf)
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .ToHashSet();
            if (makerIds.Count == 0)
            {
                return false;
            }

            // Runs on a copy, so Revit lookups in the predicate happen outside the store's lock.
            return LossCauseLog.ReferencesMovedProved(store.Snapshot(), makerIds,
                id => layerPartIds.Contains(id) && IsPartOfHost(doc, id, wall));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            Trace.TraceWarning($"[LossCauseCapture] evt=proof_failed wall={wall.Id.Value} layer={entry.Layer} reason={e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    private static bool IsPartOfHost(Document doc, long partId, Wall wall) =>
        doc.GetElement(new ElementId(partId)) is Part part
        && part.GetSourceElementIds().Any(source => source.HostElementId.Value == wall.Id.Value);

    internal sealed class PartMakerDeletionAnchor : IUpdater
    {
        /// <summary>
        /// Fixed so that Register and Unregister refer to the same UpdaterId.
        /// </summary>
        internal static readonly Guid UpdaterGuid = new("5b0d3c1e-7a42-4f6e-9d1b-2c8e4a6f0b73");

        private readonly UpdaterId _id;

        internal PartMakerDeletionAnchor(AddInId addInId) =>
            _id = new UpdaterId(addInId, UpdaterGuid);

        public UpdaterId GetUpdaterId() => _id;
        public string GetUpdaterName() => "Axolotl BIM PartMaker Deletion Anchor";
        public string GetAdditionalInformation() =>
            "Records, in memory only, when a PartMaker is deleted, to say why a division was lost. Changes nothing.";
        public ChangePriority GetChangePriority() => (ChangePriority)16;

        public void Execute(UpdaterData data)
        {
            try
            {
                var seq = LossCauseLog.NextSeq();
                var utc = DateTime.UtcNow;
                // Only ids arrive here, because the element is already deleted; Observe recorded
                // them earlier so they can be matched to UniqueIds.
                var ids = data.GetDeletedElementIds().Select(id => id.Value).ToList();
                LossCauseCapture.StoreOf(data.GetDocument(), "updater")?.Add(new LossCauseLog.Item(LossCauseLog.Kind.Updater, seq, utc, ids));
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceWarning($"[LossCauseCapture] evt=partmaker_deleted failed={e.GetType().Name}: {e.Message}");
            }
        }
    }
}
