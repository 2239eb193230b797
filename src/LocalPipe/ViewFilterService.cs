using System.Globalization;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// View filters: reads of the document's filter library and of the filters applied to a view, plus create,
/// remove-from-view and delete.
///
/// COLOR PATHWAY, exactly: creating a <see cref="ParameterFilterElement"/> does NOT colour anything — you
/// must also apply it to a view (<see cref="View.AddFilter"/>) AND give it an
/// <see cref="OverrideGraphicSettings"/> (<see cref="View.SetFilterOverrides"/>). Miss either step and the
/// filter silently does nothing, so the create call takes the verb (hide vs colour) as a parameter and runs
/// both steps. <see cref="View.SetFilterVisibility"/> is the hide pathway.
///
/// The word "filter" means TWO different things in Revit:
///   * SELECTION FILTER (<see cref="SelectionFilterElement"/>) — a saved element set; <b>colours nothing</b>.
///   * VIEW FILTER (<see cref="ParameterFilterElement"/>) — categories + rules; <b>optionally colours</b>.
/// </summary>
internal static class ViewFilterService
{
    // ---- filter ops --------------------------------------------------------

    // Real Revit operator words. equals/not_equals are valid on BOTH text and numbers, so those two stay
    // in both sets.
    private static readonly string[] StringOps  = { "equals", "not_equals", "contains", "begins_with", "ends_with" };
    /// <summary>
    /// BuildRule's switch has an arm for each word in these sets for its storage type. A word added
    /// here without a matching arm passes preview but throws when the filter is created.
    /// </summary>
    private static readonly string[] NumericOps = { "equals", "not_equals", "greater", "less", "greater_equal", "less_equal" };

    /// <summary>
    /// Folds the common spellings of an operator (<c>=</c>, <c>!=</c>, <c>&gt;=</c>, <c>gt</c>…) onto the real
    /// operator words.
    ///
    /// Lower-cases and trims; returns null for anything that is not an operator at any spelling.
    /// </summary>
    public static string? NormalizeOperator(string? op)
    {
        // A null input is treated as empty and yields null. Every result word must match an entry
        // in StringOps or NumericOps exactly, because IsStringOp and IsNumericOp compare
        // ordinally.
        return (op ?? "").Trim().ToLowerInvariant() switch
        {
            "equals" or "eq" or "=" or "==" => "equals",
            "ne" or "!=" or "<>" or "not_equals" => "not_equals",
            "contains" or "has" => "contains",
            "startswith" or "begins_with" or "starts_with" => "begins_with",
            "endswith" or "ends_with" => "ends_with",
            "gt" or "greater" or ">" => "greater",
            "lt" or "less" or "<" => "less",
            "ge" or ">=" or "greater_equal" => "greater_equal",
            "le" or "<=" or "less_equal" => "less_equal",
            _ => null,
        };
    }

    /// <summary>
    /// This expects an already-normalized word: the raw spelling "=" or "EQUALS" is not found.
    /// </summary>
    public static bool IsStringOp(string op) => Array.IndexOf(StringOps, op) >= 0;

    public static bool IsNumericOp(string op) => Array.IndexOf(NumericOps, op) >= 0;

    /// <summary>Parse <c>#RRGGBB</c> / <c>RRGGBB</c> / <c>#RGB</c> / <c>r,g,b</c> into RGB components.</summary>
    public static (int R, int G, int B)? ParseRgb(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        if (s.StartsWith("#", StringComparison.Ordinal)) s = s[1..];

        // The comma form reads decimal 0..255 per part, and the "#" is already stripped, so
        // "#10,20,30" is accepted. A count other than three parts, or any part over 255, gives
        // null rather than falling through to hex.
        if (s.Contains(','))
        {
            var parts = s.Split(',');
            if (parts.Length == 3
                && byte.TryParse(parts[0].Trim(), out var r)
                && byte.TryParse(parts[1].Trim(), out var g)
                && byte.TryParse(parts[2].Trim(), out var b))
            {
                return (r, g, b);
            }
            return null;
        }

        if (s.Length == 3)
        {
            // #RGB doubles each digit, so "f0a" becomes "ff00aa".
            s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
        }
        if (s.Length != 6) return null;

        // Parsing into byte with HexNumber accepts exactly two hex digits per channel: "E6" gives
        // 230, and a sign or "0x" prefix fails.
        if (byte.TryParse(s[..2], NumberStyles.HexNumber, null, out var rr)
            && byte.TryParse(s.Substring(2, 2), NumberStyles.HexNumber, null, out var gg)
            && byte.TryParse(s.Substring(4, 2), NumberStyles.HexNumber, null, out var bb))
        {
            return (rr, gg, bb);
        }
        return null;
    }

