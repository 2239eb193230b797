using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// <c>read_host_framing</c>'s many-host form: one request reads the stored
/// layer stack of several walls.
///
/// The planning is a static core with no Revit dependency: it parses the
/// wire shape, builds the refusals, the response rows and the log fields.
/// </summary>
internal static class HostFramingsPlan
{
    /// <summary>The argument field carrying the host-id array.</summary>
    internal const string Field = "hostIds";

    /// <summary>
    /// The most walls one request may read. A larger list is refused and
    /// should be split by the caller.
    /// </summary>
    internal const int Cap = 25;

    /// <summary>The single compact line one request logs.</summary>
    internal const string LogEvent = "host_framings_read";

    /// <summary>The per-host code a caught read failure carries.</summary>
    internal const string WallReadFailed = "wall_read_failed";

    /// <summary>
    /// Read the host-id array off a <c>read_host_framing</c> argument node.
    /// Null when the field is absent — the caller owns the no-field refusal.
    /// </summary>
    internal static Parsed? Parse(JsonNode node, string requestId)
    {
        // The System.Text.Json indexer gives null both for a missing field and for an explicit
        // JSON null, so "hostIds": null is treated as absent.
        var array = node[Field];
        if (array == null)
        {
            return null;
        }

        // Both set is refused, not resolved either way.
        if (node["hostId"] != null)
        {
            // This runs before any shape check, so a malformed 'hostIds' sent alongside 'hostId'
            // reports exclusive_with_hostId, not the shape problem.
            return Refused(requestId, "exclusive_with_hostId",
                "read_host_framing takes 'hostId' or 'hostIds', not both.");
        }

        if (array is not JsonArray list)
        {
            return Refused(requestId, "not_an_array",
                "'hostIds' is a list of Revit element ids.");
        }

        if (list.Count == 0)
        {
            return Refused(requestId, "empty",
                "'hostIds' needs at least one host wall id.");
        }

        // Refused before anything reads, not silently truncated: a caller
        // that sent forty and got twenty-five back would not know which
        // twenty-five arrived.
        if (list.Count > Cap)
        {
            return Refused(requestId, "too_many",
                $"read_host_framing takes at most {Cap} walls in 'hostIds'; {list.Count} were sent. Split the call.",
                ("limit", Cap), ("count", list.Count));
        }

        var ids = new List<long>(list.Count);
        var seen = new HashSet<long>();
        foreach (var entry in list)
        {
            // TryGetValue<long> fails on strings such as "123" and on fractional numbers. A JSON
            // null entry is not a JsonValue, and zero or negative ids fail the last test. The
            // first bad entry refuses the whole list, with no partial result.
            if (entry is not JsonValue value
                || !value.TryGetValue<long>(out var id)
                || id <= 0)
            {
                return Refused(requestId, "not_an_id",
                    "every 'hostIds' entry is a Revit element id, a positive integer.");
            }

            // A duplicate would answer for the same wall twice, silently
            // spending two of the cap on one read.
            if (!seen.Add(id))
            {
                return Refused(requestId, "duplicate",
                    $"'hostIds' names wall {id} more than once.");
            }

            ids.Add(id);
        }

        // Ids keep request order, which is the order Rows answers in.
        return new Parsed(ids, null);
    }

    /// <summary>
    /// Every refusal shares code argument_shape and names 'hostIds' as the field; only reason,
    /// message and the optional detail differ.
    /// </summary>
    private static Parsed Refused(string requestId, string reason, string message,
        params (string Key, object Value)[] detail)
    {
        var refusal = new Dictionary<string, object?>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = message,
            ["code"] = "argument_shape",
            ["field"] = Field,
            ["reason"] = reason,
        };
        // Detail pairs are written after the fixed keys, so a detail key with the same name would
        // replace that field.
        foreach (var (key, value) in detail)
        {
            refusal[key] = value;
        }

        return new Parsed(null, refusal);
    }

    /// <summary>
    /// The rows the success response carries, addressed by element id: one
    /// row per requested host, in request order.
    /// </summary>
    internal static List<Dictionary<string, object?>> Rows(IReadOnlyList<Outcome> outcomes)
        => outcomes.Select(o => o.HostFraming == null
            ? new Dictionary<string, object?>
            {
                ["hostId"] = o.HostId,
                ["ok"] = false,
                ["code"] = o.Code,
                ["reason"] = o.Reason,
            }
            : new Dictionary<string, object?>
            {
                ["hostId"] = o.HostId,
                ["ok"] = true,
                ["hostFraming"] = o.HostFraming,
            }).ToList();

    /// <summary>
    /// The one compact diagnostic line for a many-host read: request id,
    /// count of hosts asked and failed, whether the collector scan produced
    /// the candidate set, the total, and each host's read cost.
    /// </summary>
    internal static List<(string Key, string Value)> LogFields(
        string requestId, IReadOnlyList<Outcome> outcomes, bool scanHit, double totalMs)
    {
        // Invariant culture keeps "." as the decimal point on every machine. For example, hosts
        // 101 at 3.24 ms and 102 at 0.5 ms give per_host "101:3.2;102:0.5".
        var fields = new List<(string Key, string Value)>(6)
        {
            ("request_id", requestId),
            ("n", outcomes.Count.ToString(CultureInfo.InvariantCulture)),
            ("failed", outcomes.Count(o => o.HostFraming == null).ToString(CultureInfo.InvariantCulture)),
            ("scan_hit", scanHit ? "1" : "0"),
            ("total_ms", totalMs.ToString("F1", CultureInfo.InvariantCulture)),
            ("per_host", string.Join(";", outcomes.Select(o => $"{o.HostId}:{o.Ms.ToString("F1", CultureInfo.InvariantCulture)}"))),
        };
        return fields;
    }

    /// <param name="HostIds">The parsed target ids; null when refused.</param>
    /// <param name="Refusal">The complete visible refusal; null when parsed.</param>
    internal sealed record Parsed(
        IReadOnlyList<long>? HostIds,
        Dictionary<string, object?>? Refusal);

    /// <summary>
    /// One wall's row in the many-host response: its stored framing, or the
    /// reason it came back empty.
    /// </summary>
    /// <param name="HostFraming">The framing, or null when it could not be read.</param>
    /// <param name="Ms">What this host's read cost, for the log line.</param>
    internal sealed record Outcome(
        long HostId,
        Dictionary<string, object?>? HostFraming,
        string? Code,
        string? Reason,
        double Ms);
}
