/*
 * Writes a planned rebar cage, given as DTOs in metres and plan coordinates, into a Revit document
 * as Rebar elements on a column host. The whole bake runs in one transaction and returns the
 * surviving element ids, warnings and per-item failures. Bake resolves the host, anchor and Z
 * lift, then deletes prior rebar on the identity hosts. It pre-resolves hook types once, then
 * sends each DTO by role and style to the longitudinal, tie, crosstie or open-chain builder; every
 * builder appends to the same created-id lists. After the loop it stamps parameters, snaps
 * longitudinal bars back to plan, lifts and rotates the cage, commits, and checks which requested
 * tie sets survived. Bar types are resolved lazily per designation and diameter, minted when
 * needed, and cached for the rest of the bake.
 */
using System.Diagnostics;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Bakes agent-planned rebar cages into the Revit model as OST_Rebar elements
/// hosted on the column host that carries the CXR identity.
///
/// Per bake, in one transaction:
///   1. Resolve the host(s) by the column identity (or use an explicit host).
///   2. Delete the prior rebar on every host carrying the identity.
///   3. Pre-create the hook types the plan calls for, resolve bar types by
///      designation or diameter (minting one when needed), and build each
///      element.
///   4. Stamp the back-references on every created element, snap back any
///      longitudinal bar Revit moved, then Z-lift and rotate the cage.
/// </summary>
public static class ReinforcementBaker
{
    /// <summary>
    /// Snap-back detection tolerance: a longitudinal bar further than this
    /// from its planned position is moved back.
    /// </summary>
    private const double SnapBackTolMm = 0.5;

    /// <summary>
    /// SnapBackLongitudinals loops while pass &lt;= this value, so it makes up to 3 corrective move
    /// passes and 4 measurements. The fourth measurement only reports the bars that are still off
    /// plan.
    /// </summary>
    private const int SnapBackMaxPasses = 3;
    /// <summary>
    /// Lifts smaller than 0.0001 ft, about 0.03 mm, are treated as zero and no move is issued.
    /// </summary>
    private const double ZLiftTolFt = 0.0001;

    /// <summary>
    /// Bakes the generated cage onto its column host.
    /// </summary>
    /// <param name="doc">The active Revit document.</param>
    /// <param name="columnId">
    /// Back-reference id, used to locate the host and stamped on every baked element.
    /// </param>
    /// <param name="rebar">The agent's planned cage geometry.</param>
    /// <param name="rotationDeg">Rotation about Z through the bake anchor, applied last.</param>
    /// <param name="host">Explicit host; resolved by identity when null.</param>
    /// <param name="anchorXFt">
    /// Explicit plan-anchor x (feet). When null, the anchor is read from the
    /// host's identity fact; absent that, the host bounding-box center is used.
    /// </param>
    /// <param name="anchorYFt">Explicit plan-anchor y (feet).</param>
    /// <param name="zLiftFtOverride">Explicit Z lift (feet); auto cage-base lift when null.</param>
    /// <param name="barTypes">
    /// The plan's bar-type definitions (bend diameters + deformation type),
    /// applied when a document bar type has to be minted.
    /// </param>
    public static BakeResult Bake(
        Document doc,
        string columnId,
        IReadOnlyList<GeneratedRebarDto> rebar,
        double rotationDeg,
        Element? host = null,
        double? anchorXFt = null,
        double? anchorYFt = null,
        double? zLiftFtOverride = null,
        IReadOnlyList<BarTypeDefinitionDto>? barTypes = null)
    {
        // Warnings are advisory text. Failures name the DTO (or "transaction" / "cage") that the
        // caller must re-plan. Both are returned in BakeResult, even after a rollback.
        var warnings = new List<string>();
        var failures = new List<CxrBakeFailure>();

        // ---- Validate the cage up front (pre-transaction, cheap) ----
        if (rebar.Count > 2000)
        {
            // This check runs before any transaction starts, so an oversized cage leaves the model
            // untouched.
            throw new InvalidOperationException(
                $"rebar count {rebar.Count} exceeds the per-column limit {2000}");
        }

        // A NaN or infinite angle would reach RotateElements inside the transaction. It is
        // rejected here, while nothing has been changed yet.
        if (!double.IsFinite(rotationDeg))
        {
            throw new InvalidOperationException("rotationDeg is not finite");
        }

        // ---- Resolve the host(s) ----
        //
        // Every host carrying the identity is located up front; the cage is
        // baked onto the first, and prior cages are cleared off all of them.
        // Legacy shell columns found by Sync ID are adopted and stamped below.
        var hosts = new List<Element>();
        // Set only when hosts were found through the Sync ID fallback. Inside the transaction it
        // triggers the columnId fact write that gives the host its identity.
        var adopted = false;
        if (host is null)
        {
            // The identity lookup comes first. The Sync ID search runs only when no host carries
            // the identity yet.
            hosts = CxrIdentityStore.FindHostsByColumnId(doc, columnId);
            if (hosts.Count == 0)
            {
                hosts = CxrIdentityStore.FindShellHostsBySyncId(doc, columnId);
                adopted = hosts.Count > 0;

                if (adopted)
                {
                    warnings.Add(
                        $"host resolved by Sync ID (legacy shell column, no CXR identity yet) — adopting ElementId={hosts[0].Id.Value} and " +
                        $"stamping the CXR identity");
                }
            }

            if (hosts.Count == 0)
            {
                // Thrown before the transaction, so a missing host never leaves a partial bake.
                throw new InvalidOperationException(
                    $"No host found for columnId '{columnId}' — create the host first (create_cxr_column_host) or check the identity");
            }

            if (hosts.Count > 1)
            {
                warnings.Add(
                    $"{hosts.Count} hosts carry identity '{columnId}'; baking onto " +
                    $"the first (ElementId={hosts[0].Id.Value}) after clearing prior " +
                    $"cages on all of them");
            }

            // Only this first host receives new bars. Any further hosts found by identity only
            // have their prior rebar deleted below.
            host = hosts[0];
        }
        else
        {
            // With an explicit host, no identity lookup or adoption happens, and only this host's
            // prior rebar is cleared.
            hosts.Add(host);
        }

        // A host Revit does not accept as a rebar host is rejected before any anchor, lift or
        // transaction work.
        var hostData = RebarHostData.GetRebarHostData(host);
        if (hostData is null || !hostData.IsValidHost())
        {
            throw new InvalidOperationException($"Host {host.Id.Value} is not a valid rebar host");
        }

        // The bounding box is taken without a view and may be null. It feeds both the anchor
        // fallback and the automatic Z lift.
        var hostBox = host.get_BoundingBox(null);

        // Anchor priority: explicit → stored identity anchor → bbox center.
        var anchor = anchorXFt is not null
            ? null
            : CxrIdentityStore.ReadAnchor(host);

        (double X, double Y)? bboxCenter = null;
        // The stored anchor is read only when anchorXFt is null. So when only anchorXFt is given,
        // both the stored anchor and the bbox center stay null, and ResolveAnchor throws.
        if (anchorXFt is null && anchor is null)
        {
            if (hostBox is null)
            {
                throw new InvalidOperationException(
                    $"Host {host.Id.Value} has no bounding box to anchor rebar on");
            }

            // The plan center of the box; for example Min (10, 20) and Max (12, 22) give (11, 21)
            // ft.
            bboxCenter = ((hostBox.Min.X + hostBox.Max.X) / 2.0, (hostBox.Min.Y + hostBox.Max.Y) / 2.0);
        }

        // The resolved origin offsets every planned point in this bake and is also the rotation
        // pivot.
        var (originXFt, originYFt, anchorWarning) = ResolveAnchor(anchorXFt, anchorYFt, anchor, bboxCenter);
        if (anchorWarning is not null)
        {
            warnings.Add(anchorWarning);
        }

        // Place the cage's lowest element at the host's bottom face.
        var cagePlanBaseZFt = ComputeCagePlanBaseZFt(rebar);
        // The override wins. Otherwise the lift moves the plan's lowest point to the host's
        // bottom: a host bottom at 10 ft and a plan base at 0.2 ft give a lift of 9.8 ft. The lift
        // is 0 when either value is missing.
        var zLiftFt = zLiftFtOverride ?? (hostBox is not null && cagePlanBaseZFt is { } base0
            ? hostBox.Min.Z - base0
            : 0.0);

        // Ids of every bar this bake creates, in creation order. The survivor check after commit
        // reads this list.
        var created = new List<long>();
        // This set is handed to BatchFailureHandler before it is filled. The handler holds the
        // same instance, so ids added later by the tie and chain builders are visible to it.
        var tieElementIds = new HashSet<long>();
        // Maps each tie, crosstie or open-chain DTO id to the element ids it produced. After
        // commit it shows which requested tie sets left no survivor.
        var tieIdsByDto = new Dictionary<string, List<long>>();

        // Disposal at method exit covers exceptions thrown after Start, such as one escaping hook
        // pre-creation.
        using var tx = new Transaction(doc, "Dralelor: Bake CXR Reinforcement");

        var handler = new BatchFailureHandler(tieElementIds, false);
        var options = tx.GetFailureHandlingOptions();
        // The preprocessor must be set on the options before Start to take part in this
        // transaction's failure processing.
        options.SetFailuresPreprocessor(handler);
        // Failures from a rolled-back bake are cleared rather than kept.
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);

        tx.Start();

        // The adoption stamp is written inside the transaction, so a rollback undoes it together
        // with the cage.
        if (adopted)
        {
            CxrIdentityStore.WriteFact(host, "columnId", columnId, "{}");
        }

