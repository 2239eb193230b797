using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Revit half of <c>offset_part_face</c>: sets the face of one Part, matched
/// by its normal along the host wall's local u axis and by its plane position,
/// to <c>offsetFt</c>, or resets it. The decisions and every refusal sentence
/// live in <see cref="OffsetPartFacePlan"/>; this class resolves the Part,
/// reads its faces in the host wall's frame, and writes the offset in its own
/// transaction.
/// </summary>
internal static class OffsetPartFaceService
{
    internal static Applied Apply(Document doc, ElementCommand cmd)
    {
        // Only the integers -1 and +1 pass; a null, 0 or 2 is refused before anything is read from
        // the document.
        if (cmd.FaceNormalU is not (-1 or 1))
            throw new ArgumentException("offset_part_face: faceNormalU is the integer +1 or -1");
        // NaN and infinities are refused here, so every later comparison against face positions
        // works on a finite value.
        if (cmd.FaceUFt is not { } signedU || !double.IsFinite(signedU))
            throw new ArgumentException("offset_part_face: faceUFt is required and must be a finite number");
        var sign = cmd.FaceNormalU!.Value;
        // An absent Reset counts as false.
        var reset = cmd.Reset == true;
        // Validated before anything else is read, so it names the malformed
        // field; both members are foot-valued by name, so no conversion
        // hides anywhere in this path.
        OffsetPartFacePlan.ValidateMove(cmd.OffsetFt, reset, cmd.ExpectOffsetFt);

        var part = ResolvePart(doc, cmd);

        if (HostWallOf(doc, part) is not { } wall)
            throw new BatchElementException(
                "host_not_found",
                $"offset_part_face: the host wall of Part {part.Id.Value} could not be found");

        var frame = WallLocalFrame.Of(doc, wall);
        var ends = PartFaceRead.EndFaces(part, frame);
        // Zero, one or several faces may match; the plan decides what each count means.
        var matched = OffsetPartFacePlan.Match(ends.Select(e => e.Candidate), sign, signedU);

        // Measured before any write: this is the "before" extent in the result, even when nothing
        // is written.
        var extent = PartFaceRead.ExtentOf(part, frame)
            ?? throw new InvalidOperationException(
                $"offset_part_face: Part {part.Id.Value} has no geometry to measure");

        // A current offset exists only for a single match; with zero or several matches, 0.0 is
        // passed as prior.
        var prior = matched.Count == 1 ? matched[0].OffsetFt : 0.0;
        var decision = OffsetPartFacePlan.Decide(matched, prior, reset ? null : cmd.OffsetFt, reset, cmd.ExpectOffsetFt);
        if (decision.Kind == OffsetPartFacePlan.Kind.Refuse)
            throw Refusal(decision, part, sign, prior, reset ? cmd.ExpectOffsetFt!.Value : cmd.OffsetFt!.Value);

        // For any decision other than Set or Reset, the result reports the prior offset and
        // the unchanged extent.
        var nowOffset = prior;
        var measured = extent;

        if (decision.Kind is OffsetPartFacePlan.Kind.Set or OffsetPartFacePlan.Kind.Reset)
        {
            var face = ends.Single(e => e.Candidate.Index == matched[0].Index).Face;
            // A Reset writes through ResetFaceOffset, so 0.0 is the offset reported
            // afterwards.
            var target = decision.Kind == OffsetPartFacePlan.Kind.Set ? cmd.OffsetFt!.Value : 0.0;

            // The extent is measured inside the offset's own transaction,
            // after its regeneration.
            measured = Write(doc, part, frame, face, decision.Kind, target);
            nowOffset = target;
        }

        Trace.TraceInformation(
            $"[OffsetPartFace] {cmd.BimElementId}: part {part.Id.Value} normal {sign} {decision.Kind} " +
            $"prior={prior} now={nowOffset}");

        return new Applied(
            part.Id.Value,
            new OffsetPartFaceResult(
                part.Id.Value, sign, matched[0].CanOffset,
                prior, nowOffset,
                decision.Kind is OffsetPartFacePlan.Kind.Set or OffsetPartFacePlan.Kind.Reset,
                ToDto(extent), ToDto(measured)));
    }

