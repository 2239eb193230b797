using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// The detections.json document author_melnetro turns into levels, room separation lines,
    /// rooms and tags. Keys are snake_case; a missing list stays null until
    /// <c>MelnetroAuthoringService.Normalize</c> replaces it with an empty one.
    /// </summary>
    public class MelnetroDetections
    {
        [JsonPropertyName("project")]
        public MelnetroProjectSpec? Project { get; set; }

        [JsonPropertyName("levels")]
        public List<MelnetroLevelSpec>? Levels { get; set; }

        [JsonPropertyName("rooms")]
        public List<MelnetroRoomSpec>? Rooms { get; set; }

        [JsonPropertyName("runs")]
        public List<MelnetroRunSpec>? Runs { get; set; }

        [JsonPropertyName("unresolved")]
        public List<MelnetroUnresolvedEntry>? Unresolved { get; set; }
    }

    /// <summary>The project the detections came from; its name picks the readback folder.</summary>
    public class MelnetroProjectSpec
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    /// <summary>One storey: levels are matched by name in Revit, by id within the document.</summary>
    public class MelnetroLevelSpec
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("elevation_mm")]
        public double ElevationMm { get; set; }
    }

    /// <summary>One room: its boundary ring is a list of [x, y] points in millimetres.</summary>
    public class MelnetroRoomSpec
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("number")]
        public string? Number { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("level_id")]
        public string? LevelId { get; set; }

        [JsonPropertyName("boundary_mm")]
        public List<List<double>>? BoundaryMm { get; set; }
    }

    /// <summary>One wall run: its baseline (drawn) and centerline (room side), in millimetres.</summary>
    public class MelnetroRunSpec
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("level_id")]
        public string? LevelId { get; set; }

        [JsonPropertyName("room_id")]
        public string? RoomId { get; set; }

        [JsonPropertyName("baseline_mm")]
        public MelnetroSegmentMm? BaselineMm { get; set; }

        [JsonPropertyName("centerline_mm")]
        public MelnetroSegmentMm? CenterlineMm { get; set; }

        [JsonPropertyName("length_mm")]
        public double? LengthMm { get; set; }

        [JsonPropertyName("face_index")]
        public int? FaceIndex { get; set; }
    }

    /// <summary>A segment as two [x, y] points in millimetres.</summary>
    public class MelnetroSegmentMm
    {
        [JsonPropertyName("start")]
        public List<double>? Start { get; set; }

        [JsonPropertyName("end")]
        public List<double>? End { get; set; }
    }

    /// <summary>An input item the plan could not use as given, by its JSON path, and why.</summary>
    public class MelnetroUnresolvedEntry
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = "";
    }
}
