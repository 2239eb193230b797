/*
 * Defines the JSON shapes for the get_walls_near reply: a record with the request id, a default
 * type tag and a list of walls. Each wall carries an id, a length, a thickness, base-curve
 * endpoints and a base plane built from point triples. Wall fields use snake_case names and the
 * envelope uses camelCase, both set by JsonPropertyName.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// Serves for both positions and the axis vectors in BasePlaneJson.
    /// </summary>
    public class Point3Json
    {
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("y")] public double Y { get; set; }
        [JsonPropertyName("z")] public double Z { get; set; }
    }

    public class BasePlaneJson
    {
        [JsonPropertyName("origin")] public Point3Json Origin { get; set; }
        [JsonPropertyName("x_axis")] public Point3Json XAxis { get; set; }
        [JsonPropertyName("y_axis")] public Point3Json YAxis { get; set; }
        [JsonPropertyName("z_axis")] public Point3Json ZAxis { get; set; }
    }

    // Wire-format wall description for the structure-replace path.
    public class WallInputJson
    {
        /// <summary>
        /// Starts as an empty string, so it is non-null unless null is assigned or deserialized
        /// into it.
        /// </summary>
        [JsonPropertyName("wall_id")]
        public string WallId { get; set; } = "";

        // Decimal feet.
        [JsonPropertyName("wall_length")]
        public double WallLength { get; set; }

        // Decimal feet.
        [JsonPropertyName("wall_thickness")]
        public double WallThickness { get; set; }

        /// <summary>
        /// The start and end of the wall's base curve; each stays null if it is never set.
        /// </summary>
        [JsonPropertyName("base_curve_start")]
        public Point3Json BaseCurveStart { get; set; }

        [JsonPropertyName("base_curve_end")]
        public Point3Json BaseCurveEnd { get; set; }

        [JsonPropertyName("base_plane")]
        public BasePlaneJson BasePlane { get; set; }
    }

    // Response from get_walls_near — the walls within a bounding box.
    public record WallsNearResponse(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("type")] string Type = "walls_near_response",
        [property: JsonPropertyName("walls")] List<WallInputJson> Walls = null
    );
}