    public static Autodesk.Revit.DB.Color? ParseColor(string? raw)
    {
        var rgb = ParseRgb(raw);
        return rgb is null ? null : new Autodesk.Revit.DB.Color((byte)rgb.Value.R, (byte)rgb.Value.G, (byte)rgb.Value.B);
    }

    /// <summary>
    /// A deterministic colour for an agent-created filter with no requested colour: a COORDINATION SLOT
    /// hashed off the seed (the filter's name). The same seed always lands on the same slot, so re-issuing
    /// one filter does not repaint it and two filters on different values get distinguishable colours.
    /// </summary>
    private static readonly (int R, int G, int B)[] Palette =
    {
        (230, 25, 75), (60, 180, 75), (0, 130, 200), (245, 130, 48), (145, 30, 180),
        (70, 200, 200), (240, 50, 230), (180, 190, 40), (0, 128, 128), (170, 110, 40), (128, 0, 0), (0, 0, 128),
    };

    /// <summary>
    /// The palette SLOT (0..11) an agent filter with no requested colour lands on, hashed off the seed. Split
    /// out so the mapping can be used without creating a Revit <c>Color</c>.
    /// </summary>
    public static int AutoColorIndex(string seed)
    {
        unchecked
        {
            long hash = 0;
            // A null seed hashes like the empty string: the hash stays 0, so it gets slot 0. The
            // unchecked block lets long overflow wrap around instead of throwing on long seeds.
            foreach (var ch in seed ?? "") hash = hash * 31 + ch;
            // The uint cast keeps the low 32 bits of the wrapped hash, so the remainder is never
            // negative and always lands in 0..11. For example, the seed "ab" gives 97*31+98 =
            // 3105, and 3105 % 12 = 9, which is (170, 110, 40). Adding, removing or reordering
            // Palette entries moves every existing seed to a different colour.
            return (int)(((uint)hash) % (uint)Palette.Length);
        }
    }

    public static Autodesk.Revit.DB.Color AutoColor(string seed)
    {
        var (r, g, b) = Palette[AutoColorIndex(seed)];
        return new Autodesk.Revit.DB.Color((byte)r, (byte)g, (byte)b);
    }

    public static string AutoName(string category, string parameter, string op, string value)
    {
        var opWord = op.Replace('_', ' ');
        var val = string.IsNullOrEmpty(value) ? "" : " " + value;
        // AutoName("Walls", "Mark", "not_equals", "A") gives "Walls · Mark not equals A". An empty
        // value leaves no trailing space.
        return $"{category} · {parameter} {opWord}{val}".Trim();
    }

    /// <summary>
    /// For example, (230, 25, 75) becomes "#E6194B". Each channel is two upper-case hex digits.
    /// </summary>
    public static string Hex(Autodesk.Revit.DB.Color c) => $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

    /// <summary>
    /// Whether <c>v</c> is a view-like surface that supports view filters: not a template, not a sheet, not
    /// a schedule, and graphics overrides allowed.
    /// </summary>
    public static bool SupportsFilters(View v) =>
        !v.IsTemplate && v is not ViewSheet && v is not ViewSchedule && v.AreGraphicsOverridesAllowed();

    // ---- reads -------------------------------------------------------------

