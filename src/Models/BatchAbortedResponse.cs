using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    // Sent when a batch is aborted.
    public record BatchAbortedResponse(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("type")] string Type = "batch_aborted",
        [property: JsonPropertyName("status")] string Status = "",
        [property: JsonPropertyName("updateCount")] int UpdateCount = 0,
        [property: JsonPropertyName("missingBimElementIds")] List<string> MissingBimElementIds = null
    );
}
