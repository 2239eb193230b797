using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The post-commit re-read patch for the shaft (opening-cut) write path: a host-state
/// change the engine could not truthfully compute INSIDE the transaction is discharged by a
/// second read AFTER the commit, and the reply says so.
/// <para>
/// A shaft OPENING spans a LEVEL RANGE, so the <b>blast radius is every floor/ceiling/roof
/// the opening crosses</b>, not just the levels used to place it. Inside the transaction the
/// hosts' computed area has not been updated yet, so the reply could report no host change
/// for a cut that consumed several.
/// </para>
/// <para>
/// The fix: after a confirmed cut that consumed at least one floor/ceiling/roof, the caller
/// RE-READS those hosts with the now-committed truth and this patch lists them under
/// <c>writeResult.changedHosts</c>, correcting <c>hostsAreaChanged</c> to what actually
/// changed.
/// </para>
/// <para>
/// A cut that consumed no floor/ceiling/roof needs no re-read, and its reply is returned
/// unchanged.
/// </para>
/// </summary>
internal static class ShaftPostCommit
{
    /// <summary>
    /// Whether the reply carries an engine-CONFIRMED shaft cut that consumed at least one
    /// floor/ceiling/roof while the in-transaction computation reported no host area change.
    /// Reads the ALREADY-TRUSTED reply shape. <c>hostsAreaChanged ≥ 1</c> (the engine's
    /// in-transaction truth) means no re-read: the change was already shown and needs no
    /// correction.
    /// </summary>
    internal static bool NeedsReread(string replyJson)
    {
        try
        {
            // Only a boolean true counts as confirmed. A missing flag, a false, or a string "true"
            // means no re-read.
            if (JsonNode.Parse(replyJson) is not JsonObject root
                || root["writeResult"] is not JsonObject writeResult
                || writeResult["confirmed"] is not JsonValue c || !c.TryGetValue(out bool confirmed) || !confirmed)
            {
                return false;
            }

            // A cut that consumed no floor/ceiling/roof has nothing to re-read (a pure
            // wall-top/wall-base shaft); a cut the engine already observed as changed needs
            // no correction.
            return writeResult["estimatedCutCount"] is JsonValue e
                   && e.TryGetValue(out int cut) && cut > 0
                   && writeResult["hostsAreaChanged"] is JsonValue h
                   && h.TryGetValue(out int changed) && changed == 0;
        }
        catch (JsonException)
        {
            // An unparseable reply is never patched: Patch then returns the text exactly as it
            // came in.
            return false;
        }
    }

    /// <summary>One host the opening consumed, with its computed area: <c>BeforeM2</c>
    /// the pre-commit snapshot, <c>AfterM2</c> the post-commit re-read.</summary>
    internal sealed record Host(long Id, string Category, double BeforeM2, double AfterM2);

    /// <summary>
    /// Apply the post-commit re-read: add the <c>changedHosts</c> evidence, correct
    /// <c>hostsAreaChanged</c>, and say WHY the reply now differs from the pre-commit reality.
    /// IDEMPOTENT: a second application finds the truth already there. <paramref name="total"/>
    /// is the <b>actual</b> count of floors/ceilings/roofs the cut consumed — not the number of
    /// rows listed (a big shaft may list a capped subset).
    /// </summary>
    internal static string Patch(string replyJson, IReadOnlyList<Host> hosts, int total)
    {
        // NeedsReread passing is also what guarantees the unchecked casts below: it just proved
        // that root and writeResult are objects.
        if (total <= 0 || !NeedsReread(replyJson))
        {
            return replyJson; // nothing consumed, or the engine already reported a real change
        }
        var root = (JsonObject)JsonNode.Parse(replyJson)!;
        var writeResult = (JsonObject)root["writeResult"]!;
        var rows = new JsonArray();
        foreach (Host host in hosts)
        {
            rows.Add(new JsonObject
            {
                ["id"] = host.Id,
                ["category"] = host.Category,
                ["beforeM2"] = host.BeforeM2,
                ["afterM2"] = host.AfterM2,
            });
        }
        // The count comes from total, not from the rows. Once it is at least 1, NeedsReread is
        // false, so a second Patch returns the reply untouched, which is what makes this
        // idempotent.
        writeResult["hostsAreaChanged"] = total;
        writeResult["changedHosts"] = rows;
        // For example, total=12 with 10 rows listed gives truncated=true. When there are at least
        // as many rows as total, it is false.
        writeResult["changedHostsTruncated"] = total > hosts.Count;
        writeResult["note"] =
            "Shaft cut: ONE opening element spanning the level range, but the blast radius is every " +
            "floor/ceiling/roof it crosses. changedHosts lists the " + total + " host(s) whose computed area dropped (before→after m²), read AFTER the " +
            "transaction committed: Revit had not updated the area inside the transaction. " +
            "`changed` counts the opening only, as audited.";
        // The whole reply is reserialized. Only the four writeResult keys set above differ from
        // the input.
        return root.ToJsonString();
    }
}
