using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Serializable wall-opening rectangle info.
/// </summary>
public class WallOpeningInfo
{
    /// <summary>
    /// Every property has a setter and a default, so an instance can be filled step by step. Cut,
    /// FamilySolid and Overhang stay null until set, and without JsonIgnore(Never) they may be left
    /// out when serializer options drop nulls.
    /// </summary>
    [JsonPropertyName("revitElementId")] public long RevitElementId { get; set; }
    /// <summary>
    /// Defaults to empty rather than null so it always serializes as a string.
    /// </summary>
    [JsonPropertyName("openingType")] public string OpeningType { get; set; } = "";
    [JsonPropertyName("uStart")] public double UStart { get; set; }
    [JsonPropertyName("uEnd")] public double UEnd { get; set; }
    [JsonPropertyName("vStart")] public double VStart { get; set; }
    [JsonPropertyName("vEnd")] public double VEnd { get; set; }
    [JsonPropertyName("width")] public double Width { get; set; }
    [JsonPropertyName("height")] public double Height { get; set; }
    [JsonPropertyName("sillHeight")] public double SillHeight { get; set; }

    /// <summary>
    /// Measured extent of the cut body.
    /// </summary>
    [JsonPropertyName("cut")] public MeasuredExtent? Cut { get; set; }

    /// <summary>
    /// Measured extent of the placed family solid.
    /// </summary>
    [JsonPropertyName("familySolid")] public MeasuredExtent? FamilySolid { get; set; }

    /// <summary>
    /// Overhang of the cut, as a start/end span in feet.
    /// </summary>
    [JsonPropertyName("overhang")] public OpeningOverhang? Overhang { get; set; }
}

/// <summary>
/// Extent of a measured opening solid.
/// </summary>
public class MeasuredExtent
{
    /// <summary>
    /// Every instance reports "measured" unless the caller sets another value.
    /// </summary>
    [JsonPropertyName("source")] public string Source { get; set; } = "measured";
    [JsonPropertyName("of")] public long Of { get; set; }
    [JsonPropertyName("frame")] public long Frame { get; set; }
    [JsonPropertyName("uStart")] public double UStart { get; set; }
    [JsonPropertyName("uEnd")] public double UEnd { get; set; }
    [JsonPropertyName("vStart")] public double VStart { get; set; }
    [JsonPropertyName("vEnd")] public double VEnd { get; set; }
    [JsonPropertyName("wStart")] public double WStart { get; set; }
    [JsonPropertyName("wEnd")] public double WEnd { get; set; }
}

/// <summary>
/// Overhang of an opening's cut.
/// </summary>
public class OpeningOverhang
{
    [JsonPropertyName("of")] public long Of { get; set; }
    [JsonPropertyName("frame")] public long Frame { get; set; }
    [JsonPropertyName("startFt")] public double StartFt { get; set; }
    [JsonPropertyName("endFt")] public double EndFt { get; set; }
}
