/*
 * Immutable JSON progress message for request RequestId reporting state awaiting_confirmation,
 * with a confirmation timeout defaulting to 300 seconds.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record AwaitingConfirmationProgress(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("type")] string Type = "progress",
    [property: JsonPropertyName("state")] string State = "awaiting_confirmation",
    [property: JsonPropertyName("confirmTimeoutSeconds")] int ConfirmTimeoutSeconds = 300);
