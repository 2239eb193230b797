/*
 * JSON record that requires a token; its type defaults to "reauth".
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record ReauthMessage(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("type")] string Type = "reauth"
);
