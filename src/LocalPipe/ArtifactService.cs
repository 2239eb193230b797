using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Artifact builders: materialize a selection filter, create and colorize views, clear
/// overrides, create sheets and place views on them, against the live Revit document.
///
/// <para>
/// Each family has two halves: a <b>preview</b> that describes the exact mutation in plain
/// language and writes nothing, and an <c>Apply*</c> half that performs it.
/// </para>
///
/// <para>
/// Every artifact a builder creates carries the agent stamp (<see cref="AgentArtifact.Stamp"/>)
/// and a decorated name, so that cleanup can find agent-created objects and only those
/// (<see cref="CollectAgentArtifacts"/> / <see cref="PreviewCleanup"/> / <see cref="ApplyCleanup"/>).
/// </para>
/// </summary>
internal static class ArtifactService
{
    private static readonly Color AccentColor = new Color(255, 127, 0);

    /// <summary>Categorical palette (deterministic assignment order); repeats past 16 groups.</summary>
    private static readonly Color[] Palette =
    [
        new Color(230, 25, 75), new Color(60, 180, 75), new Color(0, 130, 200), new Color(245, 130, 48),
        new Color(145, 30, 180), new Color(70, 200, 200), new Color(240, 50, 230), new Color(180, 190, 40),
        new Color(0, 128, 128), new Color(170, 110, 40), new Color(128, 0, 0), new Color(0, 0, 128),
        new Color(128, 128, 0), new Color(230, 25, 130), new Color(60, 130, 30), new Color(90, 90, 200),
    ];

    /// <summary>Highlight vs Isolate emphasis for created views.</summary>
    public const string EmphasisHighlight = "highlight";

    /// <summary>See <see cref="EmphasisHighlight"/>.</summary>
    public const string EmphasisIsolate = "isolate";

    /// <summary>
    /// Frame only: the section box encloses the requested elements, nothing else is modified —
    /// no overrides, no hiding, no isolation.
    /// </summary>
    public const string EmphasisFrame = "frame";

    /// <summary>
    /// Trimmed and lower-cased, so " Isolate " maps to isolate. Null, empty or unknown input maps
    /// to highlight.
    /// </summary>
    public static string NormalizeEmphasis(string? raw)
        => raw?.Trim().ToLowerInvariant() switch
        {
            EmphasisIsolate => EmphasisIsolate,
            EmphasisFrame => EmphasisFrame,
            _ => EmphasisHighlight,
        };

    /// <summary>
    /// Gradient/categorical selector for the colorBy colour step. Unknown/absent input is
    /// <see cref="ColorModeAuto"/>.
    /// </summary>
    public const string ColorModeAuto = "auto";

    /// <summary>See <see cref="ColorModeAuto"/>.</summary>
    public const string ColorModeCategorical = "categorical";

    /// <summary>See <see cref="ColorModeAuto"/>.</summary>
    public const string ColorModeGradient = "gradient";

    public static string NormalizeColorMode(string? raw)
        => raw?.Trim().ToLowerInvariant() switch
        {
            ColorModeCategorical => ColorModeCategorical,
            ColorModeGradient => ColorModeGradient,
            _ => ColorModeAuto,
        };

    // ------------------------------------------------------------------
    // createView — preview phase (additive: creates a named saved view)
    // ------------------------------------------------------------------

    /// <summary>
    /// Preview half: <paramref name="targetIds"/> become the new view's intended focus.
    /// Writes nothing.
    /// </summary>
    public static (List<ElementId> Ids, string Description) PreviewCreateView(
        List<ElementId> targetIds,
        string targetLabel,
        string cleanName,
        string emphasis,
        string? colorBy)
    {
        int count = targetIds.Count;
        // This switch compares exact constants, so emphasis must already be normalized. Anything
        // unrecognised is described as highlight.
        string how = emphasis switch
        {
            EmphasisIsolate => $"showing ONLY {count} element(s) ({targetLabel}) — all other elements hidden",
            EmphasisFrame => $"framed on {count} element(s) ({targetLabel}) — every element inside the framed volume stays visible",
            _ => $"highlighting {count} element(s) ({targetLabel}) against their surroundings",
        };
        string color = string.IsNullOrEmpty(colorBy) ? "" : $", colour-coded by ‘{colorBy}’";
        string description = $"Create an agent-tagged isometric 3D view “{AgentArtifact.Decorate(cleanName)}” {how}{color}.";
        return (targetIds, description);
    }

    // ------------------------------------------------------------------
    // createView / colorizeView overrides — apply phase
    // ------------------------------------------------------------------

    /// <summary>
    /// Apply half (create_view): creates an isometric 3D view from the first three-dimensional
    /// view family type, framed on the ids' union bounds when any id has geometry, and
    /// emphasized per <paramref name="emphasis"/>.
    /// </summary>
    /// <param name="colorBy">&amp; <paramref name="colorModeReq"/> — parameter to colour by.
    /// Only meaningful when non-empty; empty falls through to the flat/highlight path.</param>
    public static Dictionary<string, object?> ApplyCreateView(
        Document doc,
        List<ElementId> ids,
        string requestedName,
        string origin,
        string emphasis,
        string? colorBy,
        string colorModeReq)
    {
        // This takes the first 3D view family type in collector order. Any one of them is enough
        // to create the view.
        ViewFamilyType viewType = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)
            ?? throw new InvalidOperationException("No 3D view family type in this document to base a view on.");

