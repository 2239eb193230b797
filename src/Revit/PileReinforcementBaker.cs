using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Bakes a caissons-and-grade-beam plan's pile reinforcement cage onto the
/// placed pile.
/// </summary>
/// <remarks>
/// <para>
/// A pile is the only member in the takeoff that carries the SAME cage as a
/// column and is placed by its regular path, so this baker exists to give it
/// one rather than copying <c>ColumnReinforcementBaker</c>. The bake itself —
/// the 20 mm verbatim gate, the preferred-type mapping from
/// <c>payload.pileBarTypes</c>, the stirrup Fixed pair at the pile's own
/// clear-cover band — is <see cref="ReinforcementBaker.Bake"/>, shared
/// verbatim with columns.
/// </para>
/// <para>
/// The pile is a <c>StructuralFoundation</c> with real solid geometry: a
/// <c>Rebar</c> can host on it (<c>SetSolidInSolidHostId</c>), and a
/// structural-framing <c>Column</c> cannot use its result as a host. That is
/// the whole reason the bundled pile is not a framing column.
/// </para>
/// <para>
/// <b>The nesting parent is the pile</b>, not a placeholder column: a rebar
/// nested in another element is driven by the PARENT's transform
/// (<c>RebarPlacementProcessor</c> fetches the parent location point and
/// rotation and applies them to the cage), so collecting its lines in world
/// feet from an identity placeholder would double the translation when Revit
/// applied the pile's real transform. Against the pile, the identity rotation
/// collect and the parent remap compose to the exact world lines.
/// </para>
/// <para>
/// <b>No offsets.</b> The cage along the pile
/// axis is the plan's <c>cutoffZ</c> — the same instant the bored piles are
/// poured against — so the cage needs no vertical coordination trim. The cap
/// above lets the bars survive the vacuum and the rebar guard against the pile
/// keeps them placed entirely inside it. It is sized in feet, so the unit trap
/// does not apply.
/// </para>
/// </remarks>
public static class PileReinforcementBaker
{
    /// <summary>
    /// What a bake produced from a pile's cage, plus every receipt that explains
    /// it. Extracted (not nested) so a unit test can exercise the bake path
    /// without a Revit process — the same discipline as
    /// <c>ColumnReinforcementBaker.ColumnCageResult</c>.
    /// </summary>
    public sealed record PileCageResult(
        List<long> CreatedRebarIds,
        List<string> Warnings);

    /// <summary>
    /// The one pile-head check that can fail silently: if the bars come out
    /// floating or buried, the measured cut-off or the family's extrusion
    /// direction is wrong and nothing else in the pipeline notices. This is the
    /// only datum the layout itself cannot hand to Revit — Revit's Z is relative
    /// to the host family's own origin, which only the model knows. Warned, not
    /// fatal: the pile is still a concrete pile and the verify step still runs.
    /// </summary>
    private const double HeadCheckTolFt = 0.05;

    /// <summary>
    /// How much longer the cage may be than the placed pile before it is called
    /// out. Pile depth and cage length come from different files (the exporter
    /// does not write a pile depth on the wire, so the instance depth is the
    /// document's own), so a length mismatch is the quiet failure that buries the
    /// steel past the toe. Warned, not fatal — the bake is already placed.
    /// </summary>
    private const double SpanCheckTolFt = 0.5;

