/*
 * JSON record whose defaults give type "auth" and an empty token.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record AuthMessage(
    [property: JsonPropertyName("type")] string Type = "auth",
    [property: JsonPropertyName("token")] string Token = ""
);
