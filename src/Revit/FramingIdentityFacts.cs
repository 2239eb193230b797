using System.Linq;
using Dralelor.RevitPlugin.Models;
using Autodesk.Revit.DB;
using RevitElement = Autodesk.Revit.DB.Element;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The Revit-derived facts the <see cref="FramingIdentityGuard"/> decides over, and the decision it
/// hands back. Every <c>doc.*</c> read happens HERE, once, before the guard is asked. The guard holds
/// no Revit types, and nothing here mutates the model: no transaction wraps it and nothing it returns
/// is committed. The caller decides what a refusal means.
///
/// Input discipline:
///   - <c>Seen</c>. Fed through the SAME scan machinery the sync uses
///     (<see cref="ModelQueryService.SyncScanCategories"/>, <see cref="ModelQueryService.ScanBatts"/>,
///     <see cref="ModelQueryService.ScanDirectShapes"/>), filtered by the SAME <c>SyncId</c> read.
///   - Host current <c>SyncId</c>, read from the host wall's own sync-id parameter.
///   - The stamps and the owned members, as batch facts: <see cref="BatchCommand.HostStamp"/>,
///     <see cref="BatchCommand.HostStamps"/> and the elements' <c>HostId</c>.
///   - <c>Replace</c>, read ONLY when the batch names ids (<see cref="BatchCommand.ReplaceIds"/>);
///     otherwise <see cref="ReadReplace"/> returns <c>null</c> and the guard's replace rule is inert.
/// </summary>
internal static class FramingIdentityFacts
{
    internal const string SheathingSheetFamilyName = "DRALELOR_Sheathing-Sheet";

    /// <summary>
    /// A null Action is compared as "" and matches no framing action. Only a non-empty ReplaceIds
    /// counts, while a HostStamp or HostStamps list counts even when empty.
    /// </summary>
    internal static bool Applies(BatchCommand batch) =>
        batch.HostStamp is not null || batch.HostStamps is not null || batch.ReplaceIds is { Count: > 0 }
        || batch.Elements.Any(e => FramingActions.Contains(e.Action ?? ""));
    /// <summary>
    /// The Revit-free part of the guard's input assembly: it takes facts already read from the
    /// document, so it can be exercised without one.
    /// </summary>
    internal static Inputs Assemble(
        BatchCommand batch,
        IReadOnlyCollection<Seen> seen,
        string? hostCurrentSyncId,
        bool hostFound,
        IReadOnlyCollection<ReplaceRead>? replace)
    {
        FramingIdentityGuard.HostStamp? host = null;
        // The host stays null unless the stamp names an element ref and its host resolved to a
        // Wall. The guard then decides with no host stamp.
        if (batch.HostStamp is { } hs && hostFound && !string.IsNullOrEmpty(hs.ElementRef))
        {
            // Non-null is already established by the IsNullOrEmpty check in the condition.
            string claimed = hs.ElementRef!;
            host = new FramingIdentityGuard.HostStamp(
                hs.HostId,
                claimed,
                hostCurrentSyncId,
                Carrying(seen, claimed, hs.HostId),
                string.IsNullOrEmpty(hostCurrentSyncId) ? null : Carrying(seen, hostCurrentSyncId!, hs.HostId));
        }

        // Every framing-vocabulary element contributes its BimElementId, in batch order, whether
        // or not it names a host.
        var memberIds = batch.Elements
            .Where(e => FramingActions.Contains(e.Action ?? ""))
            .Select(e => e.BimElementId)
            .ToList();

        // Only elements flagged as framing become stamped facts. Other elements carrying a sync id
        // still count in countBySyncId and in the carrying lists.
        var stamped = seen
            .Where(s => s.IsFraming)
            .Select(s => new FramingIdentityGuard.Stamped(s.SyncId, s.Origin, s.Id))
            .ToList();
        // Distinct element ids per sync id, over everything seen, framing or not. An element
        // reached by both scans counts once. For example, sync id "a" seen on ids 5, 5 and 7
        // counts 2.
        var countBySyncId = seen
            .GroupBy(s => s.SyncId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(s => s.Id).Distinct().Count(), StringComparer.Ordinal);

        var replaceList = replace?
            .Select(r => new FramingIdentityGuard.Listed(
                r.Id, r.IsFraming, r.SyncId, r.Origin, r.OwnerRef,
                !string.IsNullOrEmpty(r.SyncId) && countBySyncId.TryGetValue(r.SyncId, out var n) ? n : 0,
                r.IsLayer))
            .ToList();

        return new Inputs(host, memberIds, stamped, replaceList);
    }