    /// <summary>The DOCUMENT view-filter library — filters that exist but may be unapplied anywhere.</summary>
    public static Dictionary<string, object?> ListDocumentFilters(Document doc)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var filter in new FilteredElementCollector(doc).OfClass(typeof(FilterElement)).Cast<FilterElement>())
        {
            var row = new Dictionary<string, object?>
            {
                ["filterId"] = filter.Id.Value,
                ["name"] = filter.Name,
            };

            if (filter is ParameterFilterElement param)
            {
                var cats = new List<object?>();
                foreach (var cid in param.GetCategories())
                {
                    // A category id that does not resolve is skipped, so categories can be shorter
                    // than GetCategories().
                    var c = Category.GetCategory(doc, cid);
                    if (c is not null) cats.Add(c.Name);
                }
                row["kind"] = "parameter";
                row["categories"] = cats;
            }
            else if (filter is SelectionFilterElement sel)
            {
                row["kind"] = "selection";
                row["memberCount"] = sel.GetElementIds().Count;
            }
            else
            {
                // Only parameter and selection filters are listed; any other FilterElement kind is
                // left out of rows and out of count.
                continue;
            }
            row["agentCreated"] = AgentArtifact.IsAgentCreated(filter);
            rows.Add(row);
        }
        return new Dictionary<string, object?> { ["scope"] = "document", ["count"] = rows.Count, ["filters"] = rows };
    }

    /// <summary>The filters APPLIED to one view — the ones that already colour or hide things there.</summary>
    public static Dictionary<string, object?> ListViewFilters(Document doc, View view)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var fid in view.GetFilters())
        {
            // Selection filters applied to the view are skipped here, although the document
            // listing includes them.
            if (doc.GetElement(fid) is not ParameterFilterElement param) continue;

            var cats = new List<object?>();
            foreach (var cid in param.GetCategories())
            {
                var c = Category.GetCategory(doc, cid);
                if (c is not null) cats.Add(c.Name);
            }

            var visible = true;
            // If the visibility cannot be read, the row reports visible as true.
            try { visible = view.GetFilterVisibility(fid); } catch { /* not applied */ }

            var hasGraphicOverride = false;
            // Only the projection line colour is inspected. A hide-pathway filter, or one whose
            // override sets only fills, reads false.
            try { hasGraphicOverride = view.GetFilterOverrides(fid).ProjectionLineColor.IsValid; } catch { }

            rows.Add(new Dictionary<string, object?>
            {
                ["filterId"] = fid.Value,
                ["name"] = param.Name,
                ["categories"] = cats,
                ["visible"] = visible,
                ["hasGraphicOverride"] = hasGraphicOverride,
                ["agentCreated"] = AgentArtifact.IsAgentCreated(param),
            });
        }
        return new Dictionary<string, object?>
        {
            ["view"] = view.Name,
            ["viewId"] = view.Id.Value,
            ["count"] = rows.Count,
            ["filters"] = rows,
        };
    }

    // ---- create: preview ---------------------------------------------------

    public static (bool Ok, string Code, string Message, Rule? Rule) PreviewCreateFilter(
        Document doc, View view, string category, string parameter, string op, string value, bool hide)
    {
        var bic = BenchQueryService.ResolveCategory(category);
        if (bic is null)
        {
            return (false, $"Unknown category '{category}'.", "", null);
        }

        // This takes the first instance carrying the name. A category with no placed instances
        // resolves nothing, even if the parameter exists.
        var resolved = ResolveParam(doc, bic.Value, parameter);
        if (resolved is null)
        {
            return (false, $"No {category} element carries a parameter named '{parameter}' — can't build a rule on it.", "", null);
        }
        var (paramId, storage, unitId, isTypeParam) = resolved.Value;

        // Whether it is FILTERABLE is a per-category truth, not a global one.
        var cats = new List<ElementId> { new(bic.Value) };
        var filterable = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, cats);
        // The id checked here comes from that first instance or its type, so it is the same id the
        // rule is built on.
        if (!filterable.Contains(paramId))
        {
            return (false, $"'{parameter}' is not a filterable parameter for {category}.", "", null);
        }

        // Element-reference storage is rejected before the operator checks, so BuildRule never
        // receives it.
        if (storage == StorageType.ElementId)
        {
            return (false, $"'{parameter}' is an element-reference parameter (e.g. Level/Material) — " +
                           "filtering on those is not supported yet; use a text/number parameter.", "", null);
        }

        var isString = storage == StorageType.String;
        if (isString && !IsStringOp(op))
        {
            return (false, $"Operator '{op}' isn't valid for the text parameter '{parameter}' " +
                           "(use equals/not_equals/contains/begins_with/ends_with).", "", null);
        }
        if (!isString && !IsNumericOp(op))
        {
            return (false, $"Operator '{op}' isn't valid for the numeric parameter '{parameter}' " +
                           "(use equals/not_equals/greater/less/greater_equal/less_equal).", "", null);
        }
        // The value check comes after the operator checks, so a bad operator is reported before a
        // missing value.
        if (string.IsNullOrEmpty(value))
        {
            return (false, $"A comparison value is required for '{parameter} {op}'.", "", null);
        }

        double? num = null;
        int? internalNum = null;
        if (storage == StorageType.Integer)
        {
            // Integer values are taken as typed, with no unit conversion.
            if (!int.TryParse(value, out var iv)) return (false, $"'{value}' is not an integer for '{parameter}'.", "", null);
            internalNum = iv;
        }
        else if (storage == StorageType.Double)
        {
            const NumberStyles Styles = NumberStyles.Float;
            // InvariantCulture with Float means "." is the only decimal separator: "1.5" and "1e3"
            // parse, "1,5" does not.
            if (!double.TryParse(value, Styles, CultureInfo.InvariantCulture, out var dv))
            {
                return (false, $"'{value}' is not a number for '{parameter}'.", "", null);
            }
            // Revit filter values are in INTERNAL units (feet/rad), not the project's display units — so a
            // value entered in mm must be converted, or the rule silently matches nothing.
            num = ToInternal(dv, unitId);
        }

        // RawValue is the text exactly as given; string rules compare against it verbatim.
        var rule = new Rule(paramId, storage, op, value, internalNum, num, isTypeParam);
        // A count of -1 means the count failed, and the summary prints it as is.
        var matchCount = MatchCount(doc, view, bic.Value, rule);

        var verb = hide ? "hide" : "colour";
        var summary = $"Add a view filter to “{view.Name}”: {verb} {category} where {parameter} {op.Replace('_', ' ')} {value} " +
                      $"(matches {matchCount} now).";
        return (true, "", summary, rule);
    }

    public static Dictionary<string, object?> ApplyCreateFilter(
        Document doc, View view, string name, string category, Rule rule,
        Autodesk.Revit.DB.Color color, bool hide, string? origin)
    {
        // The category must be text that already passed PreviewCreateFilter, otherwise the forced
        // Value throws here.
        var bic = BenchQueryService.ResolveCategory(category)!.Value;

        var cats = new List<ElementId> { new(bic) };
        var filter = new ElementParameterFilter(BuildRule(rule));
        // UniqueName may change the name, which is why the result reports pfe.Name rather than
        // name.
        var pfe = ParameterFilterElement.Create(doc, UniqueName(doc, name), cats, filter);

        // STEP 1: attach to the view. Without this the colour override below does nothing at all.
        view.AddFilter(pfe.Id);

        if (hide)
        {
            // STEP 2 (hide pathway): visibility, no colour at all.
            view.SetFilterVisibility(pfe.Id, false);
        }
        else
        {
            // STEP 2 (colour pathway): a solid-fill colour override. The fill pattern matters — a projection
            // line colour alone reads as a thin outline and the element looks unchanged to the user.
            view.SetFilterOverrides(pfe.Id, ColorOverride(color, SolidFillId(doc)));
        }

        // The stamp is what later lets ApplyDeleteFilter remove this filter; one created without
        // it can never be deleted through that path.
        AgentArtifact.Stamp(pfe, "view_filter", origin);

        var matched = MatchCount(doc, view, bic, rule);

        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["filterId"] = pfe.Id.Value,
            ["filterName"] = pfe.Name,
            ["view"] = view.Name,
            ["viewId"] = view.Id.Value,
            ["category"] = category,
            ["matched"] = matched,
            ["hidden"] = hide,
            ["color"] = hide ? null : Hex(color),
        };
    }

    // ---- remove / delete ---------------------------------------------------

    /// <summary>Resolve the named filter in the document, by id first then by name (case-insensitive).</summary>
    public static FilterElement? ResolveFilter(Document doc, RemoveViewFilterPlan.Request r)
    {
        // An id takes precedence over a name. An id that resolves to nothing, or to a non-filter
        // element, returns null without trying the name.
        if (r.FilterId is { } fid) return doc.GetElement(new ElementId(fid)) as FilterElement;

        // If several filters differ only in case, the first one the collector yields wins.
        return new FilteredElementCollector(doc).OfClass(typeof(FilterElement)).Cast<FilterElement>()
            .FirstOrDefault(f => string.Equals(f.Name, r.FilterName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every view that currently applies <c>filterId</c>.</summary>
    public static List<View> ViewsApplying(Document doc, ElementId filterId) =>
        new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => v is not ViewSheet && v is not ViewSchedule
                        && v.AreGraphicsOverridesAllowed() && v.GetFilters().Contains(filterId))
            .ToList();

    public static Dictionary<string, object?> ApplyRemoveFromView(Document doc, View view, ElementId filterId)
    {
        // EXACTLY ONE thing: take this view's entry for the filter away. The filter element, its rule set and
        // every other view's application are untouched. Re-checked right here:
        //   * confirm the filter still exists and is STILL applied to this view, and
        //   * record the name so the result reports what was removed.
        var name = doc.GetElement(filterId)?.Name
            ?? throw new InvalidOperationException($"View filter {filterId.Value} no longer exists.");
        if (!view.GetFilters().Contains(filterId))
        {
            throw new InvalidOperationException(
                $"View filter '{name}' is no longer applied in “{view.Name}”.");
        }

        view.RemoveFilter(filterId);

        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["scope"] = "view",
            ["deleted"] = false,
            ["filterId"] = filterId.Value,
            ["filterName"] = name,
            ["view"] = view.Name,
            ["viewId"] = view.Id.Value,
        };
    }

    public static Dictionary<string, object?> ApplyDeleteFilter(Document doc, ElementId filterId)
    {
        // EXACTLY ONE thing, and it is destructive and ACROSS views — so it HARD-CODES the agent-created gate:
        // a filter Autodesk, Dynamo or a human made is never deleted, whatever the planner was asked to do.
        var filter = doc.GetElement(filterId) as FilterElement
            ?? throw new InvalidOperationException($"View filter {filterId.Value} no longer exists.");

        if (!AgentArtifact.IsAgentCreated(filter))
        {
            throw new InvalidOperationException(
                $"View filter '{filter.Name}' is not agent-created; a document delete refuses it.");
        }

        var name = filter.Name;
        // This is gathered before the delete, because once the filter is deleted no view lists it
        // any more.
        var viewsBefore = ViewsApplying(doc, filterId);

        doc.Delete(filterId);

        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["scope"] = "document",
            ["deleted"] = true,
            ["filterId"] = filterId.Value,
            ["filterName"] = name,
            ["removedFromViews"] = viewsBefore.Select(v => (object?)new Dictionary<string, object?>
            {
                ["viewId"] = v.Id.Value,
                ["view"] = v.Name,
            }).ToList(),
        };
    }

    // ---- internals ---------------------------------------------------------

    /// <summary>
    /// Resolve the filter-able parameter by name for a category, searching each instance first and then the
    /// instance's element type (a <i>type</i> parameter — e.g. <c>Fire Rating</c> — lives on the type, and
    /// an instance-only lookup reports "no such parameter" for it, which is wrong).
    /// </summary>
    private static (ElementId ParamId, StorageType Storage, ForgeTypeId? UnitId, bool IsTypeParam)?
        ResolveParam(Document doc, BuiltInCategory bic, string name)
    {
        var instances = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType();
        foreach (var e in instances)
        {
            var isTypeParam = false;
            Parameter? p = e.LookupParameter(name);
            // An instance parameter wins over a type parameter of the same name. The type is
            // searched only when the instance has none.
            if (p is null && e.GetTypeId() is { } tid && tid != ElementId.InvalidElementId
                && doc.GetElement(tid) is Element type)
            {
                p = type.LookupParameter(name);
                isTypeParam = true;
            }
            // Only an InternalDefinition has the id a filter rule is built on; otherwise the next
            // instance is tried.
            if (p?.Definition is not InternalDefinition def) continue;

            // Only a NUMERIC parameter carries a unit; text/element-ref parameters throw on GetUnitTypeId.
            ForgeTypeId? unit = null;
            if (p.StorageType == StorageType.Double)
            {
                // When no unit can be read, unit stays null and ToInternal passes the number
                // through unchanged.
                try { unit = p.GetUnitTypeId(); } catch { /* no unit context */ }
            }
            return (def.Id, p.StorageType, unit, isTypeParam);
        }
        return null;
    }

    /// <summary>
    /// Convert a number the user typed (display units, e.g. mm) into the internal units the filter engine
    /// compares against (feet). Plain numbers (count/ratio) have no unit and pass through.
    /// </summary>
    private static double ToInternal(double display, ForgeTypeId? unit)
    {
        if (unit is null) return display;
        // For example, 300 in millimetres becomes about 0.984 feet. If the conversion throws, the
        // typed number is used unconverted.
        try { return UnitUtils.ConvertToInternalUnits(display, unit); }
        catch { return display; }
    }

    /// <summary>
    /// Build the real <see cref="FilterRule"/> from the operator word and the parameter's storage type. This
    /// is the only place the operator word is decoded.
    /// </summary>
    private static FilterRule BuildRule(Rule r) => r.Storage switch
    {
        StorageType.String => r.Op switch
        {
            "equals" => ParameterFilterRuleFactory.CreateEqualsRule(r.ParamId, r.RawValue),
            "not_equals" => ParameterFilterRuleFactory.CreateNotEqualsRule(r.ParamId, r.RawValue),
            "contains" => ParameterFilterRuleFactory.CreateContainsRule(r.ParamId, r.RawValue),
            "begins_with" => ParameterFilterRuleFactory.CreateBeginsWithRule(r.ParamId, r.RawValue),
            "ends_with" => ParameterFilterRuleFactory.CreateEndsWithRule(r.ParamId, r.RawValue),
            _ => throw new InvalidOperationException($"bad string op '{r.Op}'"),
        },
        StorageType.Integer => r.Op switch
        {
            "equals" => ParameterFilterRuleFactory.CreateEqualsRule(r.ParamId, r.IntValue.GetValueOrDefault()),
            "not_equals" => ParameterFilterRuleFactory.CreateNotEqualsRule(r.ParamId, r.IntValue.GetValueOrDefault()),
            "greater" => ParameterFilterRuleFactory.CreateGreaterRule(r.ParamId, r.IntValue.GetValueOrDefault()),
            "less" => ParameterFilterRuleFactory.CreateLessRule(r.ParamId, r.IntValue.GetValueOrDefault()),
            "greater_equal" => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(r.ParamId, r.IntValue.GetValueOrDefault()),
            "less_equal" => ParameterFilterRuleFactory.CreateLessOrEqualRule(r.ParamId, r.IntValue.GetValueOrDefault()),
            _ => throw new InvalidOperationException($"bad int op '{r.Op}'"),
        },
        StorageType.Double => r.Op switch
        {
            "equals" => ParameterFilterRuleFactory.CreateEqualsRule(r.ParamId, r.NumInternal.GetValueOrDefault(), 1e-6),
            "not_equals" => ParameterFilterRuleFactory.CreateNotEqualsRule(r.ParamId, r.NumInternal.GetValueOrDefault(), 1e-6),
            "greater" => ParameterFilterRuleFactory.CreateGreaterRule(r.ParamId, r.NumInternal.GetValueOrDefault(), 1e-6),
            "less" => ParameterFilterRuleFactory.CreateLessRule(r.ParamId, r.NumInternal.GetValueOrDefault(), 1e-6),
            "greater_equal" => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(r.ParamId, r.NumInternal.GetValueOrDefault(), 1e-6),
            "less_equal" => ParameterFilterRuleFactory.CreateLessOrEqualRule(r.ParamId, r.NumInternal.GetValueOrDefault(), 1e-6),
            _ => throw new InvalidOperationException($"bad double op '{r.Op}'"),
        },
        _ => throw new InvalidOperationException($"unsupported storage {r.Storage}"),
    };

    /// <summary>
    /// How many elements in the view would this rule match right now. An instance-parameter match count is a
    /// direct instance count; for a type parameter the matching types are found first and every instance of
    /// a matching type in the view is counted.
    /// </summary>
    private static int MatchCount(Document doc, View view, BuiltInCategory bic, Rule rule)
    {
        try
        {
            var filter = new ElementParameterFilter(BuildRule(rule));
            if (!rule.IsTypeParam)
            {
                // A collector scoped to the view counts only elements in that view.
                return new FilteredElementCollector(doc, view.Id)
                    .OfCategory(bic).WhereElementIsNotElementType()
                    .WherePasses(filter).GetElementCount();
            }

            // Element types belong to no view, so matching types are collected document-wide, and
            // only instances in the view are then counted against them.
            var types = new HashSet<long>(new FilteredElementCollector(doc)
                .OfCategory(bic).WhereElementIsElementType()
                .WherePasses(filter).Select(t => t.Id.Value));
            // When no type matches, the count returns 0 without walking the view's instances.
            if (types.Count == 0) return 0;

            var n = 0;
            foreach (var e in new FilteredElementCollector(doc, view.Id)
                .OfCategory(bic).WhereElementIsNotElementType())
            {
                if (types.Contains(e.GetTypeId().Value)) n++;
            }
            return n;
        }
        catch
        {
            // Any failure in building the rule or collecting elements lands here as -1.
            return -1; // unknown — don't block a preview on a count we can't make
        }
    }

    private static string UniqueName(Document doc, string name)
    {
        // The set is case-insensitive, so "Walls" is taken when "WALLS" exists, and the suffix
        // starts at "(2)".
        var taken = new FilteredElementCollector(doc).OfClass(typeof(FilterElement))
            .Cast<FilterElement>().Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        for (var n = 2; n < 1000; n++)
        {
            var candidate = $"{name} ({n})";
            if (!taken.Contains(candidate)) return candidate;
        }
        // This is reached only when "(2)" through "(999)" are all taken. It keeps the name, " ("
        // and the first eight hex digits of the GUID, never more than 200 characters. For "Walls"
        // that is "Walls (" plus eight hex digits.
        return $"{name} ({Guid.NewGuid():N})"[..Math.Min(name.Length + 10, 200)];
    }

    /// <summary>The built-in solid-fill pattern id, or null when the document has none (the override still
    /// applies a projection/cut LINE colour; the fill is just what makes the element colour in solid).</summary>
    private static ElementId? SolidFillId(Document doc)
    {
        // This returns the first solid fill pattern the collector yields, or null when there is
        // none.
        var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill == true);
        return solid?.Id;
    }

    private static OverrideGraphicSettings ColorOverride(Autodesk.Revit.DB.Color color, ElementId? solidFill)
    {
        var ogs = new OverrideGraphicSettings();
        ogs.SetProjectionLineColor(color);
        ogs.SetCutLineColor(color);
        // Without a solid fill only the line colours are set, which shows as a coloured outline.
        if (solidFill is not null)
        {
            ogs.SetSurfaceForegroundPatternId(solidFill);
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetCutForegroundPatternId(solidFill);
            ogs.SetCutForegroundPatternColor(color);
        }
        return ogs;
    }

    // ---- nested types ------------------------------------------------------

    /// <summary>A decoded, already-validated filter rule. Carried from preview to apply so they agree.</summary>
    public readonly record struct Rule(
        ElementId ParamId,
        StorageType Storage,
        string Op,
        string RawValue,
        int? IntValue,
        double? NumInternal,
        bool IsTypeParam);
}
