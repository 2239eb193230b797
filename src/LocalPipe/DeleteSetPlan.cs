using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The pure half of <c>write_delete_set</c>: every decision that can be taken
/// before a transaction opens and after the targets resolve, with no Revit call
/// in it so each one is exact under test.
/// </summary>
/// <remarks>
/// A set larger than <see cref="Cap"/> is refused before any walk runs. When no
/// target owns a framing member the dry run's owned union is exactly empty and
/// nothing needs confirming; when one does, the union is returned as
/// <c>writeResult.owned.ids</c> for the live call to send back unchanged as
/// <c>confirmOwnedIds</c>.
/// </remarks>
internal static class DeleteSetPlan
{
    /// <summary>The verb's wire name.</summary>
    internal const string Verb = "write_delete_set";

    /// <summary>
    /// How many targets one verb call may delete. A larger set is refused
    /// before any walk runs.
    /// </summary>
    internal const int Cap = 500;

    private static readonly string[] TargetKeys = { "revitIds", "setHandle", "elementRefs", "stamp" };

    /// <summary>
    /// Which of the wire's target keys a request used.
    /// </summary>
    internal enum Kind { RevitIds, SetHandle, ElementRefs, PlanStamp }

    /// <summary>
    /// The verb's single target — exactly one of the wire's
    /// <c>revitIds</c> / <c>setHandle</c> / <c>elementRefs</c> / <c>stamp</c>
    /// keys — with <paramref name="RevitIds"/> already canonicalised (positive,
    /// distinct, ascending) and <paramref name="ElementRefs"/> distinct and
    /// ordered.
    /// </summary>
    internal sealed record Targets(
        Kind Kind,
        IReadOnlyList<long>? RevitIds = null,
        string? SetHandle = null,
        IReadOnlyList<string>? ElementRefs = null,
        string? Plan = null);

    /// <summary>
    /// The targets resolved to element ids, the ids and Sync IDs that name no
    /// element, and the first Sync ID that more than one element carries.
    /// </summary>
    internal sealed record Resolved(
        IReadOnlyList<long> Ids,
        IReadOnlyList<long> MissingIds,
        IReadOnlyList<string> MissingRefs,
        (string Reference, IReadOnlyList<long> Carriers)? SharedRef = null);

    /// <summary>
    /// One target's ownership, as the dry run measures it: the framing members
    /// it owns, the carriers of a claim the target itself holds, and the human
    /// work among its dependents.
    /// </summary>
    internal sealed record Host(
        long HostId,
        IReadOnlyList<long> Owned,
        IReadOnlyList<long> SharedWith,
        DeleteOwned.HumanOnly Human);

    /// <param name="Error"><c>host_sync_id_shared</c>, <c>owned_foreign</c> or <c>owned_unconfirmed</c>.</param>
    internal sealed record HostRow(
        long HostId,
        string Error,
        IReadOnlyList<long>? SharedWith = null,
        int? OwnedCount = null,
        int? ForeignCount = null,
        int? DuplicateCount = null);

    /// <summary>
    /// A refusal from <see cref="Decide"/>: its code, the message, the per-host
    /// rows and, when no target owns anything, the confirmation list echoed back.
    /// </summary>
    internal sealed record SetRefusal(
        string Code,
        string Message,
        IReadOnlyList<HostRow> Hosts,
        IReadOnlyList<long>? ConfirmedNotOwned = null);

    /// <summary>
    /// One resolved, validated set: its targets, the per-host ownership the dry
    /// run measured, the owned and human-only ids, the dependents with their
    /// per-category breakdown, and whether the count is exact.
    /// </summary>
    internal sealed record Preview(
        IReadOnlyList<long> Targets,
        IReadOnlyList<Host> Hosts,
        IReadOnlyList<long> Owned,
        IReadOnlyList<long> HumanOnlyIds,
        IReadOnlyList<long> Dependents,
        List<Dictionary<string, object?>> ByCategory,
        bool Exact);