    /// <summary>
    /// The host-leg input assembly over a list of host stamps. Only stamps whose host has a known
    /// current sync id and that name an element ref enter; each carries the ids already holding the
    /// claimed sync id and, when the host is stamped, the ids holding the host's current one.
    /// </summary>
    internal static List<FramingIdentityGuard.HostStamp> AssembleHosts(
        IEnumerable<BatchHostStamp> stamps,
        IReadOnlyCollection<Seen> seen,
        IReadOnlyDictionary<long, string?> hostCurrent) =>
        stamps
            .Where(s => hostCurrent.ContainsKey(s.HostId) && !string.IsNullOrEmpty(s.ElementRef))
            .Select(s =>
            {
                // The indexer cannot miss because the Where above kept only keys present in
                // hostCurrent. A null or empty current id gives no second carrying list.
                var current = hostCurrent[s.HostId];
                return new FramingIdentityGuard.HostStamp(
                    s.HostId,
                    s.ElementRef!,
                    current,
                    Carrying(seen, s.ElementRef!, s.HostId),
                    string.IsNullOrEmpty(current) ? null : Carrying(seen, current!, s.HostId));
            })
            .ToList();

    /// <summary>
    /// The batch's per-member ownership list, paired with each element's position in the batch.
    /// </summary>
    internal static List<FramingIdentityGuard.OwnedMember> OwnedMembers(BatchCommand batch) =>
        batch.Elements
            .Select((e, i) => (e, i))
            .Where(x => FramingActions.Contains(x.e.Action ?? "") && x.e.HostId is not null)
            .Select(x => new FramingIdentityGuard.OwnedMember(x.i, x.e.HostId!.Value, x.e.OwnerRef))
            .ToList();

    /// <summary>
    /// Host-side shape FIRST, over the whole batch: a shape-invalid <c>HostStamps</c> refuses before
    /// ANY host resolution. Then layer-side shape, over the batt and wall-layer vocabulary only.
    /// </summary>
    internal static string? ShapeFault(BatchCommand batch) =>
        FramingIdentityGuard.ShapeFault(batch.HostStamp is not null, batch.HostStamps?.Select(s => s.HostId).ToList())
        ?? BattShapeFault(batch);

    /// <summary>
    /// A missing <c>OwnerRef</c> on the batt and wall-layer vocabulary refuses BEFORE any
    /// transaction.
    /// </summary>
    internal static string? BattShapeFault(BatchCommand batch) =>
        batch.Elements.Any(e => (e.Action is "place_insulation_batt" or "place_wall_layer" or "place_wall_layer_outline")
                                && string.IsNullOrWhiteSpace(e.OwnerRef))
            ? "owner_ref_required"
            : null;

