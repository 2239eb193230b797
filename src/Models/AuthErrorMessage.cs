/*
 * JSON record pairing a "type" string with a human-readable "message" string.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record AuthErrorMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("message")] string Message
);
