using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Wire shape of a pending confirmed write: the write request id, the verb, when it started
/// and when it times out. Wire keys camelCase on the wire; PascalCase to every .NET consumer.
/// </summary>
public sealed record PendingConfirmationWire(
    [property: JsonPropertyName("writeRequestId"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string WriteRequestId,
    [property: JsonPropertyName("verb"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Verb,
    [property: JsonPropertyName("since")] string Since,
    [property: JsonPropertyName("timeoutAt")] string TimeoutAt);
