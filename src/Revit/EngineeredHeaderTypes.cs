using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The engineered-header type workflow. It finds a family type by its exact
/// <c>Family : Type</c> name, reports it when its values differ from the request, or
/// duplicates a bundled seed type and writes the requested values. A type is never
/// returned half-typed.
///
/// The product, plies and ply-width values are read by their shared-parameter GUIDs;
/// the member breadths <c>b</c> and <c>d</c> are read by name. Length parameters are
/// stored in feet and reported in inches.
/// </summary>
internal static class EngineeredHeaderTypes
{
    /// <summary>The cross-width (plan x) overall breadth.</summary>
    internal const string WidthParam = "b";

    /// <summary>The through-height (section y) overall breadth.</summary>
    internal const string DepthParam = "d";

    private const double InchesPerFoot = 12.0;

    /// <summary>
    /// These GUIDs are what identifies the shared parameters in a loaded family; the name is only
    /// used in error messages. Changing a GUID stops every existing type from reading or writing
    /// that value.
    /// </summary>
    internal static readonly (string Name, Guid Guid) HeaderProduct = ("DRALELOR_HeaderProduct", new Guid("1cb55b9f-5c56-4d73-a659-81305ffa2215"));
    internal static readonly (string Name, Guid Guid) Plies = ("DRALELOR_Plies", new Guid("29be7533-75e1-46e6-bb3b-f9b3056cc1ef"));
    internal static readonly (string Name, Guid Guid) PlyWidth = ("DRALELOR_PlyWidth", new Guid("058325d1-60f9-43ea-a43d-4df586a812ff"));

    /// <summary>
    /// Every decision this workflow takes, as data. <see cref="Plan"/> resolves the
    /// family, the existing type or the seed, and any deviation; it performs no write.
    /// </summary>
    internal abstract record Step
    {
        /// <summary>The <c>Family : Type</c> family is not present in the project.</summary>
        internal sealed record FamilyNotLoaded(string Family) : Step;

        /// <summary>A type with the requested engineered identity exists: reuse it unchanged.</summary>
        internal sealed record Reuse(FamilySymbol Type) : Step;

        /// <summary>A type with the identity exists but differs from the request in the given keys.</summary>
        internal sealed record Drifted(FamilySymbol Type, EngineeredHeaderTypeValues Read, IReadOnlyList<string> Keys) : Step;

        /// <summary>No matching type: duplicate the seed.</summary>
        internal sealed record Duplicate(FamilySymbol Seed) : Step;

        /// <summary>No matching type and no seed type for the product in the family.</summary>
        internal sealed record SeedMissing(string Family, string SeedType) : Step;
    }

    /// <summary>
    /// Decides this workflow's cases from data: read-only — family, type and seed lookups.
    /// The deviation half of the derivation is <see cref="EngineeredHeaderRules.Drift"/>.
    /// </summary>
    internal static Step Plan(
        Document doc, string familyType, EngineeredHeaderSpec spec, BuiltInCategory category)
    {
        // A malformed name is a caller error and throws; it is not returned as a step.
        var halves = Split(familyType) ?? throw new ArgumentException(
            $"engineered header familyType '{familyType}' has no 'Family : Type' halves");

        // The family: a case-insensitive name match within the requested category.
        var family = FindFamily(doc, halves.Family, category);
        if (family is null)
        {
            return new Step.FamilyNotLoaded(halves.Family);
        }
        var types = TypesOf(doc, family);

        // Type names match ordinally and case-sensitively, unlike the case-insensitive family
        // match. So "2-Ply" and "2-ply" are different types, and the second would be duplicated
        // from the seed.
        var existing = types.FirstOrDefault(
            t => string.Equals(t.Name, halves.TypeName, StringComparison.Ordinal));
        if (existing is not null)
        {
            var read = ReadValues(existing);
            var drift = EngineeredHeaderRules.Drift(spec, read);
            // Drift is only reported; the existing type is left unwritten.
            return drift.Count > 0
                ? new Step.Drifted(existing, read, drift)
                : new Step.Reuse(existing);
        }

        // No entry in the bundled table is a packaging error and throws. A table entry whose type
        // is absent from the family is a reportable SeedMissing step.
        var seedName = EngineeredHeaderRules.SeedFor(spec.Product, BundledFamilies.TimberFramingEngineeredSeeds)
            ?? throw new InvalidOperationException($"the bundled seed table has no seed for product '{spec.Product}'");
        return types.FirstOrDefault(t => string.Equals(t.Name, seedName, StringComparison.Ordinal)) is { } seed
            ? new Step.Duplicate(seed)
            : new Step.SeedMissing(family.Name, seedName);
    }

