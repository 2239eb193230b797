using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pure rules of <c>write_delete</c>'s two-step contract for framing members the
/// host's <c>DRALELOR - Owner Ref</c> claims. No Revit types: the caller enumerates the
/// document, reads the Sync IDs and performs the delete, and this class decides
/// what it may do.
/// </summary>
/// <remarks>
/// Class and key names are wire identifiers and must stay byte-identical.
/// </remarks>
internal static class DeleteOwned
{
    internal const string OwnedUnconfirmed = "owned_unconfirmed";
    internal const string OwnedForeign = "owned_foreign";
    internal const string Key = "owned";
    internal const string ConfirmKey = "confirmOwnedIds";

    /// <summary>The three human-claimed classes, reported but never deletable.</summary>
    internal const string Duplicate = "DUPLICATE";
    internal const string Foreign = "FOREIGN";
    internal const string UnlinkedCopy = "UNLINKED_COPY";

    /// <summary>A member whose origin differs from the expected one.</summary>
    internal const string Misplaced = "MISPLACED";
    internal const string Stale = "STALE";

    /// <summary>
    /// Which of the five classes applies. Only <see cref="Stale"/> is deletable;
    /// the rest are counted as human-only.
    /// </summary>
    internal static string ClassOf(Identity m, string expectedOrigin)
    {
        // An empty Sync ID counts as none, so such a member can never be Duplicate or Stale,
        // however many elements share it.
        string sid = string.IsNullOrEmpty(m.SyncId) ? null : m.SyncId;
        // Checked first, so a shared Sync ID outranks every other class whatever the origin.
        if (sid != null && m.SyncIdCount > 1) return Duplicate;
        // A missing origin means Foreign even when the Sync ID is also missing, so UnlinkedCopy
        // needs an origin and no Sync ID.
        if (string.IsNullOrEmpty(m.Origin)) return Foreign;
        if (sid == null) return UnlinkedCopy;
        // Ordinal comparison, so an origin that differs only in letter case is Misplaced, not
        // Stale.
        return string.Equals(m.Origin, expectedOrigin, StringComparison.Ordinal)
            ? Stale
            : Misplaced;
    }

    /// <summary>
    /// Counts the owned members only a person may remove: duplicated Sync IDs
    /// on one side, every other non-deletable class on the other.
    /// </summary>
    internal static HumanOnly Split(IEnumerable<Identity> owned, string expectedOrigin)
    {
        int foreign = 0, duplicate = 0;
        foreach (var m in owned)
        {
            switch (ClassOf(m, expectedOrigin))
            {
                case Duplicate: duplicate++; break;
                case Stale: break; // Deletable, and counted under ids.
                // Foreign, UnlinkedCopy and Misplaced all land here, so the Foreign count covers
                // more than the Foreign class.
                default: foreign++; break;
            }
        }
        return new HumanOnly(foreign, duplicate);
    }

    /// <summary>
    /// Every model element whose <paramref name="members"/> own names
    /// <paramref name="hostSyncId"/>, in ascending element-id order, without
    /// duplicates.
    /// </summary>
    /// <param name="hostId">The wall itself, never counted if it happens to carry the sid.</param>
    /// <param name="hostSyncId">The host's <c>DRALELOR - Sync ID</c>; empty means the wall
    /// carries none, so no member can claim it and the result is empty.</param>
    /// <param name="members">Every model element's claimed <c>DRALELOR - Owner Ref</c>.</param>
    /// <param name="cascade">Elements already queued for deletion with the host.</param>
    internal static List<long> Owned(long hostId, string hostSyncId,
        IEnumerable<Member> members, IEnumerable<long> cascade)
    {
        // Without this guard, an empty host Sync ID would match every member whose Owner Ref is
        // also empty.
        if (string.IsNullOrEmpty(hostSyncId)) return new List<long>();
        // Cascade members already go with the host, so they are kept out of both the count and the
        // list a caller must confirm.
        var skip = new HashSet<long>(cascade) { hostId };
        // Distinct ascending ids let Decide compare this list with ParseConfirm's output through
        // SequenceEqual. For example, members 9, 4, 9 yield [4, 9].
        return members
            .Where(m => string.Equals(m.OwnerRef, hostSyncId, StringComparison.Ordinal) && !skip.Contains(m.Id))
            .Select(m => m.Id)
            .Distinct()
            .Order()
            .ToList();
    }

