using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using CurveLoop = Autodesk.Revit.DB.CurveLoop;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace Dralelor.RevitPlugin.Revit;

// Builds host-local surfaces as DirectShapes. The preview and the real build run the
// same code: the preview leaves a transaction that never committed.
internal static class DirectShapeService
{
    // An application id, not a user's name — the id under which a DirectShape's content
    // is interpreted, and the one thing every reader and eraser filters on so it never
    // mistakes somebody else's Generic Model for its own.
    internal const string ApplicationId = "Dralelor";

    // The stamps every DirectShape carries: the shared stamp parameters, followed by
    // insulation's fill id, generation id and label.
    internal static readonly (string, Guid)[] PackParams =
        SharedParameterHelper.DirectShapeStampParams
            .Concat(new[] { InsulationBattPlacer.FillIdParam, InsulationBattPlacer.GenerationIdParam, InsulationBattPlacer.LabelParam })
            .ToArray();

    // Reads the materials the plan names. A name no Material in the project answers
    // is simply absent from the result.
    internal static Dictionary<string, (ElementId Id, DirectShapePlan.MaterialFact Fact)> ResolveMaterials(Document doc, IEnumerable<string> names)
    {
        // Names match case-sensitively, and a name the plan lists twice is looked up once.
        HashSet<string> wanted = names.ToHashSet(StringComparer.Ordinal);
        var found = new Dictionary<string, (ElementId Id, DirectShapePlan.MaterialFact Fact)>(StringComparer.Ordinal);

        foreach (Material material in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
        {
            // When several Materials share a name, the first one the collector yields wins and
            // later ones are ignored.
            if (!wanted.Contains(material.Name) || found.ContainsKey(material.Name)) continue;

            // Whether the material has a surface foreground pattern.
            bool solid = material.SurfaceForegroundPatternId != ElementId.InvalidElementId;

            found[material.Name] = (material.Id, new DirectShapePlan.MaterialFact(material.Name, material.Id.Value, solid));
        }

        return found;
    }

    // What the already-built answer to this request is, read before a transaction opens:
    // this kind's shapes that stamp that host, split into ours and not ours, and the hosts
    // that are not a host at all.
    internal static Scope ReadScope(Document doc, string kind, IReadOnlyList<string> hosts)
    {
        var bad = new List<Dictionary<string, object?>>();
        // Sorted sets drop an id reached twice through a repeated host and return the ids in
        // ascending order.
        var ours = new SortedSet<long>();
        var notOurs = new SortedSet<long>();
        // With no current origin, nothing can count as ours, so every matching shape lands in
        // notOurs.
        string? origin = SharedParameterHelper.CurrentOrigin(doc);

        foreach (string host in hosts)
        {
            // A host is an element with exactly one element carrying its sync id: a
            // sync id that two elements carry is two hosts sharing one answer, and one
            // that no element carries is an answer addressed to nobody.
            int matching = SharedParameterHelper
                .WithSyncId(doc, host)
                .Count(e => string.Equals(SharedParameterHelper.ReadSyncId(e), host, StringComparison.Ordinal));

            // A host whose sync id matches no element is "host_shared" only if more than one
            // element carries it. Otherwise it is "host_has_no_sync_id" when it parses as an
            // element id of an existing element (e.g. "12345"), and "host_not_found" otherwise.
            if (matching != 1)
            {
                long id;
                string reason = matching > 1 ? "host_sync_id_shared"
                                : long.TryParse(host, out id) && doc.GetElement(new ElementId(id)) != null ? "host_has_no_sync_id"
                                : "host_not_found";
                bad.Add(new() { ["hostRef"] = host, ["reason"] = reason });
                // A bad host's shapes are never scanned, so they appear in neither ours nor
                // notOurs.
                continue;
            }

            foreach (Element element in SharedParameterHelper.WithOwnerRef(doc, host))
            {
                if (element is not DirectShape ds) continue;
                // Kind is matched against ApplicationDataId, which Build sets to the request's
                // Kind.
                if (!string.Equals(ds.ApplicationDataId, kind, StringComparison.Ordinal)) continue;
                // Keeps only an exact, case-sensitive owner match, whatever the lookup returned.
                if (!string.Equals(SharedParameterHelper.ReadOwnerRef(ds), host, StringComparison.Ordinal)) continue;
                (origin != null && string.Equals(SharedParameterHelper.ReadOrigin(ds), origin, StringComparison.Ordinal) ? ours : notOurs).Add(ds.Id.Value);
            }
        }

        return new(bad, ours.ToList(), notOurs.ToList());
    }

    // The elements that already carry the given sync ids, with their stamps and ids.
    internal static List<FramingIdentityGuard.Stamped> ReadExisting(Document doc, IEnumerable<string> syncIds)
    {
        // Each sync id is looked up once. Elements whose sync id reads back null or empty are
        // dropped.
        return syncIds.Distinct(StringComparer.Ordinal)
            .SelectMany(id => SharedParameterHelper.WithSyncId(doc, id))
            .Select(e => new FramingIdentityGuard.Stamped(
                SharedParameterHelper.ReadSyncId(e) ?? "",
                SharedParameterHelper.ReadOrigin(e),
                e.Id.Value))
            .Where(s => s.SyncId.Length > 0)
            .ToList();
    }

    // The one method. Deletes what the scope named and builds the rest, in the
    // transaction its caller opened — so a failure anywhere restores the starting
    // surface whole, and a preview is this same work thrown away afterwards.
    internal static Dictionary<string, object?> Apply(Document doc, DirectShapePlan.Request request,
        IReadOnlyList<long> replaceIds, IReadOnlyDictionary<string, (ElementId Id, DirectShapePlan.MaterialFact Fact)> materials)
    {
        // Replace deletes; it is not "skip the ones you would duplicate".
        if (replaceIds.Count > 0)
        {
            // Deleting happens before any build, in the same transaction, so a later failure
            // brings the deleted shapes back.
            doc.Delete(replaceIds.Select(id => new ElementId(id)).ToList());
        }

        // Bindings are ensured before any stamp is written. The ones that could not bind are only
        // reported if a stamp then fails to read back.
        var (missingBindings, newBindings) = SharedParameterHelper.EnsureGenericModelBinding(doc, PackParams);

        var created = new Dictionary<string, long>(StringComparer.Ordinal);
        string? origin = SharedParameterHelper.CurrentOrigin(doc);

        foreach (DirectShapePlan.Item item in request.Items)
        {
            // Every item's MaterialName must be a key of materials; otherwise this throws
            // KeyNotFoundException and the transaction aborts.
            ElementId material = materials[item.MaterialName].Id;
            DirectShape element = Build(doc, request, item, material);
            // The first item that fails verification throws, and no later item is built.
            Verify(element, request, item, origin, missingBindings);
            // A repeated BimElementId overwrites the earlier entry, so created can hold fewer
            // entries than request.Items.
            created[item.BimElementId] = element.Id.Value;
        }

        Trace.TraceInformation($"[DirectShapeService] kind='{request.Kind}': created {created.Count}, replaced {replaceIds.Count}");

        return DirectShapePlan.AppliedReply(request, created, replaceIds, materials.Values.Select(m => m.Fact).ToList(),
            DirectShapePlan.TransactionName(request.Items.Count), newBindings);
    }

    // One item: its profile as a closed loop, extruded along its vector, drawn in its
    // material, and stamped.
    private static DirectShape Build(Document doc, DirectShapePlan.Request request, DirectShapePlan.Item item, ElementId material)
    {
        if (DirectShapePlan.WillReverse(item.Profile, item.Extrusion))
        {
            Trace.TraceWarning($"[DirectShapeService] evt=profile_reversed bimElementId={item.BimElementId} " +
                "(the profile was clockwise about the extrusion; CG sends counter-clockwise)");
        }

        var points = DirectShapePlan.Oriented(item.Profile, item.Extrusion).Select(p => new XYZ(p.X, p.Y, p.Z)).ToList();

        Solid solid;
        DirectShape element;
        try
        {
            var loop = new CurveLoop();
            for (int i = 0; i < points.Count; i++)
            {
                // The modulo closes the loop: four points give edges 0-1, 1-2, 2-3 and 3-0. A
                // profile should therefore not repeat its first point at the end.
                loop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
            }

            DirectShapePlan.Point normal = item.Extrusion;
            var extrusion = new XYZ(normal.X, normal.Y, normal.Z);

            // The vector supplies both direction and depth: (0, 0, 0.5) extrudes 0.5 along +Z.
            solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { loop }, extrusion.Normalize(), extrusion.GetLength(),
                new SolidOptions(material, ElementId.InvalidElementId));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            // This throws before CreateElement, so this item has no element. Earlier items go back
            // with the rolled-back transaction.
            throw new InvalidOperationException(
                $"create_direct_shape: Revit refused the geometry of '{item.BimElementId}': {e.Message}. " +
                "Nothing was created.", e);
        }

        element = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
        // ReadScope and the erasers filter on these two values; changing them hides existing
        // shapes from both.
        element.ApplicationId = ApplicationId;
        element.ApplicationDataId = request.Kind;
        element.SetShape(new List<GeometryObject> { solid });

        if (!string.IsNullOrEmpty(item.Label)) element.Name = item.Label;

        SharedParameterHelper.WriteOriginAndSyncId(element, item.BimElementId);
        SharedParameterHelper.WriteOwnerRef(element, item.OwnerRef);
        SharedParameterHelper.WritePlanFingerprint(element, request.PlanFingerprint);
        SharedParameterHelper.WriteText(element, InsulationBattPlacer.FillIdParam.Item2, item.FillId);
        SharedParameterHelper.WriteText(element, InsulationBattPlacer.GenerationIdParam.Item2, request.GenerationId);
        SharedParameterHelper.WriteText(element, InsulationBattPlacer.LabelParam.Item2, item.Label);
        return element;
    }

