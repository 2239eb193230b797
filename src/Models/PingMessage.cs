/*
 * JSON record with only a "type" field, defaulting to "ping".
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record PingMessage(
    [property: JsonPropertyName("type")] string Type = "ping"
);