    /// <summary>
    /// Reads the one target out of the request body.
    /// </summary>
    internal static Targets Parse(JsonNode node)
    {
        // A key whose value is JSON null reads as null here, so "revitIds": null counts as not
        // sent rather than as a bad value.
        var present = TargetKeys.Where(k => node[k] is not null).ToList();
        // Both zero keys and two or more keys refuse the whole request. The message lists the keys
        // that were present, for example "got revitIds, stamp.".
        if (present.Count != 1)
        {
            throw new ArgumentException(
                $"{Verb} takes exactly one of revitIds, setHandle, elementRefs or stamp; got " +
                $"{(present.Count == 0 ? "none." : string.Join(", ", present) + ".")}");
        }

        switch (present[0])
        {
            case "revitIds":
                return new Targets(Kind.RevitIds, RevitIds: Ids(node["revitIds"]));

            case "setHandle":
                var handle = Text(node["setHandle"]);
                if (string.IsNullOrWhiteSpace(handle))
                {
                    throw new ArgumentException("write_delete_set: 'setHandle' must be a non-empty string.");
                }
                // Whitespace-only handles were refused just above, so the trimmed handle is never
                // empty.
                return new Targets(Kind.SetHandle, SetHandle: handle.Trim());

            case "elementRefs":
                return new Targets(Kind.ElementRefs, ElementRefs: Refs(node["elementRefs"]));

            // present[0] can only be one of the four TargetKeys, so this default branch is the
            // "stamp" case.
            default:
                var plan = Plan(node["stamp"]);
                return new Targets(Kind.PlanStamp, Plan: plan);
        }
    }

    /// <summary>
    /// True when the set is refused for size alone, before any resolution or
    /// dependent walk.
    /// </summary>
    internal static bool OverCap(int count) => count > Cap;

    /// <summary>
    /// The union of what every target owns, less the targets themselves.
    /// </summary>
    internal static List<long> OwnedUnion(
        IEnumerable<IEnumerable<long>> ownedPerTarget,
        IEnumerable<long> targets)
    {
        var skip = targets.ToHashSet();
        return ownedPerTarget
            .SelectMany(ids => ids)
            .Where(id => !skip.Contains(id))
            .Distinct()
            .Order()
            .ToList();
    }

    /// <summary>
    /// Every target id, distinct and ascending, split by whether the document
    /// still holds the element. A set naming a missing element refuses
    /// outright — a set delete never takes part of what it was asked to.
    /// </summary>
    internal static Resolved ResolveIds(IEnumerable<long> ids, Func<long, bool> exists)
    {
        // The list is ascending and distinct, so both filtered lists stay ascending. exists runs
        // twice per id.
        var distinct = ids.Distinct().Order().ToList();
        return new Resolved(
            Ids: distinct.Where(exists).ToList(),
            MissingIds: distinct.Where(id => !exists(id)).ToList(),
            MissingRefs: Array.Empty<string>());
    }

    /// <summary>
    /// Each Sync ID looked up among its carriers: one carrier resolves to that
    /// element's id, none makes the Sync ID missing, and more than one is
    /// returned as the first shared reference.
    /// </summary>
    internal static Resolved ResolveRefs(
        IReadOnlyList<string> refs,
        IReadOnlyDictionary<string, IReadOnlyCollection<long>> carriers)
    {
        var ids = new List<long>();
        var missing = new List<string>();
        (string Reference, IReadOnlyList<long> Carriers)? shared = null;
        // Refs are walked in ordinal order, so the "first" shared reference is the ordinally
        // smallest one whatever order the request used. The loop keeps going after a shared ref so
        // that missing refs are still collected.
        foreach (var reference in refs.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            // Carriers are deduplicated, so one element listed twice under the same Sync ID counts
            // as one carrier, not as a shared ref.
            var claimed = carriers.TryGetValue(reference, out var found)
                ? found.Distinct().Order().ToList()
                : new List<long>();
            if (claimed.Count == 0)
            {
                missing.Add(reference);
            }
            else if (claimed.Count > 1)
            {
                shared ??= (reference, claimed);
            }
            else
            {
                ids.Add(claimed[0]);
            }
        }

        // Two Sync IDs carried by the same element resolve to one id here.
        return new Resolved(
            Ids: ids.Distinct().Order().ToList(),
            MissingIds: Array.Empty<long>(),
            MissingRefs: missing,
            SharedRef: shared);
    }

