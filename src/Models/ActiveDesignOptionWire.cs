using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Wire response for the <c>active_design_option</c> report: the active design option's
/// Id/Name/Set/IsPrimary, plus an optional ReadFailed flag. Null fields are omitted on the wire.
/// </summary>
public sealed record ActiveDesignOptionWire(
    [property: JsonPropertyName("id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Id,
    [property: JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name,
    [property: JsonPropertyName("set"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Set,
    [property: JsonPropertyName("isPrimary"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? IsPrimary,
    [property: JsonPropertyName("readFailed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ReadFailed = null);
