using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The framing write's acceptance rule. It judges the host walls' stamps,
/// the members a run replaces and the sync_id collisions, before anything
/// is deleted or drawn.
/// </summary>
internal static class FramingIdentityGuard
{
    internal const int MaxNamed = 50;
    internal const string NotPaired = "no_active_project_pairing";
    internal const string HostSyncIdShared = "host_sync_id_shared";
    internal const string PlanStale = "plan_stale";
    internal const string SyncIdExists = "sync_id_exists";
    internal const string HostStampsInvalid = "host_stamps_invalid";
    internal const string BothPresent = "both_present";
    internal const string DuplicateHost = "duplicate_host";
    internal const string ReplaceWithMulti = "replace_with_multi";
    internal const string ReplaceMemberMulti = "replace_member_multi";
    internal const string OwnerRefRequired = "owner_ref_required";
    internal const string OwnerHostMismatch = "owner_host_mismatch";
    internal const string ReplaceNotOurs = "replace_not_ours";
    internal const string ReplacedNote = "The listed framing members were deleted and placed again from the plan, so any edits made to them in Revit are lost. One Undo restores them as they were.";
    internal const string LayerReplacedNote = "Insulation batts left by an earlier plan were deleted and placed again from this plan, so any edits made to them in Revit are lost. No framing member was touched. One Undo restores them as they were.";

    /// <summary>
    /// The replace set's members the write does NOT own, as element ids: one
    /// that no longer exists, whose origin is not this pairing's, whose
    /// sync_id is absent or blank or duplicated, or whose owner ref is not
    /// <paramref name="hostSyncId"/> (an empty one matches no member).
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<long> NotOurs(
        string expectedOrigin, string hostSyncId,
        System.Collections.Generic.IEnumerable<Listed> listed)
    {
        // A null or empty host id gives an empty set. Contains then never matches, so every listed
        // member is reported.
        return NotOurs(expectedOrigin,
            string.IsNullOrEmpty(hostSyncId)
                ? new System.Collections.Generic.HashSet<string>()
                : new System.Collections.Generic.HashSet<string>(new[] { hostSyncId },
                    System.StringComparer.Ordinal),
            listed);
    }

