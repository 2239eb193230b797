using System;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Where a placed family came from — and the LEDGER DOCUMENT vocabulary for
/// it (<c>docs/artifact_ledger_contract.md</c>). Every placement receipt now
/// carries these named fields beside <see cref="FamilyPlacer.NormalizeFamilyKey"/>
/// and <c>FallbackReason</c>, including the inline-profile path, which gains
/// provenance for the first time.
/// </summary>
/// <remarks>
/// <para>
/// A fallback that lands in the right slot is a silent
/// success: the symbol placed, the mark filled, and the client's own framing
/// family never appeared — a fabricated detail the contract pins as
/// prohibited. After this, no landing is quiet. A bundle landing adopted a
/// CLIENT FAMILY name that exists NOWHERE — requested "X : Y", the bundle's
/// type is named Y, a client type Y exists in no file — and
/// declined; a genuinely absent family declines with the requested name
/// rather than landing an unrelated same-slot symbol. The named stub's own
/// rename applies everywhere (it was the sill only).
/// </para>
/// </remarks>
public static class PlacementProvenance
{
    /// <summary>The client's own document — the only acceptable source for framing members.</summary>
    public const string Document = "document";

    /// <summary>The plugin's shipped bundle (the manifest), which is a DOCUMENTED third source — never an unattributed one.</summary>
    public const string Bundle = "bundle";

    /// <summary>
    /// No symbol was placed: the requested client family was absent and no
    /// non-prohibited source could honestly stand in (the kind's branch
    /// declined with the requested name). Carried beside the DECLINE receipt
    /// — the receipt's <c>family_relation</c>/<c>fallback_reason</c> already
    /// hold the requested name and the why.
    /// </summary>
    public const string Declined = "declined";

    /// <summary>
    /// The Revit kind each site stamps in its receipt — the SAME token emitted
    /// as <c>element.type</c> right after, so a receipt and its emitted
    /// element always agree. Consumed by CxrLedger.Line (BIM resolution time)
    /// and by FamilyRegistry.Classify's wire fallback (classify time).
    /// </summary>
    public const string KindWall = "wall";
    /// <summary>The WHOLE curtain-family system placed as ONE element — one ledger line for the system, never per member.</summary>
    public const string KindCurtainSystem = "curtain_system";
    /// <summary>
    /// These tokens are wire values shared by receipts, the emitted element.type and downstream
    /// classifiers. Changing one breaks the agreement between a receipt and its element.
    /// </summary>
    public const string KindDoor = "door";
    public const string KindWindow = "window";
    public const string KindFraming = "framing";
    public const string KindColumn = "column";
    /// <summary>A concrete footing slab — a FOUNDATION step (ground surface to
    /// every footing's own top). Stamped by the contract's own
    /// <c>footings[]</c> array.</summary>
    public const string KindFooting = "footing";
    public const string KindInsulationBatt = "insulation_batt";
    /// <summary>One placed layer slab of a multi-layer wall occurrence —
    /// its OWN demand line (<c>ElementKey.WallLayer</c>), distinct from its
    /// occurrence's whole-wall line.</summary>
    public const string KindWallLayer = "wall_layer";
    /// <summary>A bored/cast-in-place pile — the anchor's OWN takeoff branch
    /// CATEGORY, beside footings and bars (the caissons-and-grade-beam
    /// contract's <c>piles[]</c> array; the family is chosen by the shared
    /// <c>__dralelorFoundationKind</c> token, never by name, exactly like a
    /// footing's vanish mode).</summary>
    public const string KindPile = "pile";
    public const string KindConcreteFraming = "concrete_framing";
    public const string KindRoom = "room";
    public const string KindArea = "area";
    public const string KindSpace = "space";
    public const string KindFloor = "floor";
    public const string KindCeiling = "ceiling";
    public const string KindAirTerminal = "air_terminal";
    public const string KindLightingFixture = "lighting_fixture";
    public const string KindSprinkler = "sprinkler";
    public const string KindCxrColumnHost = "cxr_column_host";
    public const string KindFamilyInstance = "family_instance";
    public const string KindHostedInstance = "hosted_instance";
    public const string KindCurveInstance = "curve_instance";

    /// <summary>
    /// The Revit "Family : Type" name for a loaded symbol, when both are known.
    /// Null when the type name is unreadable — the receipt then falls back to
    /// the requested name so the "received" row never goes blank over a type
    /// nobody named.
    /// </summary>
    public static string? FormatFamilyName(string? familyName, string? typeName)
    {
        // Both parts are trimmed, and whitespace-only counts as absent. For example, (" Beam ",
        // "W12") gives "Beam : W12", (null, "W12") gives "W12", and both blank gives null.
        var f = Blank(familyName) ? null : familyName!.Trim();
        var t = Blank(typeName) ? null : typeName!.Trim();
        return f is not null && t is not null ? f + " : " + t : f ?? t;
    }

