using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Places one piece of a wall's material-layered build-up as a generic-model DirectShape: the
/// layer's outline, with any hole loops cut from it, extruded along the layer's axis by its depth
/// and given the layer's material.
///
/// <para>It stamps the sync, owner, origin, plan-fingerprint and generic pack parameters, binding
/// the pack parameters to Generic Models first. Every stamp is read back before the commit; if one
/// does not read back, the transaction rolls back under a thrown fault naming the dropped
/// parameters.</para>
/// </summary>
internal static class WallLayerOutlinePlacer
{
    private const string CommandName = "place_wall_layer_outline";

    /// <summary>
    /// Places one <c>place_wall_layer_outline</c> outline. Hole rings become inner loops of the
    /// extruded profile.
    /// </summary>
    /// <exception cref="FamilyDeclinedException"><c>MaterialFromFamilyType</c> is not a pack layer type.</exception>
    /// <exception cref="BatchElementException">
    /// Invalid geometry, or the material does not resolve.
    /// </exception>
    public static DirectShape Place(Document doc, ElementCommand cmd)
    {
        List<DirectShapePlan.Point>? outline = Points(cmd.Outline);
        List<IReadOnlyList<DirectShapePlan.Point>>? holes =
            cmd.Holes?.Select(h => Points(h)!).ToList<IReadOnlyList<DirectShapePlan.Point>>();
        string? fault = WallLayerOutlinePlan.RequestProblem(
            outline, cmd.MaterialName, cmd.DepthFt, cmd.BimElementId, cmd.MaterialFromFamilyType
        );
        if (fault is not null) throw new ArgumentException($"place_wall_layer_outline {fault}.");

        double depth = cmd.DepthFt!.Value;
        string? material =
            WallLayerOutlinePlan.MaterialNameFor(
                cmd.MaterialName, cmd.MaterialFromFamilyType, out bool declined
            );
        if (declined)
            throw new FamilyDeclinedException(
                cmd.MaterialFromFamilyType, "wall_layer",
                WallLayerOutlinePlan.NotAPackLayerTypeMessage(cmd.MaterialFromFamilyType)
            );
        string? fault2 = WallLayerOutlinePlan.GeometryReason(outline, holes, depth);
        if (fault2 is not null)
            throw new BatchElementException(
                "invalid_geometry",
                WallLayerOutlinePlan.InvalidGeometryMessage(fault2, cmd.BimElementId),
                WallLayerOutlinePlan.InvalidGeometryDetail(fault2)
            );
        (ElementId, DirectShapePlan.MaterialFact) resolved =
            FindMaterial(doc, material!, cmd.MaterialFromFamilyType)
            ?? throw new BatchElementException(
                "material_not_found",
                WallLayerOutlinePlan.MaterialNotFoundMessage(material!),
                WallLayerOutlinePlan.MaterialNotFoundDetail(material!)
            );
        // Every check above runs before the transaction starts, so a bad request throws without
        // opening one. The material lookup may still load a bundled family outside this
        // transaction.
        WallLayerOutlinePlan.Frame frame = WallLayerOutlinePlan.Build(
            outline, holes, depth
        );

        using var tx = BatchTx.Member(new Transaction(doc, "Dralelor: Place Wall Layer Outline"));
        var handler = new BatchFailureHandler();
        FailureHandlingOptions options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(handler);
        // Failures gathered during a rolled-back transaction are cleared rather than kept.
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);
        tx.Start();
        try
        {
            (List<string> unboundGenericModel, _) = SharedParameterHelper.EnsureGenericModelBinding(
                doc, DirectShapeService.PackParams
            );

            DirectShape shape = Build(doc, cmd, frame, resolved.Item1);
            // Verify runs before Commit on purpose. A stamp that did not stick raises
            // InvalidOperationException, which the catch below turns into a rollback, so no
            // unstamped shape is ever committed.
            Verify(shape, cmd, SharedParameterHelper.CurrentOrigin(doc), unboundGenericModel);

            TransactionStatus committed = tx.Commit();
            // Commit can still fail through the failure preprocessor even after Verify passed.
            if (committed != TransactionStatus.Committed)
            {
                // The failure handler's captured messages are preferred. The bare status is the
                // fallback when the handler caught nothing.
                string detail = handler.CapturedErrors.Count > 0
                    ? string.Join("; ", handler.CapturedErrors)
                    : $"transaction status {committed}";
                throw new TransactionRolledBackException(
                    "Layer piece placement rolled back by Revit for '"
                    + cmd.BimElementId + "': " + detail, committed, cmd.BimElementId
                );
            }

            Trace.TraceInformation(
                $"[WallLayerOutlinePlacer] {CommandName} placed ElementId={shape.Id}, "
                + $"material='{material}', outline={outline!.Count} pts, holes={holes?.Count ?? 0}, "
                + $"depth={depth:0.######} ft"
            );
            return shape;
        }
        catch (Exception e) when (e is BatchElementException or InvalidOperationException)
        {
            // Only a transaction still in the Started state is rolled back here. That covers
            // faults from Build and Verify. A commit that Revit refused has already left that
            // state and is reported by the throw above.
            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Resolves the material by name; when it comes from a family type, the matching bundled family
    /// may be loaded to provide it. <c>null</c> when it is not found.
    /// </summary>
    private static (ElementId, DirectShapePlan.MaterialFact)? FindMaterial(
        Document doc, string name, string? materialFromFamilyType
    ) => WallLayerOutlinePlan.TryFindMaterial(
        name,
        materialFromFamilyType is not null,
        n =>
            DirectShapeService.ResolveMaterials(doc, new[] { n }).TryGetValue(n, out (ElementId, DirectShapePlan.MaterialFact) entry)
                ? new Box(entry)
                : null,
        () =>
        {
            string? half = materialFromFamilyType is null
                ? null
                : WallLayerOutlinePlan.FamilyHalf(materialFromFamilyType);
            // The cast to a nullable type lets FirstOrDefault return null when no bundled family
            // name matches exactly. Without it, FirstOrDefault would return a default struct.
            BundledFamilies.Info? info = BundledFamilies.All.Cast<BundledFamilies.Info?>()
                .FirstOrDefault(i => string.Equals(i!.Value.FamilyName, half, StringComparison.Ordinal));
            // This is true only when a matching bundled family exists and EnsureLoaded returned a
            // non-null result.
            return info is { } familyInfo && FamilyEnsurer.EnsureLoaded(doc, familyInfo, markUnavailableOnFailure: true) is not null;
        },
        out Box? hit
    ) ? hit!.Value : null;

    /// <summary>Leaf point list → plan point list (flat coordinates).</summary>
    private static List<DirectShapePlan.Point>? Points(IReadOnlyList<Point3D> points) =>
        points?.Select(p => new DirectShapePlan.Point(p.X, p.Y, p.Z)).ToList();

    /// <summary>
    /// Builds the piece's own geometry and fills the shape in: the cap loop (outline, then each hole
    /// loop) extruded along the layer's own axis for its depth, with the resolved material.
    /// </summary>
    private static DirectShape Build(
        Document doc, ElementCommand cmd, WallLayerOutlinePlan.Frame frame, ElementId material
    )
    {
        Solid solid;
        try
        {
            var loops = new List<CurveLoop> { Loop(frame.Outline) };
            loops.AddRange(frame.Holes.Select(Loop));
            XYZ extrude = new(frame.Extrusion.X, frame.Extrusion.Y, frame.Extrusion.Z);
            // The extrusion vector holds both direction and depth. For (0, 0, 0.5), the direction
            // is (0, 0, 1) and the distance is 0.5 ft.
            solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                loops, extrude.Normalize(), extrude.GetLength(),
                new SolidOptions(material, ElementId.InvalidElementId)
            );
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            // Revit's geometry fault is rewrapped as InvalidOperationException so the catch in
            // Place rolls the transaction back. Faults from Line.CreateBound in Loop land here
            // too, since Loop runs inside this try.
            throw new InvalidOperationException(
                $"{CommandName}: Revit refused the geometry of '{cmd.BimElementId}': {e.Message}. "
                + "Nothing was created.", e
            );
        }

        DirectShape shape = DirectShape.CreateElement(
            doc, new ElementId(BuiltInCategory.OST_GenericModel)
        );
        shape.ApplicationId = "Dralelor";
        shape.ApplicationDataId = "wall_layer";
        shape.SetShape([solid]);
        string? shapeName = string.IsNullOrEmpty(cmd.Label)
            ? null
            : WallLayerOutlinePlan.SanitizeShapeName(cmd.Label);
        // Sanitizing can yield an empty name. The shape then keeps its default name.
        if (!string.IsNullOrEmpty(shapeName)) shape.Name = shapeName;
        SharedParameterHelper.WriteOriginAndSyncId(shape, cmd.BimElementId);
        SharedParameterHelper.WriteOwnerRef(shape, cmd.OwnerRef);
        SharedParameterHelper.WritePlanFingerprint(shape, cmd.PlanFingerprint);
        // The generic pack parameters.
        SharedParameterHelper.WriteText(shape, InsulationBattPlacer.FillIdParam.Id, cmd.FillId);
        SharedParameterHelper.WriteText(shape, InsulationBattPlacer.GenerationIdParam.Id, cmd.GenerationId);
        // The raw label is stored and later verified. Only the element name uses the sanitized
        // form.
        SharedParameterHelper.WriteText(shape, InsulationBattPlacer.LabelParam.Id, cmd.Label);
        return shape;
    }

