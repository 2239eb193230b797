using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Response for create_grids message - lists created, existing, conflicting, failed and overwritten grids
/// </summary>
public record CreateGridsResponse(
    [property: JsonPropertyName("requestId")]
    string RequestId,
    [property: JsonPropertyName("type")] string Type = "create_grids_response",
    [property: JsonPropertyName("created")]
    List<GridInfo>? Created = null,
    [property: JsonPropertyName("existing")]
    List<GridInfo>? Existing = null,
    [property: JsonPropertyName("conflicts")]
    List<GridConflict>? Conflicts = null,
    [property: JsonPropertyName("failures")]
    List<GridFailure>? Failures = null,
    [property: JsonPropertyName("overwritten")]
    List<GridInfo>? Overwritten = null
);

/// <summary>
/// Structured failure entry carried on create_cxr_column_host_response.
/// </summary>
public record CxrBakeFailure(
    [property: JsonPropertyName("item")] string Item,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("severity")] string Severity = "error"
);

/// <summary>
/// Response for create_cxr_column_host message together with the
/// family load outcome on the same envelope.
/// </summary>
public record CreateCxrColumnHostResponse(
    [property: JsonPropertyName("requestId")]
    string RequestId,
    [property: JsonPropertyName("type")] string Type = "create_cxr_column_host_response",
    [property: JsonPropertyName("columnId")]
    string ColumnId = "",
    [property: JsonPropertyName("hostElementId")]
    long? HostElementId = null,
    [property: JsonPropertyName("tier")] string? Tier = null,
    [property: JsonPropertyName("createdRebarIds")]
    List<long>? CreatedRebarIds = null,
    [property: JsonPropertyName("warnings")]
    List<string>? Warnings = null,
    [property: JsonPropertyName("failures")]
    List<CxrBakeFailure>? Failures = null,
    [property: JsonPropertyName("loadedFamilies")]
    List<string>? LoadedFamilies = null,
    [property: JsonPropertyName("planFingerprint")]
    string? PlanFingerprint = null,
    [property: JsonPropertyName("familyName")]
    string? FamilyName = null,
    [property: JsonPropertyName("familySource")]
    string? FamilySource = null
);
