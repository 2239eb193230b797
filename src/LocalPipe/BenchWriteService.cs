/*
 * Static write service for a Revit document: parameter sets, sheet numbers and names, moves,
 * deletes that also take the elements a host owns, and rebuilding an assembly's shop-drawing sheet
 * from a reference assembly. Most actions come as a preview that measures what would change and an
 * apply that makes the change and returns a result dictionary. Previews that probe Revit do the
 * work inside a transaction or sub-transaction that is rolled back afterwards. The apply methods
 * change the document directly, so they need a transaction already open around them. Value reading
 * (InterpretDouble, EchoValue, SetParamValue) is shared by the preview and apply paths, so both
 * read a value the same way.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using Trace = System.Diagnostics.Trace;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The plugin's own small write actions: parameter sets, sheet identity
/// and renames, moves, deletes with their owned dependents, and assembly
/// shop-drawing reproduction. Each one reports what changed.
/// </summary>
internal static class BenchWriteService
{
    /// <summary>
    /// Millimetres per foot; Revit stores lengths in feet, so 304.8 mm of input becomes 1.0 ft of
    /// internal offset.
    /// </summary>
    private const double MmPerFt = 304.8;

    // Clearance kept past the assembly's members when fitting a section's crop.
    private const double CropMarginFt = 0.25;

    // A numeric value reads in the parameter's display unit, or in the
    // unit named explicitly; Internal is what Revit stores.
    internal readonly record struct ValueInterpretation(
        double Display, double Internal, string Unit);

    /// <summary>
    /// Turns a value into the number shown to the user and the number Revit stores. Without named
    /// units, "1000" on a parameter displayed in millimetres gives Display 1000 and Internal about
    /// 3.2808 (feet). Returns null only when the text fails to parse as a number.
    /// </summary>
    private static ValueInterpretation? InterpretDouble(Parameter p, string value,
                                                        SetParamUnitsPlan.Units? named = null)
    {
        // When units are named, u.Number is used and the value string is ignored entirely.
        if (named is { } u)
        {
            var forge = BenchQueryService.ResolveUnit(u.Token);
            string displayUnit;
            // If Revit has no label for the resolved unit, the raw token the caller typed is used
            // as the label.
            try { displayUnit = LabelUtils.GetLabelForUnit(forge); }
            catch { displayUnit = u.Token; }
            return new ValueInterpretation(u.Number,
                UnitUtils.ConvertToInternalUnits(u.Number, forge), displayUnit);
        }

        // The number is read with the invariant culture, so a point is always the decimal
        // separator. A null result makes EchoValue throw and makes SetParamValue return false.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var display))
            return null;
        // Stays null for a parameter that reports no unit; the value is then stored exactly as
        // typed.
        ForgeTypeId? unit = null;
        // A throw from GetUnitTypeId is swallowed, so that case also falls through to the unitless
        // branch with the "none" label.
        try { unit = p.GetUnitTypeId(); } catch { }
        // The "none" label tells EchoValue to print the bare number with no internal figure.
        if (unit is null)
            return new ValueInterpretation(display, display, "none");

        double internalValue;
        // If the conversion throws, the displayed number is stored unconverted, so Internal equals
        // Display.
        try { internalValue = UnitUtils.ConvertToInternalUnits(display, unit); }
        catch { internalValue = display; }
        string label;
        // "internal" marks a unit that converted but has no readable label.
        try { label = LabelUtils.GetLabelForUnit(unit); }
        catch { label = "internal"; }
        return new ValueInterpretation(display, internalValue, label);
    }

    /// <summary>
    /// Checks each target for the parameter and returns the writable ids, a one-line detail, how
    /// many elements the write reaches once type instances are counted, and how many targets carry
    /// the parameter at all. Example: 5 ids with one deleted element and one read-only parameter
    /// give 3 writable, Targeted 4, and "(2 skipped ...)".
    /// </summary>
    public static (List<ElementId> Ids, string Detail, int AffectedCount, int Targeted)
        PreviewSetParameterOnIds(Document doc, IReadOnlyList<ElementId> targetIds,
                                 string parameter, string value, string scope,
                                 SetParamUnitsPlan.Units? named = null)
    {
        var writable = new List<ElementId>();
        var found = 0; // a target carries the parameter, whether or not it is writable
        Parameter? valueSample = null;
        foreach (var id in targetIds)
        {
            // Ids that no longer resolve count as skipped but not as found.
            if (doc.GetElement(id) is not { } target)
                continue;
            var p = BenchQueryService.ResolveParam(target, parameter);
            if (p is null)
                continue;
            found++;
            // A read-only parameter still counts in found, so the caller can tell "missing" from
            // "locked" by comparing Targeted with the writable count.
            if (p.IsReadOnly)
                continue;
            writable.Add(id);
            // Only the first writable parameter is used to render the value; later targets are not
            // echoed separately.
            valueSample ??= p;
        }

        // EchoValue throws ArgumentException for a non-numeric value on a numeric parameter, and
        // that exception leaves this preview unhandled.
        var echo = valueSample is null
            ? $"'{value}'" // nothing there to read an interpretation from
            : EchoValue(doc, valueSample, parameter, value, named);
        // Skipped is taken against the full target list, so it covers missing elements as well as
        // missing or read-only parameters.
        var skipped = targetIds.Count - writable.Count;
        var gone = skipped > 0
            ? $" ({skipped} skipped: '{parameter}' missing or read-only)"
            : "";
        // A write to a type lands on every instance of it, so the preview says how many.
        var affected = ScopeTargets(doc, writable);
        // The returned id list holds only writable targets, so an apply given these ids never
        // meets a read-only one here.
        return (writable,
            $"Set '{parameter}' = {echo} on {writable.Count} {scope}{gone}{TypeParamScope.Clause(affected)}.",
            TypeParamScope.AffectedCount(affected),
            found);
    }

    /// <summary>What a value would store, for the preview and refusal text.</summary>
    private static string EchoValue(Document doc, Parameter p, string parameter, string value,
                                    SetParamUnitsPlan.Units? named = null)
    {
        // Doubles are echoed with both the displayed and stored number, for example "1000 <unit
        // label> (3.2808 internal)", the internal value rounded to 4 places.
        if (p.StorageType == StorageType.Double)
        {
            // Interpretation is rerun here with the same named units, so the echo matches what
            // SetParamValue will store.
            var interpreted = InterpretDouble(p, value, named);
            // A null interpretation means the text did not parse; the throw becomes a BadValue
            // failure in PreviewSetParameters.
            if (interpreted is not { } v)
                throw new ArgumentException(
                    $"Value '{value}' is not a number, but '{parameter}' is a numeric parameter.");
            // The label is the unit the value was read in.
            return v.Unit == "none"
                ? $"{v.Display}"
                : $"{v.Display} {v.Unit} ({Math.Round(v.Internal, 4)} internal)";
        }

        // Integers are parsed first, then Yes/No parameters are held to the values YesNoValue
        // accepts, and finally Revit's own display string for the value is looked up by a
        // rolled-back trial.
        if (p.StorageType == StorageType.Integer)
        {
            // A non-integer refuses here before any trial transaction is opened.
            if (!int.TryParse(value, out var n))
                throw new ArgumentException(
                    $"Value '{value}' is not an integer, but '{parameter}' is an Integer parameter.");
            // A Yes/No checkbox only accepts 0/1.
            if (IsYesNo(p) && YesNoValue.Parse(value) is null)
                throw new ArgumentException(YesNoValue.Refusal(parameter, value));
            // The trial value string comes from a set that is always rolled back.
            return ParamValueEcho.Integer(n, TrialValueString(doc, p, n,
                                          !WriteGate.WritesLocked(WriteGate.Current())));
        }

        // Strings and element-id values are echoed as typed; names are not resolved to elements in
        // the preview text.
        return $"'{value}'";
    }

    /// <summary>
    /// Checks a batch of parameter entries on one element and returns its failures, a detail line,
    /// and the affected count. The per-entry checks run first; the Revit trial runs only when every
    /// entry passed them and writes are not locked.
    /// </summary>
    public static (IReadOnlyList<SetParamsPlan.Failure> Failures, string Detail, int AffectedCount)
        PreviewSetParameters(Document doc, Element el, IReadOnlyList<SetParamsPlan.Entry> entries,
                             string elementLabel)
    {
        // One failure per entry at most from the pre-check; NotFound, ReadOnly and BadValue are
        // the kinds used here.
        var failures = new List<SetParamsPlan.Failure>();
        var lines = new List<string>();
        // Entries are checked independently, so a failure on one does not stop the rest from being
        // checked.
        foreach (var (name, value) in entries)
        {
            var p = BenchQueryService.ResolveParam(el, name);
            if (p is null)
            {
                failures.Add(new SetParamsPlan.Failure(
                    name, SetParamsPlan.FailureKind.NotFound,
                    "is not a parameter of this element"));
                continue;
            }
            if (p.IsReadOnly)
            {
                failures.Add(new SetParamsPlan.Failure(
                    name, SetParamsPlan.FailureKind.ReadOnly, "is read-only"));
                continue;
            }
            // EchoValue is called without named units, so numeric entries here are always read in
            // the parameter's display unit.
            try { lines.Add($"'{name}' = {EchoValue(doc, p, name, value)}"); }
            catch (ArgumentException ex)
            {
                failures.Add(new SetParamsPlan.Failure(
                    name, SetParamsPlan.FailureKind.BadValue, ex.Message));
            }
        }

        // Revit can still refuse a batch the pre-check passed, so run it once
        // against a rolled-back transaction and report any refusal instead of
        // a full-success detail.
        if (failures.Count == 0 && !WriteGate.WritesLocked(WriteGate.Current()))
            failures.AddRange(TrialSetParameters(doc, el, entries));

        // Counting instances lets the detail warn that setting a type parameter changes every
        // placed element of that type.
        var affected = ScopeTargets(doc, new[] { el.Id });
        // With any failure, the summary replaces the success line, and the per-entry echoes
        // already built are discarded.
        var detail = failures.Count > 0
            ? SetParamsPlan.FailureSummary(elementLabel, entries.Count, failures)
            : $"Set {entries.Count} parameter(s) on {elementLabel}: " +
              $"{string.Join("; ", lines)}" +
              $"{TypeParamScope.Clause(affected)}.";
        // Failures from the trial are included, so a non-empty list means the apply would be
        // refused.
        return (failures, detail, TypeParamScope.AffectedCount(affected));
    }

    /// <summary>
    /// Sets the whole batch inside a sub-transaction or transaction that is
    /// always rolled back, and returns every entry Revit refused.
    /// </summary>
    private static List<SetParamsPlan.Failure> TrialSetParameters(
        Document doc, Element el, IReadOnlyList<SetParamsPlan.Entry> entries)
    {
        // Collected by the local SetAll below, which appends to this list from inside the trial
        // transaction.
        var failures = new List<SetParamsPlan.Failure>();

        // Sets the entries in order on the live element, so a later entry sees the values earlier
        // ones wrote during the trial.
        void SetAll()
        {
            foreach (var (name, value) in entries)
            {
                // Parameters are resolved again inside the trial rather than reused from the
                // pre-check.
                var trial = BenchQueryService.ResolveParam(el, name);
                try
                {
                    // A missing parameter and a Set that returns false are both reported as a
                    // Revit refusal of the value.
                    if (trial is null || !SetParamValue(trial, value))
                    {
                        failures.Add(new SetParamsPlan.Failure(
                            name, SetParamsPlan.FailureKind.BadValue,
                            $"was refused by Revit for value '{value}'"));
                    }
                }
                catch (Exception ex) when (ex is ArgumentException
                    or Autodesk.Revit.Exceptions.ArgumentException
                    or Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // Only argument and invalid-operation exceptions become failures; any other
                    // exception passes through after the rollback in the finally block.
                    failures.Add(new SetParamsPlan.Failure(
                        name, SetParamsPlan.FailureKind.BadValue, ex.Message));
                }
            }
        }

        // A Transaction cannot start while one is open, so inside an existing transaction a
        // SubTransaction is used; otherwise a full Transaction is opened.
        if (doc.IsModifiable)
        {
            using var sub = new SubTransaction(doc);
            sub.Start();
            // The rollback sits in finally so the trial leaves no change even when SetAll throws.
            try { SetAll(); }
            finally { sub.RollBack(); }
            return failures;
        }

        // Used only when no transaction is open; it is rolled back just like the sub-transaction.
        using var t = new Transaction(doc, "Dralelor: Preview parameters");
        t.Start();
        try { SetAll(); }
        finally { t.RollBack(); }
        return failures;
    }

    /// <summary>
    /// Apply set_params' entries to one element. Re-resolves the element and
    /// re-reads each parameter's live writability rather than trusting the
    /// preview; refuses with InvalidOperationException rather than
    /// half-applying.
    /// </summary>
    public static Dictionary<string, object?> ApplySetParameters(
        Document doc, ElementId id, IReadOnlyList<SetParamsPlan.Entry> entries)
    {
        // The element is looked up again because it may have been deleted since the preview.
        var el = doc.GetElement(id)
                 ?? throw new InvalidOperationException($"write_set_params: element {id.Value} no longer exists; nothing was set.");

        var outcomes = new List<Dictionary<string, object?>>();
        // Counts entries whose stored value actually differs afterwards, not entries Revit
        // accepted.
        var succeeded = 0;
        foreach (var (name, value) in entries)
        {
            var p = BenchQueryService.ResolveParam(el, name);
            // This can throw after earlier entries in the batch were already set, so the caller's
            // transaction has to be rolled back on this exception for "nothing was set" to hold.
            if (p is null || p.IsReadOnly)
            {
                throw new InvalidOperationException(
                    $"write_set_params: '{name}' is no longer writable on element {id.Value}; nothing was set.");
            }

            // Read before the set so a write of the value already stored is reported as unchanged.
            var before = StoredValue(p);
            // A false return from Revit aborts the whole batch with the same rollback requirement
            // as above.
            if (!SetParamValue(p, value))
            {
                throw new InvalidOperationException(
                    $"write_set_params: Revit refused '{name}' = '{value}' on element {id.Value}; nothing was set.");
            }

            // Boxed values from StoredValue compare by value; doubles compare exactly, so any
            // conversion difference counts as a change.
            var changed = !Equals(before, StoredValue(p));
            if (changed)
                succeeded++;
            // The interpretation is recomputed only to report the display/internal/unit figures;
            // strings, integers and ids report nulls.
            var interp = p.StorageType == StorageType.Double
                ? InterpretDouble(p, value)
                : null;
            // A row is added for every entry, changed or not.
            outcomes.Add(SetParamsPlan.AppliedRow(
                name, changed,
                interp?.Display, interp?.Internal,
                interp?.Unit));
        }

        // The payload carries the element id, the changed count and one row per entry.
        return SetParamsPlan.AppliedPayload(id.Value, succeeded, outcomes);
    }

    /// <summary>
    /// Refuse a scoped write that would land on a different Revit object
    /// than its id names — the whole batch, one bad id costs nothing else.
    /// </summary>
    internal static void RequireScope(Document doc, IReadOnlyList<ElementId> ids, string scope)
    {
        // Each id is paired with whether it resolves to an ElementType; TypeScopePlan decides
        // which ones do not fit the requested scope.
        var (extra, targetedType) = TypeScopePlan.Mismatched(
            scope, ids.Select(id => (id.Value, doc.GetElement(id) is ElementType)));
        // Any mismatch throws for the whole batch, so none of the ids is written.
        if (extra.Count > 0)
            throw PredicateRefusal.ScopeMismatch(scope, extra, targetedType);
    }

    /// <summary>
    /// The per-type write-back rows: of the given ids, every one that is an
    /// ElementType, with its family name and how many placed elements share it.
    /// </summary>
    internal static List<Dictionary<string, object?>> TypeWriteRows(
        Document doc, IReadOnlyList<ElementId> ids)
    {
        // ScopeTargets gives TypeName and Instances only for ElementTypes, so the filter below
        // keeps types alone.
        var targets = ScopeTargets(doc, ids);
        // Instances is non-null on every type target, which is why the null-forgiving read is
        // taken.
        return targets
            .Where(t => t.TypeName is not null)
            .Select(t => TypeScopePlan.TypeWriteRow(
                t.Id, t.TypeName ?? "",
                (doc.GetElement(new ElementId(t.Id)) as ElementType)?.FamilyName ?? "",
                t.Instances!.Value))
            .ToList();
    }

    /// <summary>
    /// The ids a write actually lands on, each resolved once: a type with
    /// its placed-instance count, and otherwise the element itself.
    /// </summary>
    private static List<TypeParamScope.Target> ScopeTargets(Document doc, IReadOnlyList<ElementId> ids)
    {
        // Resolves which ids are types so one collector pass can count instances for all of them.
        var types = ids.Select(id => doc.GetElement(id)).OfType<ElementType>().ToList();
        Dictionary<long, int>? instancesByType = null;
        // The document-wide scan is skipped entirely when no id is a type.
        if (types.Count > 0)
        {
            var typeIds = types.Select(t => t.Id.Value).ToHashSet();
            // Groups every non-type element by its type id, keeping only the requested types; a
            // type with 3 placed walls maps to 3.
            instancesByType = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Select(e => e.GetTypeId().Value)
                .Where(typeIds.Contains)
                .GroupBy(t => t)
                .ToDictionary(g => g.Key, g => g.Count());
        }
        // Types with no placed instances are missing from the dictionary and report 0; non-type
        // ids get null name and count.
        return ids.Select(id => doc.GetElement(id) is not ElementType t
                ? new TypeParamScope.Target(id.Value, null, null)
                : new TypeParamScope.Target(id.Value, t.Name,
                                            instancesByType!.GetValueOrDefault(id.Value)))
            .ToList();
    }

    /// <summary>
    /// The display string an integer value would have, read from a set
    /// that is always rolled back; null when the trial is not allowed or
    /// Revit refuses it.
    /// </summary>
    private static string? TrialValueString(Document doc, Parameter p, int value, bool allowTrial)
    {
        // When the value is already stored, its display string is read directly and no trial is
        // needed.
        if (p.AsInteger() == value)
            return p.AsValueString();
        // With writes locked no transaction may be opened, so the echo goes without a display
        // string.
        if (!allowTrial)
            return null;
        try
        {
            // Same choice as the batch trial: a sub-transaction inside an open transaction,
            // otherwise a full one, both always rolled back.
            if (doc.IsModifiable)
            {
                using var sub = new SubTransaction(doc);
                sub.Start();
                // The display string is read before the rollback in finally undoes the set.
                try { return p.Set(value) ? p.AsValueString() : null; }
                finally { sub.RollBack(); }
            }

            using var t = new Transaction(doc, "Dralelor: Preview value");
            t.Start();
            try { return p.Set(value) ? p.AsValueString() : null; }
            finally { t.RollBack(); }
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return null;
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Refuse a named unit that the parameter's spec on any target cannot take.
    /// </summary>
    internal static void CheckSetParamUnits(Document doc, IReadOnlyList<ElementId> targetIds,
                                            string parameter, string units)
    {
        // The named unit is resolved once and checked against every target's parameter.
        var unit = BenchQueryService.ResolveUnit(units);
        foreach (var id in targetIds)
        {
            var p = doc.GetElement(id) is { } el ? BenchQueryService.ResolveParam(el, parameter) : null;
            // Targets without the parameter are skipped here; the preview reports them as skipped.
            if (p is null)
                continue;
            var spec = p.Definition?.GetDataType();
            var hasSpec = spec is not null && !spec.Empty();
            // Refuses a non-double parameter, one with no data type, a non-measurable spec, or a
            // spec that does not take this unit; the first such target throws.
            if (p.StorageType != StorageType.Double || !hasSpec
                || !UnitUtils.IsMeasurableSpec(spec!) || !UnitUtils.IsValidUnit(spec!, unit))
            {
                // The refusal lists the unit tokens the spec does accept, or an empty list when
                // there is no spec to ask.
                throw PredicateRefusal.UnitSpecMismatch(parameter, hasSpec ? spec!.TypeId : null, units,
                    hasSpec ? BenchQueryService.ValidTokens(spec!) : new List<string>());
            }
        }
    }

    public static Dictionary<string, object?> ApplySetParameter(
        Document doc, IReadOnlyList<ElementId> ids, string parameter, string value,
        SetParamUnitsPlan.Units? named = null)
    {
        // One entry per id, kept in id order, recording whether the set succeeded and the stored
        // value before and after.
        var sets = new List<NoOpWrites.ParamSet>();
        // Filled from the first double parameter only, for the result's value fields.
        ValueInterpretation? interpreted = null;
        foreach (var id in ids)
        {
            var p = doc.GetElement(id) is { } el ? BenchQueryService.ResolveParam(el, parameter) : null;
            // Missing or read-only targets are recorded as failed sets with no values and do not
            // stop the loop.
            if (p is null || p.IsReadOnly)
            {
                sets.Add(new NoOpWrites.ParamSet(id.Value, false, null, null));
                continue;
            }
            // Interpretation here uses the first writable double target's display unit, or the
            // named units when given.
            if (p.StorageType == StorageType.Double && interpreted is null)
                interpreted = InterpretDouble(p, value, named);
            var before = StoredValue(p);
            // Named units are passed through, so every target gets the converted value, not the
            // raw string.
            var ok = SetParamValue(p, value, named);
            // The after-value is read only when Revit accepted the set; a refusal keeps null.
            sets.Add(new NoOpWrites.ParamSet(id.Value, ok, before, ok ? StoredValue(p) : null));
        }

        // NoOpWrites.Tally splits the sets into changed ids, unchanged ids and a skipped count.
        var (changed, unchanged, skipped) = NoOpWrites.Tally(sets);
        var result = new Dictionary<string, object?>
        {
            ["changed"] = changed.Count,
            ["unchanged"] = unchanged.Count,
            ["skipped"] = skipped,
            ["changedIds"] = changed,
            ["unchangedIds"] = unchanged,
        };
        // The value fields appear only when at least one writable target held a double.
        if (interpreted is { } v)
        {
            result["valueDisplay"] = v.Display;
            // The internal value is rounded to 6 places for the report only; the stored value is
            // not rounded.
            result["valueInternal"] = Math.Round(v.Internal, 6);
            result["valueUnit"] = v.Unit;
        }
        return result;
    }

    /// <summary>
    /// A Yes/No parameter is an Integer-stored parameter whose data type is the Boolean Yes/No
    /// spec.
    /// </summary>
    internal static bool IsYesNo(Parameter p) =>
        p.StorageType == StorageType.Integer
        && p.Definition?.GetDataType() is { } spec
        && spec == SpecTypeId.Boolean.YesNo;

    /// <summary>
    /// Returns a value that compares with Equals: strings, ints, doubles, and element ids as their
    /// long value.
    /// </summary>
    private static object? StoredValue(Parameter p) => p.StorageType switch
    {
        StorageType.String => p.AsString(),
        StorageType.Integer => p.AsInteger(),
        StorageType.Double => p.AsDouble(),
        StorageType.ElementId => p.AsElementId().Value,
        _ => null,
    };

    /// <summary>
    /// Writes a string value according to the parameter's storage type and returns Revit's result;
    /// false when the text does not parse.
    /// </summary>
    private static bool SetParamValue(Parameter p, string value, SetParamUnitsPlan.Units? named = null) =>
        p.StorageType switch
        {
            StorageType.String => p.Set(value),
            StorageType.Integer => int.TryParse(value, out var n)
                                   && (!IsYesNo(p) || YesNoValue.IsValid(n))
                                   && p.Set(n),
            StorageType.Double => InterpretDouble(p, value, named) is { } v && p.Set(v.Internal),
            StorageType.ElementId => SetElementIdParam(p, value),
            _ => false,
        };

    /// <summary>
    /// An element-id value is "none"/-1, a numeric id, or a name that
    /// exactly one element (or else one type) the parameter accepts carries.
    /// </summary>
    private static bool SetElementIdParam(Parameter p, string value)
    {
        // "none" (any case) or "-1" clears the parameter to the invalid element id.
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase) || value == "-1")
            return p.Set(ElementId.InvalidElementId);
        // Any other integer is set as an id directly; whether it is acceptable is left to Revit's
        // Set.
        if (long.TryParse(value, out var raw))
            return p.Set(new ElementId(raw));

        // Name lookup needs the owning document; a parameter without an element fails.
        var doc = p.Element?.Document;
        if (doc is null)
            return false;
        // Non-type elements whose name matches, ignoring case, are tried first.
        var candidates = new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .Where(e => string.Equals(e.Name, value, StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Id)
            .ToList();
        // Types are searched only when no instance has that name, so an instance name wins over a
        // type name.
        if (candidates.Count == 0)
        {
            candidates = new FilteredElementCollector(doc).WhereElementIsElementType()
                .Where(e => string.Equals(e.Name, value, StringComparison.OrdinalIgnoreCase))
                .Select(e => e.Id)
                .ToList();
        }

        // Kept so an ambiguous match can be undone.
        var original = p.AsElementId();
        // Each candidate is actually set in turn; the ones Revit accepts are those valid for this
        // parameter.
        var accepted = candidates.Where(id => p.Set(id)).ToList();
        // Exactly one acceptable candidate is a success, and it is the one the parameter holds.
        if (accepted.Count == 1)
            return true;
        if (accepted.Count > 1)
        {
            // Two or more acceptable matches restore the original value and refuse with a logged
            // warning.
            p.Set(original);
            Trace.TraceWarning($"[Dralelor.Write] '{value}' matches {accepted.Count} elements this parameter accepts " +
                               "— refusing rather than choosing one. Pass an element id.");
        }
        // No candidates, or none accepted, also returns false.
        return false;
    }

    /// <summary>
    /// Every sheet's id, name and number, used for the number-conflict check.
    /// </summary>
    public static List<SheetIdentityPlan.SheetRow> SheetRows(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Select(s => new SheetIdentityPlan.SheetRow(s.Id.Value, s.Name, s.SheetNumber))
            .ToList();

    /// <summary>
    /// Set a sheet's number and/or name; a number another sheet already
    /// holds is refused before anything changes.
    /// </summary>
    public static Dictionary<string, object?> ApplySheetIdentity(
        Document doc, ElementId sheetId, string? name, string? number)
    {
        // The id must still resolve to a sheet.
        var sheet = doc.GetElement(sheetId) as ViewSheet
                    ?? throw new InvalidOperationException($"Sheet {sheetId.Value} no longer exists.");
        // Captured before any change so the result can report the previous identity.
        var before = (Name: sheet.Name, Number: sheet.SheetNumber);

        // The number is touched only when it differs, compared case-sensitively.
        if (number is not null && !string.Equals(sheet.SheetNumber, number, StringComparison.Ordinal))
        {
            // Another sheet holding the number refuses here, before the name below is touched, so
            // a refusal leaves the sheet unchanged.
            if (SheetIdentityPlan.NumberHolder(SheetRows(doc), sheetId.Value, number) is { } holder)
                throw new InvalidOperationException(SheetIdentityPlan.TakenSummary(number, holder));
            sheet.SheetNumber = number;
        }
        if (name is not null && !string.Equals(sheet.Name, name, StringComparison.Ordinal))
            sheet.Name = name;

        // Changed is 1 when either field ends up different from before, otherwise 0.
        var changed = before.Name != sheet.Name || before.Number != sheet.SheetNumber;
        return new Dictionary<string, object?>
        {
            ["changed"] = changed ? 1 : 0,
            ["sheetId"] = sheetId.Value,
            ["sheetName"] = sheet.Name,
            ["sheetNumber"] = sheet.SheetNumber,
            ["previous"] = new Dictionary<string, object?>
            {
                ["sheetName"] = before.Name,
                ["sheetNumber"] = before.Number,
            },
        };
    }

    public static (List<ElementId> Ids, string Detail) PreviewRenameSheets(
        Document doc, string fromName, string toName)
    {
        // Matches the old name exactly and case-sensitively.
        var ids = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Where(s => s.Name == fromName)
            .Select(s => s.Id)
            .ToList();
        return (ids, $"Rename {ids.Count} sheet(s) named '{fromName}' to '{toName}'.");
    }

    public static Dictionary<string, object?> ApplyRenameSheets(
        Document doc, IReadOnlyList<ElementId> ids, string toName)
    {
        var changed = 0;
        foreach (var id in ids)
        {
            // Ids that no longer resolve to a sheet are skipped silently.
            if (doc.GetElement(id) is not ViewSheet sheet)
                continue;
            var before = sheet.Name;
            // The name is set even when it already equals toName; NameChanged below decides
            // whether that counts.
            sheet.Name = toName;
            // A sheet already named toName does not raise the count.
            if (NameChanged(before, sheet.Name))
                changed++;
        }
        return new Dictionary<string, object?> { ["changed"] = changed };
    }

    internal static bool NameChanged(string before, string after) =>
        !string.Equals(before, after, StringComparison.Ordinal);

    public static (List<ElementId> Ids, int MovingCount, string Detail) PreviewMoveOnIds(
        Document doc, IReadOnlyList<ElementId> targetIds,
        double dxMm, double dyMm, double dzMm, string scope)
    {
        // Ids that still resolve; missing ones drop out of the move.
        var found = new List<ElementId>();
        var moving = 0;
        foreach (var id in targetIds)
        {
            if (doc.GetElement(id) is not { } el)
                continue;
            found.Add(id);
            // Groups and assemblies add their nested members, so one group of 4 walls counts 4.
            moving += CountMoveTargets(doc, el);
        }

        // Example: one 4-wall group plus one beam gives found 2 and moving 5, so the text adds "(5
        // incl. group/assembly members)".
        var members = moving > found.Count ? $" ({moving} incl. group/assembly members)" : "";
        // MovingCount is never below the number of found elements.
        return (found, Math.Max(moving, found.Count),
            $"Move {found.Count} {scope}{members} by ({dxMm}, {dyMm}, {dzMm}) mm.");
    }

    /// <summary>How many elements move with this one: a group's or assembly's members, nested.</summary>
    private static int CountMoveTargets(Document doc, Element el)
    {
        // A group counts its members recursively instead of itself.
        if (el is Group group)
            return CountMembers(doc, group.GetMemberIds());
        if (el is AssemblyInstance assembly)
            return CountMembers(doc, assembly.GetMemberIds());
        return 1;
    }

    /// <summary>
    /// Sums members recursively; an unresolved member counts as 1.
    /// </summary>
    private static int CountMembers(Document doc, ICollection<ElementId> memberIds)
    {
        var count = 0;
        foreach (var id in memberIds)
            count += doc.GetElement(id) is { } member ? CountMoveTargets(doc, member) : 1;
        // An empty group or assembly still counts as one moving element.
        return Math.Max(1, count);
    }

    public static Dictionary<string, object?> ApplyMoveOnIds(
        Document doc, IReadOnlyList<ElementId> ids, double dxMm, double dyMm, double dzMm)
    {
        // Millimetres to feet per axis; 304.8 mm in x gives a delta of (1, 0, 0) ft.
        var delta = new XYZ(dxMm / MmPerFt, dyMm / MmPerFt, dzMm / MmPerFt);
        var moved = new List<long>();
        var skipped = 0;
        foreach (var id in ids)
        {
            try
            {
                // Each id is moved separately, so one refusal does not stop the others.
                ElementTransformUtils.MoveElement(doc, id, delta);
                moved.Add(id.Value);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Revit errors for an id are counted as skipped; other exceptions propagate.
                skipped++;
            }
        }

        // deltaFt reports the offset in Revit's internal feet.
        return new Dictionary<string, object?>
        {
            ["moved"] = moved.Count,
            ["skipped"] = skipped,
            ["deltaFt"] = new[] { delta.X, delta.Y, delta.Z },
            ["changedIds"] = moved,
        };
    }

    /// <summary>
    /// The host's SyncId and every element naming it as owner, with the owner reference each one
    /// carries.
    /// </summary>
    private readonly record struct OwnerRefRead(string? SyncId, List<DeleteOwned.Member> Members);

    /// <summary>
    /// The deleting host's ownership inputs: its SyncId and every element
    /// that names it as owner, with the owner reference each one carries.
    /// </summary>
    private static OwnerRefRead OwnerRefCandidates(Document doc, Element host)
    {
        // The host's SyncId is what owned elements point at.
        var syncId = SharedParameterHelper.ReadSyncId(host);
        if (string.IsNullOrEmpty(syncId))
            return new OwnerRefRead(null, new List<DeleteOwned.Member>()); // no carrier: empty, sure
        // Each member's owner reference is read so DeleteOwned can check it against the host.
        var members = SharedParameterHelper.WithOwnerRef(doc, syncId!)
            .Select(e => new DeleteOwned.Member(e.Id.Value,
                                                SharedParameterHelper.ReadOwnerRef(e)))
            .ToList();
        return new OwnerRefRead(syncId, members);
    }

    /// <summary>
    /// The first-order estimate used when the exact rolled-back delete
    /// cannot run: the host's own dependents, extended one level through
    /// each owned carrier's dependents.
    /// </summary>
    private static (List<long> First, List<long> Owned) FirstOrderEstimate(
        Document doc, Element host, OwnerRefRead candidates)
    {
        // Revit's list of the host's direct dependents, standing in for the trial delete's report.
        var reported = host.GetDependentElements(null).Select(i => i.Value).ToList();
        // Owned elements are derived from the same inputs the exact path uses, with this list in
        // place of the deleted set.
        var owned = DeleteOwned.Owned(host.Id.Value, candidates.SyncId, candidates.Members, reported);
        // Only one level is followed: dependents of owned carriers are added, but not their
        // carriers in turn.
        foreach (var id in owned)
        {
            if (doc.GetElement(new ElementId(id)) is { } carrier)
                reported.AddRange(carrier.GetDependentElements(null).Select(i => i.Value));
        }
        // The list may hold duplicates; callers deduplicate it.
        return (reported, owned);
    }

    private static DeleteScope.Fact DependentFact(Document doc, long id)
    {
        // A missing element gives a fact with no category, name or level.
        if (doc.GetElement(new ElementId(id)) is not { } e)
            return new DeleteScope.Fact(null, null, null);
        var cat = e.Category;
        // BuiltInCategory.INVALID and a missing category both give a null built-in name.
        var bicName = cat?.BuiltInCategory is { } bic
                      && bic != BuiltInCategory.INVALID
            ? bic.ToString()
            : null;
        return new DeleteScope.Fact(bicName, cat?.Name,
                                    BenchQueryService.GetLevelName(doc, e));
    }

    /// <summary>
    /// Classifies owned elements by origin and by how many carriers share each SyncId, so the
    /// report can tell which ones a person added.
    /// </summary>
    internal static DeleteOwned.HumanOnly OwnedHumanOnly(Document doc, IReadOnlyCollection<long> owned)
    {
        // No owned elements means nothing to classify, so the default split is returned.
        if (owned.Count == 0)
            return default;
        // How many distinct carriers hold each SyncId, from one carrier scan.
        var census = HostFramingReader.Carriers(doc)
            .GroupBy(c => c.SyncId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(c => c.Id).Distinct().Count(), StringComparer.Ordinal);
        // Owned ids that no longer resolve are left out of the split.
        var members = owned
            .Select(id => doc.GetElement(new ElementId(id)))
            .Where(e => e is not null)
            .Select(e => {
                var syncId = SharedParameterHelper.ReadSyncId(e!);
                return new DeleteOwned.Identity(
                    e!.Id.Value, syncId, SharedParameterHelper.ReadOrigin(e!),
                    syncId is not null && census.TryGetValue(syncId, out var n) ? n : 0);
            });
        // The split compares each member's recorded origin with the document's current origin.
        return DeleteOwned.Split(members, SharedParameterHelper.CurrentOrigin(doc));
    }

    /// <summary>
    /// The other elements that carry the same SyncId as the given one,
    /// deduplicated and in id order.
    /// </summary>
    internal static List<long> SyncIdSharedWith(Document doc, long elementId)
    {
        // A missing element or one without a SyncId shares with nothing.
        if (doc.GetElement(new ElementId(elementId)) is not { } e)
            return new List<long>();
        var syncId = SharedParameterHelper.ReadSyncId(e);
        if (string.IsNullOrEmpty(syncId))
            return new List<long>();
        // The SyncId is checked again with ordinal comparison, then the element itself is removed,
        // and ids are deduplicated and sorted.
        return SharedParameterHelper.WithSyncId(doc, syncId!)
            .Where(c => c.Id.Value != elementId
                        && string.Equals(SharedParameterHelper.ReadSyncId(c), syncId, StringComparison.Ordinal))
            .Select(c => c.Id.Value)
            .Distinct()
            .OrderBy(v => v)
            .ToList();
    }

    /// <summary>
    /// For each framing type the plugin stamped (a family's ids expand to
    /// its types), its live instances and the cleanup decision on them.
    /// </summary>
    internal static List<FramingTypeCleanup.Decision> FramingTypeDecisions(
        Document doc, IEnumerable<long> targetIds)
    {
        // One decision per stamped framing type among the targets.
        var decisions = new List<FramingTypeCleanup.Decision>();
        // A family id expands to itself plus all its type ids; other ids stay as they are.
        var expanded = targetIds.SelectMany(id =>
            doc.GetElement(new ElementId(id)) is Family family
                ? family.GetFamilySymbolIds().Select(s => s.Value).Prepend(id)
                : new[] { id });
        // Distinct keeps a type named both directly and through its family from being decided
        // twice.
        foreach (var id in expanded.Distinct())
        {
            // The family id itself is dropped here, since only FamilySymbols are decided.
            if (doc.GetElement(new ElementId(id)) is not FamilySymbol type)
                continue;
            var stamp = AgentProvenance.ReadStamps(type).Stamp;
            // Types without a framing_type stamp are left alone.
            if (stamp is not { Kind: "framing_type" })
                continue;
            // Every placed instance of the type, each flagged by whether it is currently
            // agent-made.
            var live = new FilteredElementCollector(doc)
                .WherePasses(new FamilyInstanceFilter(doc, type.Id))
                .Select(e => new FramingTypeCleanup.Instance(
                    e.Id.Value, AgentProvenance.ReadNow(e).IsAgent))
                .ToList();
            decisions.Add(FramingTypeCleanup.Decide(id, live));
        }
        return decisions;
    }

    /// <summary>
    /// Report the measured consequences of deleting one element. When
    /// <paramref name="skipTrial"/> is set, or Revit refuses the rolled-back
    /// trial delete, the first-order estimate stands in and the result is
    /// marked as not exact.
    /// </summary>
    public static Dictionary<string, object?> PreviewDelete(
        Document doc, long elementId, bool skipTrial = false)
    {
        // The preview refuses an id that no longer resolves.
        var id = new ElementId(elementId);
        if (doc.GetElement(id) is not { } e)
            throw new ArgumentException($"No element with id {elementId}.");
        var catName = e.Category?.Name;
        var name = e.Name;
        // Ownership inputs are read before the trial, because the host is gone inside the trial
        // delete.
        var candidates = OwnerRefCandidates(doc, e);

        var rollbackReported = new List<long>();
        // Assigned on every path below before it is read.
        List<long> ownedReported;

        // Set only once the trial runs to completion.
        var exact = false;
        if (skipTrial)
        {
            (rollbackReported, ownedReported) = FirstOrderEstimate(doc, e, candidates);
        }
        else
        {
        // A Transaction cannot start while another is open; Revit's refusal lands in the
        // ApplicationException handler below.
        try
        {
            using (var t = new Transaction(doc, "Dralelor: preview delete (rolled back)"))
            {
                t.Start();
                // Document.Delete returns the ids it removed, the host included.
                var reported = doc.Delete(id).Select(i => i.Value).ToList();
                // Owned elements that survive the host's delete are deleted
                // too, inside the same rolled-back transaction.
                var ownedNow = DeleteOwned.Owned(
                    elementId, candidates.SyncId, candidates.Members, reported);
                // Owned elements are worked out against what the host's delete really removed.
                ownedReported = ownedNow;
                rollbackReported.AddRange(reported);
                // Owned elements still present after the host's delete are the ones to delete
                // next.
                var survivors = ownedNow
                    .Where(idv => doc.GetElement(new ElementId(idv)) is not null)
                    .Select(idv => new ElementId(idv))
                    .ToList();
                // Their removal and its cascade are added to the same report.
                if (survivors.Count > 0)
                    rollbackReported.AddRange(doc.Delete(survivors).Select(i => i.Value));
                // Nothing from the trial stays in the document.
                t.RollBack();
            }
            exact = true;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Revit will not open a delete transaction here; the preview
            // falls back to the first-order estimate rather than refusing.
            (rollbackReported, ownedReported) = FirstOrderEstimate(doc, e, candidates);
        }
        }

        // Dependents outside the target and its owned set.
        var owned = new HashSet<long>(ownedReported);
        // Dependents leave out the host and its owned elements and are deduplicated.
        var first = rollbackReported.Where(v => v != elementId && !owned.Contains(v))
                                    .Distinct().ToList();
        var splitOwned = OwnedHumanOnly(doc, ownedReported);
        // The dependent list is cut to 50 ids; dependentCount and dependentsTruncated give the
        // full size.
        return new Dictionary<string, object?>
        {
            ["id"] = elementId,
            ["category"] = catName,
            ["name"] = name,
            ["dependentCount"] = first.Count,
            ["dependents"] = first.Take(50).ToList(),
            ["dependentsTruncated"] = DeleteScope.Truncated(first.Count),
            ["owned"] = DeleteOwned.Group(ownedReported, splitOwned),
            ["level"] = BenchQueryService.GetLevelName(doc, e),
            ["byCategory"] = DeleteScope.ByCategory(first.Select(v => DependentFact(doc, v))),
            // Exact = the rolled-back trial's own report; otherwise the
            // first-order estimate.
            ["exact"] = exact,
            ["summary"] = DeleteOwned.Summary(
                $"Delete {catName} '{name}' ({elementId}) " +
                $"and {first.Count} dependent element(s)" + (exact ? "." : " (estimate)."),
                ownedReported.Count, splitOwned.Total),
        };
    }

    /// <summary>
    /// Deletes the host, then its owned elements that survived; owned is the id list from the
    /// preview and may be null.
    /// </summary>
    public static Dictionary<string, object?> ApplyDelete(
        Document doc, long elementId, IReadOnlyCollection<long>? owned = null)
    {
        // Document.Delete returns every element actually removed, including
        // dependents the preview can only guess at.
        var deleted = new HashSet<long>(doc.Delete(new ElementId(elementId)).Select(i => i.Value));
        // Owned elements that survived the host's delete go with it.
        var survivors = (owned ?? Array.Empty<long>())
            .Where(v => !deleted.Contains(v) && doc.GetElement(new ElementId(v)) is not null)
            .Select(v => new ElementId(v)).ToList();
        if (survivors.Count > 0)
            deleted.UnionWith(doc.Delete(survivors).Select(i => i.Value));
        // The count covers the host, everything Revit cascaded, and the owned survivors.
        return new Dictionary<string, object?> { ["deletedCount"] = deleted.Count };
    }

    internal static DeleteSetPlan.Preview PreviewDeleteSet(
        Document doc, IReadOnlyList<long> targets, bool skipTrial)
    {
        // Used to keep explicit targets out of the dependents list.
        var targetSet = targets.ToHashSet();
        // Keyed by target id, so the target list must hold no duplicates.
        var candidates = targets.ToDictionary(id => id, id => OwnerRefCandidates(doc, doc.GetElement(new ElementId(id))));

        var rollbackReported = new List<long>();
        Dictionary<long, List<long>>? ownedBy = null;
        var exact = false;
        if (!skipTrial)
        {
        try
        {
            using var t = new Transaction(doc, "Dralelor: preview delete set (rolled back)");
            t.Start();
            // All targets are deleted in one call, so Revit resolves shared dependents once.
            var reported = doc.Delete(targets.Select(id => new ElementId(id)).ToList())
                .Select(i => i.Value).ToList();
            // Each target's owned elements are worked out against everything the delete took,
            // targets included.
            ownedBy = OwnedPerTarget(
                candidates, reported.Concat(targets));
            // Added only after ownership succeeded, which is why the handler clears it on failure.
            rollbackReported.AddRange(reported);
            // Owned elements that survive the targets' delete are deleted
            // too, inside the same rolled-back transaction.
            var survivors = DeleteSetPlan.OwnedUnion(ownedBy.Values, targets)
                .Where(id => doc.GetElement(new ElementId(id)) is not null)
                .Select(id => new ElementId(id)).ToList();
            // Surviving owned elements are deleted inside the same rolled-back transaction.
            if (survivors.Count > 0)
                rollbackReported.AddRange(doc.Delete(survivors).Select(i => i.Value));
            // Everything from the trial is undone.
            t.RollBack();
            exact = true;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Revit refused the trial delete; the first-order estimate
            // stands in, starting from an empty report.
            rollbackReported.Clear();
            // The estimate fills rollbackReported in place and returns the owned map.
            ownedBy = FirstOrderSet(doc, targets, candidates, rollbackReported);
        }
        }
        else
        {
            // Same estimate when the trial is skipped on request.
            ownedBy = FirstOrderSet(doc, targets, candidates, rollbackReported);
        }

        // Dependents outside the whole owned set and outside the explicit
        // target set.
        var firstOwned = DeleteSetPlan.OwnedUnion(ownedBy.Values, targets);
        // Owned elements are excluded from the dependents the same way explicit targets are.
        var ownedSet = firstOwned.ToHashSet();
        // Dependents are what the delete takes beyond the targets and their owned elements,
        // deduplicated.
        var first = rollbackReported.Where(v => !targetSet.Contains(v) && !ownedSet.Contains(v))
                                    .Distinct().ToList();
        // Built from the same targets, owned union and dependents the apply step uses.
        return new DeleteSetPlan.Preview(
            targets,
            targets.Select(id => {
                // A target without an entry is reported with no owned elements.
                var owned = ownedBy.TryGetValue(id, out var o) ? o : new List<long>();
                // SyncId-sharing ids are looked up only for targets that own something.
                return new DeleteSetPlan.Host(
                    id, owned,
                    owned.Count > 0 ? SyncIdSharedWith(doc, id) : new List<long>(),
                    OwnedHumanOnly(doc, owned));
            })
                      .ToList(),
            firstOwned,
            OwnedHumanOnlyIds(doc, firstOwned),
            first,
            DeleteScope.ByCategory(first.Select(v => DependentFact(doc, v))),
            exact);
    }

    /// <summary>
    /// Applies DeleteOwned.Owned per target; the taken sequence is materialized once for each
    /// target.
    /// </summary>
    private static Dictionary<long, List<long>> OwnedPerTarget(
        IReadOnlyDictionary<long, OwnerRefRead> reads, IEnumerable<long> taken) =>
        reads.ToDictionary(kv => kv.Key,
            kv => DeleteOwned.Owned(kv.Key, kv.Value.SyncId, kv.Value.Members, taken.ToList()));

    /// <summary>
    /// Appends each target's direct dependents, then one level of owned carriers' dependents, into
    /// the caller's list.
    /// </summary>
    private static Dictionary<long, List<long>> FirstOrderSet(
        Document doc, IReadOnlyList<long> targets, IReadOnlyDictionary<long, OwnerRefRead> reads, List<long> deleted)
    {
        foreach (var id in targets)
            deleted.AddRange(doc.GetElement(new ElementId(id)).GetDependentElements(null).Select(i => i.Value));
        // Owned is worked out against those dependents plus the targets themselves.
        var ownedBy = OwnedPerTarget(reads, deleted.Concat(targets));
        foreach (var id in DeleteSetPlan.OwnedUnion(ownedBy.Values, targets))
        {
            if (doc.GetElement(new ElementId(id)) is { } carrier)
                deleted.AddRange(carrier.GetDependentElements(null).Select(i => i.Value));
        }
        return ownedBy;
    }

    /// <summary>
    /// Owned ids not classed as STALE against the document's current origin, sorted ascending.
    /// </summary>
    internal static List<long> OwnedHumanOnlyIds(Document doc, IReadOnlyCollection<long> owned)
    {
        if (owned.Count == 0)
            return new List<long>();
        var expected = SharedParameterHelper.CurrentOrigin(doc);
        // Same carrier census as OwnedHumanOnly: distinct carriers per SyncId.
        var census = HostFramingReader.Carriers(doc)
            .GroupBy(c => c.SyncId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(c => c.Id).Distinct().Count(), StringComparer.Ordinal);
        return owned
            .Select(id => doc.GetElement(new ElementId(id)))
            .Where(e => e is not null)
            .Select(e => {
                var syncId = SharedParameterHelper.ReadSyncId(e!);
                return new DeleteOwned.Identity(
                    e!.Id.Value, syncId, SharedParameterHelper.ReadOrigin(e!),
                    syncId is not null && census.TryGetValue(syncId, out var n) ? n : 0);
            })
            .Where(m => DeleteOwned.ClassOf(m, expected) != "STALE")
            .Select(m => m.Id)
            .OrderBy(v => v)
            .ToList();
    }

    /// <summary>
    /// Deletes all targets in one call, then any owned ids that survived it.
    /// </summary>
    internal static Dictionary<string, object?> ApplyDeleteSet(
        Document doc, IReadOnlyCollection<long> targets, IReadOnlyCollection<long> owned)
    {
        var deleted = new HashSet<long>(doc.Delete(
            targets.Select(id => new ElementId(id)).ToList()).Select(i => i.Value));
        // Owned ids already removed or no longer present are skipped.
        var survivors = owned
            .Where(v => !deleted.Contains(v) && doc.GetElement(new ElementId(v)) is not null)
            .Select(v => new ElementId(v)).ToList();
        if (survivors.Count > 0)
            deleted.UnionWith(doc.Delete(survivors).Select(i => i.Value));
        // Targets, cascaded dependents and owned survivors together.
        return new Dictionary<string, object?> { ["deletedCount"] = deleted.Count };
    }

    /// <summary>
    /// Axis-aligned corners of the union of an assembly's member bounding
    /// boxes, each transformed to model space. Null when no member has
    /// geometry, so the caller keeps the crop box the views came with.
    /// </summary>
    private static List<XYZ>? AssemblyModelCorners(Document doc, AssemblyInstance a)
    {
        // Seeded with the extreme values so the first corner sets both bounds.
        var (minX, minY, minZ) = (double.MaxValue, double.MaxValue, double.MaxValue);
        var (maxX, maxY, maxZ) = (double.MinValue, double.MinValue, double.MinValue);
        var any = false;
        // Members with no bounding box are skipped.
        foreach (var id in a.GetMemberIds())
        {
            var local = doc.GetElement(id)?.get_BoundingBox(null);
            if (local is null) continue;
            var transform = local.Transform;
            // Each box is given in its own frame, so all 8 corners go through its transform before
            // the axis-aligned union in model space is taken.
            foreach (var cx in new[] { local.Min.X, local.Max.X })
            foreach (var cy in new[] { local.Min.Y, local.Max.Y })
            foreach (var cz in new[] { local.Min.Z, local.Max.Z })
            {
                var c = transform.OfPoint(new XYZ(cx, cy, cz));
                any = true;
                minX = Math.Min(minX, c.X); maxX = Math.Max(maxX, c.X);
                minY = Math.Min(minY, c.Y); maxY = Math.Max(maxY, c.Y);
                minZ = Math.Min(minZ, c.Z); maxZ = Math.Max(maxZ, c.Z);
            }
        }
        // No member had a box, so no corners; FitCropToCorners then leaves the crop unchanged.
        if (!any) return null;
        // The 8 corners of the model-space union box, for projection into each view's crop frame.
        return
        [
            new XYZ(minX, minY, minZ), new XYZ(minX, minY, maxZ),
            new XYZ(minX, maxY, minZ), new XYZ(minX, maxY, maxZ),
            new XYZ(maxX, minY, minZ), new XYZ(maxX, minY, maxZ),
            new XYZ(maxX, maxY, minZ), new XYZ(maxX, maxY, maxZ),
        ];
    }

    /// <summary>
    /// Fit a view's crop box to the corners' projection in the crop's own
    /// frame, with <paramref name="marginFt"/> of clearance; the crop's Z
    /// extents are left unchanged. Returns a short diagnostic string.
    /// </summary>
    private static string FitCropToCorners(View view, List<XYZ>? corners, double marginFt)
    {
        // "nullbox" reports that no corners were available and the crop was not changed.
        if (corners is null)
            return "nullbox";
        try
        {
            var box = view.CropBox;
            // The inverse maps model points into the crop box's own frame.
            var inverse = box.Transform.Inverse;
            var (minX, minY) = (double.MaxValue, double.MaxValue);
            var (maxX, maxY) = (double.MinValue, double.MinValue);
            foreach (var c in corners)
            {
                var lp = inverse.OfPoint(c);
                minX = Math.Min(minX, lp.X); maxX = Math.Max(maxX, lp.X);
                minY = Math.Min(minY, lp.Y); maxY = Math.Max(maxY, lp.Y);
            }
            // Only X and Y are fitted, widened by the margin on each side; Z keeps the view's
            // depth.
            box.Min = new XYZ(minX - marginFt, minY - marginFt, box.Min.Z);
            box.Max = new XYZ(maxX + marginFt, maxY + marginFt, box.Max.Z);
            // Cropping is switched on and the crop boundary hidden before the fitted box is set on
            // the view.
            view.CropBoxActive = true;
            view.CropBoxVisible = false;
            view.CropBox = box;
            // Diagnostic of the fitted size before the margin, in feet; a 4 by 10.5 ft span gives
            // "w4.00xh10.50".
            return $"w{(maxX - minX):F2}xh{(maxY - minY):F2}";
        }
        catch (Exception e)
        {
            // Any exception is reported as "threw:" and its type name instead of escaping.
            return "threw:" + e.GetType().Name;
        }
    }

    /// <summary>
    /// Copy a reference schedule's fields over a newly created one: fields
    /// matched by name with their column widths and hidden flags, and the
    /// itemized flag.
    /// </summary>
    private static void CopyScheduleFormat(ViewSchedule dst, ViewSchedule src)
    {
        try
        {
            var srcDef = src.Definition;
            var dstDef = dst.Definition;

            // Column widths/visibility by field name; on duplicate names the
            // first match wins.
            var srcWidths = new List<(string Name, double Width, bool Hidden)>();
            // Source fields are recorded in their order, which is the order they are added back.
            for (var i = 0; i < srcDef.GetFieldCount(); i++)
            {
                var f = srcDef.GetField(i);
                srcWidths.Add((f.GetName(), f.GridColumnWidth, f.IsHidden));
            }

            // Strip the default definition's sort groups and fields first.
            for (var i = dstDef.GetSortGroupFieldCount() - 1; i >= 0; i--)
            {
                try { dstDef.RemoveSortGroupField(i); } catch { }
            }
            // The order is copied to a list before removing, since removal changes it.
            foreach (var fid in dstDef.GetFieldOrder().ToList())
            {
                try { dstDef.RemoveField(fid); } catch { }
            }

            // The first schedulable field with a given name wins; unnamed fields are ignored.
            var available = new Dictionary<string, SchedulableField>(StringComparer.Ordinal);
            foreach (var sf in dstDef.GetSchedulableFields())
            {
                var name = sf.GetName(dst.Document);
                if (!string.IsNullOrEmpty(name) && !available.ContainsKey(name))
                    available[name] = sf;
            }
            // Source fields with no same-named schedulable field on the new schedule are skipped.
            foreach (var (fieldName, width, hidden) in srcWidths)
            {
                if (!available.TryGetValue(fieldName, out var sf))
                    continue;
                var added = dstDef.AddField(sf);
                // Width and hidden are set one by one, so a refusal of either keeps the added
                // field.
                try { added.GridColumnWidth = width; } catch { }
                try { added.IsHidden = hidden; } catch { }
            }

            // Itemized follows the source.
            dstDef.IsItemized = srcDef.IsItemized;
        }
        catch
        {
            // A schedule that cannot be copied keeps its default format.
        }
    }

    public static Dictionary<string, object?> ReproduceAssemblyShopDrawing(
        Document doc, long targetId, long referenceId)
    {
        // The target must be an assembly instance.
        if (doc.GetElement(new ElementId(targetId)) is not AssemblyInstance target)
            throw new ArgumentException($"No target AssemblyInstance {targetId}.");
        // The reference's sheet layout: sheet, titleblock, viewports and schedules.
        var referenceLayout = BenchQueryService.AssemblySheetLayout(doc, referenceId);
        if (referenceLayout["sheet"] is null)
            throw new ArgumentException($"Reference assembly {referenceId} has no sheet to mirror.");

        var titleblock = referenceLayout["titleblock"] as Dictionary<string, object?>
                         ?? throw new ArgumentException("Reference sheet has no titleblock to copy.");
        // The new sheet uses the same titleblock type as the reference sheet.
        var titleblockTypeId = new ElementId(Convert.ToInt64(titleblock["typeId"]));

        // Viewport centre and scale by view name, case-insensitive; a missing scale defaults to 24
        // and a repeated name keeps the last.
        var headerText = new Dictionary<string, (double X, double Y, int Scale)>(StringComparer.OrdinalIgnoreCase);
        var referenceView = new Dictionary<string, View>(StringComparer.OrdinalIgnoreCase);
        foreach (var vp in (List<Dictionary<string, object?>>)referenceLayout["viewports"]!)
        {
            var name = (string)vp["name"]! ?? "";
            headerText[name] = (
                Convert.ToDouble(vp["centerX"]), Convert.ToDouble(vp["centerY"]),
                Convert.ToInt32(vp["scale"] ?? 24));
            // Reference views still in the document supply detail level and display style.
            if (doc.GetElement(new ElementId(Convert.ToInt64(vp["viewId"]))) is View v)
                referenceView[name] = v;
        }
        var referenceSchedulePoint = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);
        var referenceSchedule = new Dictionary<string, ViewSchedule>(StringComparer.OrdinalIgnoreCase);
        // Schedule placement points by name, plus the reference schedule to copy format from.
        foreach (var s in (List<Dictionary<string, object?>>)referenceLayout["schedules"]!)
        {
            var name = (string)s["name"]! ?? "";
            referenceSchedulePoint[name] = (Convert.ToDouble(s["pointX"]), Convert.ToDouble(s["pointY"]));
            if (doc.GetElement(new ElementId(Convert.ToInt64(s["scheduleId"]))) is ViewSchedule sch)
                referenceSchedule[name] = sch;
        }

        // Views and schedules are matched to the reference's by role name.
        var items = CreateAssemblyViews(doc, target);
        var views = items.Views;
        var schedules = items.Schedules;
        var cropDiag = items.CropDiag;

        // Scale, detail level and display style are copied by role name; each setting some view
        // types refuse is skipped.
        foreach (var (view, name) in views)
        {
            if (headerText.TryGetValue(name, out var ht))
            {
                try { view.Scale = ht.Scale; } catch { /* unsupported for this view type */ }
            }
            if (referenceView.TryGetValue(name, out var rv))
            {
                try { view.DetailLevel = rv.DetailLevel; } catch { }
                try { view.DisplayStyle = rv.DisplayStyle; } catch { }
            }
        }
        // Schedules with a same-named reference take its fields, widths and itemization.
        foreach (var (sc, name) in schedules)
        {
            if (referenceSchedule.TryGetValue(name, out var rsch))
                CopyScheduleFormat(sc, rsch);
        }

        // The sheet is created for the target assembly with the reference titleblock.
        var placed = AssemblyViewUtils.CreateSheet(doc, target.Id, titleblockTypeId);
        // Regenerated so the new sheet is settled before its number is made unique.
        using (var _s = Regen.Time("BenchWriteService")) { doc.Regenerate(); }
        // Gives the new sheet a number no other sheet holds.
        AssemblyService.EnsureUniqueNumber(doc, placed);

        var placedViewports = 0;
        var unplaced = new List<string>();
        // A view is placed only if the reference has a viewport with its name and Revit allows it
        // on this sheet; the rest are listed as unplaced.
        foreach (var (view, name) in views)
        {
            if (!headerText.TryGetValue(name, out _))
            {
                unplaced.Add(name);
                continue;
            }
            if (!Viewport.CanAddViewToSheet(doc, placed.Id, view.Id))
            {
                unplaced.Add(name);
                continue;
            }
            var pt = headerText[name];
            // Placed at the reference viewport's centre in sheet coordinates, with Z at 0.
            Viewport.Create(doc, placed.Id, view.Id, new XYZ(pt.X, pt.Y, 0));
            placedViewports++;
        }

        var placedSchedules = 0;
        // A schedule without a reference point is listed with "(no ref point)" and not placed.
        foreach (var (sc, name) in schedules)
        {
            if (!referenceSchedulePoint.TryGetValue(name, out var pt))
            {
                unplaced.Add(name + " (no ref point)");
                continue;
            }
            // Placed at the reference schedule's point on the new sheet.
            ScheduleSheetInstance.Create(doc, placed.Id, sc.Id, new XYZ(pt.X, pt.Y, 0));
            placedSchedules++;
        }

        var createdViewCount = views.Count + schedules.Count;
        // Counts created views and schedules, the sheet, and each placement; 7 views and 2
        // schedules all placed give 9 + 1 + 7 + 2 = 19.
        return new Dictionary<string, object?>
        {
            ["changed"] = createdViewCount + 1 + placedViewports + placedSchedules,
            ["targetAssembly"] = target.AssemblyTypeName,
            ["referenceAssembly"] = (string?)referenceLayout["name"],
            ["sheetId"] = placed.Id.Value,
            ["sheetNumber"] = placed.SheetNumber,
            ["createdViewCount"] = createdViewCount,
            ["placedViewports"] = placedViewports,
            ["placedSchedules"] = placedSchedules,
            ["titleblock"] = $"{titleblock["family"]} / {titleblock["type"]}",
            ["unplaced"] = unplaced,
            ["cropDiag"] = cropDiag,
        };
    }

    /// <summary>
    /// Elevation orientations and the role names they are matched by.
    /// </summary>
    private static readonly (AssemblyDetailViewOrientation Orientation, string Name)[] ElevationRoles =
    [
        (AssemblyDetailViewOrientation.ElevationFront, "Elevation Front"),
        (AssemblyDetailViewOrientation.ElevationBack, "Elevation Back"),
        (AssemblyDetailViewOrientation.ElevationLeft, "Elevation Left"),
        (AssemblyDetailViewOrientation.ElevationRight, "Elevation Right"),
        (AssemblyDetailViewOrientation.ElevationTop, "Elevation Top"),
        (AssemblyDetailViewOrientation.ElevationBottom, "Elevation Bottom"),
    ];

    /// <summary>
    /// Create an assembly's 3D orthographic view, its six elevations and
    /// its column and framing schedules, each with its role name, in
    /// sheet-placement order; section crops are fitted to the members.
    /// </summary>
    internal static (List<(View View, string Name)> Views, List<(ViewSchedule Schedule, string Name)> Schedules,
        List<string> CropDiag) CreateAssemblyViews(Document doc, AssemblyInstance target)
    {
        var targetId = target.Id;

        // The 3D view comes first, then the six elevations in role order, which is the order they
        // are placed on the sheet.
        var views = new List<(View, string)>
        {
            (AssemblyViewUtils.Create3DOrthographic(doc, targetId), "3D Ortho"),
        };
        foreach (var (orientation, name) in ElevationRoles)
            views.Add((AssemblyViewUtils.CreateDetailSection(doc, targetId, orientation), name));

        // One schedule for structural columns and one for structural framing in the assembly.
        var schedules = new List<(ViewSchedule, string)>
        {
            (AssemblyViewUtils.CreateSingleCategorySchedule(
                doc, targetId, new ElementId(BuiltInCategory.OST_StructuralColumns)),
             "Structural Column Schedule"),
            (AssemblyViewUtils.CreateSingleCategorySchedule(
                doc, targetId, new ElementId(BuiltInCategory.OST_StructuralFraming)),
             "Structural Framing Schedule"),
        };

        // Regenerate before reading the new sections' crop boxes.
        using (var _g = Regen.Time("BenchWriteService")) { doc.Regenerate(); }

        // Model-space corners of all members, or null when none has geometry.
        var corners = AssemblyModelCorners(doc, target);
        var cropDiag = new List<string>();
        foreach (var (view, name) in views)
        {
            // Only the section views are fitted; the 3D view keeps its own crop.
            if (view is not ViewSection)
                continue; // only the sections' crops are fitted
            // One entry per section, such as "Elevation Front=w4.00xh10.50", "…=nullbox" or
            // "…=threw:…".
            cropDiag.Add($"{name}={FitCropToCorners(view, corners, CropMarginFt)}");
        }

        return (views, schedules, cropDiag);
    }
}