    /// <summary>
    /// A <c>write_delete_set stamp</c> resolves to no named target: every
    /// element that carries the plan is taken, and an empty set is not an
    /// error about a target anyone named.
    /// </summary>
    internal static Resolved ResolvePlan(IEnumerable<long> carriers) => new(
        Ids: carriers.Distinct().Order().ToList(),
        MissingIds: Array.Empty<long>(),
        MissingRefs: Array.Empty<string>());

    /// <summary>
    /// Whether the set is fatally refused — independent of any confirmation —
    /// or needs a confirmation list the caller did not match; null when the
    /// set may be deleted.
    /// </summary>
    internal static SetRefusal? Decide(IReadOnlyCollection<Host> hosts, IReadOnlyList<long>? confirm)
    {
        var fatal = new List<HostRow>();
        foreach (var host in hosts.OrderBy(h => h.HostId))
        {
            // A shared Sync ID is fatal only for a host that owns members. The shared check runs
            // before the human-only check, so each host yields at most one row.
            if (host.Owned.Count > 0 && host.SharedWith.Count > 0)
            {
                fatal.Add(new HostRow(host.HostId, "host_sync_id_shared",
                    host.SharedWith.Distinct().Order().ToList()));
            }
            else if (host.Human.Total > 0)
            {
                fatal.Add(new HostRow(host.HostId, "owned_foreign",
                    ForeignCount: host.Human.Foreign, DuplicateCount: host.Human.Duplicate));
            }
        }

        if (fatal.Count > 0)
        {
            // Shared rows decide the code. For example, 3 fatal rows with 1 shared give code
            // host_sync_id_shared and the message "(1 whose own Sync ID …, 2 owning members …)".
            var copies = fatal.Count(r => r.Error == "host_sync_id_shared");
            return new SetRefusal(
                copies > 0 ? "host_sync_id_shared" : "owned_foreign",
                $"{fatal.Count} of the {hosts.Count} target(s) own framing members this delete may not take " +
                $"({copies} whose own Sync ID is on another element, {fatal.Count - copies} owning members " +
                "only a person may remove). Nothing was deleted, and no confirm overrides this.",
                fatal);
        }

        // Members owned by one target that are themselves targets are dropped from the union,
        // since they go with the set anyway and need no confirmation.
        var union = OwnedUnion(hosts.Select(h => h.Owned), hosts.Select(h => h.HostId));
        var confirmed = confirm ?? Array.Empty<long>();
        // SequenceEqual compares order and duplicates as well as the ids. The union is distinct
        // and ascending, so confirm [40, 12] or [12, 12, 40] against a union of [12, 40] refuses.
        // A null confirm equals an empty union, so a set that owns nothing passes without one.
        if (union.SequenceEqual(confirmed))
        {
            return null;
        }

        // OwnedCount is the host's raw count, including members that are other targets. The counts
        // can therefore add up to more than union.Count, and there can be rows even when the union
        // is empty.
        var owning = hosts.Where(h => h.Owned.Count > 0)
            .OrderBy(h => h.HostId)
            .Select(h => new HostRow(h.HostId, "owned_unconfirmed", OwnedCount: h.Owned.Count))
            .ToList();
        // The confirm list is echoed only when the union is empty. In that case the refusal can
        // only mean a non-empty confirm was sent for a set that owns nothing.
        var echoed = union.Count == 0 ? confirmed.Distinct().Order().ToList() : null;
        return new SetRefusal(
            "owned_unconfirmed",
            (union.Count == 0
                ? $"The targets own no framing members, but confirmOwnedIds names {confirmed.Count}."
                : $"The targets own {union.Count} framing member(s) through DRALELOR - Owner Ref, and confirmOwnedIds does not " +
                  "equal that set.") +
            $" Nothing was deleted. Run {Verb} with dryRun: true and send " +
            "writeResult.owned.ids as confirmOwnedIds.",
            owning,
            echoed);
    }

