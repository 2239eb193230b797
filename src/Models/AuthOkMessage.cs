/*
 * JSON record carrying a "type" string and the "userId" string from JSON.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record AuthOkMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("userId")] string UserId
);