        // Replace semantics: clear every prior cage on every host carrying this
        // identity, once, up front.
        var hostIds = hosts.Select(h => h.Id).ToHashSet();
        // Collects every placed Rebar whose host is one of the identity hosts. It runs once,
        // before any new bar exists, so it can never catch bars from this bake.
        var priorIds = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rebar)
            .WhereElementIsNotElementType()
            .OfType<Rebar>()
            .Where(r => hostIds.Contains(r.GetHostId()))
            .Select(r => r.Id)
            .ToList();
        if (priorIds.Count > 0)
        {
            doc.Delete(priorIds);
            warnings.Add(
                $"replace: deleted {priorIds.Count} prior rebar element(s) across {hostIds.Count} identity host(s)");
        }

        // Hook types are resolved for the whole plan before any bar, because many DTOs share one
        // (designation, angle, style) hook. Any hook duplication happens here, inside the
        // transaction.
        var hookCache = PrecreateHooks(doc, rebar, warnings);
        // Default plane normals, used when a DTO carries no usable hook_normal: X for longitudinal
        // bars, Z for tie loops.
        var normLong = XYZ.BasisX;
        var normTie = XYZ.BasisZ;
        // Keyed by definition key and diameter in tenths of a millimetre, so 0.016 m becomes 160.
        // Repeated DTOs of one size reuse the same type without another collector pass.
        var barTypeCache = new Dictionary<(string Key, double DiameterKey), RebarBarType>();
        // Keys whose required mint already failed. Later DTOs of that size fail at once instead of
        // retrying the mint.
        var refusedMints = new HashSet<(string Key, double DiameterKey)>();
        var mintedNames = new List<string>();
        // Diameters (rounded mm) already audited, so each size produces at most one deviation
        // warning or trace.
        var auditedMm = new HashSet<double>();
        var tieBarTypeCache = new Dictionary<string, RebarBarType>();
        var definitions = BarTypeResolution.IndexDefinitions(barTypes);
        // Pairs each longitudinal bar with its DTO, so snap-back can compare actual against
        // planned positions.
        var longitudinalAudit = new List<(Rebar Bar, GeneratedRebarDto Dto)>();
        var createdElementIds = new List<ElementId>();

        // Each DTO runs in its own try block. An exception records a failure for that DTO, and the
        // loop goes on with the next one. Bars the DTO created before throwing stay in the created
        // lists.
        foreach (var dto in rebar)
        {
            try
            {
                // Bar type resolution happens before any geometry. A resolution or mint error
                // therefore fails this DTO without creating anything for it.
                var barType = ResolveBarType(
                    doc, dto.BarDesignation, dto.BarDiameterM,
                    barTypeCache, refusedMints, mintedNames, definitions, warnings);

                AuditBarType(dto.BarDiameterM, barType, auditedMm, warnings);

                if (dto.Role == "longitudinal")
                {
                    BakeLongitudinal(
                        doc, host, dto, barType, hookCache, normLong,
                        originXFt, originYFt,
                        created, createdElementIds, longitudinalAudit, warnings);
                }
                else if (dto.Role == "freeform" && dto.RebarStyle == "StirrupTie")
                {
                    // Snapshot of the created count: every id appended after this point belongs to
                    // this DTO and is copied into tieIdsByDto.
                    var createdBefore = created.Count;
                    // Crossties take the tie-specific bar type and standard-style hooks. Other
                    // stirrup/tie DTOs keep the resolved type and stirrup hooks.
                    if (CxrPlanMath.IsCrosstie(dto))
                    {
                        BakeCrosstie(
                            doc, host, dto,
                            ResolveTieBarType(doc, barType, dto.BarDesignation, definitions, tieBarTypeCache, mintedNames, warnings),
                            hookCache, normTie, originXFt, originYFt,
                            created, createdElementIds, tieElementIds, warnings);
                    }
                    else
                    {
                        BakeTie(
                            doc, host, dto, barType, hookCache,
                            normTie, originXFt, originYFt,
                            created, createdElementIds, tieElementIds, warnings);
                    }

                    // Ids accumulate under the DTO id, so a repeated RebarId merges into one
                    // entry.
                    if (!tieIdsByDto.TryGetValue(dto.RebarId, out var ids))
                    {
                        tieIdsByDto[dto.RebarId] = ids = new List<long>();
                    }

                    for (var ci = createdBefore; ci < created.Count; ci++)
                    {
                        ids.Add(created[ci]);
                    }
                }
                else if (IsOpenFreeFormChain(dto))
                {
                    var pathsBefore = created.Count;
                    BakeOpenFreeFormChain(
                        doc, host, dto, barType,
                        originXFt, originYFt,
                        created, createdElementIds, tieElementIds, warnings);

                    if (!tieIdsByDto.TryGetValue(dto.RebarId, out var ids))
                    {
                        tieIdsByDto[dto.RebarId] = ids = new List<long>();
                    }

                    for (var pi = pathsBefore; pi < created.Count; pi++)
                    {
                        ids.Add(created[pi]);
                    }
                }
                else
                {
                    // Unhandled variants become warnings, not failures, and are outside the
                    // tie-survival check below.
                    warnings.Add(
                        $"rebar {dto.RebarId}: role={dto.Role} style={dto.RebarStyle} not baked (unhandled variant)");
                }
            }
            catch (Exception ex)
            {
                // One bad shape never kills the whole column: the failure is
                // returned to the caller for re-planning.
                Trace.TraceError($"[ReinforcementBaker] rebar {dto.RebarId} failed: {ex.Message}");
                // The exception message is passed to the caller as the re-planning reason.
                failures.Add(new CxrBakeFailure(dto.RebarId, ex.Message, "error"));
            }
        }

        // Stamp the back-references on every created element.
        var typeMark = SharedParameterHelper.ReadTypeMark(host) ?? CxrIdentityStore.ReadTypeMark(host);
        // Each created bar, tie, crosstie and chain path gets the column id and the host's type
        // mark. The null check skips an element Revit has already removed inside this transaction.
        foreach (var id in createdElementIds)
        {
            var element = doc.GetElement(id);
            if (element is not null)
            {
                SharedParameterHelper.WriteOriginAndSyncId(element, columnId);
                SharedParameterHelper.WriteHostSyncId(element, columnId);
                SharedParameterHelper.WriteTypeMark(element, typeMark);
            }
        }

        // Snap-back correction: measure where Revit actually placed the
        // longitudinal bars and move them back onto the plan.
        if (Math.Abs(rotationDeg) > 1e-9)
        {
            warnings.Add("note: position snap-back check skipped (rotation set; planned positions are pre-rotation)");
        }
        else
        {
            // This runs before the Z lift and rotation. The comparison uses only X and Y, so the
            // later vertical lift does not disturb it.
            SnapBackLongitudinals(doc, longitudinalAudit, originXFt, originYFt, warnings);
        }

        // ---- Z-lift entire cage ----
        if (Math.Abs(zLiftFt) > ZLiftTolFt && createdElementIds.Count > 0)
        {
            // The whole cage moves as one group by the same vector, keeping the relative positions
            // of all bars.
            ElementTransformUtils.MoveElements(doc, createdElementIds, new XYZ(0, 0, zLiftFt));
        }

        // ---- Rotate cage ----
        if (Math.Abs(rotationDeg) > 1e-9 && createdElementIds.Count > 0)
        {
            // Pivot at the plan anchor with a vertical axis; degrees become radians, so 90 becomes
            // π/2.
            var pivot = new XYZ(originXFt, originYFt, 0);
            var axis = Line.CreateBound(pivot, pivot + XYZ.BasisZ);
            ElementTransformUtils.RotateElements(doc, createdElementIds, axis, rotationDeg * Math.PI / 180.0);
        }

        // The commit runs the failure preprocessor. If it ends rolled back, every change in this
        // bake is undone, including the prior-rebar deletion, the adoption stamp and any minted
        // types.
        var status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            var detail = handler.CapturedErrors.Count > 0
                ? string.Join("; ", handler.CapturedErrors)
                : $"transaction ended as {status}";
            Trace.TraceError(
                $"[ReinforcementBaker] bake for '{columnId}' ROLLED BACK — {created.Count} element(s) undone: {detail}");
            failures.Add(new CxrBakeFailure(
                "transaction", "Revit rolled the reinforcement bake back: " + detail, "error"));
            // After a rollback no bar exists, so the result reports no ids but keeps every warning
            // and failure.
            created.Clear();
            return new BakeResult(created, warnings, failures);
        }

        // Minted type names are reported only after a successful commit, so a rolled-back mint is
        // never announced.
        foreach (var name in mintedNames)
        {
            FamilyEnsurer.NoteMinted("Rebar Bar Type", name);
        }

        // Only the elements that physically survived the commit are reported.
        var survivors = new List<long>();
        // Ids are checked again after commit, because failure resolution may delete bars during
        // Commit.
        foreach (var id in created)
        {
            if (doc.GetElement(new ElementId(id)) is not null)
            {
                survivors.Add(id);
            }
        }

        if (survivors.Count < created.Count)
        {
            // The deletion reasons come from the failure handler; when it recorded none, the
            // warning carries only the count.
            var reason = handler.ResolvedByDeletion.Count > 0
                ? " (Revit shape solver rejected: " + string.Join("; ", handler.ResolvedByDeletion) + ")"
                : "";
            warnings.Add(
                $"{created.Count - survivors.Count} element(s) were removed at commit by " +
                $"Revit's failure resolution{reason}; reporting the post-commit survivor count");
        }

        // && binds tighter than ||, so this selects freeform StirrupTie DTOs or open freeform
        // chains: the same two groups that filled tieIdsByDto.
        var tieDtos = rebar
            .Where(r => r.Role == "freeform" && r.RebarStyle == "StirrupTie" || IsOpenFreeFormChain(r))
            .ToList();
        if (tieDtos.Count > 0)
        {
            var survivorSet = survivors.ToHashSet();
            // A tie DTO counts as missing when it never got an entry (it threw first, or its paths
            // were all skipped) or when none of its ids survived.
            var missing = tieDtos
                .Where(r => !tieIdsByDto.TryGetValue(r.RebarId, out var ids) || !ids.Any(survivorSet.Contains))
                .ToList();

            // When every requested tie set is gone, one cage-level failure replaces the per-set
            // ones, because the cage then has only longitudinal bars.
            if (missing.Count == tieDtos.Count)
            {
                failures.Add(new CxrBakeFailure(
                    "cage",
                    $"{tieDtos.Count} tie/stirrup set(s) were requested but none " +
                    "survived the bake — the cage has longitudinal bars only and is structurally incomplete. " +
                    "Check the tie bar-size designation and the tie leg lengths against the minimum bend diameter.",
                    "error"));
            }
            else
            {
                foreach (var dto in missing)
                {
                    failures.Add(new CxrBakeFailure(
                        dto.RebarId,
                        $"tie/stirrup set '{dto.RebarId}' produced no surviving elements — this confinement region is missing. " +
                        "Check its bar-size designation and leg lengths against the minimum bend diameter.",
                        "error"));
                }
            }
        }

        // The counts reported are post-commit survivors, not creation attempts.
        Trace.TraceInformation(
            $"[ReinforcementBaker] Baked cage for '{columnId}': {survivors.Count} rebar, {warnings.Count} warnings, {failures.Count} failures");
        return new BakeResult(survivors, warnings, failures);
    }

    /// <summary>
    /// Resolves the plan anchor. Explicit coordinates win when both axes are
    /// given; otherwise the identity fact's stored anchor; otherwise the host
    /// bounding-box center, which comes with a warning.
    /// </summary>
    public static (double X, double Y, string? Warning) ResolveAnchor(
        double? explicitXFt, double? explicitYFt,
        (double X, double Y)? storedAnchor,
        (double X, double Y)? bboxCenter)
    {
        // Both axes must be given. An explicit (1.0, 2.0) returns as is, with no warning.
        if (explicitXFt is { } x && explicitYFt is { } y)
        {
            return (x, y, null);
        }

        if (storedAnchor is { } stored)
        {
            return (stored.X, stored.Y, null);
        }

        if (bboxCenter is { } c)
        {
            return (c.X, c.Y,
                $"no stored anchor on the host identity fact; anchored cage on the host bbox center " +
                $"({c.X:F3}, {c.Y:F3})ft");
        }

        // Reached only when no explicit pair, stored anchor or bbox center exists. Bake raises
        // this before its transaction starts.
        throw new InvalidOperationException(
            "No anchor available to place rebar geometry (no explicit anchor, no stored identity anchor, no host bounding box)");
    }

    /// <summary>
    /// The cage's lowest point in feet, in the plan's own coordinates (before
    /// the Z lift). Null when the cage has no geometry.
    /// </summary>
    public static double? ComputeCagePlanBaseZFt(IReadOnlyList<GeneratedRebarDto> rebar)
    {
        // A running minimum over every plan Z the enumerator yields; an empty cage leaves it null.
        double? lowestM = null;
        foreach (var z in EnumeratePlanZM(rebar))
        {
            if (lowestM is null || z < lowestM.Value)
            {
                lowestM = z;
            }
        }

        // The minimum is kept in metres and converted to feet once, at the end.
        return lowestM is { } m ? CxrPlanMath.MToFt(m) : null;
    }

    /// <summary>Highest plan-relative Z of any rebar geometry, feet; null when the cage has none.</summary>
    public static double? ComputeCagePlanTopZFt(IReadOnlyList<GeneratedRebarDto> rebar)
    {
        // A running maximum over the same Z values as the base, so both ends of the cage come from
        // one enumeration.
        double? highestM = null;
        foreach (var z in EnumeratePlanZM(rebar))
        {
            if (highestM is null || z > highestM.Value)
            {
                highestM = z;
            }
        }

        return highestM is { } m ? CxrPlanMath.MToFt(m) : null;
    }

    /// <summary>
    /// Yields every plan Z in metres: centerline points as they are, and path points shifted by
    /// each zone's Z anchor. Path points at z 0.1 with zone anchors 0.5 and 1.5 yield 0.6 and 1.6.
    /// </summary>
    private static IEnumerable<double> EnumeratePlanZM(IReadOnlyList<GeneratedRebarDto> rebar)
    {
        foreach (var dto in rebar)
        {
            if (dto.Centerline is { Count: > 0 })
            {
                foreach (var p in dto.Centerline)
                {
                    yield return p.Z;
                }
            }

            if (dto.Paths is { Count: > 0 } paths)
            {
                // With no zone layouts, one default layout stands in, so the paths are still
                // counted once at the DTO anchor.
                var layouts = dto.ZoneLayouts is { Count: > 0 }
                    ? dto.ZoneLayouts
                    : [new StirrupLayoutDto()];
                foreach (var layout in layouts)
                {
                    // The same anchor priority BakeTieZones uses (zone anchor, then DTO anchor,
                    // then 0), so the computed base matches the baked geometry.
                    var zM = layout.ZAnchorM ?? dto.AnchorZM ?? 0.0;
                    foreach (var path in paths)
                    {
                        foreach (var spec in path)
                        {
                            foreach (var p in spec.Points)
                            {
                                yield return p.Z + zM;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds one longitudinal bar or arrayed run from a two-point centerline. The bar is added to
    /// the created lists and to the snap-back audit.
    /// </summary>
    private static void BakeLongitudinal(
        Document doc,
        Element host,
        GeneratedRebarDto dto,
        RebarBarType barType,
        Dictionary<(string BarDesignation, int Angle, string Style), RebarHookType> hookCache,
        XYZ norm,
        double originXFt,
        double originYFt,
        List<long> created,
        List<ElementId> createdElementIds,
        List<(Rebar Bar, GeneratedRebarDto Dto)> longitudinalAudit,
        List<string> warnings)
    {
        // A malformed centerline is a warning, not a failure, and the bar joins neither the
        // created lists nor the snap-back audit.
        if (dto.Centerline is not { Count: 2 })
        {
            warnings.Add($"long {dto.RebarId}: centerline must be exactly 2 points; skipped");
            return;
        }

        // The Z anchor is 0: centerline Z is taken as plan Z, and the cage-wide Z lift moves it
        // later.
        var line = Line.CreateBound(
            CxrGeometry.ToXyz(dto.Centerline[0], originXFt, originYFt, 0.0),
            CxrGeometry.ToXyz(dto.Centerline[1], originXFt, originYFt, 0.0));

        // Longitudinal hooks are standard rebar hooks. A degenerate hook normal
        // falls back to the default plane instead of failing the bar.
        var hookStart = hookCache.TryGetValue((dto.BarDesignation, CxrPlanMath.HookAngleOf(dto.HookStart), "standard"), out var hs) ? hs : null;
        // Hooks are looked up under the "standard" style. A missing entry, for example an angle
        // PrecreateHooks could not supply, leaves that end hookless.
        var hookEnd = hookCache.TryGetValue((dto.BarDesignation, CxrPlanMath.HookAngleOf(dto.HookEnd), "standard"), out var he) ? he : null;
        // The DTO's hook-plane normal wins when HookPlaneNormal accepts it; otherwise the default
        // X normal is used.
        var ht = CxrPlanMath.HookPlaneNormal(dto.HookNormal) is { } hnTuple ? new XYZ(hnTuple.Item1, hnTuple.Item2, hnTuple.Item3) : norm;

        var dist = dto.Distribution;
        // Arrayed only with more than one bar and a positive spacing. Count 4 at 0.15 m is
        // arrayed; count 1 or spacing 0 is a single bar.
        var arrayed = dist?.Count is > 1 && dist.SpacingM is > 0;

        // A hookless straight single bar is built free-form; a hooked or
        // arrayed run takes the shape-driven path.
        Rebar? bar = null;
        // Only a hookless single bar tries CreateFreeForm. A null result falls through to the
        // shape-driven tiers below.
        if (hookStart is null && hookEnd is null && !arrayed)
        {
            bar = CreateFreeFormStraight(doc, barType, host, line, dto.RebarId, warnings);
        }

        // Runs when the free-form attempt was skipped or returned null.
        bar ??= CreateRebarResilient(
            doc, RebarStyle.Standard, barType,
            hookStart, hookEnd, host, ht, [line],
            OrientationOf(dto.HookOrientationStart), OrientationOf(dto.HookOrientationEnd),
            $"long {dto.RebarId}", warnings);

        // Every create tier failed; the warning is already recorded, and nothing is tracked for
        // this DTO.
        if (bar is null)
        {
            return;
        }

        // Arrayed bars never take the free-form path, so the bar here is shape-driven and
        // ApplyDistribution's accessor applies.
        if (arrayed)
        {
            ApplyDistribution(bar, dist!, $"long {dto.RebarId}", warnings);
        }

        // A bar is tracked only once it exists. An array that fails to lay out is still tracked as
        // its first bar.
        createdElementIds.Add(bar.Id);
        created.Add(bar.Id.Value);
        longitudinalAudit.Add((bar, dto));
    }

    /// <summary>
    /// Arrays a shape-driven bar as number-with-spacing. On failure only the
    /// first bar of the run stays, with a warning.
    /// </summary>
    private static void ApplyDistribution(
        Rebar bar, RebarDistributionDto dist, string label, List<string> warnings)
    {
        // Bake reaches this only for arrayed DTOs, so count is above 1 and spacing above 0; the
        // defaults are never used in practice.
        var count = dist.Count.GetValueOrDefault();
        var spacingFt = CxrPlanMath.MToFt(dist.SpacingM.GetValueOrDefault());
        try
        {
            // Bars on the normal side unless the plan says otherwise; the first and last positions
            // are both included.
            bar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(
                count, spacingFt, dist.OnNormalSide ?? true, true, true);
        }
        catch (Exception ex)
        {
            // For example 4 bars at 0.15 m is reported as "4 bars @ 150 mm". The single bar stays
            // in the model.
            warnings.Add(
                $"{label}: could not array as {count} bars @ {(dist.SpacingM.GetValueOrDefault() * 1000.0):0} mm, so only the first bar of " +
                $"this run was placed ({ex.Message})");
        }
    }

    /// <summary>
    /// The straight hookless long bar, built free-form. Returns null (with a
    /// warning) when Revit refuses it, so the caller falls back to the
    /// shape-driven path.
    /// </summary>
    private static Rebar? CreateFreeFormStraight(
        Document doc, RebarBarType barType, Element host, Line line,
        string rebarId, List<string> warnings)
    {
        try
        {
            // The profile is one curve list holding the single centerline.
            IList<IList<Curve>> profile = [new List<Curve> { line }];
            var rebar = Rebar.CreateFreeForm(doc, barType, host, profile, out var result);
            // A returned bar is used only when validation reports Success; any other result hands
            // over to the shape-driven path.
            if (rebar is null || result != RebarFreeFormValidationResult.Success)
            {
                warnings.Add(
                    $"long {rebarId}: CreateFreeForm validation {result}; " +
                    $"falling back to shape-driven");
                return null;
            }

            return rebar;
        }
        catch (Exception ex)
        {
            // A thrown exception is handled like a refusal: the bar goes shape-driven instead of
            // failing.
            warnings.Add(
                $"long {rebarId}: CreateFreeForm unavailable ({ex.GetType().Name}); " +
                $"falling back to shape-driven");
            return null;
        }
    }

    /// <summary>
    /// True for the spiral family: an open standard-style freeform chain with paths.
    /// </summary>
    public static bool IsOpenFreeFormChain(GeneratedRebarDto dto) =>
        dto.Role == "freeform"
        && dto.RebarStyle == "Standard"
        && dto.IsClosed is false
        && dto.Paths is { Count: > 0 };

    /// <summary>
    /// Creates one free-form bar per emitted path of an open chain. Refusals
    /// are caught per path and reported as warnings.
    /// </summary>
    private static void BakeOpenFreeFormChain(
        Document doc,
        Element host,
        GeneratedRebarDto dto,
        RebarBarType barType,
        double originXFt,
        double originYFt,
        List<long> created,
        List<ElementId> createdElementIds,
        HashSet<long> tieElementIds,
        List<string> warnings)
    {
        // Every path of the chain shares the DTO's Z anchor. Zone layouts are not applied to open
        // chains.
        var az = dto.AnchorZM ?? 0.0;
        var paths = dto.Paths ?? [];
        for (var p = 0; p < paths.Count; p++)
        {
            // Each path becomes its own profile, so one refused path does not stop the others.
            var curves = CxrGeometry.ToDbCurves(paths[p], originXFt, originYFt, az);
            if (curves.Count == 0)
            {
                warnings.Add(
                    $"spiral {dto.RebarId} path {p}: chain degenerated to no usable " +
                    "curves; skipped");
                continue;
            }

            Rebar rebar;
            try
            {
                IList<IList<Curve>> profile = [curves];
                var r = Rebar.CreateFreeForm(doc, barType, host, profile, out var result);
                if (r is null || result != RebarFreeFormValidationResult.Success)
                {
                    // A refusal skips only this path. The DTO then counts as missing after commit
                    // only if no path at all survives.
                    warnings.Add(
                        $"spiral {dto.RebarId} path {p}: CreateFreeForm validation " +
                        $"{result} over {curves.Count} segments — the continuous spiral " +
                        "was NOT built. A very long " +
                        "or very fine-pitch helix can exceed what Revit accepts as one bar; " +
                        "re-plan this pile with arrayed hoops.");
                    continue;
                }

                rebar = r;
            }
            catch (Exception ex)
            {
                warnings.Add(
                    $"spiral {dto.RebarId} path {p}: CreateFreeForm threw " +
                    $"{ex.GetType().Name} ({ex.Message}) over {curves.Count} segments " +
                    "— the continuous spiral was NOT built. Re-plan this pile with " +
                    "arrayed hoops if the helix cannot be modelled.");
                continue;
            }

            created.Add(rebar.Id.Value);
            createdElementIds.Add(rebar.Id);
            // Chain paths are registered as tie elements, so the failure handler and the
            // tie-survival check treat them like ties.
            tieElementIds.Add(rebar.Id.Value);
        }
    }

    // ---- ties ---------------------------------------------------------

    private static void BakeTie(
        Document doc,
        Element host,
        GeneratedRebarDto dto,
        RebarBarType barType,
        Dictionary<(string BarDesignation, int Angle, string Style), RebarHookType> hookCache,
        XYZ normTie,
        double originXFt,
        double originYFt,
        List<long> created,
        List<ElementId> createdElementIds,
        HashSet<long> tieElementIds,
        List<string> warnings)
    {
        // Ties use "stirrup"-style hooks. A missing cache entry gives null, and that end is built
        // hookless.
        hookCache.TryGetValue((dto.BarDesignation, CxrPlanMath.HookAngleOf(dto.HookStart), "stirrup"), out var hookStart);
        hookCache.TryGetValue((dto.BarDesignation, CxrPlanMath.HookAngleOf(dto.HookEnd), "stirrup"), out var hookEnd);
        // Ties are built with StirrupTie style and the resolved bar type.
        BakeTieZones(
            doc, host, dto, barType, hookStart, hookEnd, RebarStyle.StirrupTie, "tie",
            normTie, originXFt, originYFt, created, createdElementIds, tieElementIds, warnings);
    }

    /// <summary>
    /// A crosstie: standard-style hooks on the (possibly tie-specific) bar type.
    /// </summary>
    private static void BakeCrosstie(
        Document doc,
        Element host,
        GeneratedRebarDto dto,
        RebarBarType barType,
        Dictionary<(string BarDesignation, int Angle, string Style), RebarHookType> hookCache,
        XYZ normTie,
        double originXFt,
        double originYFt,
        List<long> created,
        List<ElementId> createdElementIds,
        HashSet<long> tieElementIds,
        List<string> warnings)
    {
        // Crossties are looked up under "standard"-style hooks, matching how PrecreateHooks
        // classified them.
        hookCache.TryGetValue((dto.BarDesignation, CxrPlanMath.HookAngleOf(dto.HookStart), "standard"), out var hookStart);
        hookCache.TryGetValue((dto.BarDesignation, CxrPlanMath.HookAngleOf(dto.HookEnd), "standard"), out var hookEnd);
        // Crossties are built with Standard style on the tie-specific bar type passed in by Bake.
        BakeTieZones(
            doc, host, dto, barType, hookStart, hookEnd, RebarStyle.Standard, "crosstie",
            normTie, originXFt, originYFt, created, createdElementIds, tieElementIds, warnings);
    }

    /// <summary>
    /// Creates one bar for each pair of zone layout and path, at the zone's Z anchor, and then
    /// applies that zone's layout to the bar. Skips and refusals become warnings, so one DTO can
    /// yield bars for some zones but not others.
    /// </summary>
    private static void BakeTieZones(
        Document doc,
        Element host,
        GeneratedRebarDto dto,
        RebarBarType barType,
        RebarHookType? hookStart,
        RebarHookType? hookEnd,
        RebarStyle style,
        string kindLabel,
        XYZ normTie,
        double originXFt,
        double originYFt,
        List<long> created,
        List<ElementId> createdElementIds,
        HashSet<long> tieElementIds,
        List<string> warnings)
    {
        // With no zones, a single individual layout places each path once at the DTO anchor.
        var layouts = dto.ZoneLayouts is { Count: > 0 }
            ? dto.ZoneLayouts
            : [new StirrupLayoutDto { Kind = "individual", Count = 1 }];
        // Null paths yield nothing, and the DTO then shows up as a missing tie set after commit.
        var paths = dto.Paths ?? [];

        var norm = normTie;
        // TiePlaneNormal reports a usable normal, or flags a degenerate one so a warning can be
        // issued. When neither applies, the +Z default stays silently.
        if (CxrPlanMath.TiePlaneNormal(dto.HookNormal, out var degenerate) is { } n)
        {
            norm = new XYZ(n.Item1, n.Item2, n.Item3);
        }
        else if (degenerate)
        {
            warnings.Add(
                $"{kindLabel} {dto.RebarId}: hook_normal is present but degenerate (wrong arity, zero length, or non-finite); keeping the default +Z loop plane");
        }

        for (var zk = 0; zk < layouts.Count; zk++)
        {
            var layout = layouts[zk];
            var zoneAnchorZ = layout.ZAnchorM ?? dto.AnchorZM ?? 0.0;

            foreach (var path in paths)
            {
                // The arc branch applies only to StirrupTie; crossties are built shape-driven even
                // when their path has arcs.
                var isArc = style == RebarStyle.StirrupTie && CxrGeometry.HasArc(path);
                if (style == RebarStyle.StirrupTie && !isArc)
                {
                    // The feasibility check covers straight-legged stirrup ties only. A leg
                    // shorter than the bar's minimum bend skips this zone before Revit's solver is
                    // tried.
                    var shortestM = CxrPlanMath.MinLineSegmentLengthM(path);
                    if (!CxrPlanMath.IsTieFeasible(dto.BarDiameterM, shortestM))
                    {
                        warnings.Add(
                            $"{kindLabel} {dto.RebarId} zone {zk}: shortest leg {shortestM * 1000.0:F1} mm is below the minimum bend diameter for " +
                            $"the {dto.BarDiameterM * 1000.0:F1} mm bar — infeasible tie skipped " +
                            "(would fail Revit's rebar shape solver). Check the bar-size designation and the section dimensions.");
                        continue;
                    }
                }

                // The zone anchor sets this copy's height; the same path is re-emitted at each
                // zone.
                var curves = CxrGeometry.ToDbCurves(path, originXFt, originYFt, zoneAnchorZ);
                if (curves.Count == 0)
                {
                    warnings.Add(
                        $"{kindLabel} {dto.RebarId} zone {zk}: path degenerated to " +
                        "no usable curves; skipped");
                    continue;
                }

                var label = $"{kindLabel} {dto.RebarId} zone {zk}";
                // Arc hoops go free-form; everything else goes through the shape-driven tiers with
                // the hooks and orientations.
                var bar = isArc
                    ? BakeArcTie(doc, barType, host, curves, label, warnings)
                    : CreateRebarResilient(
                        doc, style, barType, hookStart, hookEnd, host, norm, curves,
                        OrientationOf(dto.HookOrientationStart), OrientationOf(dto.HookOrientationEnd),
                        label, warnings);

                if (bar is null)
                {
                    continue;
                }

                // A layout error keeps the bar as a single placement and only warns; the bar is
                // still tracked.
                try
                {
                    if (isArc)
                    {
                        // The accessor must match how the bar was made: free-form for arc hoops,
                        // shape-driven otherwise.
                        ApplyFreeFormLayout(bar, layout);
                    }
                    else
                    {
                        ApplyLayout(bar, layout);
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add($"{label}: layout failed ({ex.GetType().Name})");
                }

                // The engaged bar ids are written as a JSON array fact on each bar of this DTO; a
                // write error only warns.
                if (dto.EngagedBarIds is { Count: > 0 })
                {
                    try
                    {
                        CxrIdentityStore.WriteFact(
                            bar, "engagedBarIds", dto.RebarId,
                            JsonSerializer.Serialize(dto.EngagedBarIds));
                    }
                    catch (Exception ex)
                    {
                        warnings.Add(
                            $"{kindLabel} {dto.RebarId} zone {zk}: engagedBarIds ES write " +
                            $"failed ({ex.Message})");
                    }
                }

                created.Add(bar.Id.Value);
                createdElementIds.Add(bar.Id);
                tieElementIds.Add(bar.Id.Value);
            }
        }
    }

    /// <summary>
    /// A closed hoop containing arcs, built as a free-form bar from one curve
    /// loop and then switched to stirrup/tie style.
    /// </summary>
    private static Rebar? BakeArcTie(
        Document doc, RebarBarType barType, Element host,
        IList<Curve> curves, string label, List<string> warnings)
    {
        try
        {
            // CurveLoop.Create throws when the curves do not join end to end; the catch below
            // turns that into a warning.
            var loop = CurveLoop.Create(curves);
            var bar = Rebar.CreateFreeForm(doc, barType, host, new List<CurveLoop> { loop }, out var result);
            if (bar is null || result != RebarFreeFormValidationResult.Success)
            {
                warnings.Add(
                    $"{label}: arc hoop refused by CreateFreeForm ({result}) over {curves.Count} curves — NOT built. " +
                    "Re-plan this cage with a faceted hoop if the arc form cannot be modelled.");
                return null;
            }

            try
            {
                // The bar is built Standard and then switched. If the switch is refused, the bar
                // is still returned.
                bar.GetFreeFormAccessor().RebarStyle = RebarStyle.StirrupTie;
            }
            catch (Exception ex)
            {
                warnings.Add(
                    $"{label}: arc hoop built but stayed Standard style " +
                    $"({ex.GetType().Name}) — it schedules as a bar, not a stirrup.");
            }

            return bar;
        }
        catch (Exception ex)
        {
            warnings.Add(
                $"{label}: arc hoop threw {ex.GetType().Name} ({ex.Message}) over {curves.Count} curves — NOT built. Re-plan this cage with a faceted hoop.");
            return null;
        }
    }

    /// <summary>
    /// Creates a shape-driven bar, stepping down through create tiers: reuse
    /// an existing shape, mint a fresh shape, and (for hooked bars) drop the
    /// hooks. Returns null with a warning when every tier fails.
    /// </summary>
    private static Rebar? CreateRebarResilient(
        Document doc,
        RebarStyle style,
        RebarBarType barType,
        RebarHookType? hookStart,
        RebarHookType? hookEnd,
        Element host,
        XYZ norm,
        IList<Curve> curves,
        RebarHookOrientation orientStart,
        RebarHookOrientation orientEnd,
        string label,
        List<string> warnings)
    {
        // Hooked bars get three tiers: reuse a shape, mint a shape with hooks, then mint without
        // hooks. Hookless bars get two.
        var hooked = hookStart is not null || hookEnd is not null;
        var tiers = new List<(RebarHookType? Start, RebarHookType? End, bool ReuseShape, string Note)>
        {
            (hookStart, hookEnd, true, ""),
        };
        if (hooked)
        {
            tiers.Add((hookStart, hookEnd, false, "reuse-shape rejected; minted fresh shape (hooks kept)"));
            tiers.Add((null, null, false, "minted hooked shape rejected; dropped hooks"));
        }
        else
        {
            tiers.Add((null, null, false, "reuse-shape rejected; minted fresh shape"));
        }

        Exception? lastError = null;
        // The first tier that does not throw wins. Its note, empty for the first tier, becomes the
        // warning that records the downgrade.
        foreach (var (start, end, reuseShape, note) in tiers)
        {
            try
            {
                // The reuse flag asks Revit to match an existing shape, and the final true lets it
                // create a new one. Tiers after the first pass false, so a new shape is always
                // minted.
                var bar = Rebar.CreateFromCurves(
                    doc, style, barType, start, end, host, norm, curves,
                    orientStart, orientEnd, reuseShape, true);
                if (note.Length > 0)
                {
                    warnings.Add($"{label}: {note}");
                }

                return bar;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // The suffix marks the hookless case, where no tier dropped anything and the geometry
        // itself was refused.
        var suffix = hooked ? "" : " (no hooks; geometry itself rejected)";
        warnings.Add($"{label}: all create tiers failed ({lastError?.GetType().Name}); skipped{suffix}");
        return null;
    }

    private static void ApplyLayout(Rebar bar, StirrupLayoutDto layout)
    {
        // Individual placement leaves the single bar untouched.
        if (layout.Kind == "individual")
        {
            return;
        }

        var accessor = bar.GetShapeDrivenAccessor();
        var spacingFt = CxrPlanMath.MToFt(layout.SpacingM.GetValueOrDefault());
        if (layout.Kind == "nws")
        {
            // Count bars at the given spacing, on the normal side, with the first and last bars
            // included.
            accessor.SetLayoutAsNumberWithSpacing(layout.Count.GetValueOrDefault(), spacingFt, true, true, true);
        }
        else if (layout.Kind == "max_spacing")
        {
            // Without an array length the spacing doubles as the length; for example spacing 0.1 m
            // with no length spreads over 0.1 m.
            var lengthFt = CxrPlanMath.MToFt(layout.ArrayLengthM ?? layout.SpacingM.GetValueOrDefault());
            accessor.SetLayoutAsMaximumSpacing(spacingFt, lengthFt, true, true, true);
        }
        else
        {
            // Thrown inside BakeTieZones' try block, so an unknown kind turns into a "layout
            // failed" warning and a single bar.
            throw new InvalidOperationException($"Unknown layout kind '{layout.Kind}'");
        }
    }

    /// <summary>
    /// Layout modes for free-form rebars (the arc hoops), FreeFormAccessor flavor.
    /// </summary>
    private static void ApplyFreeFormLayout(Rebar bar, StirrupLayoutDto layout)
    {
        if (layout.Kind == "individual")
        {
            return;
        }

        var accessor = bar.GetFreeFormAccessor();
        var spacingFt = CxrPlanMath.MToFt(layout.SpacingM.GetValueOrDefault());
        if (layout.Kind == "nws")
        {
            // The free-form accessor takes only count and spacing; there are no side or end flags
            // here.
            accessor.SetLayoutAsNumberWithSpacing(layout.Count.GetValueOrDefault(), spacingFt);
        }
        else if (layout.Kind == "max_spacing")
        {
            // Free-form maximum spacing takes no array length; the range comes from the bar
            // itself.
            accessor.SetLayoutAsMaximumSpacing(spacingFt);
        }
        else
        {
            throw new InvalidOperationException($"Unknown layout kind '{layout.Kind}'");
        }
    }

    // ---- hook-type pre-creation ---------------------------------------

    /// <summary>
    /// Resolves one hook type per (bar designation, angle, style) the plan
    /// needs. A base hook of the right style and angle is taken from the
    /// document (or minted for standard hooks), then duplicated under a name
    /// that carries the wanted extension, which is written best-effort.
    /// </summary>
    private static Dictionary<(string BarDesignation, int Angle, string Style), RebarHookType> PrecreateHooks(
        Document doc,
        IReadOnlyList<GeneratedRebarDto> rebar,
        List<string> warnings)
    {
        // Each hook the plan needs, as (designation, diameter, angle, style); the set removes
        // duplicates shared by many DTOs.
        var wanted = new HashSet<(string BarDesignation, double DiameterM, int Angle, string Style)>();
        foreach (var dto in rebar)
        {
            string style;
            // This style mapping repeats Bake's dispatch: longitudinal and crosstie hooks are
            // standard, tie hooks are stirrup. Other roles, such as open chains, request no hooks.
            if (dto.Role == "longitudinal")
            {
                style = "standard";
            }
            else if (dto.Role == "freeform" && dto.RebarStyle == "StirrupTie")
            {
                style = CxrPlanMath.IsCrosstie(dto) ? "standard" : "stirrup";
            }
            else
            {
                continue;
            }

            foreach (var hook in new[] { dto.HookStart, dto.HookEnd })
            {
                var angle = CxrPlanMath.HookAngleOf(hook);
                // Angle 0 means no hook, so no hook type is resolved for it.
                if (angle > 0)
                {
                    wanted.Add((dto.BarDesignation, dto.BarDiameterM, angle, style));
                }
            }
        }

        // Base hooks per (angle, style), resolved once and reused.
        var baseByAngleStyle = new Dictionary<(int Angle, string Style), RebarHookType>();
        // Holds document hooks whose style cannot be read; these are used only when no
        // style-specific hook can be found or minted.
        var fallbackByAngle = new Dictionary<int, RebarHookType>();
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarHookType))
            .Cast<RebarHookType>()
            .ToList();

        foreach (var hook in existing)
        {
            int angle;
            try
            {
                // HookAngle is in radians: 1.5708 rounds to 90 degrees. A hook whose angle throws
                // is left out.
                angle = (int)Math.Round(hook.HookAngle * 180.0 / Math.PI);
            }
            catch
            {
                continue;
            }

            var key = HookStyleKey(hook);
            if (key is null)
            {
                // TryAdd keeps the first hook met for each key, so the collector order decides the
                // base.
                fallbackByAngle.TryAdd(angle, hook);
            }
            else
            {
                baseByAngleStyle.TryAdd((angle, key), hook);
            }
        }

        var cache = new Dictionary<(string BarDesignation, int Angle, string Style), RebarHookType>();
        // Ordered tuple iteration fixes the order in which hook types are duplicated and named.
        foreach (var (barDesignation, diameterM, angle, style) in wanted
            .OrderBy(n => n))
        {
            var extMm = CxrPlanMath.HookExtensionMm(diameterM, angle);

            // A base from the document comes first, then a minted one. A minted base is stored so
            // later entries of the same angle and style reuse it.
            var baseHook = baseByAngleStyle.GetValueOrDefault((angle, style)) ?? MintBaseHook(doc, angle, style);
            if (baseHook is not null)
            {
                baseByAngleStyle[(angle, style)] = baseHook;
            }

            // The style-less fallback is used only after both the document lookup and the mint
            // failed.
            baseHook ??= fallbackByAngle.GetValueOrDefault(angle);

            if (baseHook is null)
            {
                warnings.Add(
                    $"no {style}-style {angle}° RebarHookType available (template lacks it; minting is " +
                    $"Standard-only) — {barDesignation} bars at {angle}° bake hookless");
                continue;
            }

            // Named on the bar size and extension, so a same-name hit carries
            // the extension the plan wants.
            var wantName = $"ACI-{angle}-{barDesignation}-{style} ext={extMm:F0}mm";
            // The name lookup searches only hooks present before this call.
            var hookType = existing.FirstOrDefault(h => string.Equals(h.Name, wantName, StringComparison.Ordinal));
            if (hookType is null)
            {
                try
                {
                    // The duplicate starts from the base hook's settings; its extension is
                    // overwritten below.
                    hookType = (RebarHookType)baseHook.Duplicate(wantName);
                }
                catch (Exception ex)
                {
                    // On a duplicate error the shared base hook is used as is. The ReferenceEquals
                    // check below then skips the extension write, so the base is never modified.
                    hookType = baseHook;
                    warnings.Add(
                        $"could not create hook type '{wantName}' ({ex.GetType().Name}); {barDesignation} bars at {angle}° bake with " +
                        $"'{baseHook.Name}', whose extension may not be the one the plan states");
                }
            }

            if (!ReferenceEquals(hookType, baseHook) &&
                !SetHookExtensionBestEffort(hookType, extMm / 304.8, diameterM * 1000.0))
            {
                warnings.Add(
                    $"hook type '{hookType.Name}': Revit refused the {extMm:F0} mm extension; " +
                    $"{barDesignation} bars at {angle}° keep the inherited hook length");
            }

            string extText;
            try
            {
                // The multiplier is read back only for the trace line; a failed read shows "n/a".
                var factor = hookType.get_Parameter(BuiltInParameter.REBAR_HOOK_LINE_LEN_FACTOR)?.AsDouble();
                extText = factor is { } f ? $"{f:F2}db" : "n/a";
            }
            catch
            {
                extText = "n/a";
            }

            Trace.TraceInformation(
                $"[ReinforcementBaker] hook ({barDesignation}, {angle}deg, {style}): " +
                $"'{hookType.Name}' ext={extText} (wanted {extMm:F0}mm)");
            // The cache key drops the diameter, matching the lookups in the bar builders.
            cache[(barDesignation, angle, style)] = hookType;
        }

        return cache;
    }

    /// <summary>
    /// Maps a hook to "stirrup" or "standard" by its style; a hook whose style cannot be read
    /// returns null.
    /// </summary>
    private static string? HookStyleKey(RebarHookType hookType)
    {
        try
        {
            return hookType.Style == RebarStyle.StirrupTie ? "stirrup" : "standard";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates a base RebarHookType for a standard hook of the given angle.
    /// Stirrup/tie hooks are never minted here.
    /// </summary>
    private static RebarHookType? MintBaseHook(Document doc, int angleDeg, string styleKey)
    {
        // Only standard hooks are minted; stirrup and tie bases must come from the document.
        if (styleKey != "standard")
        {
            return null;
        }

        RebarHookType hook;
        try
        {
            // The new hook's straight extension is 6 bar diameters; PrecreateHooks overwrites it
            // on the duplicate.
            hook = RebarHookType.Create(doc, angleDeg * Math.PI / 180.0, 6.0);
        }
        catch
        {
            return null;
        }

        // Create may return an instance with a different actual style.
        var actualKey = HookStyleKey(hook);
        // A hook whose style turns out different is deleted, so no stray type is left in the
        // document.
        if (actualKey is not null && actualKey != styleKey)
        {
            try { doc.Delete(hook.Id); } catch { }
            return null;
        }

        try
        {
            // A naming error keeps Revit's default name; the hook is still returned.
            hook.Name = $"CXR {styleKey} {angleDeg} deg";
        }
        catch
        {
        }

        return hook;
    }

    /// <summary>
    /// Writes a hook's straight extension: as a bar-diameter multiplier when
    /// the bar diameter is known, else through the length parameters Revit may
    /// expose. Returns false when every write was refused.
    /// </summary>
    private static bool SetHookExtensionBestEffort(RebarHookType hook, double extFt, double barDiameterMm = 0.0)
    {
        // The multiplier route: a 96 mm extension on a 16 mm bar writes 6.0.
        if (barDiameterMm > 0)
        {
            var factor = hook.get_Parameter(BuiltInParameter.REBAR_HOOK_LINE_LEN_FACTOR);
            if (factor is not null && !factor.IsReadOnly)
            {
                try
                {
                    if (factor.Set(extFt * 304.8 / barDiameterMm))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }

        // Parameters are resolved by name with Enum.TryParse, so names that this Revit build's
        // enum lacks are skipped.
        foreach (var name in new[] { "REBAR_HOOK_LENGTH", "REBAR_HOOK_STRAIGHT_LINE_LENGTH" })
        {
            if (Enum.TryParse<BuiltInParameter>(name, out var bip))
            {
                var param = hook.get_Parameter(bip);
                if (param is not null && !param.IsReadOnly)
                {
                    try
                    {
                        if (param.Set(extFt))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        // The last resort tries instance parameters by display name. The first write that Set
        // accepts ends the search.
        foreach (var name in new[] { "Hook Length", "Straight Bar Length", "Length", "StraightBarLength" })
        {
            var param = hook.LookupParameter(name);
            if (param is not null && !param.IsReadOnly)
            {
                try
                {
                    if (param.Set(extFt))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Anything other than "right" in any letter case, including null, gives Left.
    /// </summary>
    private static RebarHookOrientation OrientationOf(string? orientation) =>
        string.Equals(orientation, "right", StringComparison.OrdinalIgnoreCase)
            ? RebarHookOrientation.Right
            : RebarHookOrientation.Left;

    // ---- bar types ----------------------------------------------------

    /// <summary>
    /// Resolves the document bar type for a designation and diameter: by name
    /// first, else by nearest diameter, minting one when the resolution asks
    /// for it. Results are cached per (designation, diameter).
    /// </summary>
    private static RebarBarType ResolveBarType(
        Document doc,
        string designation,
        double diameterM,
        Dictionary<(string Key, double DiameterKey), RebarBarType> cache,
        HashSet<(string Key, double DiameterKey)> refusedMints,
        List<string> mintedNames,
        IReadOnlyDictionary<string, BarTypeDefinitionDto> definitions,
        List<string> warnings)
    {
        // Two diameters that round to the same tenth of a millimetre share a cache entry: 0.01600
        // and 0.01604 m both give 160.
        var key = (BarTypeResolution.DefinitionKey(designation), Math.Round(diameterM * 10000.0));
        if (cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // A size whose required mint already failed throws at once, so later DTOs of that size
        // fail without retrying.
        if (refusedMints.Contains(key))
        {
            throw new InvalidOperationException(MintRefusedMessage(designation, diameterM, null));
        }

        // Only types with a readable diameter are candidates. PickIndex refers to this list, in
        // the same order it is passed to Resolve.
        var available = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarBarType))
            .Cast<RebarBarType>()
            .Select(bt => (Type: bt, DiameterFt: BarDiameterFt(bt)))
            .Where(x => x.DiameterFt.HasValue)
            .ToList();
        var targetFt = CxrPlanMath.MToFt(diameterM);
        var decision = BarTypeResolution.Resolve(
            available.Select(x => new BarTypeResolution.AvailableBarType(NameOf(x.Type), x.DiameterFt!.Value)).ToList(),
            designation,
            targetFt);
        // A resolution error fails this DTO before any mint is tried.
        if (decision.Error is not null)
        {
            throw new InvalidOperationException(decision.Error);
        }

        var picked = decision.PickIndex >= 0 ? available[decision.PickIndex].Type : null;
        var resolved = picked;
        var minted = false;
        string? mintFailure = null;
        if (decision.NeedsMint)
        {
            // The plan's definition for this designation may be absent; MintBarType then keeps
            // basis or Revit defaults.
            definitions.TryGetValue(key.Item1, out var definition);
            var mintedType = MintBarType(
                doc, picked, designation, targetFt, definition, decision.MintIsRequired, warnings, out mintFailure);
            if (mintedType is not null)
            {
                resolved = mintedType;
                minted = true;
                mintedNames.Add(NameOf(mintedType));
            }
            else if (decision.MintIsRequired)
            {
                refusedMints.Add(key);
            }
        }

        // Reached when there was no pick and no mint succeeded; the message includes the mint's
        // failure reason.
        if (resolved is null)
        {
            throw new InvalidOperationException(MintRefusedMessage(designation, diameterM, mintFailure));
        }

        Trace.TraceInformation(
            $"[ReinforcementBaker] bar type: '{designation}' {diameterM * 1000.0:F1} mm -> '{NameOf(resolved)}' " +
            $"({(decision.MatchedByName ? "by name" : minted ? "minted" : "by nearest diameter")})");
        // Only successful resolutions are cached.
        cache[key] = resolved;
        return resolved;
    }

    /// <summary>
    /// The crosstie bar type: a copy of the base type named "… tie" whose
    /// standard bend diameters are set to the plan's stirrup/tie bend. Falls
    /// back to the base type when the plan states no tie bend or the copy fails.
    /// </summary>
    private static RebarBarType ResolveTieBarType(
        Document doc,
        RebarBarType baseType,
        string designation,
        IReadOnlyDictionary<string, BarTypeDefinitionDto> definitions,
        Dictionary<string, RebarBarType> cache,
        List<string> mintedNames,
        List<string> warnings)
    {
        // Keyed by the derived name, so every crosstie designation that resolves to the same base
        // type shares one tie type.
        var tieName = NameOf(baseType) + " tie";
        if (cache.TryGetValue(tieName, out var cached))
        {
            return cached;
        }

        definitions.TryGetValue(BarTypeResolution.DefinitionKey(designation), out var definition);
        var bendM = definition?.StirrupTieBendDiameterM ?? 0.0;
        // Without a positive tie bend in the plan, crossties keep the base type, and the choice is
        // cached.
        if (bendM <= 0)
        {
            Trace.TraceInformation(
                $"[ReinforcementBaker] tie bar type: plan states no stirrup/tie bend for " +
                $"'{designation}'; crossties keep '{NameOf(baseType)}'");
            cache[tieName] = baseType;
            return baseType;
        }

        // An existing type with the exact tie name is reused, and its bend diameters are
        // overwritten below.
        var tieType = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarBarType))
            .Cast<RebarBarType>()
            .FirstOrDefault(bt => string.Equals(NameOf(bt), tieName, StringComparison.Ordinal));
        if (tieType is null)
        {
            try
            {
                // A freshly duplicated tie type is recorded as minted, so it is reported after
                // commit.
                tieType = (RebarBarType)baseType.Duplicate(tieName);
                mintedNames.Add(tieName);
            }
            catch (Exception ex)
            {
                warnings.Add(
                    $"could not create the tie bar type '{tieName}' ({ex.GetType().Name}); " +
                    $"crossties bake with '{NameOf(baseType)}' and bend at its Standard mandrel " +
                    "(over the ACI 318-19 §25.3.2 tie minimum)");
                cache[tieName] = baseType;
                return baseType;
            }
        }

        var bendFt = CxrPlanMath.MToFt(bendM);
        var allSet = true;
        try
        {
            // Both bend diameters are set to the tie bend. Each write is tried on its own, so one
            // refusal does not block the other.
            tieType.StandardBendDiameter = bendFt;
        }
        catch
        {
            allSet = false;
        }

        try
        {
            tieType.StandardHookBendDiameter = bendFt;
        }
        catch
        {
            allSet = false;
        }

        if (!allSet)
        {
            warnings.Add(
                $"tie bar type '{tieName}': Revit refused the {bendM * 1000.0:F1} mm tie " +
                "mandrel; crosstie bends may stay at the longitudinal value");
        }

        Trace.TraceInformation(
            $"[ReinforcementBaker] tie bar type: '{NameOf(baseType)}' -> '{tieName}' " +
            $"Standard*BendDiameter={bendM * 1000.0:F1} mm (ACI 318-19 §25.3.2)");
        cache[tieName] = tieType;
        return tieType;
    }

    /// <summary>
    /// The mint failure reason is appended in parentheses when known.
    /// </summary>
    private static string MintRefusedMessage(string designation, double diameterM, string? failure) =>
        $"No RebarBarType at Ø{diameterM * 1000.0:F1} mm to bake '{designation}' with, and Axolotl BIM could not create one" +
        $"{(failure is null ? "" : " (" + failure + ")")}. Start the " +
        "model from a structural template, or bring bar types in with Manage > Transfer Project Standards > Rebar Bar Types from a model that has them.";

    /// <summary>
    /// Mints a bar type at the target diameter: duplicated from the basis when
    /// allowed, else created from scratch. The diameter is verified after
    /// writing and the plan's bend rules applied. Returns null (with the reason
    /// in <paramref name="failure"/>) when Revit refuses.
    /// </summary>
    private static RebarBarType? MintBarType(
        Document doc,
        RebarBarType? basis,
        string designation,
        double targetFt,
        BarTypeDefinitionDto? definition,
        bool mintIsRequired,
        List<string> warnings,
        out string? failure)
    {
        // Back to millimetres for names and messages: the target in feet divided by FtPerM gives
        // metres.
        var targetMm = targetFt / CxrPlanMath.FtPerM * 1000.0;
        RebarBarType? minted = null;
        var applied = new List<string>();
        failure = null;
        // A required mint starts from scratch and ignores the nearest type; an optional one copies
        // it.
        var source = mintIsRequired ? null : basis;

        // Candidate names are tried in order, and the first accepted one ends the loop and clears
        // the failure.
        foreach (var name in BarTypeResolution.MintNameCandidates(designation, targetMm))
        {
            try
            {
                if (source is not null)
                {
                    minted = (RebarBarType)source.Duplicate(name);
                }
                else
                {
                    minted = RebarBarType.Create(doc);
                    minted.Name = name;
                }

                failure = null;
                break;
            }
            catch (Exception ex)
            {
                // Only the last refusal's reason is kept. A half-made type from a failed rename is
                // deleted.
                failure = $"'{name}' was refused ({ex.Message})";
                if (minted is not null)
                {
                    try { doc.Delete(minted.Id); } catch { }
                    minted = null;
                }
            }
        }

        try
        {
            if (minted is not null)
            {
                SetBarDiameterBestEffort(minted, targetFt);
                var heldFt = BarDiameterFt(minted);
                // The written diameter must read back within 0.1%: for a 16 mm target, 16.01 mm
                // passes and 16.02 mm fails.
                if (heldFt is null || Math.Abs(heldFt.Value - targetFt) / targetFt > 0.001)
                {
                    failure = heldFt is { } held
                        ? $"the new type held {held / CxrPlanMath.FtPerM * 1000.0:F1} mm after being set — its diameter is driven by something else"
                        : "the new type's diameter could not be read back";
                    // A type that would not hold the target diameter is deleted, so no mis-sized
                    // type is left behind.
                    doc.Delete(minted.Id);
                    minted = null;
                }
                else if (definition is not null)
                {
                    // Bend rules are written only after the diameter is confirmed.
                    applied = ApplyBendRules(minted, definition);
                }
            }
        }
        catch (Exception ex)
        {
            // An earlier reason is kept; the exception message is used only when none was
            // recorded.
            failure ??= ex.Message;
            if (minted is not null)
            {
                try { doc.Delete(minted.Id); } catch { }
            }

            minted = null;
        }

        if (minted is null)
        {
            // An optional mint warns that bars fall back to the basis. A required mint stays
            // silent here, because ResolveBarType throws with the failure reason.
            if (!mintIsRequired)
            {
                warnings.Add(
                    $"bar type: could not create '{designation}' ({targetMm:F1} mm) — {failure ?? "reason unavailable"}. " +
                    $"Bars fall back to '{NameOf(basis)}'. Load a '{designation}' bar type for a correct schedule.");
            }

            return null;
        }

        string origin;
        if (source is null)
        {
            // The origin text goes only to the trace and says whether the type was copied or built
            // from scratch.
            origin = basis is not null
                ? $"from scratch — nothing in the document is within {0.2:P0} of Ø{targetMm:F1} mm " +
                  $"(nearest '{NameOf(basis)}' was not copied; its bend rules are for another bar)"
                : "from scratch — the document had NO RebarBarType at all";
        }
        else
        {
            origin = "duplicated from '" + NameOf(source) + "'";
        }

        var bendRules = definition is null
            ? source is null ? "none in plan, left at Revit's defaults" : "none in plan, inherited from the basis type"
            : applied.Count == 0
                ? "NONE APPLIED (" + (definition.BendClause ?? definition.BendCode ?? "?") + " stated but the type refused every write)"
                : string.Join(", ", applied) + " (" + (definition.BendClause ?? definition.BendCode) + ")";
        Trace.TraceInformation(
            $"[ReinforcementBaker] minted bar type '{NameOf(minted)}' ({targetMm:F1} mm) {origin} — bend rules: {bendRules}");

        // Warns that default mandrels were used, since neither the plan nor a basis type supplied
        // bend rules.
        if (definition is null && source is null)
        {
            warnings.Add(
                $"bar type: minted '{NameOf(minted)}' ({targetMm:F1} mm) with Revit's default bend " +
                "diameters — the plan carried no bar-type definition for it and the document had no comparable type to copy. " +
                "Check the mandrels if they matter for this cage.");
        }

        // A definition was given, but none of its values read back as written.
        if (definition is not null && applied.Count == 0)
        {
            warnings.Add(
                "bar type: minted '" + NameOf(minted) + "' but its bend diameters are read-only — bars bend to " +
                (source is null ? "Revit's defaults" : "'" + NameOf(source) + "'s rules") +
                ", not " + (definition.BendClause ?? definition.BendCode ?? "the plan's") + ".");
        }

        return minted;
    }

    /// <summary>
    /// Writes the plan's bend diameters and deformation type onto a bar type;
    /// returns the names of the values that read back as written.
    /// </summary>
    private static List<string> ApplyBendRules(RebarBarType barType, BarTypeDefinitionDto definition)
    {
        var applied = new List<string>();

        void Apply(string name, double metres, Action<double> set, Func<double?> get)
        {
            // Zero or negative values mean the plan states nothing for that diameter, and it is
            // left alone.
            if (metres <= 0)
            {
                return;
            }

            var ft = CxrPlanMath.MToFt(metres);
            try
            {
                set(ft);
            }
            catch
            {
                return;
            }

            // A value counts as applied only when it reads back within 0.1% of what was written; a
            // read that throws gives null and fails the check.
            if (get() is { } readBack && Math.Abs(readBack - ft) / ft <= 0.001)
            {
                applied.Add(name);
            }
        }

        static double? Read(Func<double> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }

        Apply("StandardBendDiameter", definition.StandardBendDiameterM,
            v => barType.StandardBendDiameter = v, () => Read(() => barType.StandardBendDiameter));
        Apply("StandardHookBendDiameter", definition.StandardHookBendDiameterM,
            v => barType.StandardHookBendDiameter = v, () => Read(() => barType.StandardHookBendDiameter));
        Apply("StirrupTieBendDiameter", definition.StirrupTieBendDiameterM,
            v => barType.StirrupTieBendDiameter = v, () => Read(() => barType.StirrupTieBendDiameter));

        if (!string.IsNullOrWhiteSpace(definition.DeformationType))
        {
            // "plain" in any letter case, with surrounding spaces, gives Plain; any other
            // non-blank text gives Deformed.
            var deformation = definition.DeformationType.Trim().Equals("plain", StringComparison.OrdinalIgnoreCase)
                ? RebarDeformationType.Plain
                : RebarDeformationType.Deformed;
            try
            {
                barType.DeformationType = deformation;
                // DeformationType is listed as applied only when the value reads back equal.
                if (barType.DeformationType == deformation)
                {
                    applied.Add("DeformationType");
                }
            }
            catch
            {
            }
        }

        return applied;
    }

    /// <summary>
    /// Writes the diameter through three routes, each independent and silent on error. MintBarType
    /// checks the read-back afterwards.
    /// </summary>
    private static void SetBarDiameterBestEffort(RebarBarType barType, double diameterFt)
    {
        try
        {
            barType.BarNominalDiameter = diameterFt;
        }
        catch
        {
        }

        try
        {
            barType.BarModelDiameter = diameterFt;
        }
        catch
        {
        }

        var param = barType.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
        if (param is not null && !param.IsReadOnly)
        {
            try
            {
                param.Set(diameterFt);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Any error, including a null type, gives "?", so naming never breaks a message.
    /// </summary>
    private static string NameOf(RebarBarType? barType)
    {
        try
        {
            return barType!.Name;
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// The diameter parameter comes first, then the model diameter, then the nominal diameter; null
    /// when none can be read.
    /// </summary>
    private static double? BarDiameterFt(RebarBarType barType)
    {
        var param = barType.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
        if (param is not null)
        {
            return param.AsDouble();
        }

        try
        {
            return barType.BarModelDiameter;
        }
        catch
        {
            try
            {
                return barType.BarNominalDiameter;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Audits once per requested diameter: warns when the resolved type's
    /// model diameter deviates more than 5% from the request.
    /// </summary>
    private static void AuditBarType(
        double requestedM, RebarBarType resolved, HashSet<double> audited, List<string> warnings)
    {
        // Rounded to 0.1 mm, so 0.016 m is audited as 16.0 and later requests of that size are
        // skipped.
        var requestedMm = Math.Round(requestedM * 1000.0, 1);
        if (!audited.Add(requestedMm))
        {
            return;
        }

        // Converted back to mm; an unreadable diameter skips the deviation test and only traces.
        var resolvedMm = BarDiameterFt(resolved) is { } ft ? ft / CxrPlanMath.FtPerM * 1000.0 : (double?)null;

        string name;
        try
        {
            name = resolved.Name;
        }
        catch
        {
            name = "?";
        }

        // The deviation is relative to the request: 16 mm resolved to 20 mm is 25% and warns,
        // while 16.5 mm is about 3% and only traces.
        if (resolvedMm is { } deviatingMm && Math.Abs(deviatingMm - requestedMm) / requestedMm > 0.05)
        {
            warnings.Add(
                $"bar type: requested {requestedMm:F1} mm -> '{name}' ({deviatingMm:F1} mm model dia) — " +
                "DEVIATES >5%; bars are DRAWN at the resolved type's model diameter. Load a closer RebarBarType into the document.");
            return;
        }

        Trace.TraceInformation(resolvedMm is { } diaMm
            ? $"[ReinforcementBaker] bar type: requested {requestedMm:F1} mm -> '{name}' ({diaMm:F1} mm model dia)"
            : $"[ReinforcementBaker] bar type: requested {requestedMm:F1} mm -> '{name}' (dia unreadable)");
    }

    // ---- snap-back ----------------------------------------------------

    /// <summary>
    /// Measures where Revit actually placed each longitudinal bar and moves
    /// any bar more than <see cref="SnapBackTolMm"/> off plan back, for up to
    /// <see cref="SnapBackMaxPasses"/> passes.
    /// </summary>
    private static void SnapBackLongitudinals(
        Document doc,
        List<(Rebar Bar, GeneratedRebarDto Dto)> audit,
        double originXFt,
        double originYFt,
        List<string> warnings)
    {
        // With no longitudinal bars there is nothing to measure, and no regeneration is run.
        if (audit.Count == 0)
        {
            return;
        }

        using (Regen.Time("ReinforcementBaker"))
        {
            // Regenerating first makes the read-back reflect Revit's placement adjustments, not
            // only the creation geometry.
            doc.Regenerate();
        }

        var moved = 0;
        // The pass count goes up to SnapBackMaxPasses. The last measurement only reports bars that
        // are still off plan.
        for (var pass = 0; pass <= SnapBackMaxPasses; pass++)
        {
            var deviations = MeasureDeviations(audit, originXFt, originYFt, warnings);
            if (deviations is null)
            {
                return;
            }

            // A bar exactly at the tolerance counts as on plan; only distances above 0.5 mm are
            // corrected.
            var offPlan = deviations.Where(d => d.DevMm > SnapBackTolMm).ToList();
            if (offPlan.Count == 0)
            {
                if (moved > 0)
                {
                    warnings.Add(
                        $"note: snap-back corrected {moved} bar move(s) in {pass} " +
                        $"pass(es); all {audit.Count} longitudinal bars now within {SnapBackTolMm} mm of plan");
                }

                return;
            }

            // On the last measurement each bar still off plan is reported by its offset instead of
            // moved.
            if (pass == SnapBackMaxPasses)
            {
                foreach (var d in offPlan)
                {
                    warnings.Add(
                        $"bar {d.Dto.RebarId} STILL off plan after snap-back: " +
                        $"({d.DxMm:+0.0;-0.0}, {d.DyMm:+0.0;-0.0}) mm — stirrup-corner " +
                        "constraint keeps re-snapping it");
                }

                return;
            }

            // Counts moves, not distinct bars, so a bar corrected in two passes counts twice.
            moved += offPlan.Count;
            foreach (var d in offPlan)
            {
                // Moves the bar by minus its deviation, converted from mm to feet: +2 mm in x
                // moves it 0.002 m in −x. Z is not touched.
                ElementTransformUtils.MoveElement(
                    doc, d.Bar.Id,
                    new XYZ(-d.DxMm / 1000.0 * CxrPlanMath.FtPerM, -d.DyMm / 1000.0 * CxrPlanMath.FtPerM, 0));
            }

            using (Regen.Time("ReinforcementBaker"))
            {
                // Regenerating again lets the next pass see whether Revit snapped the bar back.
                doc.Regenerate();
            }
        }
    }

    private static List<Deviation>? MeasureDeviations(
        List<(Rebar Bar, GeneratedRebarDto Dto)> audit,
        double originXFt,
        double originYFt,
        List<string> warnings)
    {
        var deviations = new List<Deviation>();
        foreach (var (bar, dto) in audit)
        {
            // Only two-point centerlines were baked, so other DTOs have no planned start to
            // compare.
            if (dto.Centerline is not { Count: 2 })
            {
                continue;
            }

            XYZ actual;
            try
            {
                // The centerline of the first bar position is read with hooks and bend radii
                // removed, so its start point matches the planned straight start.
                var curves = bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                if (curves.Count == 0)
                {
                    continue;
                }

                actual = curves[0].GetEndPoint(0);
            }
            catch (Exception ex)
            {
                warnings.Add(
                    "note: position read-back unavailable (" + ex.GetType().Name +
                    "); cannot verify whether Revit moved bars after creation");
                // A single read error stops the whole snap-back; no bar is moved on partial data.
                return null;
            }

            // The planned start uses the same anchor with Z at 0; only X and Y enter the
            // deviation.
            var planned = CxrGeometry.ToXyz(dto.Centerline[0], originXFt, originYFt, 0.0);
            var dxMm = (actual.X - planned.X) / CxrPlanMath.FtPerM * 1000.0;
            var dyMm = (actual.Y - planned.Y) / CxrPlanMath.FtPerM * 1000.0;
            // DevMm is the plan distance: offsets of 3 mm and 4 mm give 5 mm.
            deviations.Add(new Deviation(bar, dto, dxMm, dyMm, Math.Sqrt(dxMm * dxMm + dyMm * dyMm)));
        }

        return deviations;
    }

    /// <summary>Outcome of a bake: surviving rebar ids, warnings and failures.</summary>
    public sealed record BakeResult(
        List<long> CreatedRebarIds,
        List<string> Warnings,
        List<CxrBakeFailure> Failures);

    /// <summary>
    /// One measured bar: its x and y offsets from plan in millimetres and their combined plan
    /// distance.
    /// </summary>
    private sealed record Deviation(
        Rebar Bar,
        GeneratedRebarDto Dto,
        double DxMm,
        double DyMm,
        double DevMm);
}
