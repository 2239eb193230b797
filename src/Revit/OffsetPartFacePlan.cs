namespace Dralelor.RevitPlugin.Revit;

using System;
using System.Collections.Generic;
using System.Linq;
using Dralelor.RevitPlugin.Models;

/// <summary>
/// The decision part of <c>offset_part_face</c>, factored away from the Revit objects so the
/// gates can be unit-tested. The handler supplies the candidate faces and the attachment
/// <c>PartRef</c>s; this answers what to do with them.
/// </summary>
internal static class OffsetPartFacePlan
{
    /// <summary>
    /// A face matches the selector by its world normal and by its distance to the world origin
    /// measured along it, both within this tolerance.
    /// </summary>
    internal const double ToleranceFt = 0.5 / 12.0 / 16.0;

    /// <summary>
    /// Minimum of the signed dot product between the face normal and the selector direction.
    /// </summary>
    internal const double ParallelDot = 0.999999;

    internal const string FaceNotOffsettable = "face_not_offsettable";
    internal const string PartFaceOffsetForeign = "part_face_offset_foreign";
    internal const string PartRefMismatch = "part_ref_mismatch";
    internal const string PartRefAmbiguous = "part_ref_ambiguous";

    /// <summary>A reason is at most 120 characters.</summary>
    internal const int ReasonMaxChars = 120;

    /// <summary>
    /// Used verbatim when <c>SetFaceOffset</c> throws with an empty message.
    /// </summary>
    internal const string NoMessageReason = "SetFaceOffset threw with no message";

    /// <summary>
    /// NoOp means the face already matches the request and nothing is written.
    /// </summary>
    internal enum Kind { NoOp, Set, Reset, Refuse }

    // ---------------------------------------------------------------- result rows

    /// <summary>
    /// True when the row's offset result says nothing was applied.
    /// </summary>
    internal static bool WroteNothing(CreatedElement row) =>
        row.ActionResult is OffsetPartFaceResult { Applied: false };

    /// <summary>
    /// Only a row whose result is an OffsetPartFaceResult with Applied false is left out. A null
    /// result, or a result of any other type, counts as changed.
    /// </summary>
    internal static int ChangedCount(IEnumerable<CreatedElement> rows) =>
        rows.Count(r => !WroteNothing(r));

    // ---------------------------------------------------------------- matching and the set

    /// <summary>Faces matched by world normal and world position, both to <see cref="ToleranceFt"/>.</summary>
    internal static IReadOnlyList<FaceCandidate> Match(IEnumerable<FaceCandidate> faces, int faceNormalU, double faceUFt) =>
        faces.Where(f => faceNormalU * f.NormalDotU >= OffsetPartFacePlan.ParallelDot &&
            (Math.Abs(f.PlaneUFt - faceUFt) <= OffsetPartFacePlan.ToleranceFt
               || Math.Abs(f.PlaneUFt - faceNormalU * f.OffsetFt - faceUFt) <= OffsetPartFacePlan.ToleranceFt))
            .ToList();