    /// <summary>
    /// Reads the document once and hands the guard its decision: a shape fault refuses outright, a
    /// batch with <c>HostStamps</c> is decided over all of its hosts, and otherwise the single
    /// <c>HostStamp</c> (if any) is decided.
    /// </summary>
    internal static FramingIdentityGuard.Decision Decide(
        Document doc,
        BatchCommand batch,
        string? expectedOrigin)
    {
        string? shapeFault = ShapeFault(batch);

        if (shapeFault is not null)
        {
            // A shape fault refuses here, before any collector pass or host lookup. The shape
            // message (for example "owner_ref_required") travels in the decision beside the fixed
            // "host_stamps_invalid" code.
            return new FramingIdentityGuard.Decision(
                "host_stamps_invalid", FramingIdentityGuard.HostWrite.None, null,
                null, null, null, false, null, null, null, null, shapeFault, null, null);
        }


        // The scan runs only after the shape check has passed. It is built once and shared by both
        // the single-host and the many-host paths.
        var seen = new List<Seen>();
        foreach (var category in ModelQueryService.SyncScanCategories)
        {
            foreach (var element in new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType())
            {
                var syncId = SharedParameterHelper.ReadSyncId(element);
                // Elements without a sync id never enter seen, so they can neither collide nor be
                // counted.
                if (!string.IsNullOrEmpty(syncId))
                    seen.Add(new Seen(element.Id.Value, syncId, SharedParameterHelper.ReadOrigin(element), IsGuardedElement(element)));
            }
        }
        // The layer identity surface: insulation batts and the wall layer's own DirectShape pieces,
        // scanned beside the sync categories. Every one carrying a SyncId is seen as framing.
        foreach (var element in ModelQueryService.ScanBatts(doc).Concat(
            ModelQueryService.ScanDirectShapes(doc).Where(IsLayerPiece)))
        {
            var syncId = SharedParameterHelper.ReadSyncId(element);
            if (!string.IsNullOrEmpty(syncId))
                seen.Add(new Seen(element.Id.Value, syncId, SharedParameterHelper.ReadOrigin(element), true));
        }

        if (batch.HostStamps is { } stampList)
        {
            var hostCurrentSnapshot = new Dictionary<long, string?>();
            foreach (var stamp in stampList)
            {
                // A stamp whose HostId is missing or not a Wall gets no snapshot entry, so
                // AssembleHosts drops it. A wall without a sync id is still entered, with a null
                // value.
                if (doc.GetElement(new ElementId(stamp.HostId)) is Wall stampHost)
                    hostCurrentSnapshot[stamp.HostId] = SharedParameterHelper.ReadSyncId(stampHost);
            }
            var replaceMany = ReadReplace(doc, batch);
            // The host sync id is passed as null and hostFound as false, so Assemble builds no
            // single host. In this path the host leg comes only from AssembleHosts, and just
            // MemberIds, Stamped and Replace are used from these facts.
            var manyFacts = Assemble(batch, seen, null, false, replaceMany);
            return FramingIdentityGuard.DecideMany(
                expectedOrigin, AssembleHosts(stampList, seen, hostCurrentSnapshot),
                manyFacts.MemberIds, manyFacts.Stamped,
                stampList.ToDictionary(s => s.HostId, s => s.ElementRef!), OwnedMembers(batch),
                manyFacts.Replace);
        }

        // Both stay at their defaults when there is no HostStamp or its id does not resolve to a
        // Wall, and Assemble then leaves the host null.
        string? currentHostSyncId = null;
        bool hostResolved = false;
        if (batch.HostStamp is { } hostStamp &&
            doc.GetElement(new ElementId(hostStamp.HostId)) is Wall host)
        {
            hostResolved = true;
            currentHostSyncId = SharedParameterHelper.ReadSyncId(host);
        }

        var replace = ReadReplace(doc, batch);
        var singleFacts = Assemble(batch, seen, currentHostSyncId, hostResolved, replace);
        return FramingIdentityGuard.Decide(expectedOrigin, singleFacts.Host, singleFacts.MemberIds, singleFacts.Stamped, singleFacts.Replace);
    }

    /// <summary>
    /// The replacement set, as facts — or <c>null</c> when the batch named no ids (the guard's
    /// replace rule is inert then). An id that is gone or not a guarded element is reported as not
    /// framing rather than refused here.
    /// </summary>
    private static List<ReplaceRead>? ReadReplace(Document doc, BatchCommand batch)
    {
        // Null, not an empty list, is what keeps the guard's replace rule inert.
        if (batch.ReplaceIds is not { } ids)
            return null;
        // Repeated ids collapse to one fact each. An empty ReplaceIds gives an empty list rather
        // than null, although Applies ignores an empty list.
        return ids.Distinct().Select(id =>
            {
                var element = doc.GetElement(new ElementId(id));
                // An id that no longer resolves, or resolves to an unguarded element, is reported
                // as not framing, with no sync id, origin or owner.
                if (element is null || !IsGuardedElement(element))
                    return new ReplaceRead(id, false, null, null, null);
                return new ReplaceRead(
                    id,
                    true,
                    SharedParameterHelper.ReadSyncId(element),
                    SharedParameterHelper.ReadOrigin(element),
                    SharedParameterHelper.ReadOwnerRef(element),
                    IsLayerInstance(element) || IsLayerPiece(element));
            })
            .ToList();
    }

    /// <summary>Revit's structural column and structural framing categories.</summary>
    private static bool IsFramingCategory(BuiltInCategory category) =>
        category == BuiltInCategory.OST_StructuralColumns
        || category == BuiltInCategory.OST_StructuralFraming;

