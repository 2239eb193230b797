/*
 * Describes one readback row per baseline using snake_case JSON keys. Each row can hold nested
 * room-association and elevation-view results, and either of them may be null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// StartMm and EndMm are plain lists rather than fixed-size points, so this type does not check
    /// how many coordinates they hold.
    /// </summary>
    public record MelnetroReadbackEntry(
        [property: JsonPropertyName("run_id")] string RunId,
        [property: JsonPropertyName("baseline_element_id")] long BaselineElementId,
        [property: JsonPropertyName("owner_view")] string OwnerView,
        [property: JsonPropertyName("start_mm")] List<double> StartMm,
        [property: JsonPropertyName("end_mm")] List<double> EndMm,
        [property: JsonPropertyName("length_mm")] double LengthMm,
        [property: JsonPropertyName("room_association")] MelnetroRoomAssociation? RoomAssociation,
        [property: JsonPropertyName("elevation_view")] MelnetroElevationViewInfo? ElevationView);

    public record MelnetroRoomAssociation(
        [property: JsonPropertyName("mechanism")] string Mechanism,
        [property: JsonPropertyName("ok")] bool Ok);

    /// <summary>
    /// DetailNumber is nullable on its own, apart from the Created flag.
    /// </summary>
    public record MelnetroElevationViewInfo(
        [property: JsonPropertyName("created")] bool Created,
        [property: JsonPropertyName("detail_number")] string? DetailNumber);
}
