/*
 * Immutable JSON summary holding created and failed counts and elapsed milliseconds, keyed
 * elapsed_ms.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record ResultSummary(
    [property: JsonPropertyName("created")] int Created,
    [property: JsonPropertyName("failed")] int Failed,
    [property: JsonPropertyName("elapsed_ms")] long ElapsedMs);