    /// <summary>
    /// The plan summary, marked as an estimate when the dependent count is not
    /// exact.
    /// </summary>
    internal static string Summary(Preview p) => DeleteOwned.Summary(
        $"Delete {p.Targets.Count} element(s) and {p.Dependents.Count} dependent element(s){(p.Exact ? "." : " (estimate).")}",
        p.Owned.Count,
        p.HumanOnlyIds.Count);

    /// <summary>
    /// The dry-run payload: counts, the first dependents, the summary and the
    /// owned union the confirmation has to equal.
    /// </summary>
    internal static Dictionary<string, object?> DryRunReply(Preview p) => new()
    {
        ["targetCount"] = p.Targets.Count,
        ["targets"] = p.Targets.Order().ToList(),
        ["dependentCount"] = p.Dependents.Count,
        ["dependents"] = p.Dependents.Take(50).ToList(),
        ["exact"] = p.Exact,
        ["summary"] = Summary(p),
        ["confirmed"] = false,
        ["dryRun"] = true,
        ["dependentsTruncated"] = DeleteScope.Truncated(p.Dependents.Count),
        ["owned"] = new Dictionary<string, object?>
        {
            ["count"] = p.Owned.Count,
            ["ids"] = p.Owned.ToList(),
            ["humanOnlyCount"] = p.HumanOnlyIds.Count,
            ["humanOnlyIds"] = p.HumanOnlyIds.Order().ToList(),
        },
        ["byCategory"] = p.ByCategory,
    };

    /// <summary>A rejected set: nothing confirmed, nothing changed.</summary>
    private static Dictionary<string, object?> Rejected(string code, string summary) => new()
    {
        ["confirmed"] = false,
        ["changed"] = 0,
        ["rejected"] = code,
        ["summary"] = summary,
    };

    /// <summary>The targets that name no element.</summary>
    internal static Dictionary<string, object?> NotFound(Resolved r)
    {
        var reply = Rejected(
            "targets_not_found",
            $"{r.MissingIds.Count + r.MissingRefs.Count} target(s) name no element in this document. " +
            "Nothing was deleted: a set delete never takes part of what it was asked to.");
        // ResolveIds fills only MissingIds and ResolveRefs fills only MissingRefs, so a reply
        // normally carries one of these keys and omits the other.
        if (r.MissingIds.Count > 0)
        {
            reply["missingIds"] = r.MissingIds.ToList();
        }
        if (r.MissingRefs.Count > 0)
        {
            reply["missingRefs"] = r.MissingRefs.ToList();
        }

        return reply;
    }

    /// <summary>The cap refusal.</summary>
    internal static Dictionary<string, object?> TooMany(int count)
    {
        var reply = Rejected(
            "too_many_targets",
            $"{count} targets is more than the {Cap} one {Verb} may delete. Nothing was deleted: split the set.");
        // count and cap repeat the message's numbers as fields that can be read without parsing
        // the text.
        reply["count"] = count;
        reply["cap"] = Cap;
        return reply;
    }

    /// <summary>The refusal for a Sync ID that more than one element carries.</summary>
    internal static Dictionary<string, object?> SharedRef(string elementRef, IReadOnlyList<long> sharedWith)
    {
        var reply = Rejected(
            "host_sync_id_shared",
            $"Sync ID '{elementRef}' is on {sharedWith.Count} elements ({string.Join(", ", sharedWith)}), so " +
            "which one is meant is not known. Nothing was deleted: a person fixes the copied element first.");
        reply["elementRef"] = elementRef;
        reply["sharedWith"] = sharedWith.ToList();
        return reply;
    }

    /// <summary>
    /// An empty stamp set: no element carries the plan fingerprint.
    /// </summary>
    internal static Dictionary<string, object?> NothingPlaced(string plan) => new()
    {
        ["confirmed"] = false,
        ["changed"] = 0,
        ["targetCount"] = 0,
        ["summary"] = $"No element carries plan fingerprint '{plan}'. Nothing to delete.",
    };

