using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// Wall geometry and metadata sent as the result of a WallGeometryResponse. Values ending in Ft
    /// are decimal feet, Revit's internal length unit.
    /// </summary>
    public class WallGeometryResult
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("error")]
        public string Error { get; set; }

        [JsonPropertyName("wallElementId")]
        public long WallElementId { get; set; }

        [JsonPropertyName("startPoint")]
        public Point3D StartPoint { get; set; }

        [JsonPropertyName("endPoint")]
        public Point3D EndPoint { get; set; }

        [JsonPropertyName("direction")]
        public Point3D Direction { get; set; }

        [JsonPropertyName("wallLengthFt")]
        public double WallLengthFt { get; set; }

        /// <summary>
        /// Nullable, unlike wallLengthFt; wallHeightUnavailable is the companion string kept beside
        /// it.
        /// </summary>
        [JsonPropertyName("wallHeightFt")]
        public double? WallHeightFt { get; set; }

        [JsonPropertyName("wallHeightUnavailable")]
        public string WallHeightUnavailable { get; set; }

        // Base elevation of the wall's base level in feet (Revit internal
        // coordinates). Null when the wall's base level couldn't be resolved.
        [JsonPropertyName("baseElevationFt")]
        public double? BaseElevationFt { get; set; }

        [JsonPropertyName("baseElevationUnavailable")]
        public string BaseElevationUnavailable { get; set; }

        [JsonPropertyName("levelName")]
        public string LevelName { get; set; }

        [JsonPropertyName("levelNameUnavailable")]
        public string LevelNameUnavailable { get; set; }

        [JsonPropertyName("wallTypeName")]
        public string WallTypeName { get; set; }

        [JsonPropertyName("wallFunction")]
        public string WallFunction { get; set; }  // "Exterior", "Interior", "Foundation", "Retaining"

        [JsonPropertyName("wallFunctionUnavailable")]
        public string WallFunctionUnavailable { get; set; }

        [JsonPropertyName("isExterior")]
        public bool IsExterior { get; set; }

        /// <summary>
        /// A null list and an empty list serialize differently, as null and [].
        /// </summary>
        [JsonPropertyName("openings")]
        public List<WallOpeningInfo> Openings { get; set; }

        // Total thickness of the structural layers in decimal feet. Null
        // when the compound structure couldn't be read.
        [JsonPropertyName("structuralLayerThicknessFt")]
        public double? StructuralLayerThicknessFt { get; set; }

        /// <summary>
        /// Nullable like the thickness, so a count of zero stays distinct from a structure that
        /// couldn't be read.
        /// </summary>
        [JsonPropertyName("structuralLayerCount")]
        public int? StructuralLayerCount { get; set; }

        // "multilayer" | "single" | "unavailable" (with structuralLayerThicknessFt null)
        [JsonPropertyName("structuralLayerSource")]
        public string StructuralLayerSource { get; set; }
    }
}
