using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Sets a rebar host's cover: a shared Rebar Cover type for the distance — reused when one
/// within <see cref="RebarCoverPlan.ToleranceFt"/> exists, else created under
/// <see cref="RebarCoverPlan.TypeName"/> — assigned to the host's clear-cover parameters.
/// Runs inside the caller's open transaction.
/// </summary>
internal static class RebarCoverService
{
    private const double MmPerFoot = 304.8;

    /// <summary>The faces written when the caller names none.</summary>
    private static readonly BuiltInParameter[] AllFaces =
    {
        BuiltInParameter.CLEAR_COVER_TOP,
        BuiltInParameter.CLEAR_COVER_BOTTOM,
        BuiltInParameter.CLEAR_COVER_OTHER,
    };

    /// <summary>What <see cref="Apply"/> did, worded for the caller's notes.</summary>
    internal readonly record struct Outcome(bool Applied, string Detail);

    /// <summary>
    /// Applies <paramref name="coverMm"/> to <paramref name="faces"/> of the host (all three when
    /// none are named). No cover, a cover outside the usable range, or a type that cannot be made
    /// leaves the host's cover as it was.
    /// </summary>
    internal static Outcome Apply(Document doc, Element host, double? coverMm, params BuiltInParameter[] faces)
    {
        if (coverMm is not double mm)
            return new Outcome(false, "none requested; the host keeps its cover");
        if (!RebarCoverPlan.IsUsable(mm))
            return new Outcome(false,
                $"{mm:0.###} mm is outside {RebarCoverPlan.MinMm}–{RebarCoverPlan.MaxMm} mm; the host keeps its cover");

        double coverFt = mm / MmPerFoot;
        List<RebarCoverType> types = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarCoverType))
            .Cast<RebarCoverType>()
            .ToList();
        RebarCoverType? type = types.FirstOrDefault(ct => RebarCoverPlan.Matches(ct.CoverDistance, coverFt));
        string how = "reused";
        if (type == null)
        {
            string name = RebarCoverPlan.TypeName(mm, types.Select(ct => ct.Name));
            try
            {
                type = RebarCoverType.Create(doc, name, coverFt);
                how = "created";
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[RebarCover] Could not create Rebar Cover type '{name}': {ex.Message}");
                return new Outcome(false, $"could not create '{name}' ({ex.Message}); the host keeps its cover");
            }
        }

        // Missing or read-only cover parameters are skipped.
        int written = 0;
        foreach (BuiltInParameter bip in faces.Length > 0 ? faces : AllFaces)
        {
            Parameter? p = host.get_Parameter(bip);
            if (p is { IsReadOnly: false } && p.Set(type.Id))
                written++;
        }

        Trace.TraceInformation(
            $"[RebarCover] {how} '{type.Name}' for element {host.Id.Value}; {written} cover parameter(s) set");
        return written > 0
            ? new Outcome(true, $"{how} '{type.Name}' on {written} face(s)")
            : new Outcome(false, $"{how} '{type.Name}' but the host has no writable cover parameter");
    }
}