    /// <summary>True when <paramref name="familyName"/> is one of the plugin's
    /// own shipped families (the BundledFamilies manifest) — the DOCUMENTED
    /// bundle source, honestly attributed as such (never as the document).</summary>
    public static bool IsBundledFamily(string? familyName) =>
        !Blank(familyName) && BundledFamilies.All.Any(info =>
            string.Equals(info.FamilyName, familyName!.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The provenance enum for a LANDED symbol (the receipt's
    /// <c>source_family</c>): <c>bundle</c> for the plugin's own manifest,
    /// otherwise <c>document</c> — the v2 client .rfa library is the ONLY
    /// other source that may land a framing member, so every
    /// landing that reaches a receipt is one of exactly these two.
    /// </summary>
    public static string? ClassifySource(string? resolvedFamilyName)
    {
        // A blank name yields null, so the result is always null, "bundle" or "document".
        if (Blank(resolvedFamilyName))
            return null;
        // The manifest match is trimmed and case-insensitive. Any name not in the manifest, known
        // or not, is classified as document.
        return IsBundledFamily(resolvedFamilyName) ? Bundle : Document;
    }

    /// <summary>
    /// The operator-readable message carried by a DECLINE receipt: the
    /// requested name, what was actually there, and why nothing stood in. A
    /// decline is a receipt, never a throw.
    /// </summary>
    public static string DeclineMessage(string? familyRequested, string kind, string why)
    {
        // For example, kind "framing", requested " Beam : W12 " and why "absent" gives: family
        // declined for framing: requested 'Beam : W12' — absent.
        var requested = Blank(familyRequested) ? "(none named)" : familyRequested!.Trim();
        return $"family declined for {kind}: requested '{requested}' — {why}";
    }

    /// <summary>
    /// Whitespace-only counts as blank in every helper here.
    /// </summary>
    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);
}

/// <summary>
/// A decline that must UNWIND its branch's Revit transaction: thrown only
/// where a member has already been placed and the decline has to REPLACE it
/// (the exits, which must never place a member — a
/// surfaced member a decline erased would itself be the bug). Extends
/// Exception, never InvalidOperationException, so the reinforcement baker's
/// "honest empty cage" catches can never swallow it, and carries
/// the decline reason so the branch worker can turn it into a receipt
/// instead of a thrown HTTP 400.
/// </summary>
internal class FamilyDeclinedException : Exception
{
    /// <summary>
    /// The base message is built by DeclineMessage, so Message reads the same as a decline receipt.
    /// The properties keep the untrimmed inputs.
    /// </summary>
    internal FamilyDeclinedException(string familyRequested, string kind, string why,
        FamilyNearMiss? nearMiss = null)
        : base(PlacementProvenance.DeclineMessage(familyRequested, kind, why))
    {
        FamilyRequested = familyRequested;
        Kind = kind;
        Why = why;
        NearMiss = nearMiss;
    }

    /// <summary>
    /// The classified near-miss evidence — when the why was already CLASSIFIED
    /// (the near-miss catalog), the decline carries the
    /// subtype so the manifest's <c>near_miss</c> slot records <c>subtype_present</c>
    /// instead of flattening to a generic <c>wrong_category</c> re-derived from
    /// the why's PROSE. Null for a decline whose why is uncataclogued — the
    /// contract's intrinsic fallback then applies unchanged.
    /// </summary>
    internal FamilyNearMiss? NearMiss { get; }
    internal string FamilyRequested { get; }
    internal string Kind { get; }
    internal string Why { get; }

    /// <summary>Walks an exception (and any flattened AggregateException) for
    /// the typed decline, so the branch worker's decline-receipt conversion
    /// fires no matter how the Revit-thread action rethrew it.</summary>
    internal static FamilyDeclinedException? Unwrap(Exception ex)
    {
        // Follows the InnerException chain, searching each AggregateException's inner exceptions
        // depth-first in order; the first typed decline found wins.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is FamilyDeclinedException typed)
                return typed;
            if (e is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                {
                    var found = Unwrap(inner);
                    if (found != null)
                        return found;
                }
            }
        }
        // Null means no decline anywhere in the chain, so the exception is not a decline and must
        // be handled otherwise.
        return null;
    }
}