    /// <summary>
    /// The contract's standing fields, whatever the pass. <c>humanOnlyCount</c>
    /// rides the envelope even where it is zero, so an agent reads the field
    /// instead of inferring its absence.
    /// </summary>
    internal static Dictionary<string, object> Group(IReadOnlyList<long> owned, HumanOnly humanOnly) =>
        new()
        {
            ["count"] = owned.Count,
            ["ids"] = owned.ToList(),
            ["humanOnlyCount"] = humanOnly.Total,
        };

    /// <summary>
    /// The <c>owned</c>'s <c>ids</c> off a dry run's preview envelope -- what a
    /// two-step caller echoes back as <c>confirmOwnedIds</c>. Empty for an
    /// envelope that carries none.
    /// </summary>
    internal static List<long> IdsOf(IReadOnlyDictionary<string, object> preview)
    {
        // Only the shapes Group builds match: a dictionary under owned and an IEnumerable<long>
        // under ids. Any other shape yields an empty list.
        if (preview.TryGetValue(Key, out var o)
            && o is IReadOnlyDictionary<string, object> g
            && g.TryGetValue("ids", out var v)
            && v is IEnumerable<long> ids)
            return ids.ToList();
        return new List<long>();
    }

    /// <summary>
    /// The client's <c>confirmOwnedIds</c>, null when absent, otherwise the
    /// distinct ids in ascending order. A non-array or a non-integer is rejected.
    /// </summary>
    internal static List<long> ParseConfirm(JsonNode node)
    {
        // A missing key and a JSON null both mean no confirm, which Decide treats as empty. An
        // empty array is a confirm of nothing.
        if (node is null) return null;
        if (node is not JsonArray arr)
            throw new ArgumentException($"'{ConfirmKey}' must be an array of element ids.");
        var ids = new List<long>();
        foreach (var item in arr)
        {
            // Fractional numbers and numeric strings fail TryGetValue<long>, and one bad item
            // rejects the whole list.
            if (item is not JsonValue v || !v.TryGetValue<long>(out var id))
                throw new ArgumentException($"'{ConfirmKey}' must hold only integer element ids.");
            ids.Add(id);
        }
        // This uses the same normal form as Owned, so [7, 3, 3] confirms owned [3, 7].
        return ids.Distinct().Order().ToList();
    }

