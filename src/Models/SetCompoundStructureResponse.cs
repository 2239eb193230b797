using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    // Response from the set_compound_structure execute-time handler. The
    // Unchanged flag is not sent on the wire; the shell counts and structural
    // material index are omitted when null.
    public record SetCompoundStructureResponse(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonIgnore] bool Unchanged = false,
        [property: JsonPropertyName("type")] string Type = "set_compound_structure_result",
        [property: JsonPropertyName("success")] bool Success = false,
        [property: JsonPropertyName("totalWidthFt")] double? TotalWidthFt = null,
        [property: JsonPropertyName("layerResults")] List<LayerResult> LayerResults = null,
        [property: JsonPropertyName("error")] string Error = null,
        [property: JsonPropertyName("exteriorShellCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ExteriorShellCount = null,
        [property: JsonPropertyName("interiorShellCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? InteriorShellCount = null,
        [property: JsonPropertyName("structuralMaterialIndex"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? StructuralMaterialIndex = null
    );
}
