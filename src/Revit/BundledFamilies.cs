using System;
using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit;

// The DRALELOR-OWNED linkage from a product command to the family it MAY place. Pure and Revit-free (the
// *lookup* half of the seam — loading/placing is FamilyEnsurer): the rect ↔ round column choice is
// made HERE by shape, never by fuzzy-matching the model's type name.
public static class BundledFamilies
{
    /// <summary>Authored bundle version stamped into each .rfa.</summary>
    public const int PackVersion = 5;

    /// <summary>The type parameter that carries the pack version stamp.</summary>
    public const string PackVersionParam = "DRALELOR_PackVersion";

    /// <summary>Default material for a sheathing layer type whose material could not be read.</summary>
    public const string SheetMaterialNotRead = "DRALELOR Sheet - Material Not Read";

    /// <summary>Name prefix of every DRALELOR-owned family.</summary>
    public const string Prefix = "DRALELOR_";

    /// <summary>Index of the DRALELOR multi-category tag among the given family names; the first entry when
    /// it is absent, or -1 when the list is empty.</summary>
    public static int PickMultiCategoryTag(IReadOnlyList<string> familyNames)
    {
        for (int i = 0; i < familyNames.Count; i++)
        {
            // The match ignores case, and the first matching entry wins when the tag name appears
            // more than once.
            if (string.Equals(familyNames[i], TagMultiCategory.FamilyName, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // Falls back to the first entry when no name matches, and returns -1 only for an empty
        // list. Example: ["A", "B"] gives 0, and [] gives -1.
        return familyNames.Count > 0 ? 0 : -1;
    }

    /// <summary>The catalog with, per family, whether its .rfa is present in the given directory.</summary>
    public static Dictionary<string, object> Snapshot(string? familiesDir, Func<string, bool> fileExists)
    {
        // Entries follow the order of All, and each one is keyed by the file name its Info
        // declares.
        var families = new List<Dictionary<string, object>>(All.Count);
        foreach (Info info in All)
        {
            // A null directory reports every family as absent without calling fileExists. The path
            // is joined with the platform's separator.
            bool present = familiesDir != null
                && fileExists(Path.Combine(familiesDir, info.FileName));
            families.Add(new Dictionary<string, object>
            {
                ["kind"] = info.Kind.ToString(),
                ["familyName"] = info.FamilyName,
                ["fileName"] = info.FileName,
                ["present"] = present,
            });
        }
        return new Dictionary<string, object>
        {
            ["packVersion"] = PackVersion,
            ["families"] = families,
        };
    }

    /// <summary>True when a loaded family is unstamped or older than the required pack version.</summary>
    public static bool NeedsPackRefresh(int? loadedVersion, int requiredVersion = PackVersion)
        => loadedVersion is not int loaded || loaded < requiredVersion;

    /// <summary>A raw stamp value as a pack version; missing or non-positive values read as none.</summary>
    public static int? AsPackVersion(int? raw)
        => raw is int value && value > 0 ? value : null;

    /// <summary>The pack version from the first candidate that carries a value (by default only
    /// candidates bound to <see cref="PackVersionGuid"/> count).</summary>
    public static int? StampValue(IReadOnlyList<StampCandidate> candidates, bool byGuid = true)
    {
        foreach (StampCandidate candidate in candidates)
        {
            // When byGuid is set, candidates with a null or different GUID are skipped, so a
            // project parameter with the same name is ignored.
            if (byGuid && candidate.SharedGuid != PackVersionGuid) continue;
            // The first candidate that has a value ends the search, even when its raw value is
            // zero or negative and so reads as no version. Later candidates are then never
            // consulted. Example: [raw 0, raw 5] gives null.
            if (candidate.HasValue) return AsPackVersion(candidate.Raw);
        }
        return null;
    }

    /// <summary>The highest pack version among a family's types, with the type it came from.</summary>
    public static PackStamp ReadPackStamp(IReadOnlyList<TypeStamp> types)
    {
        int? version = null;
        string? sourceTypeName = null;
        int carrying = 0;
        foreach (TypeStamp type in types)
        {
            // Types with no version are counted neither as carrying a value nor as a candidate for
            // the highest version.
            if (type.Version is not int typeVersion) continue;
            carrying++;
            // Uses >= so that on a tie the earlier type stays the source. Example: [A:4, B:5, C:5]
            // gives v5 from B, with 3 types carrying a value.
            if (version is int best && best >= typeVersion) continue;
            version = typeVersion;
            sourceTypeName = type.TypeName;
        }
        // TypesRead counts every type, stamped or not. Zero here marks an empty shell.
        return new PackStamp(version, sourceTypeName, types.Count, carrying);
    }

    /// <summary>Why Revit declined to load a bundled family.</summary>
    public static DeclinedLoadVerdict ClassifyDeclinedLoad(bool familyPresent, bool familyHasTypes)
    {
        // An absent family is checked first. Only a family that is present can be judged by
        // whether it has types.
        if (!familyPresent) return DeclinedLoadVerdict.BundleUnusable;
        return familyHasTypes ? DeclinedLoadVerdict.BenignNoOp : DeclinedLoadVerdict.BlockedByEmptyShell;
    }

    /// <summary>Whether an empty family shell that blocked a load may be removed.</summary>
    public static ShellHealVerdict ClassifyShellHeal(DeclinedLoadVerdict verdict, int typeCount, int referencingInstances)
    {
        // The checks run in order: the verdict must be a shell block, then the family must have no
        // types, then no instances may reference it. Heal is returned only when all three pass.
        if (verdict != DeclinedLoadVerdict.BlockedByEmptyShell) return ShellHealVerdict.NotAShellBlock;
        if (typeCount > 0) return ShellHealVerdict.RefuseHasTypes;
        return referencingInstances > 0 ? ShellHealVerdict.RefuseInstancesExist : ShellHealVerdict.Heal;
    }

    public static string EmptyShellBlockedMessage(string familyName)
        => "the document already holds a family named '" + familyName + "' that carries NO types, and Revit declined to load over it — delete that family in the Project Browser and re-export";

    /// <summary>
    /// For the case where the empty shell was already removed but loading still failed. The
    /// caller's load error is embedded verbatim.
    /// </summary>
    public static string ShellRemovedButLoadFailedMessage(string familyName, string loadError)
        => $"the document held a family named '{familyName}' that carried NO types and blocked the load; Axolotl BIM removed that empty shell — nothing could ever have been placed from it — but "
            + $"loading the bundled definition in its place still failed ({loadError}). The shell is gone, so nothing blocks a re-export";

    /// <summary>The column family for a structural intent shape ("rect" or "circle").</summary>
    public static Info? ForColumnShape(string shape) => shape switch
    {
        "rect" => ColumnRect,
        "circle" => ColumnRound,
        _ => null,
    };

    /// <summary>The foundation family for a normalized footing role.</summary>
    public static Info? ForFootingRole(string normalizedRole) => normalizedRole switch
    {
        "pad" => FootingRect,
        "pile_cap" => FootingRect,
        "pile" => PileRound,
        _ => null,
    };

    /// <summary>The shared-parameter GUID of <see cref="PackVersionParam"/>. A project parameter of the
    /// same name with another GUID does not count as the stamp.</summary>
    public static readonly Guid PackVersionGuid = new("9d4a8743-e894-494e-8a20-9ec6f9ddfac9");

    /// <summary>Default material per "family : type" layer type.</summary>
    public static IReadOnlyDictionary<string, string> LayerTypeDefaultMaterials { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DRALELOR_Sheathing-Sheet : Sheet"] = SheetMaterialNotRead,
        };

    /// <summary>
    /// Each file name is the family name plus ".rfa". Snapshot looks up presence by FileName, and
    /// the plugin resolves loaded families by FamilyName.
    /// </summary>
    public static Info ColumnRect { get; } =
        new(Kind.ColumnRect, "DRALELOR_Column-Concrete-Rect", "DRALELOR_Column-Concrete-Rect.rfa");

    public static Info ColumnRound { get; } =
        new(Kind.ColumnRound, "DRALELOR_Column-Concrete-Round", "DRALELOR_Column-Concrete-Round.rfa");

    public static Info BeamRect { get; } =
        new(Kind.BeamRect, "DRALELOR_Beam-Concrete-Rect", "DRALELOR_Beam-Concrete-Rect.rfa");

    public static Info FootingRect { get; } =
        new(Kind.FootingRect, "DRALELOR_Footing-Rect", "DRALELOR_Footing-Rect.rfa");

    public static Info PileRound { get; } =
        new(Kind.PileRound, "DRALELOR_Pile-Round", "DRALELOR_Pile-Round.rfa");

    public static Info InsulationBatt { get; } =
        new(Kind.InsulationBatt, "DRALELOR_Insulation-Batt", "DRALELOR_Insulation-Batt.rfa");

    /// <summary>Lowercase product-profile ids bundled into the generic framing family's type menu.</summary>
    public static IReadOnlyList<string> TimberFramingTypes { get; } =
        ["2x4", "2x6", "2x8", "2x10", "2x12"];

    /// <summary>Lowercase product-profile ids considered wall-stud selections, in priority order.</summary>
    public static IReadOnlyList<string> TimberStudTypes { get; } = ["2x6", "2x4"];

    /// <summary>Engineered header profiles seeded into the framing family.</summary>
    internal static IReadOnlyDictionary<string, EngineeredHeaderSpec> TimberFramingEngineeredSeeds { get; } =
        new Dictionary<string, EngineeredHeaderSpec>(StringComparer.Ordinal)
        {
            ["LVL 1-ply 1-3/4x11-7/8"] = new EngineeredHeaderSpec("lvl", 1, 1.75, 11.875),
            ["LSL 1-ply 1-3/4x11-7/8"] = new EngineeredHeaderSpec("lsl", 1, 1.75, 11.875),
            ["PSL 1-ply 3-1/2x11-7/8"] = new EngineeredHeaderSpec("psl", 1, 3.5, 11.875),
            ["Glulam 1-ply 3-1/2x12"] = new EngineeredHeaderSpec("glulam", 1, 3.5, 12d),
        };

    public static Info TimberFraming { get; } =
        new(Kind.TimberFraming, "DRALELOR_Timber-Framing", "DRALELOR_Timber-Framing.rfa", TimberFramingTypes);

    /// <summary>
    /// The type list is in priority order, so 2x6 is preferred over 2x4.
    /// </summary>
    public static Info TimberStud { get; } =
        new(Kind.TimberStud, "DRALELOR_Timber-Stud", "DRALELOR_Timber-Stud.rfa", TimberStudTypes);

    public static Info SheathingSheet { get; } =
        new(Kind.SheathingSheet, "DRALELOR_Sheathing-Sheet", "DRALELOR_Sheathing-Sheet.rfa");

    /// <summary>
    /// Also listed in AwaitingFile. PickMultiCategoryTag matches loaded families against this
    /// FamilyName.
    /// </summary>
    public static Info TagMultiCategory { get; } =
        new(Kind.TagMultiCategory, "DRALELOR_Tag-MultiCategory", "DRALELOR_Tag-MultiCategory.rfa");

    /// <summary>
    /// THE SINGLE MAPPING — every bundled family. Adding a family = one .rfa plus one entry here.
    /// </summary>
    public static IReadOnlyList<Info> All { get; } =
    [
        ColumnRect, ColumnRound, BeamRect, FootingRect, PileRound,
        InsulationBatt, TimberFraming, TimberStud, SheathingSheet, TagMultiCategory,
    ];

    /// <summary>Roles whose .rfa is not shipped yet.</summary>
    public static IReadOnlyList<Info> AwaitingFile { get; } = [TagMultiCategory];

    /// <summary>One packable family: its stable role, the exact family name the plugin resolves
    /// loaded (plus candidate type NAMES to prefer), and its file name.</summary>
    public readonly record struct Info(
        Kind Kind,
        string FamilyName,
        string FileName,
        IReadOnlyList<string>? Types = null);   // preferred type names, in priority order (null = no preference)

    /// <summary>One candidate parameter that may carry the pack version stamp.</summary>
    public readonly record struct StampCandidate(Guid? SharedGuid, bool HasValue, int? Raw);

    /// <summary>The pack version read from one family type.</summary>
    public readonly record struct TypeStamp(string TypeName, int? Version);

    /// <summary>The pack version of a loaded family and how it was read.</summary>
    public readonly record struct PackStamp(int? Version, string? SourceTypeName, int TypesRead, int TypesCarryingValue)
    {
        /// <summary>
        /// True only when no types were read at all, so this says nothing about whether any type
        /// carries a stamp.
        /// </summary>
        public bool HasNoTypes => TypesRead == 0;

        public string Describe()
        {
            // The empty-shell case is tested first. Otherwise a family with no types would fall
            // through to the unstamped text as "none of its 0 types".
            if (TypesRead == 0)
                return "no types at all (a family shell — nothing to read a stamp from)";
            if (Version is not int version)
                return $"unstamped (none of its {TypesRead} types carries a {PackVersionParam} value)";
            return $"v{version} (from type '{SourceTypeName}'; {TypesCarryingValue} of {TypesRead} types carry a value)";
        }
    }

    /// <summary>
    /// ClassifyDeclinedLoad picks the value: BundleUnusable when the family is absent, BenignNoOp
    /// when it is present with types, and BlockedByEmptyShell when it is present with none.
    /// </summary>
    public enum DeclinedLoadVerdict
    {
        BenignNoOp,
        BlockedByEmptyShell,
        BundleUnusable,
    }

    /// <summary>The DRALELOR family roles a product command may need.</summary>
    public enum Kind
    {
        /// <summary>Rectangular DRALELOR concrete column (structural intent form yields "rect").</summary>
        ColumnRect,

        /// <summary>Round DRALELOR concrete column (structural intent form yields "circle").</summary>
        ColumnRound,

        /// <summary>Beam / girder (rectangular).</summary>
        BeamRect,

        /// <summary>Isolated footing (rectangular pad).</summary>
        FootingRect,

        /// <summary>Round pile foundation member.</summary>
        PileRound,

        /// <summary>Generic insulation component.</summary>
        InsulationBatt,

        /// <summary>Generic timber framing member.</summary>
        TimberFraming,

        /// <summary>Generic timber wall-stud component.</summary>
        TimberStud,

        /// <summary>Generic sheet/panel product.</summary>
        SheathingSheet,

        /// <summary>DRALELOR's own multi-category tag. This Kind's .rfa is not shipped yet
        /// (see <see cref="AwaitingFile"/>).</summary>
        TagMultiCategory,
    }

    /// <summary>
    /// ClassifyShellHeal returns Heal only for a shell block with zero types and zero referencing
    /// instances.
    /// </summary>
    public enum ShellHealVerdict
    {
        NotAShellBlock,
        RefuseHasTypes,
        RefuseInstancesExist,
        Heal,
    }
}
