using System.Text.Json;
using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Reads a committed placement's write reply (whether it applied, what it created, its audit entry)
/// and splices the plan provenance and identity report into it, under <c>writeResult.provenance</c>
/// and <c>writeResult.identity</c> (<see cref="PipeActionCatalogue.PlacementReportContract"/>).
/// </summary>
internal static class PipePlacementProvenance
{
    /// <summary>The field names of one identity row, in the order a row carries them.</summary>
    internal static IReadOnlyList<string> IdentityFields { get; } = new[]
    {
        "elementId", "category", "bound", "elementRef", "syncId", "syncIdStamped", "origin", "originStamped",
        "inUseBy", "inUseNotChecked", "pairingGap", "bindingCandidate",
    };

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };

    /// <summary>True when the reply is a write result that was confirmed and applied (not refused, declined or rolled back).</summary>
    internal static bool Applied(string replyJson) =>
        WriteResult(Parse(replyJson)) is { } wr
        && Flag(wr, "confirmed") == true
        && Flag(wr, "refused") != true
        && Flag(wr, "rolledBack") != true;

    /// <summary>The ids an applied write created or changed: <c>elementIds</c>, else <c>elementId</c>, else <c>changedIds</c>.</summary>
    internal static IReadOnlyList<long> AppliedElementIds(string replyJson)
    {
        if (!Applied(replyJson) || WriteResult(Parse(replyJson)) is not { } wr) return Array.Empty<long>();
        if (wr["elementIds"] is JsonArray many) return Longs(many);
        if (wr["elementId"] is JsonValue one && one.TryGetValue<long>(out var id)) return new[] { id };
        if (wr["changedIds"] is JsonArray changed) return Longs(changed);
        return Array.Empty<long>();
    }

    /// <summary>The write's audit entry (<c>seq:hash</c>, <see cref="AuditEntryRef"/>); null when the reply carries none.</summary>
    internal static string? AuditEntryOf(string replyJson)
    {
        if (WriteResult(Parse(replyJson)) is not { } wr) return null;
        long? seq = wr["auditSeq"] is JsonValue s && s.TryGetValue<long>(out var n) ? n : null;
        string? hash = wr["auditHash"] is JsonValue h && h.TryGetValue<string>(out var text) ? text : null;
        return AuditEntryRef.Format(seq, hash);
    }

    /// <summary>
    /// The caller's element ref for each created element. One ref pairs with exactly one element;
    /// with several created elements none is paired (a Sync ID names one element) and the gap says so.
    /// </summary>
    internal static (IReadOnlyList<string?> Refs, string? PairingGap) PairElementRefs(int createdCount, string? elementRef)
    {
        var refs = new string?[createdCount];
        if (string.IsNullOrWhiteSpace(elementRef) || createdCount == 0) return (refs, null);
        if (createdCount == 1)
        {
            refs[0] = elementRef;
            return (refs, null);
        }
        return (refs, $"elementRef names one element, but the write created {createdCount}; none was stamped with it");
    }

    /// <summary>The elements other than <paramref name="createdId"/> that carry the same Sync ID.</summary>
    internal static IReadOnlyList<long> OtherCarriers(long createdId, List<long> idsWithSameSyncId) =>
        idsWithSameSyncId.Where(id => id != createdId).Distinct().ToList();

    /// <summary>The trace line of one Sync ID in-use lookup.</summary>
    internal static string LookupTraceLine(long id, int others, int carriers, long ms, bool checkedOk) =>
        $"[Dralelor.Pipe] syncId lookup: element={id} sameSyncId={others} otherCarriers={carriers} ms={ms} checked={(checkedOk ? "true" : "false")}";

    /// <summary>
    /// One element's identity row: what was asked (the ref, the origin) against what the element
    /// carries after the stamp, read back.
    /// </summary>
    internal static Dictionary<string, object?> IdentityRow(long id, string? category, bool bound, string? requestedRef,
        string? storedSyncId, string? origin, string? storedOrigin, string? pairingGap, IReadOnlyList<long>? inUseBy,
        bool notChecked, bool enableCandidate) => new()
    {
        ["elementId"] = id,
        ["category"] = category,
        ["bound"] = bound,
        ["elementRef"] = requestedRef,
        ["syncId"] = storedSyncId,
        ["syncIdStamped"] = requestedRef is not null && string.Equals(storedSyncId, requestedRef, StringComparison.Ordinal),
        ["origin"] = storedOrigin,
        ["originStamped"] = origin is not null && string.Equals(storedOrigin, origin, StringComparison.Ordinal),
        ["inUseBy"] = inUseBy,
        ["inUseNotChecked"] = notChecked,
        ["pairingGap"] = pairingGap,
        ["bindingCandidate"] = enableCandidate,
    };

    /// <summary>The reply with the identity rows under <c>writeResult.identity</c>; unchanged when it has no write result.</summary>
    internal static string SpliceIdentity(string replyJson, List<Dictionary<string, object?>> rows) =>
        SpliceInto(replyJson, "identity", rows);

    /// <summary>The provenance of one placed element, read back after the stamp, with a warning for each stamp that did not land.</summary>
    internal static Dictionary<string, object?> Fields(string? familyName, string? familySource, string? readFingerprint,
        bool stampable, string? auditEntrySent, string? auditEntryRead)
    {
        var warnings = new List<string>();
        if (stampable && readFingerprint is null) warnings.Add(ProvenanceGap.FingerprintNotLanded);
        if (auditEntrySent is not null && !string.Equals(auditEntrySent, auditEntryRead, StringComparison.Ordinal))
            warnings.Add(ProvenanceGap.AuditEntryNotLanded);
        var fields = new Dictionary<string, object?>
        {
            ["familyName"] = familyName,
            ["familySource"] = familySource,
            ["planFingerprint"] = readFingerprint,
            ["auditEntry"] = auditEntryRead,
        };
        if (warnings.Count > 0) fields["warnings"] = warnings;
        return fields;
    }

    /// <summary>The reply with the provenance under <c>writeResult.provenance</c>; unchanged when it has no write result.</summary>
    internal static string Splice(string replyJson, Dictionary<string, object?> fields) =>
        SpliceInto(replyJson, "provenance", fields);

    /// <summary>The receipt of a family decline: nothing placed, which family was asked for, of what kind, and why.</summary>
    internal static string Decline(string requestId, string? familyRequested, string kind, string why) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = "bench_result",
            ["requestId"] = requestId,
            ["writeResult"] = new Dictionary<string, object?>
            {
                ["confirmed"] = false,
                ["changed"] = 0,
                ["summary"] = PlacementProvenance.DeclineMessage(familyRequested, kind, why),
                ["familyRequested"] = familyRequested,
                ["familyKind"] = kind,
                ["familySource"] = PlacementProvenance.Declined,
            },
        }, Opts);

    /// <summary>
    /// An applied batch reply with its created rows (<c>writeResult.doorA.created</c>) passed through
    /// <paramref name="attach"/>; any other reply unchanged.
    /// </summary>
    internal static string WithBatchProvenance(string reply, Func<List<CreatedElement>, List<CreatedElement>> attach)
    {
        var root = Parse(reply);
        if (!Applied(reply) || WriteResult(root)?["doorA"] is not JsonObject doorA
            || doorA["created"] is not JsonArray rows) return reply;
        var created = rows.Deserialize<List<CreatedElement>>() ?? new List<CreatedElement>();
        doorA["created"] = JsonSerializer.SerializeToNode(attach(created));
        return root!.ToJsonString(Opts);
    }

    /// <summary>
    /// For an applied host write that carried a plan fingerprint, stamps the write's audit entry on
    /// the host (<c>writeResult.doorA.hostElementId</c>) through <paramref name="stamp"/> and reports it
    /// under <c>doorA.auditEntry</c>, or warns that it did not land. Any other reply is returned unchanged.
    /// </summary>
    internal static string WithHostAuditEntry(string outcome, bool hadPlanFingerprint, Func<long, string, bool> stamp)
    {
        if (!hadPlanFingerprint || !Applied(outcome)) return outcome;
        var root = Parse(outcome);
        if (WriteResult(root)?["doorA"] is not JsonObject doorA
            || doorA["hostElementId"] is not JsonValue hv || !hv.TryGetValue<long>(out var hostId)
            || AuditEntryOf(outcome) is not { } auditEntry) return outcome;
        bool landed;
        try
        {
            landed = stamp(hostId, auditEntry);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[Dralelor.Pipe] Could not stamp the audit entry on host {hostId}: {ex.Message}. The host stands.");
            landed = false;
        }
        if (landed)
        {
            doorA["auditEntry"] = auditEntry;
        }
        else
        {
            var warnings = doorA["warnings"] as JsonArray ?? new JsonArray();
            warnings.Add(ProvenanceGap.AuditEntryNotLanded);
            doorA["warnings"] = warnings;
        }
        return root!.ToJsonString(Opts);
    }

    private static JsonNode? Parse(string json)
    {
        try
        {
            return JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonObject? WriteResult(JsonNode? root) => root?["writeResult"] as JsonObject;

    private static bool? Flag(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    private static List<long> Longs(JsonArray array)
    {
        var ids = new List<long>();
        foreach (var n in array)
            if (n is JsonValue v && v.TryGetValue<long>(out var id)) ids.Add(id);
        return ids;
    }

    private static string SpliceInto(string replyJson, string key, object value)
    {
        var root = Parse(replyJson);
        if (WriteResult(root) is not { } wr) return replyJson;
        wr[key] = JsonSerializer.SerializeToNode(value);
        return root!.ToJsonString(Opts);
    }
}
