/*
 * Records one room's identifiers, label text, enclosure flag and area, using camelCase JSON keys.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// RoomId is a string kept apart from the numeric ElementId.
    /// </summary>
    public record MelnetroRoomInfo(
        [property: JsonPropertyName("roomId")] string RoomId,
        [property: JsonPropertyName("elementId")] long ElementId,
        [property: JsonPropertyName("number")] string Number,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("enclosed")] bool Enclosed,
        [property: JsonPropertyName("areaMm2")] double AreaMm2);
}