        View3D view = View3D.CreateIsometric(doc, viewType.Id);
        // Revit's name setter rejects a name already used by another view, so a free name is
        // chosen first. Names are compared case-insensitively.
        view.Name = UniqueViewName(doc, AgentArtifact.Decorate(requestedName));

        BoundingBoxXYZ? bounds = UnionBounds(doc, ids);
        bool framed = bounds is not null;
        if (bounds is not null)
        {
            // The section box is activated before it is set so that it actually crops the new
            // view.
            view.IsSectionBoxActive = true;
            view.SetSectionBox(bounds);
        }

        int colored = 0;
        List<Dictionary<string, object?>>? legend = null;
        Dictionary<string, object?>? gradient = null;
        // Frame emphasis: no override, no isolation (see EmphasisFrame).
        string mode = "";
        // A non-empty colorBy colours the members under every emphasis, frame included. The accent
        // colour is used only for highlight without colorBy. Isolate below still runs after either
        // colouring path.
        if (!string.IsNullOrEmpty(colorBy))
        {
            (colored, legend, gradient, mode) = ApplyColorBy(doc, view, ids, colorBy, colorModeReq);
        }
        else if (emphasis == EmphasisHighlight)
        {
            colored = OverrideSet(doc, view, ids, AccentColor);
        }

        bool isolated = false;
        string? note = null;
        if (emphasis == EmphasisIsolate)
        {
            try
            {
                // Temporary isolation is converted to permanent, the persistence path Revit
                // exposes for this mode.
                view.IsolateElementsTemporary(ids);
                // If this step or the isolation itself throws, the view keeps its section box and
                // any colouring. Only the isolation is dropped, and the result reports that
                // through the note.
                view.ConvertTemporaryHideIsolateToPermanent();
                isolated = true;
            }
            catch (Exception ex)
            {
                // Keep the framed view, isolate nothing, say so.
                note = "isolate unavailable for this view — surroundings left visible";
                Trace.TraceWarning("[Dralelor.Artifact] isolate failed: " + ex.Message);
            }
        }

        // The stamp is applied after all edits, so CollectAgentArtifacts can later find this view
        // whichever emphasis path ran.
        AgentArtifact.Stamp(view, "view", origin);

