/*
 * JSON record of three doubles under lowercase keys "x", "y", "z".
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

public record Point3D(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("z")] double Z
);
