using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Whether a delivered action changed the model, measured by counting document
/// commits before and after it. The verdict is logged, and stamped onto an
/// error reply only where the caller asks for it.
/// </summary>
internal static class ModelChange
{
    /// <summary>Whether the measured verdict is carried on the wire; off.</summary>
    internal static readonly bool EmitOnWire = false;

    /// <summary>Lifecycle verbs that open, create, save or close a document; they
    /// are not measured here.</summary>
    internal static readonly IReadOnlySet<string> LifecycleVerbs = new HashSet<string>(StringComparer.Ordinal)
    {
        "open_and_activate_document",
        "new_document",
        "save_as",
        "close_document",
    };

    /// <summary>
    /// One process-wide count; Interlocked keeps the 64-bit value whole when it is incremented and
    /// read from different threads.
    /// </summary>
    private static long _commits;

    /// <summary>Counts one committed document change.</summary>
    internal static void OnCommitted() => Interlocked.Increment(ref _commits);

    internal static long Commits => Interlocked.Read(ref _commits);

    /// <summary>Whether this verb can write to a document — the mutating actions
    /// of the catalogue, lifecycle verbs excluded.</summary>
    internal static bool Measures(string action) =>
        !LifecycleVerbs.Contains(action)
        && PipeActionCatalogue.All.Any(s => s.Action == action && s.Mutates);

    /// <summary>
    /// Whether this delivery changed the model, or <c>null</c> for a verb that
    /// is not measured.
    /// </summary>
    internal static bool? For(string action, long before, long after) =>
        Measures(action) ? after > before : null;

    /// <summary>
    /// For an error reply of a measured verb, logs the verdict and, when
    /// <paramref name="emit"/> is set, adds <c>modelChanged</c> to the body.
    /// Any other reply is returned unchanged.
    /// </summary>
    internal static string Annotate(string reply, string action, long before, long after, bool emit)
    {
        // The verdict comes first: unmeasured verbs return the reply untouched without parsing it.
        bool? m = For(action, before, after);
        if (m is null || FrameType.Of(reply) != "error_response") return reply;

        JsonObject? body;
        // A reply that is not valid JSON is passed back unchanged rather than failing the
        // delivery.
        try { body = JsonNode.Parse(reply) as JsonObject; }
        catch (JsonException) { return reply; }
        // The "type" tag is checked again on the parsed body; only a string "error_response" is
        // annotated.
        if (body?["type"] is not JsonValue t || !t.TryGetValue<string>(out string? tag) || tag != "error_response")
            return reply;

        // Logged whether or not it is emitted, so the measurement stays visible while the wire
        // flag is off.
        Trace.TraceInformation($"[{Brand.Name}.Pipe] evt=model_changed_measured action={action} " +
                               $"modelChanged={(m.Value ? "true" : "false")} commits={after - before} emitted={(emit ? "true" : "false")}");
        if (!emit) return reply;

        // Re-serialising the parsed body can change the reply's formatting compared with the
        // input.
        body["modelChanged"] = JsonValue.Create(m.Value);
        return body.ToJsonString();
    }

    /// <summary>
    /// The verdict on a relayed batch: logged, and returned only when
    /// <paramref name="emit"/> is set; an unrelayed batch returns <c>null</c>.
    /// </summary>
    internal static bool? ForBatch(string requestId, bool relayed, long before, long after, bool emit)
    {
        // An unrelayed batch is neither logged nor measured.
        if (!relayed) return null;

        // Any commit between the two readings counts as a change.
        bool changed = after > before;
        Trace.TraceInformation($"[{Brand.Name}.Pipe] evt=model_changed_measured action=batch request={requestId} " +
                               $"modelChanged={(changed ? "true" : "false")} commits={after - before} emitted={(emit ? "true" : "false")}");
        return emit ? changed : null;
    }

    /// <summary>
    /// Logs whether the commit counter had already moved by the time the commit
    /// returned.
    /// </summary>
    internal static void ReportCommitReturned(string undoName, long before)
    {
        // True when the counter moved past the snapshot before this call was made.
        bool fired = Commits > before;
        Trace.TraceInformation($"[{Brand.Name}.WriteGate] evt=document_changed_sync undo='{undoName}' " +
                               $"fired_before_commit_returned={(fired ? "true" : "false")}");
    }
}
