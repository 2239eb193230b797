/*
 * Declares the JSON reply for offsetting a part face: one result record carries the part id,
 * offset flags and values, and nests two extent records giving the u and v bounds before and
 * after.
 */
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// CanOffset and Applied are separate flags, so a reply can mark a face as offsettable but not
    /// changed.
    /// </summary>
    public record OffsetPartFaceResult(
        [property: JsonPropertyName("partId")] long PartId,
        [property: JsonPropertyName("faceNormalU")] int FaceNormalU,
        [property: JsonPropertyName("canOffset")] bool CanOffset,
        [property: JsonPropertyName("priorOffsetFt")] double PriorOffsetFt,
        [property: JsonPropertyName("offsetFt")] double OffsetFt,
        [property: JsonPropertyName("applied")] bool Applied,
        [property: JsonPropertyName("extentBefore")] OffsetPartFaceExtent ExtentBefore,
        [property: JsonPropertyName("extentAfter")] OffsetPartFaceExtent ExtentAfter
    );

    public record OffsetPartFaceExtent(
        [property: JsonPropertyName("uMin")] double UMin,
        [property: JsonPropertyName("uMax")] double UMax,
        [property: JsonPropertyName("vMin")] double VMin,
        [property: JsonPropertyName("vMax")] double VMax
    );
}
