/*
 * Wire shape for query requests: a flat set of optional filters and inputs, plus the level and
 * grid specs they can carry. Element ids are longs throughout. Parameters and ParameterValues stay
 * as raw JsonObject trees, so this model fixes neither their keys nor their value types. RequestId
 * and Action are empty strings when the JSON omits them.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    public class QueryCommand
    {
        [JsonPropertyName("categories")]
        public List<string>? Categories { get; set; }

        [JsonPropertyName("elementIds")]
        public List<long>? ElementIds { get; set; }

        [JsonPropertyName("syncIds")]
        public List<string>? SyncIds { get; set; }

        [JsonPropertyName("sourceTypeId")]
        public long? SourceTypeId { get; set; }

        [JsonPropertyName("newTypeName")]
        public string? NewTypeName { get; set; }

        /// <summary>
        /// Untyped JSON object; a reader walks its nodes and has to cope with any value kind under
        /// any key.
        /// </summary>
        [JsonPropertyName("parameters")]
        public JsonObject? Parameters { get; set; }

        [JsonPropertyName("familyName")]
        public string? FamilyName { get; set; }

        [JsonPropertyName("category")]
        public string? Category { get; set; }

        [JsonPropertyName("rfaPath")]
        public string? RfaPath { get; set; }

        [JsonPropertyName("targetElementId")]
        public long? TargetElementId { get; set; }

        [JsonPropertyName("parameterValues")]
        public JsonObject? ParameterValues { get; set; }

        [JsonPropertyName("filter")]
        public string? Filter { get; set; }

        [JsonPropertyName("wallElementId")]
        public long? WallElementId { get; set; }

        [JsonPropertyName("selectedWallIds")]
        public List<long>? SelectedWallIds { get; set; }

        [JsonPropertyName("radiusFt")]
        public double? RadiusFt { get; set; }

        // Levels
        [JsonPropertyName("levels")]
        public List<LevelSpec>? Levels { get; set; }

        // Grids
        [JsonPropertyName("grids")]
        public List<GridSpec>? Grids { get; set; }

        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = "";

        [JsonPropertyName("action")]
        public string Action { get; set; } = "";
    }

    public class LevelSpec
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Plain double, so an omitted elevation reads as 0 rather than null.
        /// </summary>
        [JsonPropertyName("elevationFt")]
        public double ElevationFt { get; set; }

        [JsonPropertyName("revitElementId")]
        public long? RevitElementId { get; set; }
    }

    public class GridSpec
    {
        [JsonPropertyName("label")]
        public string? Label { get; set; }

        /// <summary>
        /// Nullable endpoints: either one is null when its key is absent.
        /// </summary>
        [JsonPropertyName("p1")]
        public GridPoint? P1 { get; set; }

        [JsonPropertyName("p2")]
        public GridPoint? P2 { get; set; }

        /// <summary>
        /// Plain bool: an omitted key reads as false, the same as an explicit false.
        /// </summary>
        [JsonPropertyName("overwrite")]
        public bool Overwrite { get; set; }
    }

    /// <summary>
    /// Holds only X and Y, each 0 when omitted, so grid endpoints carry no Z.
    /// </summary>
    public class GridPoint
    {
        [JsonPropertyName("x")]
        public double X { get; set; }
        [JsonPropertyName("y")]
        public double Y { get; set; }
    }
}