    /// <summary>
    /// The set form: a member's owner ref may name any of the given ids.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<long> NotOurs(
        string expectedOrigin, System.Collections.Generic.IReadOnlySet<string> hostSyncIds,
        System.Collections.Generic.IEnumerable<Listed> listed)
    {
        // Failing any one test makes a member not ours. An empty expectedOrigin reports every
        // member, and the ids are deduplicated and sorted.
        return listed
            .Where(m => !m.Exists
                        || string.IsNullOrEmpty(expectedOrigin)
                        || string.IsNullOrEmpty(m.SyncId)
                        || m.SyncIdCount != 1
                        || !string.Equals(m.Origin, expectedOrigin, System.StringComparison.Ordinal)
                        || string.IsNullOrEmpty(m.OwnerRef)
                        || !hostSyncIds.Contains(m.OwnerRef))
            .Select(m => m.Id)
            .Distinct()
            .Order()
            .ToList();
    }

    /// <summary>
    /// The host stamp's verdict, in order: a current sync_id that other walls
    /// carry refuses as shared; the host's element ref carried by other walls
    /// refuses as stale; a host without a sync_id gets one written; a sync_id
    /// equal to the element ref is kept; any other sync_id refuses as stale.
    /// </summary>
    internal static HostVerdict JudgeHost(HostStamp host)
    {
        if (!string.IsNullOrEmpty(host.CurrentSyncId))
        {
            var fromChain = host.OthersCarryingCurrent?.ToList()
                            ?? System.Linq.Enumerable.Empty<long>().ToList();
            // Walls carrying this host's element ref count as sharers only when the current
            // sync_id is that ref. Otherwise they fall through to the stale check below.
            var fromId = string.Equals(host.CurrentSyncId, host.ElementRef,
                    System.StringComparison.Ordinal)
                ? host.OthersCarryingRef.ToList()
                : System.Linq.Enumerable.Empty<long>().ToList();
            // The host's own id is dropped, so a host that lists itself is not refused. Example:
            // host 7, ref and current "A", ref carriers [7, 9], no current carriers, gives [9],
            // which means shared.
            var others = fromChain
                .Concat(fromId)
                .Where(id => id != host.HostId)
                .Distinct()
                .Order()
                .ToList();
            if (others.Count > 0)
                return new HostVerdict(host.HostId, HostSyncIdShared,
                    HostWrite.None, others);
        }

        // This is reached with an empty sync_id, one that differs from the ref, or one no other
        // wall carries. Ref carriers in the equal case already refused as shared above.
        if (host.OthersCarryingRef.Any(id => id != host.HostId))
            return new HostVerdict(host.HostId, PlanStale, HostWrite.None,
                host.OthersCarryingRef
                    .Where(id => id != host.HostId).Distinct().Order().ToList());
        if (string.IsNullOrEmpty(host.CurrentSyncId))
            return new HostVerdict(host.HostId, null, HostWrite.Write);
        if (string.Equals(host.CurrentSyncId, host.ElementRef, System.StringComparison.Ordinal))
            return new HostVerdict(host.HostId, null, HostWrite.Keep);
        return new HostVerdict(host.HostId, PlanStale, HostWrite.None, null, host.CurrentSyncId);
    }

    /// <summary>
    /// The decision over a wall group: any refused host refuses the whole
    /// call, then each owned member is checked against its host's stamp ref,
    /// then the replace set against the kept hosts' element refs, and last
    /// the sync_id collisions.
    /// </summary>
    internal static Decision DecideMany(
        string expectedOrigin,
        System.Collections.Generic.IReadOnlyCollection<HostStamp> hosts,
        System.Collections.Generic.IEnumerable<string> memberIds,
        System.Collections.Generic.IEnumerable<Stamped> stamped,
        System.Collections.Generic.IReadOnlyDictionary<long, string>? stampRefs = null,
        System.Collections.Generic.IEnumerable<OwnedMember>? owned = null,
        System.Collections.Generic.IReadOnlyCollection<Listed>? replace = null)
    {
        // This check runs before the pairing check. In a group call, replacing any member that
        // still exists and is not a layer refuses even when unpaired, so only batts or vanished
        // members can be replaced here.
        if (replace != null && replace.Count > 0
            && replace.Any(m => m.Exists && !m.IsLayer))
            return new Decision(HostStampsInvalid, HostWrite.None, Reason: ReplaceMemberMulti);

        if (string.IsNullOrEmpty(expectedOrigin))
            return new Decision(NotPaired, HostWrite.None);

        // Verdicts are sorted by host id so the refused and reported lists come out in a stable
        // order.
        var byHost = hosts.Select(JudgeHost).OrderBy(v => v.HostId).ToList();
        var refused = byHost.Where(v => v.Refused).ToList();
        if (refused.Count > 0)
        {
            // When both kinds of refusal occur, shared outranks stale for the call's status.
            var status = refused.Any(v => v.Status == HostSyncIdShared)
                ? HostSyncIdShared : PlanStale;
            return new Decision(status, HostWrite.None, Hosts: refused);
        }

        // A null stampRefs becomes empty, so any owned member mismatches for lack of a stamp ref.
        // A null owned checks nothing.
        var firstBad = FirstOwnerMismatch(
            stampRefs ?? new System.Collections.Generic.Dictionary<long, string>(),
            owned ?? Enumerable.Empty<OwnedMember>());
        if (firstBad != null)
        {
            // An empty owner ref is reported as null.
            return new Decision(
                OwnerHostMismatch, HostWrite.None,
                HostId: firstBad.HostId,
                MemberIndex: firstBad.Index,
                OwnerRef: string.IsNullOrEmpty(firstBad.OwnerRef) ? null : firstBad.OwnerRef);
        }

        var replaced = new System.Collections.Generic.HashSet<long>();

        if (replace != null && replace.Count > 0)
        {
            // Only kept hosts, whose sync_id equals their element ref, contribute owner refs. A
            // member owned by a host that is about to get a fresh stamp is therefore not ours.
            var repaired = byHost
                .Where(v => v.Write == HostWrite.Keep)
                .Select(v => hosts.First(h => h.HostId == v.HostId).ElementRef)
                .ToHashSet(System.StringComparer.Ordinal);
            var replacedBad = NotOurs(expectedOrigin, repaired, replace);
            if (replacedBad.Count > 0)
                return new Decision(ReplaceNotOurs, HostWrite.None,
                    NotOursIds: replacedBad);
            // These ids are excluded from the collision check below, because their sync_ids are
            // being freed.
            replaced.UnionWith(replace.Select(m => m.Id));
        }

        var decision = CheckCollisions(expectedOrigin, HostWrite.None, memberIds, stamped, replaced, replace);
        // A refusal returns without per-host verdicts. Success carries them so HostsToWrite can
        // pick the Write hosts, while Host stays None in the group form.
        return decision.Refused ? decision : decision with { Hosts = byHost };
    }

    /// <summary>
    /// The host-stamp array's shape verdict: both a single host stamp and an
    /// array present, or an array naming one host twice.
    /// </summary>
    internal static string? ShapeFault(bool hasHostStamp, System.Collections.Generic.IReadOnlyCollection<long>? hostStampIds)
    {
        // Without an array there is nothing to check, even when a single stamp is present.
        if (hostStampIds == null) return null;
        if (hasHostStamp) return BothPresent;
        // Example: [4, 4] has 2 entries but 1 distinct, which gives DuplicateHost.
        return hostStampIds.Distinct().Count() == hostStampIds.Count ? null : DuplicateHost;
    }

    /// <summary>
    /// The first member, by index, whose owner ref differs from the stamp ref
    /// of the host it names, or whose host has no stamp ref.
    /// </summary>
    internal static OwnedMember? FirstOwnerMismatch(
        System.Collections.Generic.IReadOnlyDictionary<long, string> stampRefs,
        System.Collections.Generic.IEnumerable<OwnedMember> owned)
    {
        // Sorting by Index makes the reported member the lowest index whatever the input order.
        return owned
            .OrderBy(m => m.Index)
            .FirstOrDefault(m => !stampRefs.TryGetValue(m.HostId, out var ref_)
                                 || !string.Equals(m.OwnerRef, ref_, System.StringComparison.Ordinal));
    }

    /// <summary>
    /// The single-host decision. A null <paramref name="host"/> skips the host
    /// judgement; the ids of <paramref name="replace"/> count as freed when
    /// the collisions are checked.
    /// </summary>
    internal static Decision Decide(
        string expectedOrigin,
        HostStamp? host,
        System.Collections.Generic.IEnumerable<string> memberIds,
        System.Collections.Generic.IEnumerable<Stamped> stamped,
        System.Collections.Generic.IReadOnlyCollection<Listed>? replace = null)
    {
        // Unlike DecideMany, the pairing is checked before anything else.
        if (string.IsNullOrEmpty(expectedOrigin))
            return new Decision(NotPaired, HostWrite.None);
        var hostWrite = HostWrite.None;
        if (host is not null)
        {
            var verdict = JudgeHost(host);
            if (verdict.Refused)
                return new Decision(verdict.Status, HostWrite.None, verdict.HostId,
                    verdict.Found, verdict.SharedWith);
            hostWrite = verdict.Write;
        }

        var replaced = new System.Collections.Generic.HashSet<long>();
        if (replace != null && replace.Count > 0)
        {
            // Only a kept host lends its element ref as the owner to match. For a host that gets a
            // new stamp, or no host at all, null becomes an empty set, so every listed replace
            // member counts as not ours.
            var bad = NotOurs(expectedOrigin, hostWrite == HostWrite.Keep ? host!.ElementRef : null, replace);
            if (bad.Count > 0)
                return new Decision(ReplaceNotOurs, HostWrite.None, host?.HostId,
                    NotOursIds: bad);
            replaced.UnionWith(replace.Select(m => m.Id));
        }

        return CheckCollisions(expectedOrigin, hostWrite, memberIds, stamped, replaced, replace);
    }

    private static System.Collections.Generic.List<long>? LayerIds(
        System.Collections.Generic.IReadOnlyCollection<Listed>? replace,
        System.Collections.Generic.HashSet<long> replaced)
    {
        // Only layers actually being replaced are listed. Null when there are none, so the payload
        // omits them.
        var layers = System.Linq.Enumerable.ToList(
            (replace ?? System.Array.Empty<Listed>())
                .Where(l => l.IsLayer && replaced.Contains(l.Id))
                .Select(l => l.Id).Distinct().Order());
        return layers.Count > 0 ? layers : null;
    }

    private static Decision CheckCollisions(
        string expectedOrigin,
        HostWrite hostWrite,
        System.Collections.Generic.IEnumerable<string> memberIds,
        System.Collections.Generic.IEnumerable<Stamped> stamped,
        System.Collections.Generic.HashSet<long> replaced,
        System.Collections.Generic.IReadOnlyCollection<Listed>? replace)
    {
        var wanted = memberIds.Where(id => !string.IsNullOrEmpty(id))
            .Select(id => id)
            .ToHashSet(System.StringComparer.Ordinal);

        // An element collides only if it is not being replaced and has no origin or this pairing's
        // origin. Elements stamped by another origin never block.
        var existing = stamped
            .Where(s => wanted.Contains(s.SyncId) && !replaced.Contains(s.Id)
                        && (s.Origin == null
                            || string.Equals(s.Origin, expectedOrigin, System.StringComparison.Ordinal)))
            .Select(s => s.SyncId)
            .Distinct(System.StringComparer.Ordinal)
            .Order(System.StringComparer.Ordinal)
            .ToList();
        // At most MaxNamed ids are named. Example: 73 collisions give the first 50 in ordinal
        // order, with the truncated flag set.
        if (existing.Count != 0)
            return new Decision(SyncIdExists, HostWrite.None,
                ExistingBimElementIds: existing.Take(MaxNamed).ToList(),
                ExistingTruncated: existing.Count > MaxNamed);
        return new Decision(null, hostWrite,
            Replaced: replaced.Count > 0 ? replaced.Order().ToList() : null,
            ReplacedLayer: LayerIds(replace, replaced));
    }

    internal sealed record HostStamp(
        long HostId,
        string ElementRef,
        string CurrentSyncId,
        System.Collections.Generic.IReadOnlyCollection<long> OthersCarryingRef,
        System.Collections.Generic.IReadOnlyCollection<long>? OthersCarryingCurrent = null);

    internal sealed record Stamped(string SyncId, string? Origin, long Id = 0);

    internal sealed record OwnedMember(int Index, long HostId, string? OwnerRef);

    /// <summary>
    /// None writes no stamp, Keep leaves the matching stamp, and Write stamps a host that had no
    /// sync_id.
    /// </summary>
    internal enum HostWrite { None, Keep, Write }

    /// <summary>
    /// One host's judgement: the refusal's status and payload, and Write.
    /// </summary>
    internal sealed record HostVerdict(
        long HostId,
        string? Status,
        HostWrite Write,
        System.Collections.Generic.IReadOnlyList<long>? SharedWith = null,
        string? Found = null)
    {
        /// <summary>
        /// A null status means the host is accepted.
        /// </summary>
        internal bool Refused => Status is not null;
    }

    internal sealed record Decision(
        string? Status,
        HostWrite Host,
        long? HostId = null,
        string? Found = null,
        System.Collections.Generic.IReadOnlyList<long>? SharedWith = null,
        System.Collections.Generic.IReadOnlyList<string>? ExistingBimElementIds = null,
        bool ExistingTruncated = false,
        System.Collections.Generic.IReadOnlyList<long>? NotOursIds = null,
        System.Collections.Generic.IReadOnlyList<long>? Replaced = null,
        System.Collections.Generic.IReadOnlyList<HostVerdict>? Hosts = null,
        System.Collections.Generic.IReadOnlyList<long>? ReplacedLayer = null,
        string? Reason = null,
        int? MemberIndex = null,
        string? OwnerRef = null)
    {
        internal bool Refused => Status is not null;

        /// <summary>
        /// The group form reads the per-host verdicts and the single form reads Host with the
        /// caller's id. After a host refusal, Hosts holds only refused verdicts, so nothing is
        /// written.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<long> HostsToWrite(long? singleHostId)
            => Hosts != null
                ? Hosts.Where(h => !h.Refused && h.Write == HostWrite.Write).Select(h => h.HostId)
                : (Host == HostWrite.Write && singleHostId.HasValue
                    ? new[] { singleHostId.Value } : System.Array.Empty<long>());
    }

    internal sealed record Listed(
        long Id,
        bool Exists,
        string? SyncId,
        string? Origin,
        string? OwnerRef,
        int SyncIdCount,
        bool IsLayer = false);
}
