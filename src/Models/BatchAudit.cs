using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Audit record of a batch act: chain position and hashes, counts, caller, mode, confirmation and undo details.
/// </summary>
public record BatchAudit(
    [property: JsonPropertyName("seq")]            long? Seq,
    [property: JsonPropertyName("prevHash")]       string? PrevHash,
    [property: JsonPropertyName("hash")]           string? Hash,
    [property: JsonPropertyName("changedCount")]   int? ChangedCount,
    [property: JsonPropertyName("affectedCount")]  int? AffectedCount,
    [property: JsonPropertyName("callerLabel")]    string? CallerLabel,
    [property: JsonPropertyName("mode")]           string? Mode,
    [property: JsonPropertyName("forceConfirm")]   bool? ForceConfirm,
    [property: JsonPropertyName("kind")]           string? Kind,
    [property: JsonPropertyName("decidedBy")]      string? DecidedBy,
    [property: JsonPropertyName("confirmReasonCode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ConfirmReasonCode = null,
    [property: JsonPropertyName("confirmReason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ConfirmReason = null,
    [property: JsonPropertyName("undo"), JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Undo = null,
    [property: JsonPropertyName("undoUnavailable"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UndoUnavailable = null,
    [property: JsonPropertyName("replacedCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ReplacedCount = null,
    [property: JsonPropertyName("replacedLayerCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ReplacedLayerCount = null,
    [property: JsonPropertyName("deleteCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? DeleteCount = null,
    [property: JsonPropertyName("rowClasses"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<BatchRowClass>? RowClasses = null);

/// <summary>
/// Per-row disposition of a batch: row index, action, class token, optional delete count and reason text.
/// </summary>
public record BatchRowClass(
    [property: JsonPropertyName("index")]                  int Index,
    [property: JsonPropertyName("action")]                 string Action,
    [property: JsonPropertyName("class")]                  string Class,
    [property: JsonPropertyName("deleteCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? DeleteCount,
    [property: JsonPropertyName("why")]                    string Why);
