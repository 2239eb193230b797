using System.Text.Json;
using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The pipe's <c>create_batch</c>: the request read as a <see cref="BatchCommand"/>, what the
/// confirm step names, and the per-element failure and result shapes of the reply.
/// </summary>
internal static class PipeBatchPlan
{
    // The wire fields are camelCase, like the relay's create_batch frames.
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The request as a batch; a request without elements is an empty batch.</summary>
    internal static BatchCommand Parse(JsonNode node) =>
        node.Deserialize<BatchCommand>(Json) ?? new BatchCommand();

    /// <summary>The number of elements the batch touches: one per row.</summary>
    internal static int AffectedCount(BatchCommand batch) => batch.Elements.Count;

    /// <summary>
    /// The confirm step's line, e.g. "3 elements (create_footing ×2, create_pile ×1)"; actions in
    /// first-seen order.
    /// </summary>
    internal static string Summary(BatchCommand batch)
    {
        var count = AffectedCount(batch);
        var actions = batch.Elements
            .GroupBy(e => e.Action ?? "")
            .Select(g => $"{g.Key} ×{g.Count()}");
        return $"{count} element{(count == 1 ? "" : "s")}"
               + (count == 0 ? "" : $" ({string.Join(", ", actions)})");
    }

    /// <summary>One element's failure, coded as the relay's batch codes it.</summary>
    internal static FailureDetail Failure(int index, ElementCommand element, Exception ex) =>
        BatchFailure.From(index, element, ex);

    /// <summary>
    /// The batch reply: "done" without failures, else "partial"; the summary counts the rows that
    /// landed (not rolled back). Empty lists are left out.
    /// </summary>
    internal static object Result(string requestId, List<CreatedElement> created, List<FailureDetail> failed,
        long elapsedMs, IReadOnlyList<string> loadedFamilies) =>
        new ResultResponse(
            requestId,
            Status: failed.Count == 0 ? "done" : "partial",
            Summary: new ResultSummary(
                created.Count(c => c.Outcome != ElementOutcome.RolledBack), failed.Count, elapsedMs),
            Failures: failed.Count > 0 ? failed : null,
            Created: created.Count > 0 ? created : null,
            LoadedFamilies: loadedFamilies.Count > 0 ? loadedFamilies.ToList() : null);
}
