/*
 * Defines the JSON shapes for an agent dispatch exchange: a command with caller identity, routing
 * ids and a free-form payload, and a reply that echoes a request id and can record which document
 * answered. Wire names are fixed by JsonPropertyName, so renaming a C# member leaves the JSON
 * unchanged.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public sealed class AgentDispatchCommand
{
    [JsonPropertyName("requestId")] public string? RequestId { get; set; }
    [JsonPropertyName("principal")] public AgentPrincipal? Principal { get; set; }
    [JsonPropertyName("harnessSession")] public string? HarnessSession { get; set; }
    [JsonPropertyName("pairingId")] public string? PairingId { get; set; }
    [JsonPropertyName("idempotencyKey")] public string? IdempotencyKey { get; set; }
    /// <summary>
    /// Keeps agent_dispatch only when the incoming JSON has no action field.
    /// </summary>
    [JsonPropertyName("action")] public string Action { get; set; } = "agent_dispatch";
    [JsonPropertyName("callerLabel")] public string? CallerLabel { get; set; }
    /// <summary>
    /// An untyped JsonNode, so a payload of any shape deserializes without a dedicated class.
    /// </summary>
    [JsonPropertyName("payload")] public JsonNode? Payload { get; set; }
}

public sealed class AgentPrincipal
{
    [JsonPropertyName("userId")] public string? UserId { get; set; }
    [JsonPropertyName("organizationId")] public string? OrganizationId { get; set; }
}

/// <summary>
/// A reply built with only a request id and payload serializes as type result, status done and
/// action agent_dispatch; error is omitted whenever it is null.
/// </summary>
public record AgentDispatchResponse(
    [property: JsonPropertyName("requestId")] string? RequestId,
    [property: JsonPropertyName("payload")] JsonNode? Payload,
    [property: JsonPropertyName("type")] string Type = "result",
    [property: JsonPropertyName("status")] string Status = "done",
    [property: JsonPropertyName("action")] string Action = "agent_dispatch",
    [property: JsonPropertyName("audit")] BatchAudit? Audit = null,
    [property: JsonPropertyName("answeredFrom")] AnsweredFrom? AnsweredFrom = null,
    [property: JsonPropertyName("error")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Error = null);

/// <summary>
/// linkCount and operand are left out of the JSON while null.
/// </summary>
public record AnsweredFrom(
    [property: JsonPropertyName("documentGuid")] string? DocumentGuid,
    [property: JsonPropertyName("documentKey")] string? DocumentKey,
    [property: JsonPropertyName("linkCount")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? LinkCount = null,
    [property: JsonPropertyName("operand")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    AnsweredOperand? Operand = null);

public record AnsweredOperand(
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("documentGuid")] string? DocumentGuid,
    [property: JsonPropertyName("documentKey")] string? DocumentKey,
    [property: JsonPropertyName("source")] string? Source);