    internal static Decision Decide(IReadOnlyList<FaceCandidate> matched, double priorOffsetFt,
        double? offsetFt, bool reset, double? expectOffsetFt = null)
    {
        ValidateMove(offsetFt, reset, expectOffsetFt);
        // Zero matches and several matches are both refused, and the count is reported. Match also
        // accepts a face at its moved position, its plane less normal times its offset, so a face
        // that was already moved still matches.
        if (matched.Count != 1)
        {
            return new Decision(Kind.Refuse, FaceNotOffsettable,
                $"{matched.Count} face(s) match the normal and plane; exactly one is required", MatchCount: matched.Count);
        }

        var face = matched[0];
        // The face counts as unmoved when its prior offset is within ToleranceFt of zero.
        // ToleranceFt is 0.5 / 12 / 16 ft, a thirty-second of an inch, about 0.0026 ft.
        var isGeometryArmed = Math.Abs(priorOffsetFt) <= OffsetPartFacePlan.ToleranceFt;

        if (reset)
        {
            // reset is a conditional erase: it removes exactly the expected value. A face with
            // ANOTHER offset is not this operation's to clear, so it is refused.
            if (isGeometryArmed)
                return new Decision(Kind.NoOp, CanOffset: face.CanOffset);
            // ValidateMove has already required expectOffsetFt for a reset, so Value cannot throw
            // here.
            if (Math.Abs(priorOffsetFt - expectOffsetFt!.Value) <= OffsetPartFacePlan.ToleranceFt)
                return new Decision(Kind.Reset, CanOffset: face.CanOffset);
            return new Decision(Kind.Refuse, OffsetPartFacePlan.PartFaceOffsetForeign,
                $"the face carries {priorOffsetFt:0.######} ft, not the expected {expectOffsetFt!.Value:0.######} ft; nothing was reset",
                MatchCount: 1, face.CanOffset);
        }

        // A non-reset move has already been checked to carry a finite offsetFt.
        var target = offsetFt!.Value;
        // This is checked before the armed and CanOffset gates, so repeating a set that already
        // landed is a NoOp, even on a face that can no longer be offset.
        if (Math.Abs(priorOffsetFt - target) <= OffsetPartFacePlan.ToleranceFt)
            return new Decision(Kind.NoOp, CanOffset: face.CanOffset);
        // A face carrying some other offset is refused here before CanOffset is consulted, so its
        // code is part_face_offset_foreign rather than face_not_offsettable.
        if (!isGeometryArmed)
        {
            return new Decision(Kind.Refuse, OffsetPartFacePlan.PartFaceOffsetForeign,
                $"the face already carries an offset of {priorOffsetFt:0.######} ft that is not the target {target:0.######} ft; reset it first",
                MatchCount: 1, face.CanOffset);
        }
        // CanOffset only gates a set. A Reset decision is returned whatever CanOffset is, and the
        // flag is only carried along.
        if (!face.CanOffset)
        {
            return new Decision(Kind.Refuse, OffsetPartFacePlan.FaceNotOffsettable,
                "Part.CanOffsetFace is false for this face", MatchCount: 1, CanOffset: false);
        }
        return new Decision(Kind.Set, CanOffset: true);
    }

    /// <summary>
    /// A move is EITHER a set to <paramref name="offsetFt"/> OR a conditional reset to 0,
    /// never both and never neither.
    /// </summary>
    internal static void ValidateMove(double? offsetFt, bool reset, double? expectOffsetFt)
    {
        // This comparison rejects both a row that sends both fields and a row that sends neither.
        if (reset == offsetFt.HasValue)
            throw new ArgumentException("offset_part_face: send exactly one of offsetFt or reset:true");
        if (reset && !expectOffsetFt.HasValue)
            throw new ArgumentException("offset_part_face: reset:true needs expectOffsetFt");
        if (!reset && expectOffsetFt.HasValue)
            throw new ArgumentException("offset_part_face: expectOffsetFt belongs to a reset row");
        if (expectOffsetFt is { } expect && !double.IsFinite(expect))
            throw new ArgumentException("offset_part_face: expectOffsetFt must be a finite number");
        if (offsetFt is { } target && !double.IsFinite(target))
            throw new ArgumentException("offset_part_face: offsetFt must be a finite number");
    }

    /// <summary>
    /// The refusal reported when <c>SetFaceOffset</c> threw while <c>CanOffsetFace</c> was true.
    /// </summary>
    internal static Decision SetThrew(string? revitMessage) =>
        new(Kind.Refuse, OffsetPartFacePlan.FaceNotOffsettable, "Part.SetFaceOffset threw although CanOffsetFace was true",
            MatchCount: 1, CanOffset: true, Reason: OffsetPartFacePlan.ThrewReason(revitMessage));

    /// <summary>
    /// The reason appended to <c>face_not_offsettable</c> when the engine threw. An empty
    /// message falls back to <see cref="NoMessageReason"/>.
    /// </summary>
    internal static string ThrewReason(string? revitMessage)
    {
        var sanitized = OffsetPartFacePlan.SanitizeReason(revitMessage);
        // A message that is null or only whitespace sanitizes to "" and falls back to
        // NoMessageReason.
        return sanitized.Length > 0 ? sanitized : OffsetPartFacePlan.NoMessageReason;
    }

