/*
 * Maps JSON messages whose fields are snake_case onto C# objects, with each property bound to its
 * wire name by JsonPropertyName. ColumnRebarBundleDto is the top-level object: it holds one host
 * id, a list of GeneratedRebarDto and a list of GeneratedConcreteSolidDto. Geometry nests inside
 * them through CurveSpecDto, which holds CxrPoint3 points. Nullable value types let a reader tell
 * an absent field from a zero or false, while the non-nullable doubles read an absent field as 0.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Each coordinate is a plain double, so a point that omits one of x, y or z reads that coordinate
/// as 0 rather than failing.
/// </summary>
public class CxrPoint3
{
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("z")] public double Z { get; set; }
}

/// <summary>
/// Both properties start with values, so a missing "kind" gives an empty string and a missing
/// "points" gives an empty list rather than null.
/// </summary>
public class CurveSpecDto
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("points")]
    public List<CxrPoint3> Points { get; set; } = new();
}

/// <summary>
/// Every numeric field is nullable, so a layout can set any mix of count, spacing and array length,
/// and unset ones stay null rather than 0.
/// </summary>
public class StirrupLayoutDto
{
    [JsonPropertyName("count")] public int? Count { get; set; }
    [JsonPropertyName("spacing_m")] public double? SpacingM { get; set; }
    [JsonPropertyName("array_length_m")] public double? ArrayLengthM { get; set; }
    [JsonPropertyName("z_anchor_m")] public double? ZAnchorM { get; set; }
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
}

/// <summary>
/// OnNormalSide is a bool?, so an absent flag stays null and does not read as false.
/// </summary>
public class RebarDistributionDto
{
    [JsonPropertyName("count")] public int? Count { get; set; }
    [JsonPropertyName("spacing_m")] public double? SpacingM { get; set; }
    [JsonPropertyName("on_normal_side")] public bool? OnNormalSide { get; set; }
}

/// <summary>Wire: models.protocol.GeneratedRebar.</summary>
public class GeneratedRebarDto
{
    [JsonPropertyName("rebar_id")] public string RebarId { get; set; } = "";
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("bar_standard")] public string? BarStandard { get; set; }

    /// <summary>Bar designation such as DB8.</summary>
    [JsonPropertyName("bar_designation")] public string BarDesignation { get; set; } = "";

    /// <summary>
    /// A non-nullable double, so a message without "bar_diameter_m" deserialises to 0 with no
    /// error.
    /// </summary>
    [JsonPropertyName("bar_diameter_m")] public double BarDiameterM { get; set; }
    /// <summary>
    /// Unlike CurveSpecDto.Points, this list has no initial value, so it stays null when the field
    /// is absent.
    /// </summary>
    [JsonPropertyName("centerline")]
    public List<CxrPoint3>? Centerline { get; set; }
    [JsonPropertyName("distribution")] public RebarDistributionDto? Distribution { get; set; }
    [JsonPropertyName("hook_start")] public string? HookStart { get; set; }
    [JsonPropertyName("hook_end")] public string? HookEnd { get; set; }

    /// <summary>Wire: models.protocol.RebarHookOrientation.</summary>
    [JsonPropertyName("hook_orientation_start")] public string? HookOrientationStart { get; set; }
    [JsonPropertyName("hook_orientation_end")] public string? HookOrientationEnd { get; set; }

    /// <summary>
    /// A bare list of doubles, and nothing here checks its length.
    /// </summary>
    [JsonPropertyName("hook_normal")] public List<double>? HookNormal { get; set; }
    /// <summary>
    /// The "Standard" value applies only when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("rebar_style")] public string RebarStyle { get; set; } = "Standard";

    /// <summary>Wire: models.protocol.RebarShape.</summary>
    [JsonPropertyName("rebar_shape")] public string? RebarShape { get; set; }

    /// <summary>
    /// Each inner list is one sequence of curve specs. The whole property is null when the field is
    /// absent.
    /// </summary>
    [JsonPropertyName("paths")] public List<List<CurveSpecDto>>? Paths { get; set; }
    [JsonPropertyName("is_closed")] public bool IsClosed { get; set; }
    [JsonPropertyName("zone_layouts")]
    public List<StirrupLayoutDto>? ZoneLayouts { get; set; }
    [JsonPropertyName("engaged_bar_ids")] public List<string>? EngagedBarIds { get; set; }
    [JsonPropertyName("anchor_z_m")] public double? AnchorZM { get; set; }
}

/// <summary>Wire: models.protocol.GeneratedConcreteSolid.</summary>
public class GeneratedConcreteSolidDto
{
    [JsonPropertyName("solid_id")] public string SolidId { get; set; } = "";
    [JsonPropertyName("host_concrete_element_id")] public string HostConcreteElementId { get; set; } = "";
    /// <summary>
    /// The default category applies only when the message does not send one.
    /// </summary>
    [JsonPropertyName("category")] public string Category { get; set; } = "OST_StructuralColumns";
    [JsonPropertyName("outer_loop")]
    public List<CurveSpecDto> OuterLoop { get; set; } = new();
    /// <summary>
    /// Each inner list is one void loop. An absent field gives an empty outer list, not null.
    /// </summary>
    [JsonPropertyName("void_loops")]
    public List<List<CurveSpecDto>> VoidLoops { get; set; } = new();
    [JsonPropertyName("base_elevation_m")] public double BaseElevationM { get; set; }
    [JsonPropertyName("height_m")] public double HeightM { get; set; }
    [JsonPropertyName("material_label")] public string? MaterialLabel { get; set; }
    [JsonPropertyName("host_strategy")] public string? HostStrategy { get; set; }
    [JsonPropertyName("family")] public string? Family { get; set; }
    [JsonPropertyName("type_mark")] public string? TypeMark { get; set; }
}

/// <summary>Wire: models.protocol.BarTypeDefinition.</summary>
public class BarTypeDefinitionDto
{
    [JsonPropertyName("designation")] public string Designation { get; set; } = "";

    [JsonPropertyName("bar_standard")] public string? BarStandard { get; set; }

    /// <summary>
    /// Like the bend diameters below, this is a non-nullable double, so an absent value reads as 0.
    /// </summary>
    [JsonPropertyName("diameter_m")] public double DiameterM { get; set; }

    /// <summary>Bend diameter for ordinary bends.</summary>
    [JsonPropertyName("standard_bend_diameter_m")]
    public double StandardBendDiameterM { get; set; }

    /// <summary>Bend diameter for hooks.</summary>
    [JsonPropertyName("standard_hook_bend_diameter_m")]
    public double StandardHookBendDiameterM { get; set; }

    /// <summary>Bend diameter for stirrups and ties.</summary>
    [JsonPropertyName("stirrup_tie_bend_diameter_m")]
    public double StirrupTieBendDiameterM { get; set; }

    [JsonPropertyName("deformation_type")] public string? DeformationType { get; set; }

    /// <summary>Code the bend diameters above come from.</summary>
    [JsonPropertyName("bend_code")] public string? BendCode { get; set; }

    /// <summary>Short clause reference, presentation text only.</summary>
    [JsonPropertyName("bend_clause")] public string? BendClause { get; set; }
}

/// <summary>Wire: models.protocol.ColumnRebarBundle.</summary>
public class ColumnRebarBundleDto
{
    [JsonPropertyName("host_concrete_element_id")] public string HostConcreteElementId { get; set; } = "";
    /// <summary>
    /// Both lists start empty, so a bundle that omits rebar or concrete_solids can still be
    /// iterated without a null check.
    /// </summary>
    [JsonPropertyName("rebar")]
    public List<GeneratedRebarDto> Rebar { get; set; } = new();
    [JsonPropertyName("concrete_solids")]
    public List<GeneratedConcreteSolidDto> ConcreteSolids { get; set; } = new();

    /// <summary>Revit element id of the host, or null when the service did not send it.</summary>
    [JsonPropertyName("host_revit_element_id")] public long? HostRevitElementId { get; set; }

    /// <summary>
    /// These three fields also appear on GeneratedConcreteSolidDto; here they are nullable strings
    /// on the bundle as a whole.
    /// </summary>
    [JsonPropertyName("host_strategy")] public string? HostStrategy { get; set; }
    [JsonPropertyName("family")] public string? Family { get; set; }
    [JsonPropertyName("type_mark")] public string? TypeMark { get; set; }
}
