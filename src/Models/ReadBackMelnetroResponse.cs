/*
 * A JSON reply record for a readback request, carrying the document title, whether it was opened
 * detached, and lists of baselines and failures; only RequestId must be given, and both lists
 * default to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    public record ReadBackMelnetroResponse(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("type")] string Type = "readback_melnetro_response",
        [property: JsonPropertyName("status")] string Status = "done",
        [property: JsonPropertyName("documentTitle")] string DocumentTitle = "",
        [property: JsonPropertyName("openedDetached")] bool OpenedDetached = false,
        [property: JsonPropertyName("baselines")] List<MelnetroBaselineInfo> Baselines = null,
        [property: JsonPropertyName("failures")] List<MelnetroFailure> Failures = null);
}
