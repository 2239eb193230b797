using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Resolves a bulk-update command's BIM Element ID to a live Revit element.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this exists.</b> The agent reads its snapshot from the server, and
/// the server assigns its IDs. If the server's in-memory map diverges from the
/// live model — after a Revit-side element delete, or a server restart with a
/// fresh process — the plan's IDs are stale. Without a check, the executor
/// would silently no-op on those updates and the model would look perfectly
/// fine while the user's last edit had been dropped on the floor.
/// </para>
/// <para>
/// <b>The two-tier lookup.</b> The plugin's own <c>Dralelor_BIM Element ID</c> text
/// parameter, written at creation time, is the cross-session identity anchor.
/// <see cref="Build"/> looks the batch's ids up through
/// <c>ModelQueryService.QueryBySyncId</c> and materialises a Dictionary keyed on
/// that value, restricted to elements whose Origin matches the document's.
/// </para>
/// <para>
/// <b>The preflight.</b> Beyond the lookup, <see cref="Build"/> surfaces two counts
/// the executor needs for honest user feedback:
/// <list type="bullet">
///   <item><b>Re-homing</b>: update targets whose host element id no longer
///   resolves but whose sync ID is found under the expected Origin.</item>
///   <item><b>Stale</b>: sync IDs that resolve nowhere — neither by host element
///   id nor by sync ID. These are ghost bimIds from a prior session whose live
///   elements were deleted while the server's map stayed authoritative.</item>
/// </list>
/// Together these tell the executor whether a "0 applied, 0 failed" outcome is
/// honest or hides a re-homing window or stale-ID drop.
/// </para>
/// </remarks>
public static class UpdateTargetResolver
{
    /// <summary>
    /// The sync-ID lookup and counts <see cref="Build"/> produced for one batch.
    /// </summary>
    public sealed record Preflight(
        Dictionary<string, ElementId> BySyncId,
        HashSet<string> StaleUpdateBimIds,
        int RehomingCount,
        string? ExpectedOrigin);

    public static Preflight Build(
        Document doc,
        IReadOnlyList<ElementCommand> batch,
        string orgId,
        string projectId)
    {
        // Origin is captured ONCE here, never assumed. A fresh session of a sandbox
        // project stamps elements as unsorted, which is exactly the case a hardcoded
        // canonical would misfire on.
        string? canonical = SharedParameterHelper.OriginComparand(doc);

        // A set, so an id repeated across several commands is queried only once.
        var bimIds = new HashSet<string>();
        foreach (var c in batch)
        {
            if (!IsUpdateAction(c.Action)) continue;
            // These commands never enter the query, and ResolveOrNull refuses them outright, so
            // they can never resolve.
            if (string.IsNullOrEmpty(c.BimElementId)) continue;
            bimIds.Add(c.BimElementId);
        }

        var index = new Dictionary<string, ElementId>();
        // With no current origin the index stays empty, so every update without a live host
        // element is counted stale.
        if (bimIds.Count > 0 && SharedParameterHelper.CurrentOrigin(doc) != null)
        {
            // No category param, no symbol param: a rebind retypes and can retype
            // across categories in one batch, and the sync-ID scan finds
            // GenericModel-assigned elements everybody passes over.
            foreach (var hit in ModelQueryService.QueryBySyncId(doc, bimIds.ToList()))
            {
                var el = doc.GetElement(new ElementId(hit.RevitElementId));
                if (el == null) continue;
                // Elements stamped with another origin stay out of the index, so a sync id copied
                // into another model's elements cannot resolve here.
                if (SharedParameterHelper.ReadOrigin(el) != canonical) continue;  // re-homing windows handled at count-time
                if (hit.SyncId == null) continue;
                // When several elements carry the same sync id, the one with the larger ElementId
                // value wins, so the choice does not depend on query order.
                if (!index.TryGetValue(hit.SyncId, out var prior) || el.Id.Value > prior.Value)
                    index[hit.SyncId] = el.Id;
            }
        }

        var stale = new HashSet<string>();
        var rehome = 0;
        foreach (var c in batch)
        {
            if (!IsUpdateAction(c.Action)) continue;
            // This host match checks existence only. The sync-id and origin checks come later in
            // ResolveOrNull, so a command counted as matched here can still fall through to tier 2
            // or return null.
            var hostMatch = c.RevitElementId is long id && doc.GetElement(new ElementId(id)) is not null;
            var syncMatch = c.BimElementId is not null && index.ContainsKey(c.BimElementId);

            // A command with no bimElementId is never counted stale, even when its host element is
            // gone.
            if (!hostMatch && !syncMatch && c.BimElementId is not null)
            {
                stale.Add(c.BimElementId);
                continue;
            }
            // Counted per command, so two updates aimed at the same re-homed id add two.
            if (!hostMatch && syncMatch)
                rehome++;
        }

        return new Preflight(index, stale, rehome, canonical);
    }