    /// <summary>A plan loop as a Revit CurveLoop (consecutive, same plane).</summary>
    private static CurveLoop Loop(IReadOnlyList<DirectShapePlan.Point> points)
    {
        var loop = new CurveLoop();
        for (int i = 0; i < points.Count; i++)
        {
            DirectShapePlan.Point a = points[i];
            // The index wraps so the last point joins the first. Four points give four lines, the
            // last from points[3] to points[0]. A list that repeats its first point at the end
            // would add a zero-length line.
            DirectShapePlan.Point b = points[(i + 1) % points.Count];
            loop.Append(Line.CreateBound(
                new XYZ(a.X, a.Y, a.Z), new XYZ(b.X, b.Y, b.Z)
            ));
        }
        return loop;
    }

    /// <summary>
    /// Reads the placed element's stamps back while still inside the transaction and throws if any
    /// of them does not match, so the caller rolls the transaction back. Parameters that could not
    /// be bound to Generic Models are named in the fault.
    /// </summary>
    private static void Verify(
        DirectShape shape, ElementCommand cmd, string? origin, IReadOnlyList<string> unbound
    )
    {
        var wrong = new List<string>();

        void check(string name, string expected, string? actual)
        {
            // Ordinal comparison is used. A null read-back against a non-null expected value
            // counts as a mismatch.
            if (!string.Equals(expected, actual, StringComparison.Ordinal)) wrong.Add(name);
        }

        check("DRALELOR - Sync ID", cmd.BimElementId, shape.ReadSyncId());
        check("DRALELOR - Owner Ref", cmd.OwnerRef, shape.ReadOwnerRef());
        // Sync ID and Owner Ref are always checked. The fingerprint and the pack stamps are
        // checked only when the command supplied them. Origin is checked only when the document
        // reports one.
        if (!string.IsNullOrEmpty(cmd.PlanFingerprint))
            check("DRALELOR - Plan Fingerprint", cmd.PlanFingerprint, shape.ReadPlanFingerprint());
        if (origin is not null) check("DRALELOR - Origin", origin, shape.ReadOrigin());
        if (!string.IsNullOrEmpty(cmd.FillId))
            check(InsulationBattPlacer.FillIdParam.Name, cmd.FillId,
                shape.ReadText(InsulationBattPlacer.FillIdParam.Id));
        if (!string.IsNullOrEmpty(cmd.GenerationId))
            check(InsulationBattPlacer.GenerationIdParam.Name, cmd.GenerationId,
                shape.ReadText(InsulationBattPlacer.GenerationIdParam.Id));
        if (!string.IsNullOrEmpty(cmd.Label))
            check(InsulationBattPlacer.LabelParam.Name, cmd.Label,
                shape.ReadText(InsulationBattPlacer.LabelParam.Id));

        if (wrong.Count == 0) return;
        throw new InvalidOperationException(
            $"{CommandName}: '{cmd.BimElementId}' did not keep its stamp(s): "
            + string.Join(", ", wrong)
            + (unbound.Count > 0
                ? " (could not bind to Generic Models: " + string.Join(", ", unbound) + ")"
                : "")
            + ". Nothing was created."
        );
    }

    /// <summary>One resolved material: its id and its material fact.</summary>
    private sealed record Box((ElementId id, DirectShapePlan.MaterialFact fact) Value);
}
