using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Shaft wire encoding of a refused host: <c>{hostId, error}</c> plus optional diagnostic fields
/// (sharedWith id group when the host is shared; found/ownedCount/foreignCount/duplicateCount
/// when an enumeration disagreed). Null fields are omitted on the wire.
/// </summary>
public record HostRefusal(
    [property: JsonPropertyName("hostId")] long HostId,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("sharedWith"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? SharedWith = null,
    [property: JsonPropertyName("found"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Found = null,
    [property: JsonPropertyName("ownedCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? OwnedCount = null,
    [property: JsonPropertyName("foreignCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ForeignCount = null,
    [property: JsonPropertyName("duplicateCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? DuplicateCount = null);