    /// <summary>
    /// The guarded set: a wall layer piece, a family instance in a framing category, or a generic-model
    /// family instance of a layer family.
    /// </summary>
    internal static bool IsGuardedElement(RevitElement element) =>
        IsLayerPiece(element)
        || element is FamilyInstance fi && fi.Category is { } category && (
            IsFramingCategory(category.BuiltInCategory)
            || category.BuiltInCategory == BuiltInCategory.OST_GenericModel
               && IsBattFamily(fi.Symbol?.FamilyName));

    /// <summary>
    /// A wall layer piece: a <c>DirectShape</c> carrying the app's ApplicationId, the wall-layer
    /// application data, and the generic-model category.
    /// </summary>
    internal static bool IsLayerPiece(RevitElement element) =>
        element is DirectShape ds
        && string.Equals(ds.ApplicationId, "Dralelor", StringComparison.Ordinal)
        && string.Equals(ds.ApplicationDataId, "wall_layer", StringComparison.Ordinal)
        && ds.Category is { } category && category.BuiltInCategory == BuiltInCategory.OST_GenericModel;

    /// <summary>A typed layer member — a shipped insulation batt or sheathing sheet.</summary>
    internal static bool IsLayerFamily(string? familyName) =>
        familyName is not null && LayerFamilies.Contains(familyName, StringComparer.Ordinal);

    /// <summary>Gives the same answer as <see cref="IsLayerFamily"/>.</summary>
    internal static bool IsBattFamily(string? familyName) => IsLayerFamily(familyName);

    /// <summary>
    /// A typed layer instance (batt OR sheathing — <see cref="LayerFamilies"/>): a generic-model
    /// family instance of a layer family.
    /// </summary>
    internal static bool IsLayerInstance(RevitElement element) =>
        element is FamilyInstance fi
        && fi.Category is { } category && category.BuiltInCategory == BuiltInCategory.OST_GenericModel
        && IsLayerFamily(fi.Symbol?.FamilyName);

    /// <summary>
    /// The distinct ids, other than the host itself, that carry the given sync id, in ascending order.
    /// </summary>
    private static List<long> Carrying(IEnumerable<Seen> seen, string syncId, long hostId) =>
        seen
            .Where(s => s.Id != hostId && string.Equals(s.SyncId, syncId, StringComparison.Ordinal))
            .Select(s => s.Id)
            .Distinct()
            .Order()
            .ToList();

    /// <summary>
    /// Ordinal matching, so an action differing only in case is not framing. Batt and wall-layer
    /// actions count as framing members here.
    /// </summary>
    internal static readonly IReadOnlySet<string> FramingActions = new HashSet<string>(StringComparer.Ordinal)
    {
        "place_framing", "place_framing_in_host", "place_insulation_batt",
        "place_wall_layer", "place_wall_layer_outline",
    };

    /// <summary>
    /// The shipped layer families: the insulation batt and the sheathing sheet.
    /// </summary>
    internal static readonly IReadOnlyList<string> LayerFamilies = new[] { BundledFamilies.InsulationBatt.FamilyName, SheathingSheetFamilyName };

    /// <summary>
    /// The layer families other than the insulation batt.
    /// </summary>
    internal static readonly IReadOnlyList<string> WallLayerFamilies =
        LayerFamilies.Where(f => !string.Equals(f, BundledFamilies.InsulationBatt.FamilyName, StringComparison.Ordinal)).ToList();

    /// <summary>An element seen by the scan, carrying a sync id.</summary>
    internal sealed record Seen(long Id, string? SyncId, string? Origin, bool IsFraming);
    /// <summary>Replace fact: guarded or not, sync id, provenance and owner, and whether it is a layer member.</summary>
    internal sealed record ReplaceRead(long Id, bool IsFraming, string? SyncId, string? Origin, string? OwnerRef, bool IsLayer = false);

    /// <summary>What <see cref="Assemble"/> hands a caller: the guard's own four facts, ready to pass through to <see cref="FramingIdentityGuard.Decide"/>.</summary>
    internal sealed record Inputs(
        FramingIdentityGuard.HostStamp? Host,
        IReadOnlyList<string> MemberIds,
        IReadOnlyList<FramingIdentityGuard.Stamped> Stamped,
        IReadOnlyList<FramingIdentityGuard.Listed>? Replace);
}
