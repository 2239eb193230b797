/*
 * JSON record with only a "type" field, defaulting to "request_mock_data".
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record RequestMockDataMessage(
    [property: JsonPropertyName("type")] string Type = "request_mock_data"
);
