using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// One UV coordinate of the planned divide, normalised across the surface.
/// </summary>
public sealed class DivideUv
{
    /// <summary>
    /// A coordinate missing from the JSON deserialises as 0.
    /// </summary>
    [JsonPropertyName("u")] public double U { get; set; }
    [JsonPropertyName("v")] public double V { get; set; }
}

/// <summary>
/// One wall layer as the divide sees it: function, thickness and material.
/// </summary>
public sealed class DivideLayerCheck
{
    /// <summary>
    /// default! only satisfies the compiler; if "function" is absent from the JSON, Function stays
    /// null.
    /// </summary>
    [JsonPropertyName("function")] public string Function { get; set; } = default!;
    [JsonPropertyName("thicknessFt")] public double ThicknessFt { get; set; }
    [JsonPropertyName("materialName")] public string? MaterialName { get; set; }
}

/// <summary>
/// The face's 3D frame: origin plus the U and V axes the UV coordinates refer to.
/// </summary>
public sealed class DivideFrame
{
    /// <summary>
    /// The axes share the Point3D type with the origin but are read as directions for U and V.
    /// </summary>
    [JsonPropertyName("origin")] public Point3D Origin { get; set; } = default!;
    [JsonPropertyName("uAxis")] public Point3D UAxis { get; set; } = default!;
    [JsonPropertyName("vAxis")] public Point3D VAxis { get; set; } = default!;
}

/// <summary>One straight UV joint.</summary>
public sealed class DivideJointSpec
{
    /// <summary>
    /// Unlike PieceId, a joint id may be absent.
    /// </summary>
    [JsonPropertyName("jointId")] public string? JointId { get; set; }
    [JsonPropertyName("start")] public DivideUv Start { get; set; } = default!;
    [JsonPropertyName("end")] public DivideUv End { get; set; } = default!;
}

/// <summary>The optional trim rectangle in UV.</summary>
public sealed class DivideExtentSpec
{
    /// <summary>
    /// Each bound is nullable on its own, so a payload may send any subset of the four.
    /// </summary>
    [JsonPropertyName("uMin")] public double? UMin { get; set; }
    [JsonPropertyName("uMax")] public double? UMax { get; set; }
    [JsonPropertyName("vMin")] public double? VMin { get; set; }
    [JsonPropertyName("vMax")] public double? VMax { get; set; }
}

/// <summary>
/// One piece of the divide plan sent by the web app: identity, label and UV extent.
/// </summary>
public sealed class DividePieceSpec
{
    /// <summary>
    /// Both ids are declared non-null but are left null when missing from the payload.
    /// </summary>
    [JsonPropertyName("pieceId")] public string PieceId { get; set; } = default!;
    [JsonPropertyName("fillId")] public string FillId { get; set; } = default!;
    [JsonPropertyName("label")] public string? Label { get; set; }
    /// <summary>
    /// The trim rectangle this piece belongs to; null when the piece has none.
    /// </summary>
    [JsonPropertyName("extent")] public DivideExtentSpec? Extent { get; set; }
    /// <summary>
    /// The stock-size token for this piece's width; null when none was resolved.
    /// </summary>
    [JsonPropertyName("stockSize")] public string? StockSize { get; set; }
    /// <summary>
    /// True when the user excluded this piece.
    /// </summary>
    [JsonPropertyName("excluded")] public bool Excluded { get; set; }
}
