/*
 * Places one column host for a CXR command and reports what was placed. It checks the command,
 * then deletes any earlier host for the same column id in its own transaction. That includes
 * legacy shells found only by Sync ID. Next it builds the host, trying the family path first and
 * falling back to DirectShape, and stamps identity, type mark, plan fingerprint and cover in a
 * second transaction. Finally it checks that rebar can attach and can bake the cage inline. Each
 * Revit change runs under a BatchFailureHandler, and a commit that does not reach Committed throws
 * with the captured errors joined by "; ".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// create_cxr_column_host orchestrator: resolve the Tier-1 family →
/// Tier-2 DirectShape host for the bundle's concrete solid, stamp the CXR
/// identity params (<see cref="CxrIdentityStore.WriteIdentity"/>), fix
/// the cover (<see cref="RebarCoverService"/>), and — when reinforcement is
/// requested — bake the bundle's rebar inline via ReinforcementBaker.
///
/// The host is a COLUMN (vertical extrusion or structural column family).
/// </summary>
public static class CxrColumnHostCreator
{
    /// <summary>
    /// Bad input and failed transactions throw InvalidOperationException. A failed inline rebar
    /// bake does not throw: it lands in Failures while the host stays in the model. The notes list
    /// collects messages from this method and from the strategies it calls, and the response
    /// returns it as Warnings.
    /// </summary>
    public static CreateCxrColumnHostResponse Create(
        Document doc,
        CreateCxrColumnHostCommand cmd)
    {
        var notes = new List<string>();
        var failures = new List<CxrBakeFailure>();

        if (string.IsNullOrWhiteSpace(cmd.ColumnId))
            throw new InvalidOperationException(
                "create_cxr_column_host missing columnId");
        if (cmd.Bundle is null)
            throw new InvalidOperationException(
                "create_cxr_column_host missing bundle");
        if (cmd.Position is null)
            throw new InvalidOperationException(
                "create_cxr_column_host missing position");
        // RotationDeg is optional, so null passes this check. Only a present NaN or infinity is
        // rejected.
        if (cmd.RotationDeg is { } rot &&
            !double.IsFinite(rot))
            throw new InvalidOperationException(
                "create_cxr_column_host rotationDeg is not finite");
        // Position has already been checked for null above, so X and Y can be read here without a
        // null guard.
        if (!double.IsFinite(cmd.Position.X) ||
            !double.IsFinite(cmd.Position.Y))
            throw new InvalidOperationException(
                "create_cxr_column_host position is not finite");

        var solids = cmd.Bundle.ConcreteSolids;
        if (solids.Count == 0)
            throw new InvalidOperationException(
                $"Bundle '{cmd.Bundle.HostConcreteElementId}' carries no " +
                "concrete solid — nothing to host");
        // Only the first solid is ever used. For example, a bundle with 3 solids gets one note and
        // bakes solids[0].
        if (solids.Count > 1)
            notes.Add($"bundle carries {solids.Count} concrete solids; v1 " +
                      $"bakes the first ('{solids[0].SolidId}') and skips " +
                      "the rest");
        var solid = solids[0];
        // The bundle's TypeMark wins over the solid's. The same value is written as identity and
        // as the shared type mark below.
        var typeMark = cmd.Bundle.TypeMark ?? solid.TypeMark;

        // identify → replace: find every host tagged with this columnId;
        // if any exist, ADOPT by deleting them in its own transaction
        // (hosted rebar cascades) before the create transaction. An adopt
        // FAILURE aborts the whole create; genuine first-create finds
        // nothing and pays nothing.
        List<Element> stale = CxrIdentityStore.FindHostsByColumnId(doc, cmd.ColumnId);
        // Shells are legacy elements that match the Sync ID but carry no CXR identity. Merging
        // them into stale means they are replaced the same way as earlier CXR hosts.
        var shells = CxrIdentityStore.FindShellHostsBySyncId(doc, cmd.ColumnId);
        if (shells.Count > 0)
        {
            notes.Add($"replace: upgrading {shells.Count} legacy shell column(s) " +
                      "(Sync ID match, no CXR identity) to a CXR host");
            stale = stale.Concat(shells).ToList();
        }
        // Deletion commits before any new host is made, so a failed adopt aborts the whole call
        // with no new element left behind.
        if (stale.Count > 0)
        {
            using var adopt = new Transaction(doc, "Dralelor: Replace CXR Column");
            var adoptCap = new BatchFailureHandler(sacrificialElementIds: null);
            var adoptOptions = adopt.GetFailureHandlingOptions();
            adoptOptions.SetFailuresPreprocessor(adoptCap);
            adoptOptions.SetClearAfterRollback(true);
            adopt.SetFailureHandlingOptions(adoptOptions);
            adopt.Start();
            foreach (var old in stale)
            {
                // The pin is cleared first so a pinned earlier host is deleted along with the
                // rest.
                if (old.Pinned)
                    old.Pinned = false;
                doc.Delete(old.Id);
            }
            if (adopt.Commit() != TransactionStatus.Committed)
            {
                var why = adoptCap.CapturedErrors.Count > 0
                    ? string.Join("; ", adoptCap.CapturedErrors)
                    : "transaction rolled back";
                throw new InvalidOperationException(
                    $"Could not replace previous bake of '{cmd.ColumnId}': {why}");
            }
            notes.Add($"replace: deleted {stale.Count} element(s) from the " +
                      $"previous '{cmd.ColumnId}' bake (hosted rebar cascaded)");
        }

        // A HostStrategy set on the bundle overrides the solid's own. Any result other than
        // "family" goes straight to the DirectShape path.
        var resolvedTier = ColumnHostTierResolver.Resolve(
            cmd.Bundle.HostStrategy ?? solid.HostStrategy, solid);

        ColumnHostResult host;
        // This stays non-null only when the family path was declined on policy. It later switches
        // the reported family name and source.
        ColumnFamilyDeclinedException? synthDeclined = null;
        if (resolvedTier == "family")
        {
            try
            {
                host = new FamilyColumnHostStrategy().Create(doc, cmd, solid, notes);
            }
            catch (ColumnFamilyDeclinedException declined)
            {
                // The policy decline is caught before the general Exception case. That way it is
                // recorded for the response and is not treated as an ordinary failure; both cases
                // still end in a DirectShape host.
                synthDeclined = declined;
                notes.Add($"family declined on policy: {declined.Message} Placed as " +
                          "DirectShape instead — a valid host, and visibly different " +
                          "in the model rather than a silent substitution.");
                host = CreateDirectShapeHost(doc, cmd, solid, notes);
            }
            catch (Exception famEx)
            {
                notes.Add($"family host path failed ({famEx.Message}); falling back to DirectShape");
                host = CreateDirectShapeHost(doc, cmd, solid, notes);
            }
        }
        else
        {
            host = CreateDirectShapeHost(doc, cmd, solid, notes);
        }

        // Identity and cover are written in their own transaction after the host exists. A
        // rollback here throws, but the host created earlier stays in the model.
        using (var tx = new Transaction(doc, "Dralelor: CXR Identity"))
        {
            var cap = new BatchFailureHandler(sacrificialElementIds: null);
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(cap);
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            tx.Start();

            CxrIdentityStore.WriteIdentity(
                host.Host,
                cmd.ColumnId,
                cmd.Position.X,
                cmd.Position.Y,
                typeMark);
            SharedParameterHelper.WriteTypeMark(host.Host, typeMark);
            SharedParameterHelper.WritePlanFingerprint(
                host.Host, cmd.PlanFingerprint);

            // The cover result's Detail text is passed on to the caller as a note.
            var cover = RebarCoverService.Apply(doc, host.Host, cmd.CoverMm);
            notes.Add($"cover: {cover.Detail}");

            if (tx.Commit() != TransactionStatus.Committed)
            {
                var why = cap.CapturedErrors.Count > 0
                    ? string.Join("; ", cap.CapturedErrors)
                    : "transaction rolled back";
                throw new InvalidOperationException(
                    $"Could not stamp CXR identity on host " +
                    $"{host.Host.Id.Value}: {why}");
            }
        }

        // Hard-fail if the host is NOT a rebar host — reinforcement can't attach.
        RebarHostData? rhd = RebarHostData.GetRebarHostData(host.Host);
        // This runs after the identity commit. A host that fails here has already been stamped
        // before the exception is thrown.
        if (rhd is null || !rhd.IsValidHost())
        {
            throw new InvalidOperationException(
                $"Host {host.Host.Id.Value} ('{solid.SolidId}', " +
                $"tier={host.Tier}) is not a valid rebar host — " +
                "reinforcement cannot attach");
        }

        // When reinforcement is requested, bake the bundle's rebar inline
        // (ReinforcementBaker.Bake). If the bake throws, the column stands
        // as a bare concrete host and the failure is reported so the caller
        // can re-bake separately.
        List<long>? rebarIds = null;
        // Baking runs only when reinforcement is requested and the bundle has bars. A missing
        // rotation is passed as 0. The anchor is the command position, the same anchor the host
        // geometry was built from.
        if (cmd.IncludeReinforcement && cmd.Bundle.Rebar.Count > 0)
        {
            try
            {
                var bake = ReinforcementBaker.Bake(
                    doc, cmd.ColumnId, cmd.Bundle.Rebar, cmd.RotationDeg ?? 0,
                    host: host.Host,
                    anchorXFt: cmd.Position.X,
                    anchorYFt: cmd.Position.Y,
                    barTypes: cmd.BarTypes);
                rebarIds = bake.CreatedRebarIds;
                notes.AddRange(bake.Warnings);
                failures.AddRange(bake.Failures);
            }
            catch (Exception bakeEx)
            {
                // The host stays; the failed cage is reported as a failure.
                Trace.TraceError(
                    $"[CxrColumnHostCreator] Inline reinforcement for '{cmd.ColumnId}' " +
                    $"failed: {bakeEx.Message} (host {host.Host.Id.Value} kept)");
                // An exception from the baker becomes one "reinforcement" failure entry instead of
                // propagating, so the caller still gets the host id.
                failures.Add(new CxrBakeFailure(
                    "reinforcement",
                    $"host created (ElementId={host.Host.Id.Value}) but the inline cage " +
                    $"failed: {bakeEx.Message} — retry via bake_cxr_reinforcement",
                    "error"));
            }
        }
        else if (cmd.IncludeReinforcement)
        {
            notes.Add("includeReinforcement set but the bundle carries no rebar");
        }

        Trace.TraceInformation(
            $"[CxrColumnHostCreator] Host created: ElementId={host.Host.Id.Value}, " +
            $"tier={host.Tier}, columnId='{cmd.ColumnId}', " +
            $"rebar={rebarIds?.Count ?? 0}, warnings={notes.Count}, " +
            $"failures={failures.Count}");

        // The fingerprint is read back from the element instead of echoing the command value. This
        // lets a stamp that did not stick show up as null in the response.
        var fingerprint = SharedParameterHelper.ReadPlanFingerprint(host.Host);
        if (!string.IsNullOrEmpty(cmd.PlanFingerprint) && fingerprint is null)
            notes.Add("planFingerprint was sent but did not land on the host element — the element carries no provenance stamp and cannot be traced back to its plan.");

        var facts = PlacementReport.Describe(doc, host.Host);
        // A declined family request must ride the response, not just the
        // notes: the caller acts on familyName/familySource.
        string reportedFamily = synthDeclined is not null
            ? synthDeclined.FamilyRequested
            : facts.FamilyName;
        // When the family was declined, the caller sees the requested family name and the source
        // "declined". Otherwise both values come from PlacementReport.
        string reportedSource = synthDeclined is not null
            ? "declined"
            : facts.FamilySource;

        // Empty lists are sent as null, so an empty rebar result, no warnings and no failures all
        // serialize as absent.
        return new CreateCxrColumnHostResponse(
            RequestId: cmd.RequestId,
            Type: "create_cxr_column_host_response",
            ColumnId: cmd.ColumnId,
            HostElementId: host.Host.Id.Value,
            Tier: host.Tier,
            CreatedRebarIds: rebarIds is { Count: > 0 } ? rebarIds : null,
            Warnings: notes.Count > 0 ? notes : null,
            Failures: failures.Count > 0 ? failures : null,
            PlanFingerprint: fingerprint,
            FamilyName: reportedFamily,
            FamilySource: reportedSource);
    }

    /// <summary>
    /// Builds the DirectShape host and rotates it inside a single transaction of its own. Callers
    /// use it as the only route to the DirectShape tier, both as the fallback and for a direct
    /// resolve.
    /// </summary>
    private static ColumnHostResult CreateDirectShapeHost(
        Document doc, CreateCxrColumnHostCommand cmd,
        GeneratedConcreteSolidDto solid, List<string> warnings)
    {
        using var directTx = new Transaction(doc, "Dralelor: Create CXR DirectShape Host");
        var dsCap = new BatchFailureHandler(sacrificialElementIds: null);
        var options = directTx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(dsCap);
        options.SetClearAfterRollback(true);
        directTx.SetFailureHandlingOptions(options);
        directTx.Start();

        var result = new DirectShapeColumnHostStrategy()
            .Create(doc, cmd, solid, warnings);

        // Column rotation is about the vertical (Z) axis through the anchor.
        if (cmd.RotationDeg is { } rot && Math.Abs(rot) > 1e-9 && cmd.Position is not null)
        {
            // The rotation axis is vertical, so only X and Y of the anchor matter. The anchor is
            // the same point the extrusion was offset from, so the column turns about its own plan
            // anchor.
            var anchorPoint = new XYZ(cmd.Position.X, cmd.Position.Y, 0);
            Line axis = Line.CreateBound(
                anchorPoint,
                anchorPoint + XYZ.BasisZ);
            // Degrees are converted to radians. For example, 90 gives π/2 and -90 gives -π/2; the
            // latter matches the 270 that the family path would normalize to.
            double rotRad = rot * Math.PI / 180.0;
            ElementTransformUtils.RotateElement(doc, result.Host.Id, axis, rotRad);
        }

        // A rolled-back commit throws. When this runs as the fallback inside a catch block, the
        // exception escapes Create and no host is returned.
        if (directTx.Commit() != TransactionStatus.Committed)
        {
            var why = dsCap.CapturedErrors.Count > 0
                ? string.Join("; ", dsCap.CapturedErrors)
                : "transaction rolled back";
            throw new InvalidOperationException(
                $"DirectShape host creation rolled back: {why}");
        }

        return result;
    }
}