    /// <summary>
    /// Resolves a command's target to a live element, or <c>null</c> when none.
    /// </summary>
    public static T? ResolveOrNull<T>(
        Document doc,
        ElementCommand cmd,
        Preflight pf,
        string? expectedOrigin) where T : Element
    {
        // Refused before tier 1, so an update with a valid RevitElementId but no bimElementId
        // still returns null.
        if (string.IsNullOrEmpty(cmd.BimElementId))
        {
            Trace.TraceWarning(
                $"[UpdateTargetResolver] Refusing update with null bimElementId " +
                $"(action={cmd.Action}, revitElementId={cmd.RevitElementId?.ToString() ?? "(null)"})");
            return null;
        }

        // Tier 1 — host-install ID, with syncId equality verification.
        if (cmd.RevitElementId is long revitId)
        {
            // An element that exists but is not a T skips tier 1 without a warning and goes
            // straight to the sync-id lookup.
            if (doc.GetElement(new ElementId(revitId)) is T typed)
            {
                var liveSyncId = SharedParameterHelper.ReadSyncId(typed);
                // An element with no origin stamp passes the origin check; only a stamp that
                // differs from expectedOrigin refuses it.
                var liveOrigin = SharedParameterHelper.ReadOrigin(typed);

                // Origin is verified too, not just the syncId. They disagree on
                // a rebound element whose id the server never re-keyed: the record
                // still carries its original bimElementId, so the syncId matches,
                // but the model now holds a different wire element there. Returning
                // it would retype the wrong element.
                var originMatches = liveOrigin is null || liveOrigin == expectedOrigin;

                // Explicit null-syncId check: legitimate user-drawn elements
                // have no syncId.
                if (originMatches && liveSyncId != null && liveSyncId == cmd.BimElementId)
                    return typed;

                // The branches follow the accept test: first a missing sync id, then a differing
                // one. Origin can only be the cause once the sync ids are equal.
                if (liveSyncId == null)
                    Trace.TraceWarning(
                        $"[UpdateTargetResolver] RevitElementId={revitId} has no sync ID " +
                        $"(likely user-drawn); refusing happy-path, falling back to sync-ID lookup");
                else if (liveSyncId != cmd.BimElementId)
                    Trace.TraceWarning(
                        $"[UpdateTargetResolver] RevitElementId={revitId} syncId mismatch " +
                        $"(live={liveSyncId}, incoming={cmd.BimElementId}); falling back");
                else
                    Trace.TraceWarning(
                        $"[UpdateTargetResolver] RevitElementId={revitId} origin mismatch " +
                        $"(live={liveOrigin}, expected={expectedOrigin}); falling back");
            }
        }

        // Tier 2 — sync ID lookup. Covers re-homed elements, cross-session element
        // IDs, and (when no host match) ghost-bimId-free legacy plans.
        if (pf.BySyncId.TryGetValue(cmd.BimElementId, out var fid) &&
            doc.GetElement(fid) is T recovered)
        {
            // Reaching this point means tier 1 failed or was skipped. The recovered element still
            // had to be a T.
            Trace.TraceInformation(
                $"[UpdateTargetResolver] Recovered by sync ID: " +
                $"bimElementId={cmd.BimElementId} → RevitElementId={fid.Value}");
            return recovered;
        }

        // A miss never throws. Null covers a missing, mistyped or cross-origin target alike.
        return null;
    }

    /// <summary>
    /// Classifies an incoming command per <see cref="BatchActionClassifier"/>.
    /// </summary>
    public static bool IsUpdateAction(string? a) => BatchActionClassifier.IsUpdateAction(a);
}
