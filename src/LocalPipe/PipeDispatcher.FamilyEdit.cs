/*
 * Handles the family requests that come through the pipe. Three of them write: editing a family,
 * creating a new family (one door for relayed product calls and one for direct calls), and placing
 * family instances at a point, on a host face or through adaptive points. A fourth writes a
 * curtain system, and two are read-only queries. Each handler first checks the JSON arguments it
 * can judge without a document and returns an error or a serialized refusal. It then runs the
 * document-dependent work inside Marshal, where it resolves the target document, refuses anything
 * else it can detect, builds a human-readable summary and passes that summary with an apply
 * delegate to WriteGate.CommitWrite. The placement and curtain handlers also wrap the commit in a
 * SingleUndo and attach provenance from the request's plan fingerprint and element reference.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static partial class PipeDispatcher
{
    /// <summary>
    /// Runs the pre-approval checks for an edit in a fixed order: persist rules, the
    /// shared-parameter file, the target family, shared-parameter clashes, nested file and library
    /// paths, reference planes and sweep continuity. Only then does it hand the summary to the
    /// gate. The order keeps the cheap argument refusals ahead of the checks that read the family.
    /// The caller's 'ops' list is changed in place, because resolved nested paths are written back
    /// into its entries.
    /// </summary>
    private static async Task<string> EditFamilyCoreAsync(
        JsonNode node, string requestId, string path, string family, bool save, string saveAs,
        List<FamilyEditPlan.FamilyOp> ops, string managedRoot)
    {
        // The caller's managed-folder spelling of the path, used in every refusal and label.
        string pathShown = path != null && managedRoot != null ? FamilyDoorPlan.ToWirePath(managedRoot, path) : path;
        // Everything below reads Revit state, so it runs inside the Marshal delegate, and its
        // string result becomes this method's result.
        return await Marshal(app =>
        {
            // Computed here so that ValidatePersist can judge the save/saveAs combination without
            // touching the file system itself.
            bool saveAsExists = saveAs != null && File.Exists(saveAs);
            // Whether the file at 'path' is already open as a document (paths compared case-insensitively).
            bool pathDocOpen = false;
            if (path != null)
            {
                // Scans every open document, skipping null or invalid ones, so that a family
                // already open counts as present even before the disk check below.
                foreach (Document o in app.Application.Documents)
                    if (o != null && o.IsValidObject && string.Equals(o.PathName, path, StringComparison.OrdinalIgnoreCase)) { pathDocOpen = true; break; }
            }
            // An invalid save/saveAs combination is refused before the gate names anything.
            var (persistOk, persistMsg, persistCode, savedTo) = FamilyEditService.ValidatePersist(
                path, family, save, saveAs, saveAsExists, pathDocOpen);
            // 'savedTo' from this validation is reused later in the summary, so the preview names
            // the file the edit will be saved to.
            if (!persistOk) return Error(requestId, persistMsg, persistCode);

            // A shared parameter the bundled shared-parameter file cannot supply is refused before the preview.
            if (SharedParamPlan.Carries(ops) &&
                SharedParamPlan.FileRefusal(requestId, ops, SharedParamPlan.ParseFile(BundledSharedParams.ReadText())) is { } sharedRefusal)
                return RefusalJson(sharedRefusal);

            // Resolve which family the edit targets: a 'path' beats a 'family' name, which beats the
            // active family document.
            string dest;
            // 'scope' is the label shown for the edit's target, and 'dest' is the phrase that the
            // summary puts after the edits.
            string scope;
            // The preview text lists the edits made to the named family.
            string ops_summary;
            // Only the active-document branch sets this. For a 'path' or 'family' target it stays
            // null, and CommitWrite then receives no document.
            Document? editDoc = null;
            // 'path' is checked first, so when both 'path' and 'family' are given, the name is
            // ignored.
            if (path != null)
            {
                if (!FamilyService.IsRfaPath(path))
                    return Error(requestId, $"'{pathShown}' is not an .rfa file.");
                // A family that is open as a document passes this check even if no file is on disk
                // at that path.
                if (!pathDocOpen && !File.Exists(path))
                    return Error(requestId, $"No file exists at '{pathShown}'.");
                dest = $"file '{FamilyService.FileName(path)}'";
                scope = FamilyService.FileName(path) + "  —  " + pathShown + " (family file)";
            }
            else if (family != null)
            {
                // With allowFamily false, the named family is looked up in the resolved non-family
                // document, and its label comes from that document.
                Document bgDoc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
                Family fam = FamilyEditService.FindLoadedFamily(bgDoc, family);
                dest = $"loaded family '{fam.Name}'";
                string bg = DocTargeting.BackgroundDocLabel(app, bgDoc);
                // Falls back to the document title when BackgroundDocLabel returns null, as it
                // does for a document that has no background label.
                scope = bg != null ? $"family in {bg}" : $"family loaded in '{bgDoc.Title}'";
            }
            else
            {
                // With allowFamily true, the targeted or active document may itself be a family
                // document, which the next line requires.
                editDoc = DocTargeting.ResolveDoc(app, node, allowFamily: true);
                if (!editDoc.IsFamilyDocument)
                    return Error(requestId, "edit_family without 'path'/'family' needs a family document targeted or active.");
                // A never-saved document has no file to save in place.
                if (save && saveAs == null && string.IsNullOrEmpty(editDoc.PathName))
                    return Error(requestId, $"'{editDoc.Title}' has never been saved — there is no in-place file. Pass 'saveAs'.");
                dest = $"open family document '{editDoc.Title}'";
                // Unlike the family branch, there is no title fallback here, so 'scope' may be
                // null.
                scope = DocTargeting.BackgroundDocLabel(app, editDoc);
            }

            // Shared parameters that clash with the family's existing parameters are refused before approval.
            if (SharedParamPlan.Carries(ops))
            {
                // The existing parameters are read before approval so that a clash turns into a
                // refusal instead of a failure while the edit is being applied.
                List<SharedParamPlan.Existing> existing;
                try
                {
                    existing = FamilyEditService.ReadFamilyParameters(app, node, path, family, pathShown);
                }
                catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException or IOException)
                {
                    // Only invalid-operation, Revit application and I/O exceptions become a
                    // 'family unreadable' refusal. Any other exception propagates out of the
                    // Marshal delegate.
                    System.Diagnostics.Trace.TraceWarning(
                        $"[PipeDispatcher] edit_family {requestId} could not read the family: {ex.GetType().Name}: {ex.Message}");
                    return RefusalJson(FamilyDoorPlan.FamilyUnreadable(
                        requestId, pathShown, family, FamilyDoorPlan.UnreadableReason(ex),
                        $"edit_family could not read the family before approval, so add_shared_param was not checked: {ex.Message} Nothing was changed."));
                }
                // A null result means no clash was found, and the edit continues.
                if (SharedParamPlan.ClashRefusal(requestId, ops, existing) is { } clashRefusal)
                    return RefusalJson(clashRefusal);
            }

            // Nested families named by file resolve to a full path inside the managed folder.
            for (int index = 0; index < ops.Count; index++)
            {
                // The property pattern matches only ops whose nested family is named by 'File'.
                // Ops that name the nested family by library reference are handled by the next
                // loop.
                if (ops[index].Nested is { File: { } nestedFile } nested)
                {
                    string resolved;
                    // Without a managed root, the file name is used as given. With one, it must
                    // resolve inside that root or the request is refused as not managed.
                    if (managedRoot == null)
                        resolved = nestedFile;
                    else if (!FamilyDoorPlan.TryResolveManaged(managedRoot, nestedFile, out resolved))
                        return RefusalJson(FamilyDoorPlan.PathNotManaged(requestId, nestedFile, "path", "edit_family"));
                    // The extension and the existence of the file are checked on the resolved
                    // path, not on the name the caller sent.
                    if (!FamilyService.IsRfaPath(resolved) || !File.Exists(resolved))
                        return RefusalJson(FamilyDoorPlan.PathNotFound(requestId, nestedFile, "edit_family"));
                    // The records are immutable, so the op is rebuilt with a 'with' expression and
                    // put back at the same index.
                    ops[index] = ops[index] with { Nested = nested with { FullFile = resolved } };
                }
            }

            // Nested families named by library reference resolve against the library roots.
            List<(string, string)>? libraryRoots = null;
            // The library roots are fetched lazily, at most once per request, and only when some
            // op names a library reference.
            for (int index = 0; index < ops.Count; index++)
            {
                if (ops[index].Nested is { Library: { } library } nested)
                {
                    libraryRoots ??= LibraryRoots(app);
                    // A null result means the root index and relative path do not resolve inside
                    // the library roots, and the request is refused with that index.
                    string? resolved = FamilyCatalogService.ResolveLibraryRef(libraryRoots, library.RootIndex, library.RelativePath);
                    if (resolved == null)
                        return RefusalJson(FamilyDoorPlan.PathNotManagedOutsideLibrary(requestId, library.RelativePath, "edit_family", library.RootIndex));
                    if (!FamilyService.IsRfaPath(resolved) || !File.Exists(resolved))
                        return RefusalJson(FamilyDoorPlan.PathNotFound(requestId, library.RelativePath, "edit_family"));
                    ops[index] = ops[index] with { Nested = nested with { FullFile = resolved } };
                }
            }

            // Extrusions and nested families named by family name need the family's reference planes
            // checked before approval.
            bool needsDimRefs = System.Linq.Enumerable.Any(ops, o =>
                o.Extrusion != null || (o.Nested is { File: null, Library: null }));
            if (needsDimRefs)
            {
                bool refPlanesFound;
                try
                {
                    // Returns false when the required reference planes are missing. The refusal
                    // below then names the "Ref. Level" plane.
                    refPlanesFound = FamilyEditService.PreflightAuthoring(app, node, path, family, pathShown, ops);
                }
                catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException or IOException)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[PipeDispatcher] edit_family {requestId} could not read the family: {ex.GetType().Name}: {ex.Message}");
                    return RefusalJson(FamilyDoorPlan.FamilyUnreadable(
                        requestId, pathShown, family, FamilyDoorPlan.UnreadableReason(ex),
                        $"edit_family could not read the family before approval, so the new ops were not checked: {ex.Message} Nothing was changed."));
                }
                if (!refPlanesFound)
                    return RefusalJson(FamilyDoorPlan.ReferencePlaneNotFound(requestId, "Ref. Level"));
            }

            // A sweep whose path is not continuous is refused before approval.
            SweepPlan.Spec sweepSpec = FamilyEditService.SweepSpecOf(ops);
            // SweepSpecOf gives null when no op is a sweep, and the sweep preflight is then
            // skipped entirely.
            if (sweepSpec != null)
            {
                (int, double)? mismatch;
                try
                {
                    // A non-null pair means the path is not continuous. Its two values are passed
                    // unchanged into the 'path not continuous' refusal, together with the
                    // "modelLineIds" argument name.
                    mismatch = FamilyEditService.PreflightSweep(app, node, path, family, pathShown, sweepSpec);
                }
                catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException or IOException)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[PipeDispatcher] create_sweep {requestId} could not read the family: {ex.GetType().Name}: {ex.Message}");
                    return RefusalJson(FamilyDoorPlan.FamilyUnreadable(
                        requestId, pathShown, family, FamilyDoorPlan.UnreadableReason(ex),
                        $"create_sweep could not read the family before approval, so the profile and path were not checked: {ex.Message} Nothing was changed."));
                }
                if (mismatch is { } gap)
                    return RefusalJson(FamilyDoorPlan.PathNotContinuous(requestId, gap.Item1, gap.Item2, "modelLineIds"));
            }

            // The summary is built only after every refusal has been ruled out, and from the ops
            // whose nested paths have already been resolved.
            ops_summary = FamilyEditPlan.Summarize(ops, dest, savedTo);
            const string undoName = "Dralelor: Edit family";
            // The count passed is ops.Count only when no managed root is set. Under a managed
            // root, 0 is passed instead. The apply delegate receives the same arguments the checks
            // above used, so the applied edit matches the preview.
            return WriteGate.CommitWrite(editDoc, requestId, "Edit family", ops_summary, undoName,
                managedRoot == null ? ops.Count : 0,
                WriteKind.Benign,
                () => FamilyEditService.ApplyEdit(
                    app, node, path, family, ops, save, saveAs, undoName, managedRoot),
                false, null, scope, null, false);
        });
    }

    /// <summary>
    /// Creates a new family when the call is relayed from the product. The destination is fixed as
    /// the managed family folder plus the caller's name, and every refusal (name, template,
    /// existing file, category) is issued before the gate.
    /// </summary>
    private static async Task<string> HandleNewFamilyProductDoorAsync(JsonNode node, string requestId)
    {
        // The product door chooses the destination itself: the new family lands in the managed
        // family folder under its own name, so 'saveAs' is refused.
        if (node["saveAs"] != null)
            return RefusalJson(FamilyDoorPlan.ArgumentNotAllowed(requestId, "new_family", "saveAs"));
        // FlexString gives null for an absent key, so a missing 'template' fails the whitespace
        // test below.
        string template = FlexString(node["template"]);
        string name = FlexString(node["name"]);
        if (string.IsNullOrWhiteSpace(template))
            return Error(requestId, $"{"new_family"} requires 'template' (a template name).");
        // NameProblem returns a description only when the name is unusable, and that text goes
        // into the refusal unchanged.
        if (FamilyDoorPlan.NameProblem(name) is string nameProblem)
            return RefusalJson(FamilyDoorPlan.NameInvalid(requestId, nameProblem, "new_family"));
        // 'target' is the real file path, while 'wirePath' is its managed-folder spelling. Only
        // 'wirePath' appears in the prompt and the refusals.
        string managedRoot = FamilyDoorPlan.DefaultRoot();
        string target = FamilyDoorPlan.FamilyFile(managedRoot, name);
        string wirePath = FamilyDoorPlan.ToWirePath(managedRoot, target);
        return await Marshal(app =>
        {
            // Resolve the template before the gate: a missing template is a refusal, never a preview
            // that then fails after approval.
            var templates = FamilyEditService.EnumerateTemplateFiles(app);
            // The index is built from the installed template files, so Find can match the caller's
            // template name against them.
            var templateIndex = FamilyDoorPlan.TemplateIndex.Build(templates);
            // When no template matches, the code does not fail. It returns a listing of the
            // templates the caller could have named.
            if (templateIndex.Find(template) is not { } templatePath)
            {
                // The refusal lists the templates of the language folder that matches the application
                // language and the active document's display units.
                var active = app.ActiveUIDocument?.Document;
                // Picks the template folder from the application language and, when there is an
                // active document, whether its display units are imperial. Without an active
                // document, null is passed for that choice.
                var listing = FamilyDoorPlan.TemplateListing.ForLanguage(
                    templates,
                    app.Application.FamilyTemplatePath,
                    FamilyDoorPlan.TemplateLanguageFolder(
                        app.Application.Language.ToString(),
                        active == null ? null : active.DisplayUnitSystem == DisplayUnit.IMPERIAL));
                return RefusalJson(FamilyDoorPlan.TemplateNotFound(
                    requestId, template, listing.Names, listing.Folder, listing.OtherFolders));
            }
            // An existing file at the target is refused and never overwritten.
            if (File.Exists(target))
                return RefusalJson(FamilyDoorPlan.PathExists(requestId, wirePath, "new_family"));
            // The optional 'category': a malformed value is refused before the gate; an absent one
            // leaves the template's category in place.
            var (parsedCategory, catFailure) = FamilyAuthoringPlan.ParseCategory(node["category"]);
            if (catFailure != null) return RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "new_family", catFailure));
            // An absent key yields null even if ParseCategory returned a value. The apply step
            // then keeps the template's own category, and the prompt omits the category clause.
            string requestedCategory = node["category"] == null ? null : parsedCategory;
            string generatedPrompt = $"Create a new family '{name}' from template " +
                $"'{Path.GetFileNameWithoutExtension(templatePath)}'" + (requestedCategory == null ? "" : $", set its category to '{requestedCategory}',") +
                $" and save it to the managed family folder ({wirePath}).";
            // No document is passed, and the count is 1. The final text is the scope label, in the
            // form "name  —  wirePath (new family file)".
            return WriteGate.CommitWrite(null, requestId, "New family", generatedPrompt,
                "Dralelor: New family", 1,
                WriteKind.Benign,
                () => FamilyEditService.ApplyNewFamily(app, templatePath, target, wirePath, requestedCategory),
                false, null, name + "  —  " + wirePath + " (new family file)", null, false);
        });
    }

    /// <summary>
    /// All refusals share this serialization, so their payloads use the same JsonOpts settings as
    /// the rest of the dispatcher.
    /// </summary>
    private static string RefusalJson(Dictionary<string, object?> payload) =>
        JsonSerializer.Serialize(payload, JsonOpts);

    /// <summary>
    /// Creates a new family for a direct call. Unlike the product door, the caller chooses the
    /// destination, which must be an absolute .rfa path that does not exist yet.
    /// </summary>
    private static async Task<string> HandleNewFamilyAsync(JsonNode node, string requestId)
    {
        // Calls relayed from the product go through the product door, which picks the destination itself.
        if (PipeConnections.CurrentRelayCaller.Value != null)
            return await HandleNewFamilyProductDoorAsync(node, requestId);
        string template = FlexString(node["template"]);
        string saveAs = FlexString(node["saveAs"]);
        if (string.IsNullOrWhiteSpace(template))
            return Error(requestId, $"{"new_family"} requires 'template' (an .rft name or absolute path).");
        // A missing 'saveAs' and a 'saveAs' without the .rfa extension get the same message.
        if (string.IsNullOrWhiteSpace(saveAs) || !FamilyService.IsRfaPath(saveAs))
            return Error(requestId, $"{"new_family"} requires 'saveAs' (the .rfa path to create).");
        // A relative path's location would depend on the process's working directory, so it is refused.
        if (!Path.IsPathRooted(saveAs))
            return Error(requestId, $"'saveAs' must be an absolute path (got '{saveAs}').");
        // The path-exists message and code come from DocumentLifecyclePolicy, so this refusal
        // matches the other saveAs refusals.
        if (File.Exists(saveAs))
            return Error(requestId, DocumentLifecyclePolicy.SaveAsRefusalMessage(DocumentLifecyclePolicy.SaveAsRefusal.PathExists, saveAs, "new_family", "saveAs"),
                DocumentLifecyclePolicy.SaveAsRefusalCode(DocumentLifecyclePolicy.SaveAsRefusal.PathExists));
        return await Marshal(app =>
        {
            // Resolve the template before the gate: a missing template is a refusal, never a preview
            // that then fails after approval.
            string templatePath = FamilyEditService.ResolveTemplate(app, template);
            // The family name in the prompt is the stem of the 'saveAs' file name, and the
            // template is named by its file name.
            string createPrompt = $"Create a new family '{FamilyService.FamilyNameStem(saveAs)}' from template " +
                $"'{Path.GetFileName(templatePath)}' and save it to {saveAs}.";
            return WriteGate.CommitWrite(null, requestId, "New family", createPrompt,
                "Dralelor: New family", 1,
                WriteKind.Benign,
                () => FamilyEditService.ApplyNewFamily(app, templatePath, saveAs, null, null),
                false, null, FamilyService.FileName(saveAs) + "  —  " + saveAs + " (new family file)", null, false);
        });
    }

    // ---------------------------------------------------------------- Family carrier (Path A)

    /// <summary>place_family_instance — 'symbolId' / 'type' + 'point' + 'level' +
    /// optional 'structural'/'units'/'document'. A 'points' array selects adaptive placement and a
    /// 'host' selects placement on a host face.</summary>
    private static async Task<string> HandlePlaceFamilyInstanceAsync(JsonNode node, string requestId)
    {
        // The 'symbolId' and the 'type' reference are both passed to ResolveSymbol, which decides
        // between them.
        long? symbolId = node["symbolId"]?.GetValue<long>();
        string? typeRef = FlexString(node["type"]);
        string? levelRef = FlexString(node["level"]);
        string? structural = PlacementService.NormalizeStructuralToken(FlexString(node["structural"]));
        // Units default to "mm" and are lowercased, so "MM" and "mm" are treated the same.
        string units = (FlexString(node["units"]) ?? "mm").ToLowerInvariant();
        // UnitFactor returns null for an unknown unit. The request then throws an
        // ArgumentException instead of returning a refusal.
        double factor = FamilyEditPlan.UnitFactor(units)
            ?? throw new ArgumentException($"Unknown units '{units}'. Valid: mm, cm, m, in, ft, internal.");
        // The plan fingerprint and element reference are read once here and passed to every
        // branch, so each kind of placement records the same provenance.
        string? planFingerprint = PlanFingerprintOf(node);
        string? elementRef = ElementRefOf(node);

        // Branch precedence is 'points' (adaptive placement), then 'host' (face placement), then a
        // single 'point'. The single-point checks below apply only when neither of the first two
        // keys is present.
        if (node["points"] != null)
            return await HandlePlaceAdaptiveAsync(node, requestId, symbolId, typeRef, units, factor, planFingerprint, elementRef);

        if (node["host"] != null)
            return await HandlePlaceOnFaceAsync(node, requestId, symbolId, typeRef, units, factor, planFingerprint, elementRef);

        JsonObject? pt = node["point"] as JsonObject;
        // Each of x, y and z must be a JSON value that reads as a double. A missing coordinate or
        // a non-numeric value gives the same error.
        if (pt is null ||
            pt["x"] is not JsonValue jx || !jx.TryGetValue<double>(out double x) ||
            pt["y"] is not JsonValue jy || !jy.TryGetValue<double>(out double y)   ||
            pt["z"] is not JsonValue jz || !jz.TryGetValue<double>(out double z))
            return Error(requestId, $"{"place_family_instance"} requires 'point': {{x, y, z}} (numbers).");
        // The level is required only for point placement. The face branch refuses it instead.
        if (string.IsNullOrWhiteSpace(levelRef))
            return Error(requestId, $"{"place_family_instance"} requires 'level' (an exact level name or id).");

        return await Marshal(app =>
        {
            // allowFamily is false, so an instance is always placed into a document that is not a
            // family document.
            Document doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            // Shown as the scope line when 'document' named a background document.
            string bgLabel = DocTargeting.BackgroundDocLabel(app, doc);
            FamilySymbol symbol = PlacementService.ResolveSymbol(doc, symbolId, typeRef, "family_instance");
            // Types that cannot be placed at a point are refused before the gate.
            if (PlacementService.PointKindRefused(symbol) is { } refused)
            {
                var (kind, specific) = refused;
                return RefusalJson(FamilyDoorPlan.FamilyPlacementUnsupported(requestId, "place_family_instance", kind, "point", specific));
            }
            Level level = PlacementService.ResolveLevel(doc, levelRef);
            // The structural type combines what the symbol implies with the caller's normalized
            // 'structural' token, which may be null when none was given.
            StructuralType structuralType = PlacementService.DeriveStructuralType(symbol, structural);

            // World coordinates in the caller's unit.
            XYZ worldPoint = new XYZ(x * factor, y * factor, z * factor);
            string summary = $"Place one “{symbol.FamilyName} : {symbol.Name}” at " +
                $"({x:0.###}, {y:0.###}, {z:0.###}) {units} (world coordinates) on level “{level.Name}” ({structuralType}).";
            string undoName = "Dralelor: Place " + symbol.Name;

            // The commit runs inside a single undo step. Done takes the result with provenance
            // attached, and Dispose runs in the finally block even when CommitWrite throws.
            var single_undo = SingleUndo.Begin(doc, undoName);
            try
            {
                return single_undo.Done(WithProvenance(WriteGate.CommitWrite(doc, requestId, "Place family instance", summary, undoName, 1,
                    WriteKind.Benign,
                    () => PlacementService.ApplyPlace(doc, symbol, level, worldPoint, structuralType, units, factor),
                    false, null, bgLabel, null, true), doc, planFingerprint, elementRef));
            }
            finally { single_undo?.Dispose(); }
        });
    }

    /// <summary>The host-face placement branch: symbol + 'host' + 'point'. The host names the
    /// placement location, so a 'level' is refused.</summary>
    private static async Task<string> HandlePlaceOnFaceAsync(JsonNode node, string requestId,
        long? symbolId, string? typeRef, string units, double factor, string? planFingerprint, string? elementRef)
    {
        // A host face already fixes where the instance goes, so an explicit 'level' is refused
        // under the "host_sets_level" reason.
        if (node["level"] != null)
            return RefusalJson(FamilyDoorPlan.ArgumentNotAllowedFor(requestId, "place_family_instance", "level", "host_sets_level"));
        // The host description is parsed with the unit factor before any document is read. A parse
        // failure is refused as an argument-shape problem.
        var hostParse = FaceHostPlan.Parse(node, factor);
        if (hostParse.Failure is { } hostFailure)
            return RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "place_family_instance", hostFailure));
        var request = hostParse.Request!;
        // The rest of the face placement runs in PlaceOnFaceScope.Run on the Revit thread, using
        // the arguments copied into the scope object here.
        return await Marshal(app => new PlaceOnFaceScope
        {
            node = node, symbolId = symbolId, typeRef = typeRef!, requestId = requestId, request = request,
            factor = factor, units = units, planFingerprint = planFingerprint!, elementRef = elementRef!,
        }.Run(app));
    }

    /// <summary>create_curtain_system — a curtain system type placed on the named faces of accepted
    /// hosts.</summary>
    private static async Task<string> HandleCreateCurtainSystemAsync(JsonNode node, string requestId)
    {
        string units = (FlexString(node["units"]) ?? "mm").ToLowerInvariant();
        double factor = FamilyEditPlan.UnitFactor(units)
            ?? throw new ArgumentException($"Unknown units '{units}'. Valid: mm, cm, m, in, ft, internal.");
        string? planFingerprint = PlanFingerprintOf(node);
        string? elementRef = ElementRefOf(node);
        // Parsing applies the unit factor, so the face descriptions already use that scale.
        var parsed = CurtainSystemPlan.Parse(node, factor);               // shape refusals come before the document is read
        if (parsed.Failure is { } failure)
            return RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "create_curtain_system", failure));
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            string? bgLabel = DocTargeting.BackgroundDocLabel(app, doc);
            var type = GeometryWriteService.ResolveCurtainSystemType(doc, parsed.TypeRef);
            var references = new List<Reference>();
            var hostIds = new List<long>();
            // Faces are resolved one at a time, and the first bad face refuses the whole request,
            // so nothing is created for a partly valid list.
            foreach (var item in parsed.Faces)
            {
                // GetElement returns null for an id that is not in this document, which gives an
                // error naming the hostId.
                Element? host = doc.GetElement(new ElementId(item.HostId));
                if (host is null)
                    return Error(requestId, $"{"create_curtain_system"}: faces[].hostId {item.HostId} is not an element in this document.");
                string category = PlacementService.HostCategoryName(host);
                // The host's category must be one that CurtainSystemPlan accepts. The refusal
                // lists the accepted categories.
                if (!CurtainSystemPlan.IsAccepted(category))
                    return RefusalJson(FamilyDoorPlan.HostUnsupported(requestId, "create_curtain_system", item.HostId, category, "curtain", CurtainSystemPlan.AcceptedCategories));
                // Each candidate pairs a face with its reference. The limit returned alongside is
                // reported only when the face cannot be resolved.
                var candidates = PlacementService.FaceCandidatesOf(host, out int indexLimit);
                // The requested role, normal and near point select one face out of the host's
                // candidate faces.
                var resolved = FaceHostPlan.ResolveForCurtain(item.Role, item.Normal, item.Near,
                    candidates.Select(c => c.Item1).ToList());
                var face = resolved.Face;
                if (face is null) return RefusalJson(FamilyDoorPlan.FaceUnresolved(
                    requestId, "create_curtain_system", item.HostId, item.Requested,
                    resolved.Available, indexLimit));
                // The chosen face is matched by object identity to the candidate it came from,
                // which yields the reference that belongs to exactly that face.
                references.Add(candidates.First(c => ReferenceEquals(c.Item1, face)).Item2);
                hostIds.Add(item.HostId);
            }

            // Faces and distinct hosts are counted separately. For example, faces from hosts 10,
            // 10 and 12 give references.Count 3 and two distinct hosts, so the summary reads "on 3
            // faces of 2 hosts".
            string summary = $"Create a “{type.Name}” curtain system on {references.Count} " +
                $"face{(references.Count == 1 ? "" : "s")} of {hostIds.Distinct().Count()} host{(hostIds.Distinct().Count() == 1 ? "" : "s")}.";
            const string undoName = "Dralelor: Create curtain system";
            // The same single-undo pattern as point placement, so the curtain system is one undo
            // step.
            var single_undo = SingleUndo.Begin(doc, undoName);
            try
            {
                return single_undo.Done(WithProvenance(WriteGate.CommitWrite(doc, requestId, "Create curtain system", summary, undoName, 1,
                    WriteKind.Benign,
                    () => PlacementService.ApplyCreateCurtainSystem(doc, type, references, hostIds),
                    false, null, bgLabel, null, true), doc, planFingerprint, elementRef));
            }
            finally { single_undo?.Dispose(); }
        });
    }

    /// <summary>place_family_instance with a 'points' array — an adaptive component placed through an
    /// explicit ordered list of placement points.</summary>
    private static async Task<string> HandlePlaceAdaptiveAsync(JsonNode node, string requestId,
        long? symbolId, string? typeRef, string units, double factor, string? planFingerprint, string? elementRef)
    {
        // Arguments that belong to the other placement branches are refused by name.
        if (AdaptiveArmPlan.ConflictingArgument(node) is { } argument)
            return RefusalJson(FamilyDoorPlan.ArgumentNotAllowedFor(requestId, "place_family_instance", argument, "adaptive_arm"));
        // Parsing uses the unit factor, and a shape failure is refused before any document is
        // read.
        var (points, pointFailure) = AdaptiveArmPlan.Parse(node, factor);
        if (pointFailure is { } argFailure)
            return RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "place_family_instance", argFailure));
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            string? bgLabel = DocTargeting.BackgroundDocLabel(app, doc);
            // The symbol is resolved the same way as for point placement, and is then checked for
            // being adaptive.
            FamilySymbol symbol = PlacementService.ResolveSymbol(doc, symbolId, typeRef, "family_instance");
            // A non-adaptive type or a wrong point count is refused before the gate.
            if (PlacementService.NotAdaptiveKind(symbol) is { } adaptiveKind)
                return RefusalJson(FamilyDoorPlan.FamilyPlacementUnsupported(requestId, "place_family_instance", adaptiveKind, "adaptive", null));
            // The number of points given must agree with the symbol's adaptive placement point
            // count, or the request is refused as an argument-shape problem.
            if (AdaptiveArmPlan.CheckCount(points.Count, PlacementService.AdaptivePlacementPointCount(symbol)) is { } countFailure)
                return RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "place_family_instance", countFailure));
            string summary = $"Place one adaptive “{symbol.FamilyName} : {symbol.Name}” through {points.Count} placement point{(points.Count == 1 ? "" : "s")} " +
                $"({string.Join("; ", points.Select(p => $"({p.Item1 / factor:0.###}, {p.Item2 / factor:0.###}, {p.Item3 / factor:0.###})"))}) {units}.";
            string undoName = "Dralelor: Place " + symbol.Name;
            // The adaptive placement is committed as one undo step, just like the other placement
            // branches.
            var single_undo = SingleUndo.Begin(doc, undoName);
            try
            {
                return single_undo.Done(WithProvenance(WriteGate.CommitWrite(doc, requestId, "Place family instance", summary, undoName, 1,
                    WriteKind.Benign,
                    () => PlacementService.ApplyPlaceAdaptive(doc, symbol, points, units, factor),
                    false, null, bgLabel, null, true), doc, planFingerprint, elementRef));
            }
            finally { single_undo?.Dispose(); }
        });
    }

    /// <summary>read_part_sources — a read on the Revit thread through Marshal; nothing is written,
    /// so there is no gate.</summary>
    private static async Task<string> HandleReadPartSourcesAsync(JsonNode node, string requestId)
    {
        // Arguments are parsed before the call is marshalled, so a malformed request is refused
        // without reading any document.
        var parsed = PartSourcesPlan.Parse(node);
        if (parsed.Failure is { } failure)
            return RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "read_part_sources", failure));
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            // The result goes under the "partSources" key for the parsed ids. Nothing is written,
            // so there is no gate or undo step.
            return Ok(requestId, "partSources", PartSourcesService.Read(doc, parsed.Ids));
        });
    }

    /// <summary>read_bindable_categories — a read on the Revit thread through Marshal; nothing is
    /// written, so there is no gate.</summary>
    private static async Task<string> HandleReadBindableCategoriesAsync(JsonNode node, string requestId)
    {
        // Shape failures are refused here, before any document is resolved.
        var parsed = BindableCategoriesPlan.Parse(node);
        if (parsed.Failure is { } failure)
            return RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "read_bindable_categories", failure));
        return await Marshal(app =>
        {
            Document doc = DocTargeting.ResolveDoc(app, node, allowFamily: false);
            // The categories are read for the parsed names and returned under
            // "bindableCategories", with no gate.
            return Ok(requestId, "bindableCategories", BindableCategoriesService.Read(doc, parsed.Names));
        });
    }
}