    // ---------------------------------------------------------------- part identity

    /// <summary>
    /// How a row's <c>PartRef</c> resolves to exactly one Part, or why it does not. Pure
    /// id-for-id comparison, so it can be exercised without Revit.
    /// </summary>
    internal static RefResolution ResolveRefs(long? revitElementId, Ref? revitElement,
        string? bimElementId, IReadOnlyList<Ref> bimMatches)
    {
        // A named id that does not resolve is NOT a reason to fall through to bimElementId.
        if (revitElementId is { } revitId)
        {
            // A named id that does not resolve is reported as invalid. bimElementId is never tried
            // instead.
            if (revitElement == null)
                return new RefResolution(RefOutcome.ElementInvalid);
            if (!revitElement.IsPart)
                return new RefResolution(RefOutcome.PartRefMismatch);
            // The named id wins, but a conflicting bimElementId that resolves only to OTHER
            // elements is a mismatch.
            if (!string.IsNullOrWhiteSpace(bimElementId) && bimMatches.Count > 0 &&
                bimMatches.All(m => m.Id != revitId))
                return new RefResolution(RefOutcome.PartRefMismatch);
            // A bimElementId that resolves to nothing, or whose matches include revitId, does not
            // block the named Part.
            return new RefResolution(RefOutcome.UsePart, PartId: revitId);
        }

        // No named id offered, so the bimElementId fallback applies and it must itself name a Part.
        if (string.IsNullOrWhiteSpace(bimElementId))
            throw new ArgumentException("offset_part_face: the row names no Part (bimElementId or revitElementId)");

        if (bimMatches.Count == 0)
            return new RefResolution(RefOutcome.ElementInvalid);
        // A non-Part among the matches is checked before the count, so a mix of Parts and
        // non-Parts reports a mismatch, not ambiguity.
        if (bimMatches.Any(m => !m.IsPart))
            return new RefResolution(RefOutcome.PartRefMismatch);
        if (bimMatches.Count > 1)
            return new RefResolution(RefOutcome.PartRefAmbiguous);
        return new RefResolution(RefOutcome.UsePart, PartId: bimMatches[0].Id);
    }

    internal enum RefOutcome { UsePart, ElementInvalid, PartRefMismatch, PartRefAmbiguous }

    internal sealed record Ref(long Id, bool IsPart);

    internal sealed record RefResolution(RefOutcome Outcome, long? PartId = null);

    // ---------------------------------------------------------------- value types

    /// <param name="NormalDotU">dot(face.FaceNormal, u).</param>
    /// <param name="PlaneUFt">The face plane's position along the selector direction.</param>
    /// <param name="CanOffset">Part.CanOffsetFace for the face.</param>
    /// <param name="OffsetFt">The face's current offset.</param>
    internal sealed record FaceCandidate(int Index, double NormalDotU, double PlaneUFt, bool CanOffset, double OffsetFt = 0.0);

    internal sealed record Decision(
        Kind Kind,
        string? Code = null,
        string? Message = null,
        int MatchCount = 0,
        bool CanOffset = false,
        string? Reason = null);

    /// <summary>
    /// A Revit exception message is truncated, not rejected. Control characters are turned into
    /// spaces before the whitespace is collapsed, so a multi-line message reads as one line,
    /// and the result is cut to <see cref="ReasonMaxChars"/>.
    /// </summary>
    internal static string SanitizeReason(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        // Every control character becomes a space, so the split on ' ' alone also removes tabs and
        // line breaks. For example "a\r\n  b" becomes "a b".
        var folded = new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        var collapsed = string.Join(' ', folded.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length > OffsetPartFacePlan.ReasonMaxChars ? collapsed[..OffsetPartFacePlan.ReasonMaxChars] : collapsed;
    }
}
