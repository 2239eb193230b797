/*
 * Attaches the reinforcement mats from a footing command to an already placed footing by passing
 * them to ReinforcementBaker.Bake. The steps are gated in order: rebar on the wire, a
 * bimElementId, and a valid rebar host. The vertical anchor zLift comes from the footing's
 * bounding box. When a soffit datum is present it goes through CxrPlanMath.PileCageZLiftFt.
 * Without a datum it is the measured bottom, and it is null when no bounding box exists. The
 * level-datum check and the steel-span check only add warnings and never move the steel. Every
 * warning, including those from Bake and its per-item failures, collects in one list that is
 * returned with the created rebar ids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Bakes the reinforcement mats carried on a footing command into a placed structural-foundation
    /// footing, checking the measured block against the wire's datum and thickness.
    /// </summary>
    public static class FootingReinforcementBaker
    {
        // Measured underside vs the wire's datum contract, in feet.
        private const double SoffitCheckTolFt = 0.05;
        // Steel vertical span may exceed the block height by this much before warning, in feet.
        private const double SpanCheckTolFt = 0.1;
        /// <summary>
        /// Converts feet to metres for the span and depth figures in the span warning.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;

        /// <summary>
        /// Created rebar element ids with every warning gathered during the bake. Both lists are
        /// empty when no steel was requested.
        /// </summary>
        public sealed record FootingMatResult(List<long> CreatedRebarIds, List<string> Warnings);

        /// <summary>
        /// Bake the footing's mats. A footing without rebar on the wire is left bare; a missing
        /// bimElementId or an invalid rebar host yields a warning and no mats.
        /// </summary>
        /// <param name="cmd">The footing command — supplies FootingRebar and the datum fields.</param>
        /// <param name="footing">The placed footing element.</param>
        public static FootingMatResult Bake(Document doc, ElementCommand cmd, Element footing)
        {
            // Refuse returns this same list, so any warning added just before a refusal reaches
            // the caller.
            var warnings = new List<string>();

            FootingMatResult Refuse(string reason)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "[FootingReinforcementBaker] NO MATS on footing ElementId=" + footing.Id.Value + " " +
                    "('" + cmd.BimElementId + "'): " + reason);
                return new FootingMatResult(new List<long>(), warnings);
            }

            // A null or empty rebar list produces no warning and only an information trace,
            // because a bare footing is an allowed outcome.
            if (cmd.FootingRebar is not { Count: > 0 } matWire)
            {
                System.Diagnostics.Trace.TraceInformation(
                    "[FootingReinforcementBaker] footing ElementId=" + footing.Id.Value + " " +
                    "('" + cmd.BimElementId + "') carries NO footingRebar on the wire — baking bare");
                return new FootingMatResult(new List<long>(), warnings);
            }

            System.Diagnostics.Trace.TraceInformation(
                "[FootingReinforcementBaker] footing ElementId=" + footing.Id.Value + " " +
                "('" + cmd.BimElementId + "') received " + matWire.Count + " rebar (soffit datum " +
                (cmd.FootingSoffitM is { } dbg ? dbg.ToString("F3") + " m" : "ABSENT") + ")");

            var bimElementId = cmd.BimElementId;
            // Without a bimElementId the steel has no key to be replaced by later, so no mats are
            // baked at all.
            if (string.IsNullOrWhiteSpace(bimElementId))
            {
                warnings.Add("mats FAILED — the footing command carries no bimElementId, so the steel could not " +
                             "be given a replaceable identity; footing baked bare");
                return Refuse("no bimElementId to key the mats on");
            }

            var hostData = RebarHostData.GetRebarHostData(footing);
            if (hostData == null || !hostData.IsValidHost())
            {
                // The family and type name is built only for the refusal trace. Non-family
                // elements report their .NET type name instead.
                string family = (footing as FamilyInstance)?.Symbol is { } fsym
                    ? fsym.FamilyName + " : " + fsym.Name : footing.GetType().Name;
                warnings.Add("mats FAILED — the placed footing (ElementId=" + footing.Id.Value + ") is not a valid " +
                             "Revit rebar host, so no reinforcement could attach. The footing itself is fine; its " +
                             "steel is missing. Bake onto a structural-foundation family with real solid geometry " +
                             "and re-export.");
                return Refuse("RebarHostData says this is not a valid rebar host " +
                              "(hostData=" + (hostData == null ? "null" : "not-valid") + ", family='" + family +
                              "', category='" + footing.Category?.Name + "')");
            }

            // The steel follows the measured block; the wire's datum contract is only checked against it.
            var fallbackXY = (cmd.Position?.X, cmd.Position?.Y);
            double? zLift;
            // Passing null asks for the model bounding box rather than one tied to a view.
            var bb = footing.get_BoundingBox(null);
            if (bb == null)
            {
                warnings.Add("the placed footing reports no bounding box, so its underside could not be " +
                             "measured — the steel falls back to matching its lowest bar to the block bottom, " +
                             "which sinks the bottom mat by exactly its cover; verify the mat positions.");
                // A null zLift leaves Bake to choose the vertical placement itself.
                zLift = null;
            }
            else
            {
                double solidBottomZ = bb.Min.Z;
                // An unnamed level or one with no exact match skips the datum check, but zLift is
                // still set below.
                var level = ResolveLevel(doc, cmd.LevelName);
                if (level != null)
                {
                    // The measured block height is passed as the last argument alongside the
                    // command's thickness and depth.
                    var thickness = FoundationRoleResolution.ContractThicknessFt(
                        cmd.ThicknessFt, cmd.DepthFt, bb.Max.Z - bb.Min.Z);
                    var (expectedBottomZ, gapFt) = FoundationRoleResolution.FoundationSlabDatum(
                        level.Elevation, cmd.ZOffsetFt, thickness, solidBottomZ);
                    // A gap of more than 0.05 ft only warns. The steel still follows the measured
                    // underside.
                    if (Math.Abs(gapFt) > SoffitCheckTolFt)
                    {
                        warnings.Add("footing underside measured at " + solidBottomZ.ToString("F3") +
                                     " ft but the wire contract (level '" + level.Name + "' + top offset − " +
                                     "thickness) puts it at " + expectedBottomZ.ToString("F3") + " ft — the " +
                                     "steel followed the MEASURED underside, which is correct, but the gap " +
                                     "means the block is misplaced or mis-sized. Verify the founding level " +
                                     "and the thickness against the schedule.");
                    }
                }
                if (cmd.FootingSoffitM is { } soffitM)
                {
                    // The datum is in metres and the measured bottom is in feet, and
                    // PileCageZLiftFt combines them into the lift passed to Bake.
                    zLift = CxrPlanMath.PileCageZLiftFt(solidBottomZ, soffitM);

                    // The steel's vertical span must fit inside the placed block.
                    if (ReinforcementBaker.ComputeCagePlanBaseZFt(matWire) is { } padBot
                        && ReinforcementBaker.ComputeCagePlanTopZFt(matWire) is { } padTop)
                    {
                        double span = padTop - padBot;
                        double blockH = bb.Max.Z - bb.Min.Z;
                        // For example, a span of 3.3 ft in a block 3.1 ft deep exceeds it by 0.2
                        // ft, which is more than 0.1 ft and triggers the warning.
                        if (span - blockH > SpanCheckTolFt)
                        {
                            warnings.Add("the steel spans " + (span / FeetPerMeter).ToString("F3") +
                                         " m through the " + "thickness but the placed footing is only " +
                                         (blockH / FeetPerMeter).ToString("F3") + " m deep — the mats " +
                                         "do not fit inside the block. A footing's bars never leave their host, " +
                                         "so this is a real error: check the type's thickness against the mat " +
                                         "cover, and check that the instance and the type came from the same " +
                                         "schedule.");
                        }
                    }
                }
                else
                {
                    // No wire datum: anchor on the measured underside.
                    zLift = solidBottomZ;
                }
            }

            // A missing rotation is treated as 0 degrees.
            var result = ReinforcementBaker.Bake(
                doc,
                bimElementId,
                matWire,
                cmd.RotationDeg ?? 0.0,
                footing,
                fallbackXY.Item1,
                fallbackXY.Item2,
                zLift,
                null);

            warnings.AddRange(result.Warnings);
            // Each per-item failure from Bake is kept as a "mats FAILED" warning, so partial bakes
            // are still reported.
            foreach (var failure in result.Failures)
            {
                warnings.Add("mats FAILED — " + failure.Item + ": " + failure.Error);
            }

            // Zero created bars after a non-empty request is traced as an error that lists every
            // collected warning.
            if (result.CreatedRebarIds.Count > 0)
            {
                System.Diagnostics.Trace.TraceInformation(
                    "[FootingReinforcementBaker] Baked " + result.CreatedRebarIds.Count +
                    " rebar onto footing " +
                    "ElementId=" + footing.Id.Value + " ('" + bimElementId + "'), zLift=" +
                    (zLift is { } z ? z.ToString("F3") + "ft (measured soffit)" : "bbox fallback") + ". " +
                    "A 'rebar outside host' warning on a FOOTING is a defect, not the expected cap lap a " +
                    "pile produces — investigate rather than dismiss.");
            }
            else
            {
                System.Diagnostics.Trace.TraceError(
                    "[FootingReinforcementBaker] footing ElementId=" + footing.Id.Value + " ('" + bimElementId +
                    "') was given " + matWire.Count + " rebar and NONE survived the bake. " +
                    string.Join(" | ", warnings));
            }

            // The created ids come straight from Bake's result.
            return new FootingMatResult(result.CreatedRebarIds, warnings);
        }

        /// <summary>First level whose name matches exactly, or null when no name is given.</summary>
        private static Level? ResolveLevel(Document doc, string? levelName)
        {
            // A null or whitespace name returns null without querying the document.
            if (string.IsNullOrWhiteSpace(levelName))
            {
                return null;
            }
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l => l.Name == levelName);
        }
    }
}
