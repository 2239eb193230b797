/*
 * Defines two JSON-bound request shapes: one carries options for authoring and one asks to read
 * data back from a document. System.Text.Json maps each camelCase key onto a property through
 * JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    public class AuthorMelnetroCommand
    {
        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = "";

        [JsonPropertyName("action")]
        public string Action { get; set; } = "";

        /// <summary>
        /// Detections and DetectionsPath are both nullable, so a payload may carry either, both or
        /// neither; nothing in this type decides which one wins.
        /// </summary>
        [JsonPropertyName("detections")]
        public MelnetroDetections? Detections { get; set; }

        [JsonPropertyName("detectionsPath")]
        public string? DetectionsPath { get; set; }

        [JsonPropertyName("readbackPath")]
        public string? ReadbackPath { get; set; }

        [JsonPropertyName("planViewName")]
        public string? PlanViewName { get; set; }

        /// <summary>
        /// These three flags read as false whenever their keys are missing from the JSON.
        /// </summary>
        [JsonPropertyName("purgeOrphans")]
        public bool PurgeOrphans { get; set; }

        [JsonPropertyName("createElevations")]
        public bool CreateElevations { get; set; }

        [JsonPropertyName("placeElevationsOnSheet")]
        public bool PlaceElevationsOnSheet { get; set; }
    }

    public class ReadBackMelnetroCommand
    {
        /// <summary>
        /// Same empty-string default as AuthorMelnetroCommand when the key is absent.
        /// </summary>
        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = "";

        [JsonPropertyName("action")]
        public string Action { get; set; } = "";

        [JsonPropertyName("documentPath")]
        public string? DocumentPath { get; set; }
    }
}