    /// <summary>
    /// The error reply for a set refusal, with the per-host breakdown inline.
    /// </summary>
    internal static Dictionary<string, object?> Payload(string requestId, SetRefusal refusal)
    {
        var reply = new Dictionary<string, object?>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = refusal.Message,
            ["code"] = refusal.Code,
        };
        // The hosts key is left out when there are no rows, for example an owned_unconfirmed
        // refusal where no host owns anything.
        if (refusal.Hosts.Count > 0)
        {
            reply["hosts"] = refusal.Hosts.Select(Row).ToList();
        }
        // confirmedNotOwned is set only for the empty-union refusal, so its presence marks that
        // case.
        if (refusal.ConfirmedNotOwned is not null)
        {
            reply["confirmedNotOwned"] = refusal.ConfirmedNotOwned.ToList();
        }

        return reply;
    }

    private static Dictionary<string, object?> Row(HostRow h)
    {
        var row = new Dictionary<string, object?>
        {
            ["hostId"] = h.HostId,
            ["error"] = h.Error,
        };
        // Each error kind fills its own fields, so a row carries only the keys that apply:
        // sharedWith for host_sync_id_shared, the two counts for owned_foreign, and ownedCount for
        // owned_unconfirmed.
        if (h.SharedWith is not null)
        {
            row["sharedWith"] = h.SharedWith.ToList();
        }
        if (h.OwnedCount is { } owned)
        {
            row["ownedCount"] = owned;
        }
        if (h.ForeignCount is { } foreign)
        {
            row["foreignCount"] = foreign;
        }
        if (h.DuplicateCount is { } duplicate)
        {
            row["duplicateCount"] = duplicate;
        }

        return row;
    }

    private static List<long> Ids(JsonNode? node)
    {
        if (node is not JsonArray array || array.Count == 0)
        {
            throw new ArgumentException("write_delete_set: 'revitIds' must be a non-empty array of element ids.");
        }

        var ids = new List<long>();
        foreach (var raw in array)
        {
            // One bad entry refuses the whole list. A fractional or out-of-range number, a
            // non-number, or an id of zero or below never gets through.
            if (raw is not JsonValue v || !v.TryGetValue(out long id) || id <= 0)
            {
                throw new ArgumentException("write_delete_set: 'revitIds' must hold only positive integer element ids.");
            }
            ids.Add(id);
        }

        // The ids are made distinct and ascending here, which is the canonical form the Targets
        // record promises.
        return ids.Distinct().Order().ToList();
    }

    private static List<string> Refs(JsonNode? node)
    {
        if (node is not JsonArray array || array.Count == 0)
        {
            throw new ArgumentException("write_delete_set: 'elementRefs' must be a non-empty array of Sync IDs.");
        }

        var refs = new List<string>();
        foreach (var raw in array)
        {
            var reference = Text(raw);
            if (string.IsNullOrWhiteSpace(reference))
            {
                throw new ArgumentException("write_delete_set: 'elementRefs' must hold only non-empty strings.");
            }
            refs.Add(reference);
        }

        // Ordinal comparison keeps Sync IDs that differ only in case as separate refs. Unlike
        // setHandle, refs are not trimmed.
        return refs.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
    }

    private static string Plan(JsonNode? node)
    {
        // A bare string stamp is refused. "agent" gets its own message because that stamp belongs
        // to another verb.
        var text = Text(node);
        if (text is not null)
        {
            throw new ArgumentException(text == "agent"
                ? $"{Verb} does not take stamp \"agent\": agent artifacts are removed by cleanup_agent_artifacts."
                : $"{Verb}: 'stamp' must be {{\"plan\": \"<plan fingerprint>\"}}.");
        }

        // A stamp that is neither a string nor an object, such as a number or an array, falls
        // through to the generic shape error.
        var plan = node is JsonObject o ? Text(o["plan"]) : null;
        if (string.IsNullOrWhiteSpace(plan))
        {
            throw new ArgumentException($"{Verb}: 'stamp' must be {{\"plan\": \"<plan fingerprint>\"}}.");
        }

        return plan;
    }

    /// <summary>
    /// Only a JSON string yields text. A number, bool, array or object gives null, so for example
    /// "setHandle": 5 fails as an empty handle.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