    /// <summary>
    /// The contract's decisions. Shared membership outranks owned-ness: a host
    /// whose Sync ID another element also carries owns framing that cannot be
    /// attributed to one wall. A wall with no owned framing and no confirm
    /// passes.
    /// </summary>
    internal static Refusal Decide(long hostId, IReadOnlyList<long> owned,
        IReadOnlyCollection<long> sharedWith, HumanOnly humanOnly, IReadOnlyList<long> confirm)
    {
        // Refused only when there is owned framing to misattribute. A shared host that owns
        // nothing falls through to the later checks.
        if (owned.Count > 0 && sharedWith.Count > 0)
        {
            // De-duplicated and sorted so the message and the sharedWith payload list each element
            // once, in a stable order.
            var also = sharedWith.Distinct().Order().ToList();
            return new(
                "host_sync_id_shared",
                $"Element {hostId}'s Sync ID is also on element(s) {string.Join(", ", also)}, so the {owned.Count} framing member(s) "
                    + "naming it cannot be attributed to one wall. Nothing was deleted: resolve the copied element's Sync ID first.",
                hostId, null, also);
        }
        // Judged before the confirm is read, and no confirm overrides the answer.
        if (humanOnly.Total > 0)
        {
            return new(
                OwnedForeign,
                $"Element {hostId} owns {humanOnly.Total} framing member(s) only a person may remove "
                    + $"({humanOnly.Foreign} of another or no tenancy, {humanOnly.Duplicate} whose Sync ID is "
                    + "on more than one element). Nothing was deleted, and no confirm overrides this: a person "
                    + "clears those members in Revit.",
                hostId, null, null, Human: humanOnly);
        }
        // No confirm behaves like an empty one. A host owning nothing then passes, and a host
        // owning [3, 7] is refused with ownedCount 2.
        var confirmed = confirm ?? Array.Empty<long>();
        // SequenceEqual is order-sensitive, so both sides must be distinct and ascending.
        if (owned.SequenceEqual(confirmed)) return null;
        return new(
            OwnedUnconfirmed,
            (owned.Count == 0
                ? $"Element {hostId} owns no framing members, but {ConfirmKey} names {confirmed.Count}."
                : $"Element {hostId} owns {owned.Count} framing member(s) through DRALELOR - Owner Ref, and {ConfirmKey} does not equal that set.")
                + " Nothing was deleted. Run write_delete with dryRun: true and send writeResult.owned.ids as confirmOwnedIds.",
            hostId, owned.Count, null);
    }

    /// <summary>
    /// The error envelope of a refusal. <c>ownedCount</c> only on the drift
    /// refusal, where it is the number being confirmed.
    /// </summary>
    internal static Dictionary<string, object> Payload(string requestId, Refusal refusal)
    {
        var error = new Dictionary<string, object>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = refusal.Message,
            ["code"] = refusal.Code,
            ["hostId"] = refusal.HostId,
        };
        // Zero is still written, so a drift refusal for a host that owns nothing carries
        // ownedCount 0.
        if (refusal.OwnedCount is { } n) error["ownedCount"] = n;
        if (refusal.SharedWith is { } also) error["sharedWith"] = also;
        // Only the owned_foreign refusal sets Human, so these two counts appear on no other error.
        if (refusal.Human is { } human)
        {
            error["foreignCount"] = human.Foreign;
            error["duplicateCount"] = human.Duplicate;
        }
        return error;
    }

    /// <summary>
    /// The past-tense <c>summary</c> with its owned clause appended, and a
    /// human-only remainder noted where there is one.
    /// </summary>
    internal static string Summary(string baseSummary, int ownedCount, int humanOnlyCount = 0) =>
        ownedCount == 0
            ? baseSummary
            : $"{baseSummary.TrimEnd('.')}, and its {ownedCount} owned framing member(s)"
                + (humanOnlyCount > 0 ? $" ({humanOnlyCount} of them only a person may remove)" : "")
                + ".";

    /// <summary>
    /// One model element's id and the <c>DRALELOR - Owner Ref</c> value it claims.
    /// </summary>
    internal readonly record struct Member(long Id, string OwnerRef);

    /// <summary>
    /// One element's tenancy: its Sync ID, its origin, and how many elements
    /// carry the same Sync ID.
    /// </summary>
    internal readonly record struct Identity(long Id, string SyncId, string Origin, int SyncIdCount);

    /// <summary>
    /// The host's human-only owned counts: members of a non-deletable class
    /// other than a duplicated Sync ID, and those with a duplicated Sync ID.
    /// </summary>
    internal readonly record struct HumanOnly(int Foreign, int Duplicate)
    {
        internal int Total => Foreign + Duplicate;
    }

    /// <summary>A refusal. <c>OwnedCount</c> is set on the drift refusal and
    /// <c>SharedWith</c> on the shared one, so each payload carries only its own.</summary>
    internal sealed record Refusal(
        string Code,
        string Message,
        long HostId,
        int? OwnedCount,
        List<long> SharedWith,
        HumanOnly? Human = null);
}
