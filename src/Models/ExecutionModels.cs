using System.Text.Json.Serialization;
using Dralelor.RevitPlugin.Revit;
using static Dralelor.RevitPlugin.Revit.WallCoreDatum;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// ActionResult is typed as object, so System.Text.Json writes whatever runtime type is stored,
/// such as WallActionResult or PlaceMepActionResult, with all of its properties. Only ActionResult
/// is marked to be dropped when null. The other optional members carry no such attribute.
/// </summary>
public record CreatedElement(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("revitElementId")] long RevitElementId,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("warnings")] List<string>? Warnings = null,
    [property: JsonPropertyName("createdRebarIds")] List<long>? CreatedRebarIds = null,
    [property: JsonPropertyName("createdChildren")] Dictionary<string, List<long>>? CreatedChildren = null,
    [property: JsonPropertyName("familyName")] string? FamilyName = null,
    [property: JsonPropertyName("familySource")] string? FamilySource = null,
    [property: JsonPropertyName("planFingerprint")] string? PlanFingerprint = null,
    [property: JsonPropertyName("outcome")] string? Outcome = null,
    [property: JsonPropertyName("actionResult")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    object? ActionResult = null);

/// <summary>
/// Structured result of a <c>set_compound_structure</c> mutation — the layer-by-layer acknowledgement.
/// Always carries <see cref="TotalWidthFt"/> and <see cref="LayerResults"/>; <see cref="ExteriorShellCount"/> /
/// <see cref="InteriorShellCount"/> / <see cref="StructuralMaterialIndex"/> are omitted when null.
/// </summary>
public record CompoundStructureActionResult(
    [property: JsonPropertyName("totalWidthFt")] double? TotalWidthFt,
    [property: JsonPropertyName("layerResults")] List<LayerResult> LayerResults,
    [property: JsonPropertyName("exteriorShellCount")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? ExteriorShellCount = null,
    [property: JsonPropertyName("interiorShellCount")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? InteriorShellCount = null,
    [property: JsonPropertyName("structuralMaterialIndex")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? StructuralMaterialIndex = null)
{
    /// <summary>Builds the shape from the compound-structure response.</summary>
    public static CompoundStructureActionResult Of(SetCompoundStructureResponse response) =>
        new(response.TotalWidthFt,
            response.LayerResults,
            response.ExteriorShellCount,
            response.InteriorShellCount,
            response.StructuralMaterialIndex);
}

/// <summary>
/// Structured result of a <c>create_wall</c> / <c>set_wall_instance</c> mutation — carries the
/// <see cref="LocationLine"/> the host accepted.
/// </summary>
public record WallActionResult(
    [property: JsonPropertyName("locationLine")] LocationLineResult? LocationLine)
{
    /// <summary>
    /// Builds the shape from the raw integer value: a defined <see cref="LocationLine"/> member yields
    /// the result, while <c>null</c> or an unmapped int yields <c>null</c>.
    /// </summary>
    public static WallActionResult? Of(int? keyRef)
    {
        // The pattern test covers both the null check and the unwrap. Enum.IsDefined rejects any
        // int that has no named LocationLine member, so the cast below never produces an unnamed
        // value and an unknown code from the host yields null rather than a result.
        if (keyRef is not int v || !Enum.IsDefined(typeof(LocationLine), v))
            return null;
        var loc = (LocationLine)v;
        // The result carries both the numeric value and the member name, so readers can use either
        // one.
        return new WallActionResult(new LocationLineResult((int)loc, loc.ToString()));
    }
}

/// <summary>
/// Structured result of a <c>place_in_space</c> / <c>place_on_surface</c> / <c>place_on_point</c>
/// mutation — carries the <see cref="PlacementMode"/> the handler applied, the Z placement
/// for <c>onCeiling</c>, and any named size parameters the family did not expose.
/// </summary>
public record PlaceMepActionResult(
    [property: JsonPropertyName("placementMode")] string PlacementMode,
    [property: JsonPropertyName("placedZFt")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? PlacedZFt = null,
    [property: JsonPropertyName("sizeParamsSkipped")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? SizeParamsSkipped = null)
{
    /// <summary>Builds the shape, omitting the skip list when every named size landed.</summary>
    public static PlaceMepActionResult Of(string placementMode, double? placedZFt, IReadOnlyList<string> skipped) =>
        new(placementMode, placedZFt, skipped is { Count: > 0 } ? skipped : null);
}

/// <summary>
/// Structured result of a <c>create_framing_in_host</c> transaction's post-create refinements —
/// <see cref="OwnerRefStamped"/> confirms the back-reference parameter landed with the value sent,
/// and <see cref="EngineeredHeaderType"/> records a header's type match-or-skip.
/// </summary>
public record FramingInHostActionResult(
    [property: JsonPropertyName("ownerRefStamped")] bool OwnerRefStamped,
    [property: JsonPropertyName("engineeredHeaderType")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    EngineeredHeaderTypeResult? EngineeredHeaderType = null)
{
    /// <summary>Builds the shape: the refinement counts only when the read-back back-ref equals the one stamped.</summary>
    public static FramingInHostActionResult Of(string? sent, string? readBack,
        EngineeredHeaderTypeResult? engineered = null)
    {
        // An empty or null sent value never counts as stamped, even when the read-back is also
        // empty. The match is ordinal, so it is case-sensitive: "A-1" against "a-1" gives false.
        var stamped = !string.IsNullOrEmpty(sent) && string.Equals(sent, readBack, StringComparison.Ordinal);
        return new(stamped, engineered);
    }
}