    /// <summary>
    /// The engineered header type's values: the shared product (Text), plies (Integer)
    /// and ply-width (Length) parameters, beside the member breadths <c>b</c> and
    /// <c>d</c> read by name. Lengths are read in feet and returned in inches.
    /// </summary>
    internal static EngineeredHeaderTypeValues ReadValues(FamilySymbol type)
    {
        // Each read fails soft: an absent or wrong-storage parameter reads as null.
        var product = Shared(type, HeaderProduct) is { StorageType: StorageType.String, HasValue: true } p
            && !string.IsNullOrEmpty(p.AsString()) ? p.AsString() : null;
        var plies = Shared(type, Plies) is { StorageType: StorageType.Integer, HasValue: true } pl ? pl.AsInteger() : (int?)null;
        // Stored feet become inches; for example 0.125 ft reads as 1.5 in.
        var plyWidth = Shared(type, PlyWidth) is { StorageType: StorageType.Double, HasValue: true } pw
            ? pw.AsDouble() * InchesPerFoot : (double?)null;
        return new EngineeredHeaderTypeValues(product, plies, plyWidth, LengthIn(type, WidthParam), LengthIn(type, DepthParam));
    }

    /// <summary>The fingerprint of a read type: its name, family, product and plies, with
    /// the three lengths divided back from inches to feet.</summary>
    internal static AgentStateHash.TypeFingerprint Fingerprint(FamilySymbol type)
    {
        var values = ReadValues(type);
        // A null value stays null through the division. For example, 18 in becomes 1.5 ft.
        return new AgentStateHash.TypeFingerprint(
            type.Name, type.FamilyName,
            values.BIn / InchesPerFoot, values.DepthIn / InchesPerFoot,
            values.Product, values.Plies, values.PlyWidthIn / InchesPerFoot);
    }

    /// <summary>The result for a fully-typed engineered header type; any missing value
    /// after the verify-read throws.</summary>
    internal static EngineeredHeaderTypeResult Result(FamilySymbol type, bool created)
    {
        var values = ReadValues(type);
        // All five values must be present after the verify-read. An empty product string has
        // already read as null.
        if (values.Product is not { } product || values.Plies is not { } plies || values.PlyWidthIn is not { } plyWidth
            || values.BIn is not { } bIn || values.DepthIn is not { } depthIn)
        {
            throw new InvalidOperationException(
                $"engineered type '{type.Name}' lost a header value after its verify-read; nothing is reported in its place");
        }
        return new EngineeredHeaderTypeResult(type.Name, type.Id.Value, created, product, plies, plyWidth, bIn, depthIn);
    }

    /// <summary>Splits <c>"Family : Type"</c> into its two trimmed, non-empty halves.</summary>
    internal static (string Family, string TypeName)? Split(string? familyType)
    {
        if (string.IsNullOrWhiteSpace(familyType)) { return null; }
        var sep = familyType.IndexOf(':');
        // A result of -1 (no colon) or 0 (leading colon) both fail. Only the first colon splits,
        // so "A : B : C" gives ("A", "B : C").
        if (sep <= 0) { return null; }
        var family = familyType[..sep].Trim();
        var type = familyType[(sep + 1)..].Trim();
        return family.Length == 0 || type.Length == 0 ? null : (family, type);
    }

