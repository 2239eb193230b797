/*
 * Deserialization targets for two column requests keyed by ColumnId. The host command carries
 * placement, constraint levels, offsets, cover and an optional rebar bundle with its bar types.
 * The bake command carries a list of generated bars with their bar types and a rotation. In both,
 * RequestId, Action and ColumnId are empty strings when the JSON omits them, and every nullable
 * field stays null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    public class CreateCxrColumnHostCommand
    {
        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = "";

        [JsonPropertyName("action")]
        public string Action { get; set; } = "";

        [JsonPropertyName("columnId")]
        public string ColumnId { get; set; } = "";

        [JsonPropertyName("planFingerprint")]
        public string? PlanFingerprint { get; set; }

        [JsonPropertyName("bundle")]
        public ColumnRebarBundleDto? Bundle { get; set; }

        [JsonPropertyName("barTypes")]
        public List<BarTypeDefinitionDto>? BarTypes { get; set; }

        /// <summary>
        /// Plain bool, so a missing key reads as false and cannot be told apart from an explicit
        /// false.
        /// </summary>
        [JsonPropertyName("includeReinforcement")]
        public bool IncludeReinforcement { get; set; }

        [JsonPropertyName("position")]
        public Point3D? Position { get; set; }

        [JsonPropertyName("rotationDeg")]
        public double? RotationDeg { get; set; }

        [JsonPropertyName("levelName")]
        public string? LevelName { get; set; }

        [JsonPropertyName("topConstraintLevel")]
        public string? TopConstraintLevel { get; set; }

        [JsonPropertyName("topOffsetFt")]
        public double? TopOffsetFt { get; set; }

        [JsonPropertyName("baseOffsetFt")]
        public double? BaseOffsetFt { get; set; }

        [JsonPropertyName("coverMm")]
        public double? CoverMm { get; set; }
    }

    public class BakeCxrReinforcementCommand
    {
        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = "";

        [JsonPropertyName("action")]
        public string Action { get; set; } = "";

        [JsonPropertyName("columnId")]
        public string ColumnId { get; set; } = "";

        [JsonPropertyName("barTypes")]
        public List<BarTypeDefinitionDto>? BarTypes { get; set; }

        /// <summary>
        /// Initialized to an empty list, so a missing key leaves it empty rather than null.
        /// </summary>
        [JsonPropertyName("rebar")]
        public List<GeneratedRebarDto> Rebar { get; set; } = new();

        [JsonPropertyName("rotationDeg")]
        public double? RotationDeg { get; set; }
    }
}
