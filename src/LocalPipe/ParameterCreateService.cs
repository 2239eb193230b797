using System.Globalization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
///     <c>create_project_parameter</c> / <c>create_global_parameter</c> — routed through the plugin because
///     bindable project parameters need the Revit API's binding objects (a shared-parameter definition over a
///     CategorySet).
///
///     A new project parameter is defined in a temporary shared-parameter file (group "Dralelor"), bound to the
///     given categories under the Data group, and the user's own shared-parameter file setting is restored
///     afterwards. A global parameter whose name already exists is refused rather than edited.
/// </summary>
static class ParameterCreateService
{
    // ─── Preview (dry run) ────────────────────────────────────────

    /// <summary>What the 'create the project parameter' card should show. Generic text, no live ids.</summary>
    public static (bool Resolves, string Blocker, CategorySet Cats, List<string> Unknown) PreviewProjectParameter(
        Application app, Document doc, string name, IReadOnlyList<string> categories, bool typeParam)
    {
        // Unresolved or unbindable names go to unknown rather than failing, so only an entirely
        // empty set blocks the create.
        var cats = BuildCategorySet(app, doc, categories, out var unknown);
        if (cats.IsEmpty)
            return (false, "None of the categories " + string.Join(", ", categories) + " are known/bindable.",
                cats, unknown);
        var scope = typeParam ? "type" : "instance";
        var skipped = unknown.Count > 0 ? $" ({unknown.Count} unknown categories skipped)" : "";
        return (true, $"Create the {scope} project parameter ‘{name}’ on {cats.Size} categor(ies){skipped}.",
            cats, unknown);
    }

    // ─── Project parameter ────────────────────────────────────────

