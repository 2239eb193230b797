/*
 * Wraps a WallGeometryResult with the request id and a default type tag for the wall geometry
 * reply.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    public record WallGeometryResponse(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("type")] string Type = "wall_geometry_response",
        [property: JsonPropertyName("result")] WallGeometryResult Result = null);
}