    /// <summary>
    /// Sets or resets the face offset in its own transaction and returns the
    /// Part's extent as measured after the regeneration.
    /// </summary>
    private static DivideWallLayerPlan.Extent Write(
        Document doc, Part part, WallLocalFrame frame, Face face, OffsetPartFacePlan.Kind kind, double target)
    {
        using var tx = new Transaction(doc, "Dralelor: Offset Part Face");
        var options = tx.GetFailureHandlingOptions();
        // Failures go through the batch handler, and failures are cleared after a rollback so none
        // leak into the next transaction.
        options.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);
        tx.Start();
        try
        {
            using (Profile.Span("offset_face.set"))
            {
                if (kind == OffsetPartFacePlan.Kind.Set) part.SetFaceOffset(face, target);
                else part.ResetFaceOffset(face);
            }

            using (Regen.Time("OffsetPartFaceService"))
                doc.Regenerate();

            // Read after regeneration but before Commit, so a rolled-back offset never returns its
            // geometry.
            var geometry = PartFaceRead.ExtentOf(part, frame)
                ?? throw new InvalidOperationException(
                    $"offset_part_face: Part {part.Id.Value} has no geometry after the offset");

            var preprocessTicks = Profile.TicksOf("failures.preprocess");
            var elim = Profile.Mark();
            var result = tx.Commit();
            // Commit timing is recorded only when the mark is nonzero.
            if (elim != 0) Profile.Commit("offset_face", elim, BatchTiming.Now(), preprocessTicks);
            // Commit can end rolled back without throwing, when the failure handler discards the
            // change.
            if (result != TransactionStatus.Committed)
                throw new BatchElementException(
                    "face_not_offsettable",
                    "Revit rolled back the face offset; nothing was offset.",
                    SetThrewDetail($"transaction ended {result}"));

            return geometry;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            Trace.TraceError($"[OffsetPartFace] part {part.Id.Value}: Revit refused the offset: {e.Message}");
            // After Commit the status is no longer Started, so an exception thrown past that point
            // passes through without a second rollback.
            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
            throw new BatchElementException(
                "face_not_offsettable",
                "Revit allowed the face offset, then refused it; nothing was offset.",
                SetThrewDetail(e.Message));
        }
        catch (Exception e)
        {
            Trace.TraceError($"[OffsetPartFace] part {part.Id.Value}: failed: {e}");
            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
            // A bare rethrow keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// The details of a refusal that Revit itself raised while offsetting.
    /// </summary>
    private static Dictionary<string, object?> SetThrewDetail(string revitMessage)
    {
        var d = OffsetPartFacePlan.SetThrew(revitMessage);
        return new Dictionary<string, object?>
        {
            ["matchCount"] = d.MatchCount,
            ["canOffset"] = true,
            ["reason"] = d.Reason,
        };
    }

    /// <summary>
    /// The one place every refusal's details dictionary is built: a match
    /// count with <c>canOffset</c> only for a single match, or, for a face
    /// already offset by another change, the Part, the normal, the current
    /// offset and the requested one.
    /// </summary>
    private static BatchElementException Refusal(
        OffsetPartFacePlan.Decision d, Part part, int sign, double prior, double targetOrExpected)
    {
        // A foreign offset carries its own detail keys, not the match count.
        if (d.Code == "part_face_offset_foreign")
            return new BatchElementException(
                "part_face_offset_foreign",
                "The face is already offset by a change this row did not make; nothing was offset.",
                new Dictionary<string, object?>
                {
                    ["partId"] = part.Id.Value,
                    ["faceNormalU"] = sign,
                    ["currentOffsetFt"] = prior,
                    ["targetOffsetFt"] = targetOrExpected,
                });

        var detail = new Dictionary<string, object?>
        {
            ["matchCount"] = d.MatchCount,
            ["canOffset"] = d.MatchCount == 1 ? d.CanOffset : null,
        };
        return new BatchElementException(
            "face_not_offsettable",
            d.MatchCount == 1
                ? "Part.CanOffsetFace is false for the matched face; nothing was offset."
                : $"{d.MatchCount} face(s) of the Part match the normal and plane within 1/32 in.; " +
                  "exactly one is required, nothing was offset.",
            detail);
    }

    private static Part ResolvePart(Document doc, ElementCommand cmd)
    {
        // A whitespace-only Sync ID counts as absent.
        var bim = string.IsNullOrWhiteSpace(cmd.BimElementId) ? null : cmd.BimElementId;

        var byRevitId = cmd.RevitElementId is { } q ? doc.GetElement(new ElementId(q)) : null;

        // The exact ordinal comparison keeps only elements whose stored Sync ID equals the
        // requested one.
        var hosts = bim is null
            ? new List<OffsetPartFacePlan.Ref>()
            : SharedParameterHelper.WithSyncId(doc, bim)
                .Where(e => string.Equals(SharedParameterHelper.ReadSyncId(e), bim, StringComparison.Ordinal))
                .Select(e => new OffsetPartFacePlan.Ref(e.Id.Value, e is Part))
                .ToList();

        var r = OffsetPartFacePlan.ResolveRefs(
            cmd.RevitElementId,
            byRevitId is null ? null : new OffsetPartFacePlan.Ref(byRevitId.Id.Value, byRevitId is Part),
            bim,
            hosts);

        switch (r.Outcome)
        {
            case OffsetPartFacePlan.RefOutcome.UsePart:
                return (Part)(byRevitId ?? doc.GetElement(new ElementId(r.PartId!.Value)));

            case OffsetPartFacePlan.RefOutcome.PartRefMismatch:
                throw Mismatch(cmd);
            case OffsetPartFacePlan.RefOutcome.PartRefAmbiguous:
                throw new BatchElementException(
                    "part_ref_ambiguous",
                    $"offset_part_face: {hosts.Count} Parts carry Sync ID '{bim}'; nothing was offset.",
                    new Dictionary<string, object?> { ["bimElementId"] = bim, ["matchCount"] = hosts.Count });

            default:
                throw new BatchElementException(
                    "element_invalid",
                    cmd.RevitElementId is { } id
                        ? $"offset_part_face: element {id} no longer exists in the document; nothing was offset."
                        : $"offset_part_face: no element carries Sync ID '{bim}'; nothing was offset.");
        }
    }

    private static BatchElementException Mismatch(ElementCommand cmd)
    {
        var detail = new Dictionary<string, object?>
        {
            ["bimElementId"] = cmd.BimElementId ?? "",
        };
        if (cmd.RevitElementId is { } id)
            detail["revitElementId"] = id;
        return new BatchElementException(
            "part_ref_mismatch",
            "bimElementId and revitElementId name different elements, or the element is not a Part; nothing was offset.",
            detail);
    }

    /// Resolves a Part's host wall by walking its source chain up, one source
    /// per step, for at most 16 steps.
    private static Wall? HostWallOf(Document doc, Part part)
    {
        Element current = part;
        // The 16-step cap bounds a cyclic or very deep source chain; a Part still held at the cap
        // yields null.
        for (int step = 0; step < 16; step++)
        {
            if (current is not Part p) break;
            // Only the first source is followed, even when a Part has several.
            var link = p.GetSourceElementIds().FirstOrDefault();
            if (link is null) return null;
            current = doc.GetElement(link.HostElementId);
            if (current is null) return null;
        }
        // A source that is neither a Part nor a Wall gives null.
        return current as Wall;
    }

    private static OffsetPartFaceExtent ToDto(DivideWallLayerPlan.Extent e) =>
        new(e.UMin.Value, e.UMax.Value, e.VMin.Value, e.VMax.Value);

    internal sealed record Applied(long ElementId, OffsetPartFaceResult Result);
}