    public static Dictionary<string, object?> ApplyCreateProjectParameter(
        Application app, Document doc, string name, string type, CategorySet cats, bool typeParam,
        IReadOnlyList<string> unknown, Guid? explicitGuid = null)
    {
        var spec = ResolveSpec(type);
        // An explicit GUID wins; otherwise ParameterPlan.DeriveGuid supplies one from the name and
        // the spec's type id.
        var guid = explicitGuid ?? ParameterPlan.DeriveGuid(name, spec.TypeId);

        // Captured before the temp file replaces it, so the finally block restores the user's
        // setting even when defining or binding throws.
        var previousFile = app.SharedParametersFilename;
        // Stays null if the temp file was never made, so cleanup then deletes nothing.
        string? tempFile = null;
        try
        {
            var defFile = UseDralelorSharedFile(app, out tempFile);
            // The temp file starts empty, so the group is normally created here; the lookup only
            // covers an existing group.
            var group = defFile.Groups["Dralelor"] ?? defFile.Groups.Create("Dralelor");
            if (group.Definitions.Create(new ExternalDefinitionCreationOptions(name, spec) { GUID = guid })
                    is not ExternalDefinition def)
                throw new InvalidOperationException($"Could not define shared parameter '{name}'.");

            Binding binding = typeParam ? app.Create.NewTypeBinding(cats) : app.Create.NewInstanceBinding(cats);
            // A false return becomes an exception, so a parameter that didn't bind is never
            // reported as created.
            if (!doc.ParameterBindings.Insert(def, binding, GroupTypeId.Data))
                throw new InvalidOperationException(
                    $"Could not bind parameter '{name}' to the given categories.");

            // Read back by GUID, not by name, so a different parameter with the same name can't be
            // returned.
            var elem = SharedParameterElement.Lookup(doc, guid)
                       ?? throw new InvalidOperationException(
                           $"Parameter '{name}' bound but its element could not be read back.");

            return new()
            {
                ["changed"] = 1,
                ["alreadyExisted"] = false,
                ["parameterId"] = elem.Id.Value,
                ["guid"] = guid.ToString(),
                ["parameter"] = name,
                ["scope"] = typeParam ? "type" : "instance",
                ["boundCategories"] = cats.Size,
                ["unknownCategories"] = unknown,
            };
        }
        finally
        {
            // Restored before the temp file is deleted, so the application is not left pointing at
            // the deleted file.
            app.SharedParametersFilename = previousFile;
            if (tempFile != null)
                try
                {
                    // Delete failures are swallowed so cleanup never replaces the create's own
                    // result or exception.
                    File.Delete(tempFile);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
        }
    }

    // ─── Existing-parameter facts (the confirm gate's answer) ─────

    internal sealed record ExistingParameter(string Kind, long Id, string? Guid, ParameterPlan.Facts Facts);

    /// <summary>
    ///     The named project or shared parameter's facts; null when nothing by that name.
    ///     A PROJECT-INSERTED shared parameter (created by us or by anyone on a shared definition) appears on
    ///     ParameterBindings under a SharedParameterElement that shares the binding's Id — so it classifies as
    ///     Kind "shared" with its GUID, never as "project".
    /// </summary>
    internal static ExistingParameter? FindExistingProject(Document doc, string name)
    {
        // The first binding whose name matches case-insensitively wins, so 'Width' finds 'width'.
        var it = doc.ParameterBindings.ForwardIterator();
        while (it.MoveNext())
        {
            if (it.Key is not InternalDefinition d
                || !string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) continue;

            var binding = it.Current as ElementBinding;
            // When the definition's Id resolves to a SharedParameterElement, the parameter is
            // reported as shared with its GUID.
            var sharedElement = doc.GetElement(d.Id) as SharedParameterElement;
            // A binding that isn't an ElementBinding yields an empty category list, not null.
            var cats = binding?.Categories.Cast<Category>().Select(CategoryKey).ToList() ?? [];
            return new ExistingParameter(
                Kind: sharedElement is not null ? "shared" : "project",
                Id: d.Id.Value,
                Guid: sharedElement?.GuidValue.ToString(),
                Facts: new ParameterPlan.Facts(
                    SpecTypeId: d.GetDataType().TypeId,
                    Group: d.GetGroupTypeId().TypeId,
                    Categories: cats,
                    TypeParam: binding is TypeBinding,
                    Value: null,
                    Formula: null));
        }

        return null;
    }

    /// <summary>The facts the caller's request, as sent, would produce.</summary>
    internal static ParameterPlan.Facts WantedProjectFacts(string type, CategorySet cats, bool typeParam) =>
        new(ResolveSpec(type).TypeId, GroupTypeId.Data.TypeId,
            cats.Cast<Category>().Select(CategoryKey).ToList(), typeParam, null, null);

    /// <summary>The category's built-in enum name — no language-dependent label.</summary>
    private static string CategoryKey(Category c) => c.BuiltInCategory.ToString();

    /// <summary>The named global parameter and its facts, or null when it doesn't exist.</summary>
    internal static ExistingParameter? FindExistingGlobal(Document doc, string name)
    {
        // A document that disallows global parameters reports that none exists instead of
        // throwing.
        if (!GlobalParametersManager.AreGlobalParametersAllowed(doc)) return null;
        var id = GlobalParametersManager.FindByName(doc, name);
        if (id == ElementId.InvalidElementId) return null;
        var gp = (GlobalParameter)doc.GetElement(id);
        var def = (Definition)gp.GetDefinition();
        return new ExistingParameter("global", gp.Id.Value, null, new ParameterPlan.Facts(
            SpecTypeId: def.GetDataType().TypeId,
            Group: null, Categories: null, TypeParam: false,
            Value: ExistingGlobalValue(gp),
            Formula: gp.GetFormula()));
    }

    /// <summary>
    /// Integers widen to long, matching the long NormalisedGlobalValue returns, so existing and
    /// wanted values compare as the same type.
    /// </summary>
    private static object? ExistingGlobalValue(GlobalParameter gp) => gp.GetValue() switch
    {
        DoubleParameterValue d => d.Value,
        IntegerParameterValue i => (long)i.Value,
        StringParameterValue s => s.Value,
        ElementIdParameterValue e => e.Value.Value,
        _ => null
    };

    /// <summary>What the caller's create_global_parameter request resolves to, normalised for facts comparison.</summary>
    internal static ParameterPlan.Facts WantedGlobalFacts(Document doc, string existingSpecTypeId, string type, string? formula,
        string? value, ForgeTypeId? unit = null) =>
        new(SpecTypeId: ResolveSpec(type).TypeId, Group: null, Categories: null, TypeParam: false,
            Value: value is null ? null : NormalisedGlobalValue(doc, new(existingSpecTypeId), value, unit),
            Formula: string.IsNullOrWhiteSpace(formula) ? null : formula);

    /// <summary>
    /// Parses by the same rules as SetGlobalValue, so the wanted value compares against what would
    /// actually be stored. The spec passed in is the existing parameter's, not the requested one.
    /// </summary>
    private static object NormalisedGlobalValue(Document doc, ForgeTypeId spec, string value, ForgeTypeId? unit = null)
    {
        if (spec == SpecTypeId.String.Text) return value;
        if (spec == SpecTypeId.Boolean.YesNo)
        {
            var v = value.Trim();
            // Trimmed "1", "true" or "yes", or anything bool.TryParse reads as true, gives 1; any
            // other text gives 0 rather than an error.
            return ((v is "1" or "true" or "yes") || (bool.TryParse(value, out var b) && b)) ? 1L : 0L;
        }

        if (spec == SpecTypeId.Int.Integer)
        {
            // Invariant culture: "1,000" and values outside the int range are refused.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv))
                throw new InvalidOperationException($"'{value}' is not an integer.");
            return (long)iv;
        }

        // NumberStyles.Any with invariant culture takes "1e3" and "3,000.5"; the comma is a group
        // separator, so "3,5" reads as 35.
        if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var dv))
            throw new InvalidOperationException($"'{value}' is not a numeric value.");
        return ToInternal(doc, spec, dv, unit);
    }

    // ─── Global parameter ──────────────────────────────────────────

    /// A numeric global takes its VALUE in INTERNAL units, but the caller naturally writes "3000" thinking mm.
    /// A caller-supplied unit token wins OUTRIGHT (it was already validated against the spec by
    /// ResolveGlobalUnits). Otherwise the value is read in the document's display unit for the spec, and
    /// stored as-is when the document has no format options for it.
    private static double ToInternal(Document doc, ForgeTypeId spec, double displayValue, ForgeTypeId? givenUnit = null)
    {
        // An explicit caller unit always wins.
        if (givenUnit != null)
            return UnitUtils.ConvertToInternalUnits(displayValue, givenUnit);
        try
        {
            // The document's display unit for the spec. For example, 3000 for a length shown in
            // millimetres becomes 3000 / 304.8 ≈ 9.8425 internal feet.
            var unit = doc.GetUnits().GetFormatOptions(spec).GetUnitTypeId();
            if (unit is not null && !unit.Empty())
                return UnitUtils.ConvertToInternalUnits(displayValue, unit);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException
                                       or InvalidOperationException)
        {
            // No format options for this spec — store the value as-is.
        }

        // Reached when there is no display unit or no format options; the number is stored
        // unconverted.
        return displayValue;
    }

    private static DefinitionFile UseDralelorSharedFile(Application app, out string path)
    {
        // A fresh name on every call, so leftover files or parallel runs never collide.
        path = Path.Combine(Path.GetTempPath(), $"dralelor-shared-params-{Guid.NewGuid():N}.txt");
        // The file must exist before it can be opened as the shared-parameter file.
        File.WriteAllText(path, "");
        app.SharedParametersFilename = path;
        return app.OpenSharedParameterFile()
               ?? throw new InvalidOperationException("Could not open the plugin shared-parameter file.");
    }

    public static Dictionary<string, object?> ApplyCreateGlobalParameter(
        Document doc, string name, string type, string? formula, string? value, ForgeTypeId? unit = null)
    {
        var gpAllowed = GlobalParametersManager.AreGlobalParametersAllowed(doc);
        if (!gpAllowed)
            throw new InvalidOperationException("Global parameters aren't allowed in this document.");

        // An existing name is refused, never edited.
        if (GlobalParametersManager.FindByName(doc, name) != ElementId.InvalidElementId)
            throw new InvalidOperationException($"Global parameter '{name}' already exists.");

        var spec = ResolveSpec(type);
        var gp = GlobalParameter.Create(doc, name, spec);

        string setMode;
        // A formula takes precedence; when one is given, value is not applied.
        if (!string.IsNullOrWhiteSpace(formula))
        {
            gp.SetFormula(formula);
            setMode = "formula";
        }
        else if (value != null)
        {
            SetGlobalValue(doc, gp, spec, value, unit);
            setMode = "value";
        }
        else
        {
            // Neither a formula nor a value was given, so the parameter keeps its default value.
            setMode = "created";
        }

        return new()
        {
            ["changed"] = 1,
            ["alreadyExisted"] = false,
            ["parameterId"] = gp.Id.Value,
            ["name"] = name,
            ["set"] = setMode,
            ["formula"] = formula,
            ["value"] = value,
        };
    }

    /// <summary>
    /// Must stay in step with NormalisedGlobalValue, or facts comparison would disagree with what
    /// is stored.
    /// </summary>
    private static void SetGlobalValue(Document doc, GlobalParameter gp, ForgeTypeId spec, string value, ForgeTypeId? unit = null)
    {
        if (spec == SpecTypeId.String.Text)
        {
            gp.SetValue(new StringParameterValue(value));
            return;
        }

        if (spec == SpecTypeId.Boolean.YesNo)
        {
            var v = value.Trim();
            var on = v is "1" or "true" or "yes" || (bool.TryParse(value, out var b) && b);
            gp.SetValue(new IntegerParameterValue(on ? 1 : 0));
            return;
        }

        if (spec == SpecTypeId.Int.Integer)
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv))
            {
                gp.SetValue(new IntegerParameterValue(iv));
                return;
            }

            throw new InvalidOperationException($"'{value}' is not an integer.");
        }

        if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var dv))
        {
            gp.SetValue(new DoubleParameterValue(ToInternal(doc, spec, dv, unit)));
            return;
        }

        throw new InvalidOperationException(
            $"'{value}' is not a numeric value for global parameter '{((Definition)gp.GetDefinition()).Name}'.");
    }

    private static ForgeTypeId ResolveSpec(string? type)
    {
        // A null type means text, and tokens are trimmed and case-insensitive. Keep this list in
        // step with ParameterTypePlan.ValidTypes.
        return type?.Trim().ToLowerInvariant() switch
        {
            null or "text" => SpecTypeId.String.Text,
            "length" => SpecTypeId.Length,
            "area" => SpecTypeId.Area,
            "volume" => SpecTypeId.Volume,
            "angle" => SpecTypeId.Angle,
            "number" => SpecTypeId.Number,
            "integer" or "int" => SpecTypeId.Int.Integer,
            "bool" or "boolean" or "yesno" => SpecTypeId.Boolean.YesNo,
            "currency" => SpecTypeId.Currency,
            _ => throw new ArgumentException($"Unknown parameter type '{type}'.", nameof(type)),
        };
    }

    /// <summary>
    ///     A global's optional DISPLAY unit ('mm', 'm', 'deg', …) → unit-type id, for the value conversion. Validated
    ///     against the spec by UnitUtils — wrong dimension (e.g. 'psi' on a length) is refused here, not silently
    ///     converted. Null when none given; never stored as a document unit setting, so the document's unit
    ///     formatting stays untouched.
    /// </summary>
    internal static ForgeTypeId? ResolveGlobalUnits(string name, string type, string? units)
    {
        // With no unit, ToInternal falls back to the document's display unit.
        if (units is null) return null;
        var u = BenchQueryService.ResolveUnit(units);
        var spec = ResolveSpec(type);
        // A unit-less type given any unit is refused, and the refusal then lists no valid tokens.
        if (!ParameterTypePlan.TakesUnits(type) || !UnitUtils.IsValidUnit(spec, u))
            throw PredicateRefusal.UnitSpecMismatch(name, spec.TypeId, units,
                ParameterTypePlan.TakesUnits(type) ? BenchQueryService.ValidTokens(spec) : []);
        return u;
    }

    /// <summary>
    ///     Category NAMES → a CategorySet of bindable categories, resolved through BenchQueryService.ResolveCategory.
    ///     Names that don't resolve, or whose category doesn't allow bound parameters, are reported back as
    ///     unknown, not fatal.
    /// </summary>
    private static CategorySet BuildCategorySet(Application app, Document doc,
        IEnumerable<string> categoryNames, out List<string> unknown)
    {
        var set = app.Create.NewCategorySet();
        unknown = [];
        foreach (var raw in categoryNames)
        {
            var bic = BenchQueryService.ResolveCategory(raw);
            var cat = bic.HasValue ? Category.GetCategory(doc, bic.Value) : null;
            // Categories that exist but don't allow bound parameters are reported as unknown along
            // with unresolved names.
            if (cat is not null && cat.AllowsBoundParameters)
            {
                set.Insert(cat);
                continue;
            }

            unknown.Add(raw);
        }

        return set;
    }
}