    private static Family? FindFamily(Document doc, string name, BuiltInCategory category)
    {
        var collector = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>();
        // Only the first match is used if several families match ignoring case. A family with no
        // category never matches.
        return collector.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) &&
            f.FamilyCategory?.BuiltInCategory == category);
    }

    /// <summary>
    /// OfType drops ids that resolve to null or to a non-symbol element.
    /// </summary>
    private static List<FamilySymbol> TypesOf(Document doc, Family family) =>
        family.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().ToList();

    /// <summary>The shared parameter by GUID, or null when the type does not carry it.</summary>
    private static Parameter? Shared(Element type, (string Name, Guid Guid) shared) => type.get_Parameter(shared.Guid);

    /// <summary>The Length parameter by name on a type, in inches.</summary>
    private static double? LengthIn(Element type, string name) =>
        type.LookupParameter(name) is { StorageType: StorageType.Double, HasValue: true } p ? p.AsDouble() * InchesPerFoot : null;

    /// <summary>The family type's length parameter by name, set in feet; throws when
    /// absent, read-only, not a double, or the write is declined.</summary>
    private static void SetLength(FamilySymbol type, string name, double inches)
    {
        // The short-circuit calls Set only on a writable double. Set returning false counts as a
        // failure.
        if (type.LookupParameter(name) is { IsReadOnly: false, StorageType: StorageType.Double } p
            && p.Set(inches / InchesPerFoot))
        {
            return;
        }
        throw Missing(type, name, "a writable Length type parameter");
    }

    /// <summary>A shared parameter set through the given setter; throws when
    /// absent, read-only, of the wrong storage, or the write is declined.</summary>
    private static void SetShared(FamilySymbol type, (string Name, Guid Guid) shared,
        Func<Parameter, bool> set, StorageType storage)
    {
        // Storage is compared before the setter runs, so the given Set overload is only tried on a
        // parameter of the matching storage. A declined write also throws here.
        if (type.get_Parameter(shared.Guid) is { IsReadOnly: false, StorageType: var s } p
            && s == storage && set(p))
        {
            return;
        }
        throw Missing(type, shared.Name, $"the writable shared {storage} type parameter {shared.Guid}");
    }

    /// <summary>
    /// Duplicates the seed under <paramref name="typeName"/> and writes the requested
    /// section: the '<c>b</c>'/'<c>d</c>' breadths, then the shared product, plies and
    /// ply-width values. Every parameter must exist and accept the write.
    /// </summary>
    internal static FamilySymbol Duplicate(FamilySymbol seed, string typeName, EngineeredHeaderSpec spec)
    {
        // A throw partway through the writes means a half-written type is never returned. Removing
        // the duplicate is left to the enclosing transaction.
        var type = seed.Duplicate(typeName) as FamilySymbol
            ?? throw new InvalidOperationException($"duplicating '{seed.Name}' as '{typeName}' did not return a family type");
        SetLength(type, WidthParam, spec.BIn);
        SetLength(type, DepthParam, spec.DepthIn);
        SetShared(type, HeaderProduct, p => p.Set(spec.Product), StorageType.String);
        SetShared(type, Plies, p => p.Set(spec.Plies), StorageType.Integer);
        // Inches go back to feet for storage; for example 1.5 in is written as 0.125 ft.
        SetShared(type, PlyWidth, p => p.Set(spec.PlyWidthIn / InchesPerFoot), StorageType.Double);
        return type;
    }

    /// <summary>
    /// Every write failure reports "parameter_not_found", including a present parameter that
    /// declined the write.
    /// </summary>
    private static BatchElementException Missing(FamilySymbol type, string name, string what) =>
        new BatchElementException("parameter_not_found",
            $"engineered header: '{type.FamilyName} : {type.Name}' has no '{name}' ({what}). The loaded family does not meet " +
            "the pack v6 engineered-header contract. Nothing was placed.");
}
