/*
 * Handles the pipe commands for cleaning up agent-created artifacts and for family work: listing
 * libraries, inspecting .rfa files, loading families, listing loaded families and their types, and
 * inspecting, flexing, editing or sweeping family documents. Each handler validates the request
 * JSON first, then runs the Revit work inside Marshal, and returns a JSON string built by Ok,
 * Error, Declined or RefusalJson. When a relay caller is set, relative paths are rooted under the
 * managed default root, absolute paths must lie inside the configured library roots, and the
 * resolved root is scrubbed from the response. Writes go through WriteGate.CommitWrite with a
 * callback that performs the mutation, and edit_family and create_sweep share one validation
 * pipeline before EditFamilyCoreAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dralelor.RevitPlugin.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DB = Autodesk.Revit.DB;
using ExternalEvents = Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Dispatches local-pipe commands
/// </summary>
internal static partial class PipeDispatcher
{
    /// <summary>
    /// Runs a cleanup as a preview unless the request says otherwise; a live run must first pass
    /// CleanupGuard.ParseLive, whose Expected value is later compared against the real artifact
    /// list both before the gate and again at commit time.
    /// </summary>
    private static async Task<string> HandleCleanupArtifactsAsync(JsonNode node, string requestId)
    {
        // An omitted dryRun means true, so a bare request only lists what would go.
        var dryRun = node["dryRun"]?.GetValue<bool>() ?? true;

        // Token: required only for live; dry-run never mutates, so it needs none.
        var expected = default(CleanupGuard.Expected);
        // On a dry run expected stays default and is never read, because the dry-run branch
        // returns before any Check call.
        if (!dryRun)
        {
            var tokenError = CleanupGuard.ParseLive(node, out expected);
            if (tokenError is not null)
                return Error(requestId, tokenError);
        }

        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node);
            var bgLabel = DocTargeting.BackgroundDocLabel(app, doc);
            // One collection serves both branches: the ids drive the listing and digest on a dry
            // run, and the staleness check and the gate's count on a live run.
            var (ids, summary) = ArtifactService.PreviewCleanup(doc);

            if (dryRun)
            {
                // The listing and its digest ride on the dry-run result; wouldDelete is the count the token arms.
                var body = new Dictionary<string, object?>
                {
                    ["confirmed"] = false,
                    ["dryRun"] = true,
                    ["changed"] = 0,
                    ["wouldDelete"] = ids.Count,
                    ["summary"] = summary,
                };
                // Each field from CleanupListing is written with the indexer, so a key it shares
                // with the fixed entries above replaces that entry's value.
                foreach (var (key, value) in CleanupListing.Fields(ArtifactService.DescribeArtifacts(doc, ids), CleanupGuard.Digest(ids.Select(i => i.Value))))
                    body[key] = value;
                return Ok(requestId, "writeResult", body);
            }

            // Staleness is checked on the main thread against the same list the model would delete,
            // before the gate opens, so a refused delete never shows a modal.
            var stale = CleanupGuard.Check(expected, ids.Select(i => i.Value).ToList());
            // A non-null Check result means the armed token no longer matches these ids; the
            // refusal payload returns without reaching WriteGate.
            if (stale is { } s) return RefusalJson(CleanupGuard.Payload(requestId, s));

            // Ordered after the staleness check: a token armed against a non-empty listing is
            // refused as stale before an empty set is declined.
            if (ids.Count == 0)
                return Declined(requestId, "No agent-created artifacts to clean up.");

            // The gate is given ids.Count and WriteKind.Destructive from the preview; the callback
            // below only runs if the gate commits.
            return WriteGate.CommitWrite(doc, requestId, "Clean up agent artifacts", summary, "Dralelor: Clean up artifacts",
                ids.Count, WriteKind.Destructive, () =>
                {
                    // Recollect: the artifact set in the doc as it is at commit time.
                    var freshIds = ArtifactService.CollectAgentArtifacts(doc);
                    var freshStale = CleanupGuard.Check(expected, freshIds.Select(i => i.Value).ToList());
                    // Throwing here stops the callback before ApplyCleanup, so nothing is deleted
                    // when the commit-time list differs from the token.
                    if (freshStale is { } fs) throw new StaleListingRefusal(fs);
                    return ArtifactService.ApplyCleanup(doc, freshIds);
                }, false, null, bgLabel);
        });
    }

    // ---------------------------------------------------------------------
    // Families & family types.

    private static async Task<string> HandleListFamilyLibrariesAsync(string requestId)
    {
        // Library listing needs only the application, so no document is resolved.
        return await Marshal(app =>
            Ok(requestId, "libraries", FamilyService.ListLibraries(app)));
    }

    /// <summary>
    /// Checks run from cheap to costly: empty path, extension, product-door rooting, library
    /// containment, file existence, and only then the Revit read.
    /// </summary>
    private static async Task<string> HandleInspectFamilyFileAsync(JsonNode node, string requestId)
    {
        var pathRaw = FlexString(node["path"]);

        // Loadable-family inspection only — project .rvt is NOT routable here.
        if (string.IsNullOrWhiteSpace(pathRaw))
            return Error(requestId, "inspect_family_file requires a 'path' to an .rfa file.");

        // The extension test runs on the raw string, before any rooting, so a relative "x.rvt" is
        // refused with the message naming it as given.
        if (!FamilyService.IsRfaPath(pathRaw))
            return Error(requestId, $"'{pathRaw}' is not a Revit loadable-family file (.rfa).");

        // root comes back non-null only for a relayed relative path; it is kept to scrub the
        // response at the end.
        var (path, root, resolveFail) = ResolveProductFamilyPath(requestId, "inspect_family_file", pathRaw);
        if (resolveFail is not null) return resolveFail;
        // Relayed absolute paths must fall inside a configured library root; desktop callers and
        // relative paths get null and pass through.
        var foreign = await RefuseRootedOutsideLibrariesAsync(requestId, "inspect_family_file", pathRaw);
        if (foreign is not null) return foreign;
        // For relayed relative paths existence was already checked during resolution; this covers
        // desktop and absolute paths, and reports the raw path rather than the resolved one.
        if (!File.Exists(path)) return Error(requestId, $"No file exists at '{pathRaw}'.");

        // Captured before Marshal for the same reason given in HandleLoadFamilyAsync: the relay
        // caller value is not available on the Revit thread.
        var relayed = PipeConnections.CurrentRelayCaller.Value is not null;
        var inspected = await Marshal(app =>
        {
            try
            {
                var result = FamilyService.InspectFamilyFile(app, path);
                // Read the kept temp file, then drop it.
                var tempXml = FamilyDoorPlan.TempXmlToDelete(result, relayed);
                try
                {
                    return Ok(requestId, "inspect", FamilyDoorPlan.ForDoor(result, relayed));
                }
                finally
                {
                    FamilyDoorPlan.TryDeleteTempXml(tempXml);
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the read, including one from ForDoor after the finally ran,
                // becomes this error, which names only the file name and not the full path.
                return Error(requestId,
                    $"Could not read family metadata from '{FamilyService.FileName(path)}': {ex.Message}. " +
                    "The file may be a newer Revit version, corrupt, or locked.");
            }
        });
        // Relative inspect strips the resolved root from the response; absolute unchanged.
        return root is null ? inspected : FamilyDoorPlan.ScrubRoot(inspected, root);
    }

    // ---------------------------------------------------------------------
    // Load project families.

    private static async Task<string> HandleLoadFamilyAsync(JsonNode node, string requestId)
    {
        var pathRaw = FlexString(node["path"]);
        // Defaults: existing family definitions are overwritten unless overwriteExisting is false,
        // while parameter values are kept unless overwriteParameterValues is true.
        var overwriteExisting = node["overwriteExisting"]?.GetValue<bool>() ?? true;
        var overwriteParams = node["overwriteParameterValues"]?.GetValue<bool>() ?? false;

        // A bundled built-in family addressed by name resolves to the vendored file's absolute path.
        // It cannot be combined with a path or a libraryRef in the same call.
        var bundled = FlexString(node["bundled"]);
        string? bundledFull = null;
        // bundled, path and libraryRef are mutually exclusive; each pairing is refused with its
        // own reason code before anything is resolved.
        if (!string.IsNullOrWhiteSpace(bundled))
        {
            if (!string.IsNullOrWhiteSpace(pathRaw))
                return RefusalJson(FamilyDoorPlan.ArgumentNotAllowedFor(
                    requestId, "load_family", "bundled", "with_path"));
            if (node["libraryRef"] is not null)
                return RefusalJson(FamilyDoorPlan.ArgumentNotAllowedFor(
                    requestId, "load_family", "bundled", "with_library_ref"));

            // The lookup table, the bundle folder and File.Exists are handed in, so Resolve itself
            // decides both the unknown-name and the missing-file refusals.
            var (full, fail) = BundledLoadPlan.Resolve(bundled, BundledLoadPlan.Table,
                FamilyEnsurer.BundleFamiliesDir(), File.Exists);
            if (fail is not null) return RefusalJson(fail.Payload(requestId));
            bundledFull = full;
            pathRaw = full; // the vendored file flows down the unchanged path leg
        }

        // A libraryRef { rootIndex, relativePath } resolves by position against the configured
        // catalog roots; it refuses when the slot or the file no longer matches the recorded ref.
        string? libraryFull = null;
        string? libraryCanonical = null;
        // After a bundled load pathRaw already holds the vendored path, but bundled with
        // libraryRef was refused above, so this branch only ever sees a request without bundled.
        if (node["libraryRef"] is JsonObject libNode)
        {
            if (!string.IsNullOrWhiteSpace(pathRaw))
                return RefusalJson(FamilyDoorPlan.ArgumentNotAllowedFor(
                    requestId, "load_family", "libraryRef", "with_path"));
            // A missing or non-integer rootIndex becomes -1 and is left for ResolveLibraryRef to
            // reject.
            var refIndex = libNode["rootIndex"] is JsonValue lji
                && lji.TryGetValue<int>(out var lii) ? lii : -1;
            var refRelative = FlexString(libNode["relativePath"]);
            var libs = new List<(string Path, string? NormalizedPath)>();
            // Library roots are read on the Revit thread; the lambda's "" return is discarded and
            // the roots leave through the captured libs variable.
            _ = await Marshal((Func<UIApplication, string>)(app =>
            {
                libs = LibraryRoots(app);
                return "";
            }));
            libraryFull = FamilyCatalogService.ResolveLibraryRef(libs, refIndex, refRelative);
            if (libraryFull is null)
                return RefusalJson(FamilyDoorPlan.PathNotManagedOutsideLibrary(
                    requestId, refRelative ?? "", "load_family", refIndex));
            // Reached only after ResolveLibraryRef returned a path; the canonical form of that
            // root's normalized path is what the response is scrubbed of.
            libraryCanonical = FamilyCatalogPlan.Canonical(libs[refIndex].NormalizedPath);
            pathRaw = libraryFull;
        }

        // Reached with an empty pathRaw only when none of path, bundled or libraryRef supplied
        // one.
        if (string.IsNullOrWhiteSpace(pathRaw))
            return Error(requestId, "load_family requires a 'path' to an .rfa file.");

        // Library and bundled paths are already absolute; anything else resolves through the product door.
        string? path, root, resolveFail;
        // Library and bundled paths skip product-door rooting; root is the library root for a
        // libraryRef and null for a bundled load, so bundled results are never scrubbed.
        if (libraryFull is not null || bundledFull is not null)
        {
            path = libraryFull ?? bundledFull;
            root = libraryCanonical;
            resolveFail = null;
        }
        else
        {
            (path, root, resolveFail) = ResolveProductFamilyPath(requestId, "load_family", pathRaw);
        }
        if (resolveFail is not null)
            return resolveFail;

        // Read before marshalling: the caller is not set on the Revit thread.
        var relayed = PipeConnections.CurrentRelayCaller.Value is not null;
        var loadResult = await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node);
            var bg = DocTargeting.BackgroundDocLabel(app, doc);

            // Only raw path loads are tested, using the raw string and whether that family is
            // already loaded in the target document; library and bundled loads never reach this
            // refusal.
            if (libraryFull is null && bundledFull is null && FamilyDoorPlan.RootedFreshLoadRefused(
                    relayed, pathRaw!,
                    FamilyService.IsFamilyLoaded(doc, pathRaw!)))
                return RefusalJson(FamilyDoorPlan.PathNotManagedRooted(requestId, pathRaw!, verb: "load_family"));

            // The preview decides feasibility without changing the document; a false ok returns
            // its detail as a plain error before the gate.
            var (ok, detail, summary, alreadyLoaded, instances) = FamilyService.PreviewLoadFamily(doc,
                path, overwriteExisting, overwriteParams);
            if (!ok)
                return Error(requestId, detail);

            // The gate's write kind and the count it shows are derived from whether the family is
            // already present and how many instances it has.
            var (kind, scaled) = FamilyService.LoadGate(alreadyLoaded, instances);

            // Load Family is not undoable. Canonical gate path; Commit owns the wire field.
            return WriteGate.CommitWrite(doc, requestId, "Load family",
                summary, "Dralelor: Load family " + FamilyService.FileName(path),
                scaled, kind,
                () =>
                {
                    var adopted = FamilyService.ApplyLoadFamily(doc,
                        path, overwriteExisting, overwriteParams);
                    // A bundled load adds the requested name to the applied result so the caller
                    // sees which built-in family was used.
                    if (bundledFull is not null)
                        adopted["bundled"] = bundled;
                    return adopted;
                }, false, null, bg);
        });
        // Scrubbing happens after Marshal returns, on the complete response string, for relayed
        // relative paths and libraryRef loads alike.
        return root is null ? loadResult : FamilyDoorPlan.ScrubRoot(loadResult, root);
    }

    // ---------------------------------------------------------------------
    // List loaded project families.

    private static async Task<string> HandleListLoadedFamiliesAsync(JsonNode node, string requestId)
    {
        var category = FlexString(node["category"]);
        var includeInstanceCount = node["includeInstanceCount"]?.GetValue<bool>() ?? false;
        // limit defaults to 200 and is clamped, so 0 becomes 1 and 5000 becomes 2000.
        var limit = Math.Clamp(node["limit"]?.GetValue<int>() ?? 200, 1, 2000);
        return await Marshal(app =>
        {
            // Unlike the other handlers this resolves the document through
            // ResolveDocExplainingActiveAdoption.
            var doc = DocTargeting.ResolveDocExplainingActiveAdoption(app, node);
            return Ok(requestId, "families", FamilyService.ListLoadedFamilies(doc,
                category, includeInstanceCount, limit));
        });
    }

    // ---------------------------------------------------------------------
    // Family types of a loaded family.

    private static async Task<string> HandleGetFamilyTypesAsync(JsonNode node, string requestId)
    {
        var family = FlexString(node["family"]);
        // Parameter values are included unless the caller passes false.
        var includeParamValues = node["includeParameterValues"]?.GetValue<bool>() ?? true;

        // The family string is only checked for presence here; whether it is a name or an id is
        // left to GetFamilyTypes.
        if (string.IsNullOrWhiteSpace(family))
            return Error(requestId, "get_family_types requires 'family' (a family name or id).");

        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node);
            return Ok(requestId, "family", FamilyService.GetFamilyTypes(doc, family, includeParamValues));
        });
    }

    // ---------------------------------------------------------------------
    // Load & edit families – inspect / flex.

    private static async Task<string> HandleInspectFamilyAsync(JsonNode node, string requestId)
    {
        var pathRaw = FlexString(node["path"]);
        var family = FlexString(node["family"]);
        var includeTypeValues = node["includeTypeValues"]?.GetValue<bool>() ?? false;

        // A null path is allowed when the family is named instead; ResolveProductFamilyPath then
        // returns a null path, a null root and no refusal.
        var (path, root, resolveFail) =
            ResolveProductFamilyPath(requestId, "inspect_family", pathRaw);
        if (resolveFail is not null) return resolveFail;
        var foreign = await RefuseRootedOutsideLibrariesAsync(requestId, "inspect_family", pathRaw);
        if (foreign is not null) return foreign;

        var inspectResult = await Marshal(app =>
        {
            // The dialog guard is declared before the lease, so it is disposed after the lease,
            // covering any dialogs raised while the family document closes.
            using var _ = new FamilyEditService.RevitDialogGuard(app);
            using var lease = FamilyEditService.ResolveFamilyDoc(app, node, path, family);
            return Ok(requestId, "family", FamilyEditService.InspectFamily(lease, includeTypeValues));
        });
        return root is null ? inspectResult : FamilyDoorPlan.ScrubRoot(inspectResult, root);
    }

    /// <summary>
    /// Returns null to let the caller continue, or a refusal string; only a relayed request with a
    /// rooted path triggers the library-root lookup on the Revit thread.
    /// </summary>
    private static async Task<string?> RefuseRootedOutsideLibrariesAsync(string requestId, string verb, string? pathRaw)
    {
        if (pathRaw is null || PipeConnections.CurrentRelayCaller.Value is null || !Path.IsPathRooted(pathRaw))
            return null;

        var libs = new List<(string Path, string? NormalizedPath)>();
        _ = await Marshal((Func<UIApplication, string>)(app =>
        {
            libs = LibraryRoots(app);
            return "";
        }));
        return FamilyCatalogService.IsInsideLibraries(libs, pathRaw)
            ? null
            : RefusalJson(FamilyDoorPlan.PathNotManagedOutsideLibrary(requestId, pathRaw, verb));
    }

    /// <summary>
    /// Returns the path to open, the root to scrub, and a refusal string when the relayed relative
    /// path cannot be used; at most one of path and refusal is non-null.
    /// </summary>
    private static (string? Path, string? Root, string? DefaultRootRefusal) ResolveProductFamilyPath(
        string requestId, string verb, string? pathRaw)
    {
        if (pathRaw is null || PipeConnections.CurrentRelayCaller.Value is null ||
            Path.IsPathRooted(pathRaw))
            return (pathRaw, null, null); // desktop door or an absolute path: unchanged.

        // Product door, relative path: the managed default root is the only place rooting starts.
        var root = FamilyDoorPlan.DefaultRoot();
        // Even on refusal the root is returned alongside, though callers return the refusal at
        // once and never scrub it.
        if (!FamilyDoorPlan.TryResolveManaged(root, pathRaw, out var rooted))
            return (null, root,
                RefusalJson(FamilyDoorPlan.PathNotManaged(requestId, pathRaw, field: "path", verb: verb)));
        // A rooted path that does not exist is refused here, so relayed relative paths never reach
        // Revit as missing files.
        if (!File.Exists(rooted))
            return (null, root,
                RefusalJson(FamilyDoorPlan.PathNotFound(requestId, pathRaw, verb: verb)));
        return (rooted, root, null);
    }

    /// <summary>
    /// Flex steps are parsed before any path work, so a malformed batch is refused whole without
    /// touching the file system or Revit.
    /// </summary>
    private static async Task<string> HandleFlexFamilyAsync(JsonNode node, string requestId)
    {
        var pathRaw = FlexString(node["path"]);
        var family = FlexString(node["family"]);

        // Per-item guard: ship the whole batch or none.
        var parsed = FamilyEditPlan.ParseFlexSteps(node);
        if (parsed.Failure is { } flexFailure)
            return RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "flex_family_param", flexFailure));
        var steps = parsed.Steps;
        var units = parsed.Units;

        var (path, root, resolveFail) =
            ResolveProductFamilyPath(requestId, "flex_family_param", pathRaw);
        if (resolveFail is not null) return resolveFail;
        var foreign = await RefuseRootedOutsideLibrariesAsync(requestId, "flex_family_param", pathRaw);
        if (foreign is not null) return foreign;

        var flexResult = await Marshal(app =>
        {
            using var _ = new FamilyEditService.RevitDialogGuard(app);
            using var lease = FamilyEditService.ResolveFamilyDoc(app, node, path, family);
            return Ok(requestId, "flex", FamilyEditService.FlexFamily(lease, steps, units));
        });
        return root is null ? flexResult : FamilyDoorPlan.ScrubRoot(flexResult, root);
    }

    private static async Task<string> HandleEditFamilyAsync(JsonNode node, string requestId)
    {
        // Relay callers go down the product-door pipeline; everything below is the desktop path,
        // which takes path and saveAs unrooted.
        if (PipeConnections.CurrentRelayCaller.Value is not null)
            return await HandleEditFamilyProductDoorAsync(node, requestId);

        var path = FlexString(node["path"]);
        var family = FlexString(node["family"]);
        // A save value that is present but not a boolean is an error; TryReadBool decides what an
        // absent one yields.
        if (!FamilyDoorPlan.TryReadBool(node["save"], out var save))
            return Error(requestId, "edit_family: 'save' must be true or false.");
        var saveAs = FlexString(node["saveAs"]);
        // Parse failures come back as a ready refusal string rather than an exception.
        var parsedDesktop = ParseEditOps(node, requestId);
        if (parsedDesktop.Refusal is not null)
            return parsedDesktop.Refusal;
        var ops = parsedDesktop.Ops!;

        return await EditFamilyCoreAsync(node, requestId, path, family, save, saveAs, ops, managedRoot: null);
    }

    private static async Task<string> HandleEditFamilyProductDoorAsync(JsonNode node, string requestId)
    {
        // Relay callers may not send an ops field; it is refused before any other validation.
        if (node["ops"] is not null)
            return RefusalJson(FamilyDoorPlan.ArgumentNotAllowed(requestId, "edit_family", "ops"));
        return await ProductFamilyWriteAsync(node, requestId, "edit_family", () => ParseEditOps(node, requestId));
    }

    /// <summary>
    /// Turns FamilyOpArgumentException into refusal JSON: a shape failure wins over a not-allowed
    /// argument, and an exception carrying neither is not caught and propagates.
    /// </summary>
    private static ParsedFamilyOps ParseEditOps(JsonNode node, string requestId)
    {
        try
        {
            return new ParsedFamilyOps(FamilyEditPlan.ParseOps(node), null);
        }
        catch (FamilyOpArgumentException typed) when (typed.Failure is { } failure)
        {
            return new ParsedFamilyOps(null, RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "edit_family", failure)));
        }
        catch (FamilyOpArgumentException notAllowed) when (notAllowed.NotAllowedArg is { } wireArg)
        {
            var reason = notAllowed.NotAllowedReason;
            return new ParsedFamilyOps(null, RefusalJson(reason is not null
                ? FamilyDoorPlan.ArgumentNotAllowedFor(requestId, "edit_family", wireArg, reason)
                : FamilyDoorPlan.ArgumentNotAllowed(requestId, "edit_family", wireArg)));
        }
    }

    private static async Task<string> HandleCreateSweepAsync(JsonNode node, string requestId)
    {
        // The local parser is passed as a delegate so ProductFamilyWriteAsync runs it only after
        // its path and save checks.
        if (PipeConnections.CurrentRelayCaller.Value is not null)
            return await ProductFamilyWriteAsync(node, requestId, "create_sweep", ParseCreateSweepOps);

        var path = FlexString(node["path"]);
        var family = FlexString(node["family"]);
        if (!FamilyDoorPlan.TryReadBool(node["save"], out var save))
            return Error(requestId, "create_sweep: 'save' must be true or false.");
        var saveAs = FlexString(node["saveAs"]);
        var parsed = ParseCreateSweepOps();
        if (parsed.Refusal is not null)
            return parsed.Refusal;

        return await EditFamilyCoreAsync(node, requestId, path, family, save, saveAs, parsed.Ops!, managedRoot: null);

        // Local function closing over node and requestId; it mirrors ParseEditOps but reads sweep
        // ops and names create_sweep in its refusals.
        ParsedFamilyOps ParseCreateSweepOps()
        {
            try
            {
                return new ParsedFamilyOps(FamilyEditPlan.ParseSweepOps(node), null);
            }
            catch (FamilyOpArgumentException typed) when (typed.Failure is { } failure)
            {
                return new ParsedFamilyOps(null, RefusalJson(FamilyDoorPlan.ArgumentShape(requestId, "create_sweep", failure)));
            }
            catch (FamilyOpArgumentException notAllowed) when (notAllowed.NotAllowedArg is { } wireArg)
            {
                var reason = notAllowed.NotAllowedReason;
                return new ParsedFamilyOps(null, RefusalJson(reason is not null
                    ? FamilyDoorPlan.ArgumentNotAllowedFor(requestId, "create_sweep", wireArg, reason)
                    : FamilyDoorPlan.ArgumentNotAllowed(requestId, "create_sweep", wireArg)));
            }
        }
    }

    // The product-door edit_family / create_sweep pipeline, shared by both verbs.
    //   Writable iff save (with a path) or saveAs; save together with saveAs → ARGUMENT_NOT_ALLOWED;
    //   neither → EDIT_NOT_PERSISTED.
    //   Ordering: path targeting precedes writability; the saveAs plan, the existence checks and the
    //   op parse follow; the family document itself is opened last, in the core.
    private static async Task<string> ProductFamilyWriteAsync(
        JsonNode node, string requestId, string verb,
        Func<ParsedFamilyOps> parse)
    {
        var pathRaw = FlexString(node["path"]);
        var family = FlexString(node["family"]);
        if (!FamilyDoorPlan.TryReadBool(node["save"], out var save))
            return Error(requestId, verb + ": 'save' must be true or false.");
        var saveAs = FlexString(node["saveAs"]);

        var defaultRoot = FamilyDoorPlan.DefaultRoot();
        string? target = null;
        // path and family are exclusive only when a path is given; a request with neither reaches
        // the core with a null target and null family.
        if (pathRaw is not null)
        {
            if (family is not null)
                return Error(requestId, "Pass 'path' OR 'family', not both.");
            // The raw path must resolve inside the managed default root; target then holds the
            // rooted path passed to the core.
            if (!FamilyDoorPlan.TryResolveManaged(defaultRoot, pathRaw, out var rooted))
                return RefusalJson(FamilyDoorPlan.PathNotManaged(
                    requestId, pathRaw, field: "path", verb: "edit_family"));
            target = rooted;
        }

        // For example save=true with saveAs refuses saveAs, save=true with no path refuses save,
        // save=false with no saveAs is EDIT_NOT_PERSISTED, and save=false with saveAs continues.
        if (save && saveAs is not null)
            return RefusalJson(FamilyDoorPlan.ArgumentNotAllowed(requestId, verb, "saveAs"));
        // Saving in place needs a managed path to write back to.
        if (save && pathRaw is null)
            return RefusalJson(FamilyDoorPlan.ArgumentNotAllowed(requestId, verb, "save"));
        if (!save && saveAs is null)
            return RefusalJson(FamilyDoorPlan.EditNotPersisted(requestId));

        // Resolve the wire saveAs name against the managed default root; NAME_INVALID is the
        // wire-safe reason, an OS exception string is never echoed.
        string? saveAsWire = null;
        string? saveAsTarget = null;
        if (saveAs is not null)
        {
            // The plan yields three outcomes: not managed, an invalid name with a reason, or a
            // target path plus the wire form reported back in refusals.
            var plan = FamilyDoorPlan.PlanSaveAs(defaultRoot, saveAs);
            if (plan.Verdict == FamilyDoorPlan.SaveAsVerdict.NotManaged)
                return RefusalJson(FamilyDoorPlan.PathNotManaged(
                    requestId, saveAs, field: "saveAs", verb: "edit_family"));
            if (plan.Verdict == FamilyDoorPlan.SaveAsVerdict.NameInvalid)
                return RefusalJson(FamilyDoorPlan.NameInvalid(
                    requestId, plan.Reason!, verb));
            saveAsTarget = plan.Target;
            saveAsWire = plan.Wire;
        }

        // Existence is checked only after writability, matching the ordering stated above.
        if (target is not null && !File.Exists(target))
            return RefusalJson(FamilyDoorPlan.PathNotFound(requestId, pathRaw!, verb: "edit_family"));
        // An existing saveAs target is refused rather than overwritten, and the refusal names the
        // wire form, not the rooted path.
        if (saveAsTarget is not null && File.Exists(saveAsTarget))
            return RefusalJson(FamilyDoorPlan.PathExists(requestId, saveAsWire, verb));

        // Op parsing comes last among the checks, after every path and persistence refusal.
        var parsed = parse();
        if (parsed.Refusal is not null)
            return parsed.Refusal;
        var ops = parsed.Ops!;

        // The core receives the rooted saveAs target instead of the wire name, and the whole
        // result is scrubbed of the default root whether or not a path was given.
        return FamilyDoorPlan.ScrubRoot(
            await EditFamilyCoreAsync(node, requestId, target, family, save, saveAsTarget, ops, managedRoot: defaultRoot),
            defaultRoot);
    }
}