    /// <summary>
    /// Bakes <paramref name="cmd"/>'s pile cage onto the already-placed
    /// <paramref name="pile"/>.
    /// </summary>
    /// <param name="doc">Host document.</param>
    /// <param name="cmd">
    /// The pile placement command the cage belongs to.
    /// <c>cmd.PileRebar</c> is the cage; <c>cmd.BimElementId</c> is its identity.
    /// </param>
    /// <param name="pile">
    /// The Revit element already placed for <paramref name="cmd"/>.
    /// </param>
    /// <note type="important">
    /// NEVER throws. Every failure — a rebar refused outside the host, an
    /// unsupported hook, a setter rejected — lands in
    /// <see cref="PileCageResult.Warnings"/> and the bake continues. The
    /// caller's concrete write for this pile is already committed; an aborted
    /// transaction here must not take it back.
    /// </note>
    public static PileCageResult Bake(
        Document doc, ElementCommand cmd, Element pile)
    {
        // The Refuse closure shares this list, so warnings added before a refusal still reach the
        // result.
        var warnings = new List<string>();

        // A refusal traces the reason and returns no rebar ids but keeps the warnings; it never
        // throws.
        PileCageResult Refuse(string reason)
        {
            Trace.TraceWarning(
                $"[PileReinforcementBaker] NO CAGE on pile ElementId={pile.Id.Value} " +
                $"('{cmd.BimElementId}'): {reason}");
            return new PileCageResult(new List<long>(), warnings);
        }

        var pileRebar = cmd.PileRebar;
        // A null or empty cage is an expected bare pile: it is only traced, with no warning.
        if (pileRebar is not { Count: > 0 })
        {
            Trace.TraceInformation(
                $"[PileReinforcementBaker] pile ElementId={pile.Id.Value} " +
                $"('{cmd.BimElementId}') carries NO pileRebar on the wire — baking bare");
            return new PileCageResult(new List<long>(), warnings);
        }

        Trace.TraceInformation(
            $"[PileReinforcementBaker] pile ElementId={pile.Id.Value} " +
            $"('{cmd.BimElementId}') received a cage of {pileRebar.Count} rebar " +
            $"(cutoff datum {(cmd.PileCageTopM is double t ? $"{t:F3} m" : "ABSENT")})");

        // Nesting identity: the bars ARE the pile's reinforcement and move with
        // it. Without an identity there is nothing to key the cage on when the
        // plan regenerates, so every re-run would add another cage .
        var barHost = cmd.BimElementId;
        // A whitespace-only id counts as missing.
        if (string.IsNullOrWhiteSpace(barHost))
        {
            warnings.Add(
                "cage FAILED — the pile command carries no bimElementId, so the " +
                "cage could not be given a replaceable identity; pile baked bare");
            return Refuse("no bimElementId to key the cage on");
        }

        // Is the pile the kind of host a rebar can nest under? The load
        // stance is that this geometry is ADOPTED, not re-proven — so refuse
        // rather than add pile geometry, and say why. On modern Revit the host
        // is the element: `IsValidHost` checks that it is a structural element
        // with real solid geometry (`length` truthy && ResultSolids non-null),
        // which is what the evidence changes — the bundled pile has the
        // family MESH and this path's predecessor returned `LengthResult 0`.
        // No new property is consumed: this is the method `Rebar.CheckHostConstraints`
        // uses internally.
        var hostData = RebarHostData.GetRebarHostData(pile);
        // Refused before any geometry is measured; a null host data and an invalid host take the
        // same path.
        if (hostData is null || !hostData.IsValidHost())
        {
            warnings.Add(
                $"cage FAILED — the placed pile (ElementId={pile.Id.Value}) is not " +
                "a valid Revit rebar host, so no reinforcement could attach. The " +
                "pile itself is fine; its cage is missing. Bake onto a " +
                "structural-foundation family with real solid geometry (the bundled " +
                "DRALELOR_Pile-Round) and re-export.");
            // Only evaluated on the refusal path. It falls back to the element's CLR type name
            // when the pile is not a family instance with a symbol.
            string Family() => (pile as FamilyInstance)?.Symbol is FamilySymbol hostSymbol
                ? $"{hostSymbol.FamilyName} : {hostSymbol.Name}"
                : pile.GetType().Name;
            return Refuse(
                $"RebarHostData says this is not a valid rebar host " +
                $"(hostData={(hostData is null ? "null" : "not-valid")}, family='{Family()}', " +
                $"category='{pile.Category?.Name}')");
        }

        // The placed pile's ACTUAL top in global Z. This is the pile's datum for
        // the cage — assert the placed geometry, never the request.
        //
        // Why this is the ONLY correct datum, and why the old `bbox.Min.Z +
        // clampedFt` was not: Revit's Z is relative to the host FAMILY's own
        // origin, and that origin is whatever the .rfa carried — which the
        // exporter cannot know. The bundled pile extrudes from its origin to +Z
        // and has always been anchored at the family baseline, so its bbox
        // BOTTOM is its origin height: flooring from `bbox.Min.Z` anchored every
        // well-formed cage to the pile's origin rather than its cut-off, sinking
        // the whole cage by the toe cover and pulling every cap lap out of the
        // cap. A family anchored at its bottom would have passed that
        // test and baked a correct cage, which is exactly why this could regress
        // silently. Its top z is `origin + depth*rot`, measured in global space,
        // and the ordering is load-bearing: the rebar host-data fetch a few lines
        // up (`ReinforcementBaker.BakeResult.hostData`) can rebuild the document
        // and invalidate the pile id (:145-150), so this re-fetch stays after it.
        //
        // Null only when the element genuinely has no geometry. The head TOP has
        // no fallback: its bottom is the pile's origin height, and flooring from
        // that is the bug being fixed.
        var bbox = pile.get_BoundingBox(null);
        // Stays null on both fallback branches. Null tells the shared bake to align the lowest bar
        // to the pile bottom, which the warnings describe.
        double? pileTopFt = null;
        if (bbox is null)
        {
            warnings.Add(
                "the placed pile reports no bounding box, so its top could not be " +
                "measured — the cage falls back to matching its lowest bar to the " +
                "pile bottom, which is short by the toe cover; verify the cage " +
                "position in the model");
        }
        else if (cmd.PileCageTopM is double cageTopMeters)
        {
            // One floor term carries the whole rule: top minus cut-off. For a
            // plan-true pile it is toe + braced height, and every reference spec
            // says the cage must clear the welded-wire-mesh covers at the toe — a
            // spec this term, and only this term, reproduces. The measured head is
            // what it subtracts from, so a family anchored anywhere lands its
            // head at the cut-off; the vacuum still caps a pile's actual size.
            var bboxTopFt = bbox.Max.Z;
            // The lift is taken from the measured top, never from the level plus offset; the level
            // is only used for the check below.
            pileTopFt = CxrPlanMath.PileCageZLiftFt(bboxTopFt, cageTopMeters);

            // Receipt: confirm the placed origin the cage was bound against, and
            // flag a build whose levels and pile height infer different origin
            // structures. The level is the Plan Level — the same level the pile's
            // cutoffZ instant is expressed against — with the command's z_offset.
            var levelName = ResolveLevel(doc, cmd.LevelName);
            // The level is matched by exact name. An unknown or blank name skips the head check
            // without a warning.
            if (levelName is not null)
            {
                // A missing offset counts as zero. For example, level 100.00 ft and offset −2.00
                // ft infer 98.00 ft. A measured bottom of 98.03 ft is within 0.05 and passes; 98.10
                // ft warns.
                var inferredOriginZ = levelName.Elevation + (cmd.ZOffsetFt ?? 0.0);
                if (System.Math.Abs(bbox.Min.Z - inferredOriginZ) > HeadCheckTolFt)
                    warnings.Add(
                        $"pile origin (bottom) measured at {bbox.Min.Z:F3} ft but level " +
                        $"'{levelName.Name}' + offset puts it at " +
                        $"{inferredOriginZ:F3} ft — the cage followed the MEASURED " +
                        $"top, which is correct, but the gap usually means this pile " +
                        $"family extrudes the other way from its origin, or the " +
                        $"level mapping is off. Verify the pile head against the schedule.");
            }

            // With no plan base, the span check is skipped.
            var cagePlanBase = ReinforcementBaker.ComputeCagePlanBaseZFt(pileRebar);
            if (cagePlanBase.HasValue)
            {
                // For example, a cut-off of 3.0 m is 9.843 ft; with a plan base of 0.0 ft the span
                // is 9.843 ft. Against a 9.0 ft pile the excess is 0.843 ft, which is over 0.5 and
                // warns. Only a cage longer than the pile is flagged, never a shorter one.
                var cageZSpanFt = CxrPlanMath.MToFt(cageTopMeters) - cagePlanBase.Value;
                var pileZSpanFt = bbox.Max.Z - bbox.Min.Z;
                if (cageZSpanFt - pileZSpanFt > SpanCheckTolFt)
                    warnings.Add(
                        $"the cage spans {cageZSpanFt / CxrPlanMath.FtPerM:F2} m " +
                        $"from the cut-off but the placed pile is only " +
                        $"{pileZSpanFt / CxrPlanMath.FtPerM:F2} m long — the " +
                        $"steel runs past the toe. The pile's depth and its cage come " +
                        $"from different sources; check the instance depth against the " +
                        $"pile schedule" +
                        $"{(cmd.AssumedDepth == true ? " (this pile is using the documented default depth — the drawing never stated one)." : ".")}");
            }
        }
        else
        {
            warnings.Add(
                "the export did not state the plan's cut-off level (pileCageTopM), " +
                "so the cage was aligned by matching its lowest bar to the pile " +
                "bottom instead of its cut-off. That sinks the whole cage by the " +
                "toe cover and can pull the cap lap out of the cap — re-export from " +
                "a workspaces build that sends the datum.");
        }

        // Rotation defaults to 0. Position components may be null and are passed through as such.
        var result = ReinforcementBaker.Bake(
            doc, barHost, pileRebar,
            cmd.RotationDeg ?? 0.0, pile,
            cmd.Position?.X, cmd.Position?.Y,
            pileTopFt,
            cmd.PileBarTypes);

        warnings.AddRange(result.Warnings);

        // Per-bar failures become warnings, so bars that did place are still returned.
        foreach (var f in result.Failures)
            warnings.Add($"cage FAILED — {f.Item}: {f.Error}");

        if (result.CreatedRebarIds.Count > 0)
        {
            Trace.TraceInformation(
                $"[PileReinforcementBaker] Baked {result.CreatedRebarIds.Count} " +
                $"rebar onto pile " +
                $"ElementId={pile.Id.Value} ('{barHost}'), zLift=" +
                $"{(pileTopFt is double f ? $"{f:F3}ft (measured cut-off)" : "bbox fallback")}. " +
                $"Any 'rebar outside host' warning on this pile is the cap lap " +
                $"developing into the pile cap — expected, not a defect.");
        }
        else
        {
            // Zero bars created is logged as an error, with every warning joined into one line.
            Trace.TraceError(
                $"[PileReinforcementBaker] pile ElementId={pile.Id.Value} " +
                $"('{barHost}') was given {pileRebar.Count} rebar and NONE survived " +
                $"the bake. " + string.Join(" | ", warnings));
        }

        // Ids come from the shared bake only; refusals above return an empty list instead.
        return new PileCageResult(result.CreatedRebarIds, warnings);
    }

    private static Level? ResolveLevel(Document doc, string? levelName)
    {
        // A blank name yields null rather than matching a level.
        if (string.IsNullOrWhiteSpace(levelName)) return null;
        return new FilteredElementCollector(doc).OfClass(typeof(Level))
            .Cast<Level>().FirstOrDefault(l => l.Name == levelName);
    }
}
