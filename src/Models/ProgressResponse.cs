/*
 * Positional record for a progress message: only RequestId is required, Type defaults to
 * "progress", and Completed, Total and CurrentAction default to zero or empty.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    public record ProgressResponse(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("type")] string Type = "progress",
        [property: JsonPropertyName("completed")] int Completed = 0,
        [property: JsonPropertyName("total")] int Total = 0,
        [property: JsonPropertyName("currentAction")] string CurrentAction = ""
    );
}
