/*
 * Wire shape naming a wall type by WallTypeId and listing layer definitions. Each layer has a
 * function string, a thickness, an optional material id and a material name. Optional shell counts
 * and a structural material index come with the list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    // SetCompoundStructure wire shapes.
    public class SetCompoundStructureCommand
    {
        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = "";

        [JsonPropertyName("action")]
        public string Action { get; set; } = "";

        /// <summary>
        /// Plain long: an omitted key reads as 0, not null.
        /// </summary>
        [JsonPropertyName("wallTypeId")]
        public long WallTypeId { get; set; }

        [JsonPropertyName("exteriorShellCount")]
        public int? ExteriorShellCount { get; set; }

        [JsonPropertyName("interiorShellCount")]
        public int? InteriorShellCount { get; set; }

        [JsonPropertyName("structuralMaterialIndex")]
        public int? StructuralMaterialIndex { get; set; }

        [JsonPropertyName("layers")]
        public List<LayerDefinition> Layers { get; set; } = new();
    }

    public class LayerDefinition
    {
        [JsonPropertyName("function")]
        public string Function { get; set; } = "";

        [JsonPropertyName("thicknessFt")]
        public double ThicknessFt { get; set; }

        /// <summary>
        /// A nullable id beside a MaterialName that defaults to an empty string, so a layer can
        /// carry either one or both.
        /// </summary>
        [JsonPropertyName("materialId")]
        public long? MaterialId { get; set; }

        [JsonPropertyName("materialName")]
        public string MaterialName { get; set; } = "";
    }
}