    // What was written, read back: the stamps, and nothing else. A stamp that did not
    // stick aborts before the transaction commits, so the whole build rolls back.
    private static void Verify(DirectShape shape, DirectShapePlan.Request request, DirectShapePlan.Item item,
        string? origin, IReadOnlyList<string> unbound)
    {
        var wrong = new List<string>();
        void check(string name, string? expected, string? actual)
        {
            if (!string.Equals(expected, actual, StringComparison.Ordinal)) wrong.Add(name);
        }

        check("DRALELOR - Sync ID", item.BimElementId, SharedParameterHelper.ReadSyncId(shape));
        check("DRALELOR - Owner Ref", item.OwnerRef, SharedParameterHelper.ReadOwnerRef(shape));
        check("DRALELOR - Plan Fingerprint", request.PlanFingerprint, SharedParameterHelper.ReadPlanFingerprint(shape));
        // With no current origin, the origin stamp is not checked.
        if (origin != null) check("DRALELOR - Origin", origin, SharedParameterHelper.ReadOrigin(shape));
        check(InsulationBattPlacer.FillIdParam.Item1, item.FillId,
            SharedParameterHelper.ReadText(shape, InsulationBattPlacer.FillIdParam.Item2));
        check(InsulationBattPlacer.GenerationIdParam.Item1, request.GenerationId,
            SharedParameterHelper.ReadText(shape, InsulationBattPlacer.GenerationIdParam.Item2));
        // An empty label is not checked, just as Build does not name the element after it.
        if (!string.IsNullOrEmpty(item.Label))
            check(InsulationBattPlacer.LabelParam.Item1, item.Label, SharedParameterHelper.ReadText(shape, InsulationBattPlacer.LabelParam.Item2));

        if (wrong.Count == 0) return;

        throw new InvalidOperationException(
            $"create_direct_shape: '{item.BimElementId}' did not keep its stamp(s): {string.Join(", ", wrong)}" +
            (unbound.Count > 0 ? " (could not bind to Generic Models: " + string.Join(", ", unbound) + ")" : "") +
            ". Nothing was created.");
    }

    // The preview method: the same Apply, every change discarded. Reports the bindings
    // the real build would add and leaves the document exactly as it found it.
    internal static object? Trial(Document doc, DirectShapePlan.Request request,
        IReadOnlyList<long> replaceIds, IReadOnlyDictionary<string, (ElementId Id, DirectShapePlan.MaterialFact Fact)> materials)
    {
        using var transaction = new Transaction(doc, "Dralelor: preview direct shapes (rolled back)");
        transaction.Start();
        try
        {
            // Only the "bindingsAdded" entry is returned; it is null when the reply lacks it.
            return Apply(doc, request, replaceIds, materials).GetValueOrDefault("bindingsAdded");
        }
        finally
        {
            // Rollback runs on success and on a thrown exception alike. The exception still
            // propagates.
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
        }
    }

    internal sealed record Scope(
        IReadOnlyList<Dictionary<string, object?>> BadHosts,
        IReadOnlyList<long> OursIds,
        IReadOnlyList<long> NotOursIds);
}