        // The new view is itself a change, so "changed" is never below one. When overrides were
        // applied, it reports their count instead.
        Dictionary<string, object?> result = new()
        {
            ["changed"] = colored > 0 ? colored : 1,
            ["viewId"] = view.Id.Value,
            ["viewName"] = view.Name,
            ["framed"] = framed,
            ["memberCount"] = ids.Count,
            ["emphasis"] = emphasis,
            ["colorBy"] = colorBy,
            ["colorMode"] = string.IsNullOrEmpty(mode) ? null : mode,
            ["colored"] = colored,
            ["isolated"] = isolated,
            ["legend"] = legend,
            [ColorModeGradient] = gradient
        };
        if (note is not null) result["note"] = note;
        return result;
    }

    /// <summary>
    /// Union bounding box over every id that has a model bounding box, padded by one foot;
    /// returns null when no id has one.
    /// </summary>
    private static BoundingBoxXYZ? UnionBounds(Document doc, IEnumerable<ElementId> ids)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        bool any = false;
        foreach (ElementId id in ids)
        {
            // A null view argument asks for the model bounding box. Elements without geometry
            // return null and are ignored rather than ending the union.
            BoundingBoxXYZ? b = doc.GetElement(id)?.get_BoundingBox(null);
            if (b is null) continue;
            any = true;
            minX = Math.Min(minX, b.Min.X); minY = Math.Min(minY, b.Min.Y); minZ = Math.Min(minZ, b.Min.Z);
            maxX = Math.Max(maxX, b.Max.X); maxY = Math.Max(maxY, b.Max.Y); maxZ = Math.Max(maxZ, b.Max.Z);
        }
        // With no bounding box found, the sentinel extremes would form an inverted box, so null is
        // returned and the view stays unframed.
        if (!any) return null;
        // Example: one element spanning (0,0,0) to (10,5,3) yields a box from (-1,-1,-1) to
        // (11,6,4).
        const double pad = 1.0; // ~300mm at Revit's foot scale
        return new BoundingBoxXYZ
        {
            Min = new XYZ(minX - pad, minY - pad, minZ - pad),
            Max = new XYZ(maxX + pad, maxY + pad, maxZ + pad)
        };
    }

    /// <summary>
    /// <paramref name="baseName"/> (already <see cref="AgentArtifact.Decorate"/>d) unless that
    /// name is taken among the document's views, then a numbered variant.
    /// </summary>
    private static string UniqueViewName(Document doc, string baseName)
    {
        HashSet<string> taken = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Select(v => v.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Unique(baseName, taken);
    }

    // ------------------------------------------------------------------
    // colorizeView / clearViewOverrides
    // ------------------------------------------------------------------

    private static string Hex(Color c) => $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

    private static ElementId? SolidFillId(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill == true)?.Id;

    /// <summary>
    /// Line colour plus (when a solid-fill pattern exists in the document) a solid-fill surface/cut
    /// pattern colour, so the tint stays visible on arbitrary member geometry.
    /// </summary>
    private static OverrideGraphicSettings ColorOverride(Color color, ElementId? solidFill)
    {
        OverrideGraphicSettings ogs = new();
        ogs.SetProjectionLineColor(color);
        ogs.SetCutLineColor(color);
        // Without a solid fill pattern in the document, only line colours change, and surfaces
        // keep their own appearance.
        if (solidFill is not null)
        {
            ogs.SetSurfaceForegroundPatternId(solidFill);
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetCutForegroundPatternId(solidFill);
            ogs.SetCutForegroundPatternColor(color);
        }
        return ogs;
    }

    private static int OverrideSet(Document doc, View view, List<ElementId> ids, Color color)
    {
        // One settings object is shared by all members, and the solid fill is looked up once per
        // call.
        OverrideGraphicSettings ogs = ColorOverride(color, SolidFillId(doc));
        int set = 0;
        foreach (ElementId id in ids)
        {
            if (TrySetOverride(view, id, ogs)) set++;
        }
        return set;
    }

    /// <summary>
    /// One element's override, skipping elements that no longer exist or that the view
    /// refuses (Revit ArgumentException/InvalidOperationException).
    /// </summary>
    private static bool TrySetOverride(View view, ElementId id, OverrideGraphicSettings ogs)
    {
        // A missing element is reported as not set, so callers count only overrides actually
        // applied.
        if (view.Document.GetElement(id) is null) return false;
        try
        {
            view.SetElementOverrides(id, ogs);
            return true;
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return false;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Per-element override by parameter value: CATEGORICAL (one palette colour per distinct
    /// value) or numeric GRADIENT (blue→light→red ramp between the readable min and max).
    /// Auto picks gradient per <see cref="IsGradientAuto"/>. A gradient with no readable numeric
    /// value falls back to categorical.
    /// </summary>
    private static (int Colored, List<Dictionary<string, object?>>? Legend, Dictionary<string, object?>? Gradient, string Mode)
        ApplyColorBy(Document doc, View view, List<ElementId> ids, string paramName, string colorMode)
    {
        string mode = colorMode switch
        {
            ColorModeGradient => ColorModeGradient,
            ColorModeCategorical => ColorModeCategorical,
            _ => IsGradientAuto(doc, ids, paramName) ? ColorModeGradient : ColorModeCategorical,
        };
        if (mode == ColorModeGradient)
        {
            (int colored, Dictionary<string, object?>? gradient) = GradientByParameter(doc, view, ids, paramName);
            if (gradient is not null) return (colored, null, gradient, ColorModeGradient);
        }
        (int colored2, List<Dictionary<string, object?>>? legend) = ColorCategorical(doc, view, ids, paramName);
        return (colored2, legend, null, ColorModeCategorical);
    }

    /// <summary>
    /// Auto rule: gradient when at least one found parameter is stored as a Double and
    /// Double-stored parameters are not outnumbered by the others; else categorical.
    /// </summary>
    private static bool IsGradientAuto(Document doc, IEnumerable<ElementId> ids, string paramName)
    {
        int numeric = 0, other = 0;
        foreach (ElementId id in ids)
        {
            // Lookup order is the instance parameter first, then the element type's. ParamSpec,
            // ReadNumeric and ReadParamValue use the same order, so auto mode, formatting and
            // colouring all judge the same parameter.
            if (doc.GetElement(id) is not Element e) continue;
            Parameter? p = e.LookupParameter(paramName);
            if (p is null)
            {
                ElementId typeId = e.GetTypeId();
                if (typeId != ElementId.InvalidElementId && e.Document.GetElement(typeId) is Element type)
                    p = type.LookupParameter(paramName);
            }
            if (p is not null)
            {
                if (p.StorageType == StorageType.Double) numeric++;
                else other++;
            }
        }
        // Ties go to gradient. For example, 3 Double and 3 String parameters gives gradient, and
        // no parameter found gives categorical. Integer-stored parameters count as "other" here,
        // even though ReadNumeric reads them.
        return numeric > 0 && numeric >= other;
    }

    /// <summary>The parameter's data-type spec id, or null when it doesn't exist in any of the ids.</summary>
    private static ForgeTypeId? ParamSpec(Document doc, IEnumerable<ElementId> ids, string paramName)
    {
        foreach (ElementId id in ids)
        {
            if (doc.GetElement(id) is not Element e) continue;
            Parameter? p = e.LookupParameter(paramName);
            if (p is null)
            {
                ElementId typeId = e.GetTypeId();
                if (typeId != ElementId.InvalidElementId && e.Document.GetElement(typeId) is Element type)
                    p = type.LookupParameter(paramName);
            }
            Definition? definition = p?.Definition;
            if (definition is not null)
            {
                try
                {
                    // The first element that has the parameter decides the spec. If GetDataType
                    // throws there, the result is null and later elements are not tried.
                    return definition.GetDataType();
                }
                catch
                {
                    return null;
                }
            }
        }
        return null;
    }

    /// <summary>Numeric value formatted per the parameter's own spec, else a 3dp fallback.</summary>
    private static string FormatValue(Document doc, ForgeTypeId? spec, double v)
    {
        if (spec is not null)
        {
            try
            {
                // The value is in Revit's internal units, for example feet for lengths. With the
                // fallback format, 2.5 gives "2.5" and 1.23456 gives "1.235".
                string s = UnitFormatUtils.Format(doc.GetUnits(), spec, v, false);
                if (!string.IsNullOrEmpty(s)) return s;
            }
            catch
            {
                // Not a spec UnitFormatUtils accepts — fall through to the fallback.
            }
        }
        return v.ToString("0.###");
    }

    /// <summary>
    /// Instance parameter by name, else the type element's, as a number — Integer/Double per
    /// Revit's own StorageType. String/ElementId/None/missing/non-finite → null.
    /// </summary>
    private static double? ReadNumeric(Element e, string paramName)
    {
        Parameter? p = e.LookupParameter(paramName);
        if (p is null)
        {
            ElementId typeId = e.GetTypeId();
            if (typeId != ElementId.InvalidElementId && e.Document.GetElement(typeId) is Element type)
                p = type.LookupParameter(paramName);
        }
        if (p is null || !p.HasValue) return null;
        double? v = p.StorageType switch
        {
            StorageType.Integer => p.AsInteger(),
            StorageType.Double => p.AsDouble(),
            _ => null,
        };
        // NaN and infinities are rejected so they can't stretch the min and max of the gradient.
        return v is { } d && double.IsFinite(d) ? d : null;
    }

    /// <summary>
    /// GRADIENT colour pass: numeric read per element, min/max across the readable ones,
    /// per-element blue→light→red ramp override of that element's t in [0, 1] (0.5 when all
    /// readable values are equal); unreadable elements → flat neutral grey. Returns a null
    /// gradient when no numeric reading succeeded at all.
    /// </summary>
    private static (int Colored, Dictionary<string, object?>? Gradient) GradientByParameter(
        Document doc, View view, List<ElementId> ids, string paramName)
    {
        List<(ElementId Id, double Value)> readable = [];
        List<ElementId> unreadable = [];
        foreach (ElementId id in ids)
        {
            if (doc.GetElement(id) is not Element e) continue;
            double? v = ReadNumeric(e, paramName);
            if (v is null) unreadable.Add(id);
            else readable.Add((id, v.Value));
        }
        // This returns before any override is set, so the categorical fallback in ApplyColorBy
        // starts from an untouched view.
        if (readable.Count == 0) return (0, null); // caller falls back to categorical

        ElementId? solidFill = SolidFillId(doc);
        ForgeTypeId? spec = ParamSpec(doc, ids, paramName);
        double min = readable.Min(x => x.Value), max = readable.Max(x => x.Value);
        int colored = 0;
        foreach ((ElementId id, double v) in readable)
        {
            // Example: with min 10 and max 30, a value of 15 gives t = 0.25. When every readable
            // value is equal, the divisor would be zero, so the midpoint is used.
            double t = max > min ? (v - min) / (max - min) : 0.5;
            if (TrySetOverride(view, id, ColorOverride(Ramp(t), solidFill))) colored++;
        }
        // Elements that exist but have no numeric value get flat grey and are still counted as
        // coloured. Ids that no longer resolve were dropped above and count nowhere. This colour
        // must match noneColor in the gradient payload so the legend agrees with the view.
        OverrideGraphicSettings noneOgs = ColorOverride(new Color(160, 160, 160), solidFill);
        foreach (ElementId id in unreadable)
        {
            if (TrySetOverride(view, id, noneOgs)) colored++;
        }

        List<Dictionary<string, object?>> stops = [];
        if (max <= min)
        {
            // Single distinct readable value — mid-ramp stop only.
            stops.Add(new()
            {
                ["value"] = FormatValue(doc, spec, min),
                ["color"] = Hex(Ramp(0.5))
            });
        }
        else
        {
            // Five evenly spaced stops at t = 0, 0.25, 0.5, 0.75 and 1. With min 10 and max 30
            // they are labelled 10, 15, 20, 25 and 30.
            for (int i = 0; i < 5; i++)
            {
                double t = i / 4.0;
                stops.Add(new()
                {
                    ["value"] = FormatValue(doc, spec, min + t * (max - min)),
                    ["color"] = Hex(Ramp(t))
                });
            }
        }
        Dictionary<string, object?> gradient = new()
        {
            ["min"] = min,
            ["max"] = max,
            ["stops"] = stops,
            ["noneCount"] = unreadable.Count,
            ["noneColor"] = Hex(new Color(160, 160, 160))
        };
        return (colored, gradient);
    }

    /// <summary>Blue → light grey (mid) → red colour ramp; <paramref name="t"/> clamped to [0,1].</summary>
    private static Color Ramp(double t)
    {
        t = Math.Clamp(t, 0, 1);
        (byte, byte, byte) blue = ((byte)59, (byte)76, (byte)192);
        (byte, byte, byte) grey = ((byte)221, (byte)221, (byte)221);
        (byte, byte, byte) red = ((byte)180, (byte)4, (byte)38);
        // Each half spans u in [0,1], so every channel stays between its two endpoints and the
        // byte cast cannot overflow. For example, t = 0.25 gives (140, 148, 206), because the cast
        // truncates 148.5 and 206.5. t = 0.75 gives (200, 112, 129).
        return t < 0.5
            ? Lerp(blue, grey, t / 0.5)
            : Lerp(grey, red, (t - 0.5) / 0.5);
    }

    private static Color Lerp((byte R, byte G, byte B) a, (byte R, byte G, byte B) c, double u) => new(
        (byte)(a.R + (c.R - a.R) * u),
        (byte)(a.G + (c.G - a.G) * u),
        (byte)(a.B + (c.B - a.B) * u));

    /// <summary>
    /// CATEGORICAL colour pass: one group per distinct parameter value, every element painted.
    /// Group keys are ordered case-insensitively so palette assignment (and reruns) are
    /// deterministic.
    /// </summary>
    private static (int Colored, List<Dictionary<string, object?>> Legend) ColorCategorical(
        Document doc, View view, List<ElementId> ids, string paramName)
    {
        // Keys are grouped case-sensitively but ordered case-insensitively. So "Wall" and "wall"
        // stay two groups with two palette colours, placed next to each other in the legend.
        Dictionary<string, List<ElementId>> groups = new(StringComparer.Ordinal);
        foreach (ElementId id in ids)
        {
            if (doc.GetElement(id) is not Element e) continue;
            string key = ReadParamValue(e, paramName);
            if (!groups.TryGetValue(key, out List<ElementId>? list))
            {
                list = [];
                groups[key] = list;
            }
            list.Add(id);
        }

        ElementId? solidFill = SolidFillId(doc);
        List<string> order = groups.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        List<Dictionary<string, object?>> legend = new(order.Count);
        int colored = 0;
        for (int i = 0; i < order.Count; i++)
        {
            // Palette indices wrap, so the 17th group reuses the first group's colour.
            Color color = Palette[i % Palette.Length];
            OverrideGraphicSettings ogs = ColorOverride(color, solidFill);
            foreach (ElementId id in groups[order[i]])
            {
                if (TrySetOverride(view, id, ogs)) colored++;
            }
            legend.Add(new()
            {
                ["value"] = order[i],
                ["color"] = Hex(color),
                ["count"] = groups[order[i]].Count
            });
        }
        return (colored, legend);
    }

    /// <summary>
    /// Grouping key for colorBy: instance parameter by name, else the type's; its display
    /// string, else the raw value by storage type (element ids by the referenced element's name).
    /// </summary>
    private static string ReadParamValue(Element e, string paramName)
    {
        Parameter? p = e.LookupParameter(paramName);
        if (p is null)
        {
            ElementId typeId = e.GetTypeId();
            if (typeId != ElementId.InvalidElementId && e.Document.GetElement(typeId) is Element type)
                p = type.LookupParameter(paramName);
        }
        if (p is null || !p.HasValue) return "(none)";
        // The display string comes first, so grouping follows what the user sees, including units.
        // Raw storage values are used only when no display string exists.
        string? display = p.AsValueString();
        if (!string.IsNullOrEmpty(display)) return display;
        return p.StorageType switch
        {
            StorageType.String => string.IsNullOrEmpty(p.AsString()) ? "(none)" : p.AsString()!,
            StorageType.Integer => p.AsInteger().ToString(),
            StorageType.Double => p.AsDouble().ToString("0.###"),
            StorageType.ElementId => ElementIdLabel(e.Document, p.AsElementId()),
            _ => "(none)",
        };
    }

    private static string ElementIdLabel(Document doc, ElementId id)
    {
        if (id == ElementId.InvalidElementId) return "(none)";
        Element? named = doc.GetElement(id);
        string? name = named?.Name;
        // A reference to a missing or unnamed element falls back to its numeric id, so the group
        // key is never empty.
        return !string.IsNullOrEmpty(name) ? name! : id.Value.ToString();
    }

    // ------------------------------------------------------------------
    // createSelectionFilter — preview/apply (additive: one saved filter)
    // ------------------------------------------------------------------

    /// <summary>Preview half: names every id the filter would capture. Writes nothing.</summary>
    public static (List<ElementId> Ids, string Description) PreviewMaterializeFilter(
        List<ElementId> ids, string targetLabel, string cleanName)
    {
        string description = $"Create an agent-tagged selection filter “{AgentArtifact.Decorate(cleanName)}” " +
                             $"capturing {ids.Count} element(s) ({targetLabel}).";
        return (ids, description);
    }

    public static Dictionary<string, object?> ApplyMaterializeFilter(
        Document doc, List<ElementId> ids, string cleanName, string origin)
    {
        // Only existing non-type elements go into the filter; the rest are counted as skipped.
        List<ElementId> filterable = ids
            .Where(id => doc.GetElement(id) is not null and not ElementType)
            .ToList();
        int skipped = ids.Count - filterable.Count;

        string name = UniqueFilterName(doc, AgentArtifact.Decorate(cleanName));
        SelectionFilterElement filter = SelectionFilterElement.Create(doc, name);
        filter.SetElementIds(filterable);
        AgentArtifact.Stamp(filter, "selection_filter", origin);

        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["filterId"] = filter.Id.Value,
            ["filterName"] = name,
            ["memberCount"] = filterable.Count,
            ["skipped"] = skipped
        };
    }

    private static string UniqueFilterName(Document doc, string baseName)
    {
        // OfClass(FilterElement) covers both selection and parameter filters, so the new name must
        // be free across both kinds.
        HashSet<string> taken = new FilteredElementCollector(doc)
            .OfClass(typeof(FilterElement))
            .Cast<FilterElement>()
            .Select(f => f.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Unique(baseName, taken);
    }

    // ------------------------------------------------------------------
    // colorizeView / clearViewOverrides — preview/apply
    // ------------------------------------------------------------------

    /// <summary>
    /// Preview half (colorize_view): names the view and the override colour. Writes nothing.
    /// </summary>
    public static (List<ElementId> Ids, string Description) PreviewColorizeView(
        View view, List<ElementId> ids, string label, string? colorBy)
    {
        string what = string.IsNullOrEmpty(colorBy)
            ? "an accent colour"
            : $"colour-coded by ‘{colorBy}’";
        string description = $"Override {ids.Count} element(s) ({label}) in view " +
                             $"“{view.Name}” with {what}. " +
                             "Reversible with one undo, or clear_view_overrides.";
        return (ids, description);
    }

    /// <summary>
    /// Apply half (colorize_view): per-element graphic overrides. Ids the view refuses are
    /// skipped without counting them. With <paramref name="colorBy"/> non-empty, elements are
    /// coloured by that parameter's value (categorical, gradient or auto).
    /// </summary>
    public static Dictionary<string, object?> ApplyColorizeView(
        Document doc, View view, List<ElementId> ids, string? colorBy, string colorMode)
    {
        int colored = 0;
        List<Dictionary<string, object?>>? legend = null;
        Dictionary<string, object?>? gradient = null;
        string mode = "";

        if (!string.IsNullOrEmpty(colorBy))
        {
            (colored, legend, gradient, mode) = ApplyColorBy(doc, view, ids, colorBy, colorMode);
        }
        else
        {
            colored = OverrideSet(doc, view, ids, AccentColor);
        }

        // Unlike ApplyCreateView, "changed" here can be zero when no override was applied.
        return new Dictionary<string, object?>
        {
            ["changed"] = colored,
            ["viewId"] = view.Id.Value,
            ["viewName"] = view.Name,
            ["colorBy"] = colorBy,
            ["colorMode"] = string.IsNullOrEmpty(mode) ? null : mode,
            ["colored"] = colored,
            ["legend"] = legend,
            [ColorModeGradient] = gradient
        };
    }

    /// <summary>
    /// Preview half (clear_view_overrides): names the view and scope. Writes nothing.
    /// </summary>
    public static (List<ElementId> Ids, string Description) PreviewClearOverrides(
        View view, List<ElementId> ids, string label)
    {
        string description = $"Clear graphic overrides on {ids.Count} element(s) ({label}) " +
                             $"in view “{view.Name}”.";
        return (ids, description);
    }

    /// <summary>
    /// Apply half (clear_view_overrides): an empty OverrideGraphicSettings via
    /// SetElementOverrides replaces any existing override on each element.
    /// </summary>
    public static Dictionary<string, object?> ApplyClearOverrides(
        Document doc, View view, List<ElementId> ids)
    {
        OverrideGraphicSettings empty = new();
        int cleared = 0;
        foreach (ElementId id in ids)
        {
            // As with TrySetOverride, missing elements and refused ids are skipped. Only
            // successful clears are counted.
            if (doc.GetElement(id) is null) continue;
            try
            {
                view.SetElementOverrides(id, empty);
                cleared++;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Not overridable in this view — skipped, not counted.
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // Same.
            }
        }

        return new Dictionary<string, object?>
        {
            ["changed"] = cleared,
            ["viewId"] = view.Id.Value,
            ["viewName"] = view.Name,
            ["cleared"] = cleared
        };
    }

    // ------------------------------------------------------------------
    // createSheet / placeViewOnSheet — apply phase
    // ------------------------------------------------------------------

    /// <summary>
    /// Preview half (create_sheet): names the sheet. Writes nothing.
    /// </summary>
    public static string PreviewCreateSheet(string cleanName, string number)
    {
        string num = string.IsNullOrWhiteSpace(number) ? "" : " (number “" + number + "”)";
        return $"Create an agent-tagged sheet “{AgentArtifact.Decorate(cleanName)}”{num}.";
    }

    /// <summary>
    /// Apply half (create_sheet): <c>ViewSheet.Create</c> with the first title-block
    /// <c>FamilySymbol</c> (activated if needed), or <see cref="ElementId.InvalidElementId"/>
    /// when the document holds none.
    /// </summary>
    public static Dictionary<string, object?> ApplyCreateSheet(
        Document doc, string requestedName, string number, string origin)
    {
        FamilySymbol? titleBlock = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .Cast<FamilySymbol>()
            .FirstOrDefault();
        // A family symbol has to be active before a sheet can use it. With no title block at all,
        // the sheet is created without one.
        if (titleBlock is not null && !titleBlock.IsActive)
        {
            titleBlock.Activate();
        }

        ViewSheet sheet = ViewSheet.Create(doc, titleBlock?.Id ?? ElementId.InvalidElementId);
        // The sheet name is decorated so cleanup and listings can recognise it alongside the
        // stamp.
        sheet.Name = AgentArtifact.Decorate(requestedName);
        if (!string.IsNullOrWhiteSpace(number))
        {
            // Revit's SheetNumber setter throws for a duplicate number, so pick a free one first.
            string safeNumber = UniqueSheetNumber(doc, number, sheet.Id);
            try
            {
                sheet.SheetNumber = safeNumber;
            }
            catch
            {
                // Leave Revit's own auto-generated number in place rather than failing the
                // already-created sheet over the number alone.
            }
        }
        AgentArtifact.Stamp(sheet, "sheet", origin);

        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["sheetId"] = sheet.Id.Value,
            ["sheetName"] = sheet.Name,
            ["sheetNumber"] = sheet.SheetNumber,
            ["titleBlock"] = titleBlock?.Name
        };
    }

    /// <summary>
    /// <paramref name="baseNumber"/> unless another sheet (the sheet <paramref name="self"/>
    /// excluded) already holds that number, then a numbered variant.
    /// </summary>
    internal static string UniqueSheetNumber(Document doc, string baseNumber, ElementId self)
    {
        HashSet<string> taken = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Where(s => s.Id != self)
            .Select(s => s.SheetNumber)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Unique(baseNumber, taken);
    }

    /// <summary>Preview half (place_view_on_sheet): checks the placement and returns the advisory.</summary>
    public static (bool CanPlace, string Advisory) PreviewPlaceView(Document doc, long sheetId, long viewId)
    {
        if (doc.GetElement(new ElementId(sheetId)) is not ViewSheet sheet)
        {
            return (false, $"No sheet with id {sheetId}.");
        }
        if (doc.GetElement(new ElementId(viewId)) is not View view)
        {
            return (false, $"No view with id {viewId}.");
        }
        if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
        {
            return (false, $"View “{view.Name}” can't be placed on “{sheet.Name}” " +
                           "(already on a sheet, or not a placeable view).");
        }
        return (true, $"Place view “{view.Name}” on sheet “{sheet.Name}”.");
    }

    /// <summary>
    /// Apply half (place_view_on_sheet): optionally fits the view's scale to the sheet, places
    /// the viewport at the sheet outline's center, regenerates, then corrects the box center so
    /// the viewport outline is centered on the sheet.
    /// </summary>
    public static Dictionary<string, object?> ApplyPlaceView(
        Document doc, long sheetId, long viewId, bool fit)
    {
        // These casts assume the ids already passed PreviewPlaceView. A missing or wrong-kind
        // element makes the first member access below throw.
        ViewSheet sheet = (ViewSheet)doc.GetElement(new ElementId(sheetId));
        View view = (View)doc.GetElement(new ElementId(viewId));

        // The scale is fitted before placement so that the centering step measures the viewport at
        // its final scale. A null result means no fit was made, which is what triggers fitNote
        // below.
        int? scale = fit ? ViewService.FitViewToSheet(view, sheet, 0.15) : null;

        XYZ sheetCenter;
        try
        {
            // Outline is in sheet UV coordinates, so U and V map to X and Y of the placement
            // point.
            BoundingBoxUV sheetOutline = sheet.Outline;
            sheetCenter = new(
                (sheetOutline.Min.U + sheetOutline.Max.U) / 2.0,
                (sheetOutline.Min.V + sheetOutline.Max.V) / 2.0,
                0);
        }
        catch
        {
            // If the outline can't be read, the viewport is placed at the sheet origin. The
            // correction below then centres it on that same point.
            sheetCenter = XYZ.Zero;
        }

        Viewport viewport = Viewport.Create(doc, sheet.Id, view.Id, sheetCenter);

        // Regenerate before reading GetBoxOutline so the outline reflects the placement.
        using (Revit.Regen.Time("ArtifactService"))
        {
            doc.Regenerate();
        }
        try
        {
            Outline box = viewport.GetBoxOutline();
            XYZ boxCenter = new(
                (box.MinimumPoint.X + box.MaximumPoint.X) / 2.0,
                (box.MinimumPoint.Y + box.MaximumPoint.Y) / 2.0,
                0);
            // The placement point and the centre of the box outline can differ. This delta moves
            // the box by the difference. For example, a sheet centre of (1.0, 0.7) and a box
            // centre of (1.1, 0.65) gives a shift of (-0.1, 0.05).
            XYZ delta = sheetCenter - boxCenter;
            if (!delta.IsZeroLength())
            {
                viewport.SetBoxCenter(viewport.GetBoxCenter() + delta);
            }
        }
        catch
        {
            // Failing the centering correction shouldn't undo the placement.
        }

        Dictionary<string, object?> payload = new()
        {
            ["changed"] = 1,
            ["viewportId"] = viewport.Id.Value,
            ["sheetId"] = sheet.Id.Value,
            ["viewId"] = view.Id.Value,
            ["sheetName"] = sheet.Name,
            ["viewName"] = view.Name,
            ["fittedScale"] = scale
        };
        if (fit && scale is null)
        {
            payload["fitNote"] = "scale not fitted (view has no active crop region, or its scale is " +
                                 "template-locked)";
        }
        return payload;
    }

    // ------------------------------------------------------------------
    // Pure helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Gathers stamp-tagged views (templates excluded), filters and filled regions. Read-only.
    /// </summary>
    public static List<ElementId> CollectAgentArtifacts(Document doc)
    {
        List<ElementId> found = [];

        // Sheets derive from View, so this loop also collects stamped sheets. No separate sheet
        // pass is needed.
        foreach (View view in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
        {
            // Templates are skipped even when stamped, so cleanup never deletes one.
            if (view.IsTemplate) continue; // templates are never listed for cleanup
            if (AgentArtifact.IsAgentCreated(view)) found.Add(view.Id);
        }
        foreach (FilterElement filter in new FilteredElementCollector(doc).OfClass(typeof(FilterElement)).Cast<FilterElement>())
        {
            if (AgentArtifact.IsAgentCreated(filter)) found.Add(filter.Id);
        }
        foreach (FilledRegion region in new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>())
        {
            if (AgentArtifact.IsAgentCreated(region)) found.Add(region.Id);
        }

        return found;
    }

    /// <summary>
    /// Structured listing of the given artifacts: id, kind (from the agent tag, else the
    /// element's type name) and name. Ids that no longer resolve are skipped. Read-only.
    /// </summary>
    public static List<CleanupListing.Artifact> DescribeArtifacts(Document doc, IReadOnlyList<ElementId> ids)
    {
        List<CleanupListing.Artifact> artifacts = new(ids.Count);
        foreach (ElementId id in ids)
        {
            Element? element = doc.GetElement(id);
            if (element is null) continue;
            artifacts.Add(new CleanupListing.Artifact(
                id.Value,
                CleanupListing.KindOf(AgentArtifact.ReadTag(element)?.Item1, element.GetType().Name),
                element.Name));
        }
        return artifacts;
    }

    // ------------------------------------------------------------------
    // cleanupAgentArtifacts — preview/apply
    // ------------------------------------------------------------------

    /// <summary>
    /// Preview half: names every agent artifact <paramref name="doc"/> currently holds and
    /// writes nothing. The description notes that deleting a view/sheet also removes the
    /// view-specific content it holds.
    /// </summary>
    public static (List<ElementId> Targets, string Description) PreviewCleanup(Document doc)
    {
        List<ElementId> targets = CollectAgentArtifacts(doc);
        string description =
            $"Delete {targets.Count} agent-created artifact(s) (stamp-identified views, sheets, " +
            "selection filters and filled regions — regardless of name/prefix) from this document. " +
            "Deleting a view/sheet also removes any view-specific content it holds (annotations, " +
            "dimensions, tags, viewports).";
        return (targets, description);
    }

    /// <summary>
    /// Apply half: deletes each id; a per-id failure (already deleted, or a dependency refusal)
    /// skips it without counting it.
    /// </summary>
    public static Dictionary<string, object?> ApplyCleanup(Document doc, List<ElementId> ids)
    {
        int deleted = 0;
        foreach (ElementId id in ids)
        {
            try
            {
                // Deleting a view or sheet can also delete other listed ids that depend on it.
                // Those ids then resolve to null here and are skipped without counting. Only the
                // requested ids are counted, not everything Revit removes along with them.
                if (doc.GetElement(id) is null) continue; // already gone — skip without counting
                doc.Delete(id);
                deleted++;
            }
            catch
            {
                // One skip per id.
            }
        }
        return new Dictionary<string, object?> { ["deletedCount"] = deleted };
    }

    /// <summary><paramref name="baseName"/> unless taken, then "Base (2)", "Base (3)", ...</summary>
    private static string Unique(string baseName, HashSet<string> taken)
    {
        if (!taken.Contains(baseName)) return baseName;
        // Numbering starts at 2. For example, if "View" and "View (2)" are taken, the result is
        // "View (3)". The method throws once candidates through 9999 are exhausted.
        for (int n = 2; n < 10_000; n++)
        {
            string candidate = $"{baseName} ({n})";
            if (!taken.Contains(candidate)) return candidate;
        }
        throw new InvalidOperationException("Could not find a free name based on '" + baseName + "'.");
    }
}
