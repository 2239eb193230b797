/*
 * A JSON reply record for a refused request; only RequestId must be given, and type, status and
 * reason default to fixed strings.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    public record MelnetroRefusedResponse(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("type")] string Type = "melnetro_refused",
        [property: JsonPropertyName("status")] string Status = "melnetro_not_enabled",
        [property: JsonPropertyName("reason")] string Reason = "");
}
