/*
 * Turns agent pipe commands into Revit work and JSON replies. It covers the handshake, document
 * lifecycle commands (open, open-and-activate, new, save as, close), level and type-option
 * queries, and element-set commands. Each handler reads and checks its arguments first and returns
 * an error reply early. It then passes a lambda to Marshal, which receives an app object and
 * returns the serialized reply. Changes go through WriteGate.CommitWrite with a confirm summary
 * and an apply delegate, while adopted or no-op outcomes go through WriteGate.WriteResult with
 * confirmOutcome "not_required". Path-taking commands call RefuseModelPath before marshalling, and
 * the Arg* readers and FlexString share the JSON-shape rules the handlers rely on.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Maps an agent command's <c>Action</c> to a Revit-marshalled call and serializes the
/// typed result. Returns the already-serialized JSON response body (a
/// <c>*_response</c> envelope carrying the request's <c>requestId</c>) ready to send back
/// over the pipe.
/// </summary>
internal static partial class PipeDispatcher
{
    /// <summary>
    /// Stores the declared identity on the current connection first, then handles an optional
    /// pairing key, then an optional autonomy request. The pairing branch reads the connection's
    /// label back through PipeConnections.Snapshot(), falling back to "conn #N" when no entry or
    /// label is found.
    /// </summary>
    static string HandleClientHello(JsonNode node, string requestId)
    {
        // A missing or non-object "client" gives null here, so every identity field becomes null
        // instead of throwing.
        var declared = node?["client"] as JsonObject;
        // Each field counts only if it is a JSON string and is cut to 80 chars. For example, a
        // 200-char label is stored as its first 80 characters.
        var identity = new ClientDeclaredIdentity(
            Trunc(AsString(declared?["kind"]), 80),
            Trunc(AsString(declared?["label"]), 80),
            Trunc(AsString(declared?["workspace"]), 80));
        // Id of the connection this request arrived on: the key for the identity, the presented
        // key, the pairing arm and any autonomy request.
        var connId = PipeConnections.Current.Value;
        PipeConnections.SetDeclaredIdentity(connId, identity);
        System.Diagnostics.Trace.TraceInformation(
            $"[Dralelor.Pipe] client_hello: kind={identity.Kind}, label={identity.Label}");
        // Without a clientKey no pairing is attempted. A presented key is stored on the connection
        // before matching, whether or not it matches.
        var presented = AsString(node?["clientKey"]);
        if (presented != null)
        {
            PipeConnections.SetPresentedKey(connId, presented);
            // Matches against every stored paired client. Only Paired arms the write gate, with
            // the matched entry. Unusable only logs a warning quoting the allowed length range,
            // and any other verdict does nothing here.
            var verdict = ClientPairing.TryMatch(presented, PairedClientStore.All(), out var matched);
            if (verdict == ClientPairing.MatchResult.Paired)
            {
                var info = PipeConnections.Snapshot().Find(c => c.ConnId == connId);
                WriteGate.ArmFromPairing(connId, info?.Label ?? $"conn #{connId}", matched!);
            }
            else if (verdict == ClientPairing.MatchResult.Unusable)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[Dralelor.Pipe] {identity.Label ?? "client"} presented an unusable pairing key " +
                    $"(needs {ClientPairing.MinKeyChars}-{ClientPairing.MaxKeyChars} chars, untrimmed).");
            }
        }
        // Optional autonomy request: recorded here (or refused while Off), never granted.
        // Unreadable value kinds count as "not requested".
        if (WriteGate.Current() == WriteMode.Off)
        {
            // While agent access is Off, a true autonomousRequested gets an explanatory reply, but
            // AutonomousRequests.Record is never called. Any other value falls through to the
            // plain reply.
            if (node?["autonomousRequested"] is JsonValue r0 && r0.TryGetValue<bool>(out bool asked) && asked)
                return Ok(requestId, "clientHello", "recorded",
                    new Dictionary<string, object?> { ["autonomousRequest"] = "agent_off",
                            ["autonomousRequestNote"] =
                                "Agent access is Off in Revit. Nothing was recorded; ask again after " +
                                "the user turns agent access back on from the Axolotl BIM ribbon." });
            return Ok(requestId, "clientHello", "recorded");
        }
        // Only a JSON boolean true counts as a request. For example, the string "true" fails
        // TryGetValue<bool> and falls through to the plain reply.
        if (node?["autonomousRequested"] is JsonValue r && r.TryGetValue<bool>(out bool wantAuto) && wantAuto)
        {
            // Record is told whether this connection already holds the grant. The verdict maps to
            // "already_held", "duplicate" or, for any other verdict, "pending".
            var verdict = AutonomousRequests.Record(connId, WriteGate.GrantHeldBy(connId));
            return Ok(requestId, "clientHello", "recorded", new Dictionary<string, object?>
            {
                ["autonomousRequest"] = verdict == AutonomousRequests.Verdict.AlreadyHeld ? "already_held"
                    : verdict == AutonomousRequests.Verdict.Duplicate ? "duplicate" : "pending",
                ["autonomousRequestNote"] =
                    "Recorded, not granted. A human must approve this client at the " +
                    "Axolotl BIM ribbon; poll `permission_mode` for the outcome. Writes confirm until then.",
            });
        }
        return Ok(requestId, "clientHello", "recorded");
    }

    /// <summary>
    /// Returns text only for a JSON string value; numbers, booleans, arrays, objects and null all
    /// give null. FlexString differs: it turns non-string scalars into their JSON text.
    /// </summary>
    static string? AsString(JsonNode? n) => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;

    /// <summary>
    /// Null passes through, and strings no longer than max are returned unchanged. Longer ones keep
    /// their first max chars; for example, max 80 and a 95-char input give 80 chars.
    /// </summary>
    static string? Trunc(string? s, int max = 80) => s != null && s.Length > max ? s[..max] : s;

    /// <summary>
    /// Resolves the target document from the request and builds its own "levels_response" envelope
    /// with JsonOpts, instead of going through Ok.
    /// </summary>
    static async Task<string> HandleQueryLevelsAsync(JsonNode node, string requestId)
        => await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node);
            var levels = ModelQueryService.GetLevels(doc);
            return JsonSerializer.Serialize(new
            {
                type = "levels_response",
                requestId,
                levels,
            }, JsonOpts);
        });

    // --- app / document domain ----------------------------------------------

    static async Task<string> HandleListDocumentsAsync(string requestId)
        => await Marshal(app => Ok(requestId, "documents", DocTargeting.ListDocuments(app)));

    /// <summary>
    /// Checks arguments in a fixed order before any Revit call: non-blank path, then .rvt
    /// extension, then rooted path, then the model-path boundary. Each failure returns its own
    /// error reply.
    /// </summary>
    static async Task<string> HandleOpenDocumentAsync(JsonNode node, string requestId)
    {
        string? path = FlexString(node["path"]);
        // An absent detachFromCentral means false. A value that is present but not a boolean makes
        // GetValue<bool> throw rather than fall back to the default.
        bool detach = node["detachFromCentral"]?.GetValue<bool>() ?? false;
        if (string.IsNullOrWhiteSpace(path))
            return Error(requestId, "open_document requires a 'path' to an .rvt file.", null);
        if (!DocumentLifecyclePolicy.IsRvtPath(path))
            return Error(requestId, $"'{path}' is not a Revit project file (.rvt).", null);
        // A relative path is refused even with a .rvt extension, e.g. "models\a.rvt".
        if (!Path.IsPathRooted(path))
            return Error(requestId, $"'path' must be an absolute path (got '{path}').", null);
        if (RefuseModelPath(requestId, "open_document", path) is { } offLimits) return offLimits;
        // A file that is already open is adopted, not reopened: the reply carries the
        // document's real state.
        return await Marshal(app =>
        {
            // A non-null result means the file is already open. It is described and returned
            // through WriteResult, skipping CommitWrite and its confirm dialog.
            if (DocumentLifecycleService.PreflightOpen(app, path, detach) is { } already)
            {
                var described = DocumentLifecycleService.DescribeAdopted(already);
                // Adopting an already-open document commits nothing.
                described["confirmOutcome"] = "not_required";
                return WriteGate.WriteResult(requestId, described);
            }
            string summary = $"Open '{Path.GetFileName(path)}' in the background" +
                (detach ? ", DETACHED from central" : "") + ". The document on screen does not change. Path: " + path;
            // doc is null because no existing document is targeted. The summary built above
            // becomes the confirm text, and one affected item is reported.
            return WriteGate.CommitWrite(doc: null, requestId,
                modalTitle: "Open document", summary: summary, undoName: "Dralelor: Open document",
                affectedCount: 1, kind: WriteKind.Benign,
                applyFn: () => DocumentLifecycleService.OpenDocument(app, path, detach),
                // The open changes no existing document, so there is no transaction to manage.
                manageTransaction: false);
        });
    }

    /// <summary>
    /// Uses the same argument checks as open_document. It then plans inside Marshal before the
    /// gate, so only the plain Open plan reaches CommitWrite.
    /// </summary>
    static async Task<string> HandleOpenAndActivateDocumentAsync(JsonNode node, string requestId)
    {
        string? path = FlexString(node["path"]);
        bool detach = node["detachFromCentral"]?.GetValue<bool>() ?? false;
        if (string.IsNullOrWhiteSpace(path))
            return Error(requestId, "open_and_activate_document requires a 'path' to an .rvt file.", null);
        if (!DocumentLifecyclePolicy.IsRvtPath(path))
            return Error(requestId, $"'{path}' is not a Revit project file (.rvt).", null);
        if (!Path.IsPathRooted(path))
            return Error(requestId, $"'path' must be an absolute path (got '{path}').", null);
        if (RefuseModelPath(requestId, "open_and_activate_document", path) is { } offLimits) return offLimits;
        return await Marshal(app =>
        {
            // Preflight outside the gate: the AlreadyActive no-op and every refusal answer
            // without a confirm dialog.
            var (plan, activeDoc) = DocumentLifecycleService.PlanOpenAndActivate(app, path, detach);
            // The idempotent shortcut applies only when the plan is AlreadyActive and a document
            // came back. Otherwise the plan falls through to the checks below.
            if (plan == DocumentLifecyclePolicy.OpenAndActivatePlan.AlreadyActive && activeDoc is not null)
            {
                var described = DocumentLifecycleService.DescribeAlreadyActive(app, activeDoc);
                described["confirmOutcome"] = "not_required"; // idempotent
                return WriteGate.WriteResult(requestId, described);
            }
            // The file is already open but not active. Instead of activating it, this returns a
            // structured refusal naming its title and a key derived from its PathName.
            if (plan == DocumentLifecyclePolicy.OpenAndActivatePlan.OpenInBackground && activeDoc is not null)
            {
                var newForeign = DocumentKey.For(activeDoc.PathName);
                return RefusalJson(PredicateRefusal.DocumentOpenInBackground(activeDoc.Title, newForeign)
                    .Payload(requestId));
            }
            // Every remaining plan other than Open becomes an error reply, with a message and code
            // chosen for that plan.
            if (plan != DocumentLifecyclePolicy.OpenAndActivatePlan.Open)
                return Error(requestId, DocumentLifecyclePolicy.OpenAndActivateRefusalMessage(plan, path, activeDoc?.Title),
                    DocumentLifecyclePolicy.OpenAndActivateRefusalCode(plan));
            string summary = $"Open '{Path.GetFileName(path)}' and make it the ACTIVE document" +
                (detach ? ", DETACHED from central" : "") + ". Writes aimed at the active document will target it. Path: " + path;
            // alreadyPreflighted is true because PlanOpenAndActivate ran just above in the same
            // marshalled call.
            return WriteGate.CommitWrite(doc: null, requestId,
                modalTitle: "Open and activate document", summary: summary, undoName: "Dralelor: Open and activate document",
                affectedCount: 1, kind: WriteKind.Benign,
                applyFn: () => DocumentLifecycleService.ApplyOpenAndActivate(app, path, detach, alreadyPreflighted: true),
                manageTransaction: false);
        });
    }

    /// <summary>
    /// The model-path boundary for door callers, checked BEFORE any doc resolution or
    /// confirm dialog: an agent with no business at a path gets a refusal.
    /// Trusted local callers pass through untouched.
    /// </summary>
    static string? RefuseModelPath(string requestId, string verb, string? path)
    {
        // A null relay caller skips the check entirely, even for a null path, so only relayed
        // requests are bounded.
        if (PipeConnections.CurrentRelayCaller.Value is null) return null; // trusted local caller
        // A string reason means the path is outside the bound. Any other result lets the command
        // go ahead.
        if (ModelPathBound.Refusal(path) is not string reason) return null;
        // Built as an error_response dictionary with code "path_not_managed" and passed to
        // RefusalJson, so the path and reason travel as extra fields that Error would not carry.
        return RefusalJson(new Dictionary<string, object?>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = $"{verb}: the path is not allowed on this door ({reason}).",
            ["code"] = "path_not_managed",
            ["path"] = path,
            ["reason"] = reason,
        });
    }

    /// <summary>
    /// Validates the saveAs destination and the path boundary before marshalling. The template is
    /// resolved only inside the marshalled call.
    /// </summary>
    static async Task<string> HandleNewDocumentAsync(JsonNode node, string requestId)
    {
        string? template = FlexString(node["template"]);
        string? saveAs = FlexString(node["saveAs"]);
        // The second argument says whether the destination already exists. A blank saveAs
        // short-circuits, so File.Exists is never called on it.
        var saveAsRefusal = DocumentLifecyclePolicy.ValidateNewDocument(saveAs, !string.IsNullOrWhiteSpace(saveAs) && File.Exists(saveAs));
        if (saveAsRefusal != DocumentLifecyclePolicy.SaveAsRefusal.None)
            return Error(requestId, DocumentLifecyclePolicy.SaveAsRefusalMessage(saveAsRefusal, saveAs, "new_document", "saveAs"), DocumentLifecyclePolicy.SaveAsRefusalCode(saveAsRefusal));
        // Only the saveAs destination is bounded here; the template argument is not passed to
        // RefuseModelPath.
        if (RefuseModelPath(requestId, "new_document", saveAs) is { } offLimits) return offLimits;
        return await Marshal(app =>
        {
            // The template argument may be null; it is handed to ResolveTemplate as-is, and the
            // resolved path's file name goes into the summary.
            var templatePath = DocumentLifecycleService.ResolveTemplate(app, template);
            string summary = $"Create a new project from template '{Path.GetFileName(templatePath)}' " +
                $"and save it to {saveAs}.";
            // No existing document is involved, so the confirm label names the new destination
            // file instead.
            return WriteGate.CommitWrite(doc: null, requestId,
                modalTitle: "New document", summary: summary, undoName: "Dralelor: New document",
                affectedCount: 1, kind: WriteKind.Benign, // the commit creates a NEW document; it touches no existing one
                targetDocLabel: $"{FamilyService.FileName(saveAs!)}  —  {saveAs} (new project file)",
                applyFn: () => DocumentLifecycleService.ApplyNewDocument(app, templatePath, saveAs!),
                manageTransaction: false);
        });
    }

    /// <summary>
    /// Checks the destination exactly as new_document does, then resolves the source project inside
    /// Marshal.
    /// </summary>
    static async Task<string> HandleSaveAsAsync(JsonNode node, string requestId)
    {
        // PROJECT targeting, deliberately: .rfa files go through edit_family's saveAs.
        string? path = FlexString(node["path"]);
        var saveAsRefusal = DocumentLifecyclePolicy.ValidateSaveAs(path, !string.IsNullOrWhiteSpace(path) && File.Exists(path));
        if (saveAsRefusal != DocumentLifecyclePolicy.SaveAsRefusal.None)
            return Error(requestId, DocumentLifecyclePolicy.SaveAsRefusalMessage(saveAsRefusal, path, "save_as", "path"), DocumentLifecyclePolicy.SaveAsRefusalCode(saveAsRefusal));
        if (RefuseModelPath(requestId, "save_as", path) is { } offLimits) return offLimits;
        return await Marshal(app =>
        {
            var doc = DocTargeting.ResolveDoc(app, node);
            // Family documents are refused by throwing inside the marshalled lambda rather than by
            // returning an error reply.
            if (doc.IsFamilyDocument)
                throw new InvalidOperationException(
                    "save_as targets a PROJECT document; this is a family. Use edit_family's saveAs for .rfa files.");
            // A never-saved document has an empty PathName, so the summary describes it in words
            // instead of showing a blank file name.
            string fromName = string.IsNullOrEmpty(doc.PathName) ? "a document that has never been saved"
                : Path.GetFileName(doc.PathName);
            string summary = $"Save '{fromName}' to {path}.";
            // Unlike the open and new handlers, the source document is passed here, while the
            // label names only the destination.
            return WriteGate.CommitWrite(doc, requestId,
                modalTitle: "Save as", summary: summary, undoName: "Dralelor: Save as",
                affectedCount: 1, kind: WriteKind.Benign,
                // Destination only: ResolveDoc already named the source above.
                targetDocLabel: $"{FamilyService.FileName(path!)}  —  {path}",
                applyFn: () => DocumentLifecycleService.ApplySaveAs(app, doc, path!),
                // Revit cannot save a document while a transaction is open in it.
                manageTransaction: false);
        });
    }

    /// <summary>
    /// Needs a path or a title to find the document. discardChanges defaults to false when absent.
    /// </summary>
    static async Task<string> HandleCloseDocumentAsync(JsonNode node, string requestId)
    {
        string? path = FlexString(node["path"]);
        string? title = FlexString(node["title"]);
        bool discard = node["discardChanges"]?.GetValue<bool>() ?? false;
        if (string.IsNullOrWhiteSpace(path) && string.IsNullOrWhiteSpace(title))
            return Error(requestId, "close_document requires 'path' or 'title' identifying the document to close.", null);
        return await Marshal(app =>
        {
            var doc = DocumentLifecycleService.FindDocToClose(app, path, title);
            // Closing the active doc needs SetActiveDocument, which the API cannot do.
            if (DocumentLifecycleService.IsActiveDoc(app, doc))
                return Error(requestId, $"'{doc.Title}' is the ACTIVE document and cannot be closed via the Revit API. " +
                    "Activate a different document in Revit first, or close it manually.", null);
            // IsModified is read before the close and also passed to ApplyClose.
            bool isModified = doc.IsModified;
            // Only a non-family detached document counts as a sandbox.
            bool detachedSandbox = !doc.IsFamilyDocument && doc.IsDetached;
            // Closing discards changes only when the document is modified and not a sandbox. A
            // modified detached project gives false and needs no flag. A modified attached project
            // gives true and needs discardChanges:true.
            bool discardsChanges = isModified && !detachedSandbox;
            if (discardsChanges && !discard)
                return Error(requestId, $"'{doc.Title}' reports unsaved changes. If you made edits, save it in Revit first " +
                    "(note: a version upgrade on open also counts as a change, even with no edits). " +
                    "Pass discardChanges:true to close WITHOUT saving (any unsaved changes are lost).", null);
            // Title and background label are captured now, because the apply delegate closes the
            // document.
            string docTitle = doc.Title;
            string? backgroundLabel = DocTargeting.BackgroundDocLabel(app, doc);
            string summary = discardsChanges
                ? $"Close '{docTitle}' and DISCARD its unsaved changes (they will be lost)."
                : detachedSandbox && isModified
                    // Only a DETACHED sandbox can hold unsaved state the UI does not show
                    // — its detach/upgrade. Naming it keeps the confirm honest about
                    // what will actually be discarded.
                    ? $"Close the detached sandbox '{docTitle}' (its detach/upgrade state is discarded — no user edits reach the central)."
                    : $"Close '{docTitle}'.";
            // Confirmation is forced, with the reason "unsaved_changes", only when real changes
            // would be lost.
            return WriteGate.CommitWrite(doc: null, requestId,
                modalTitle: "Close document", summary: summary, undoName: "Dralelor: Close document",
                affectedCount: 1, kind: WriteKind.Benign,
                applyFn: () => DocumentLifecycleService.ApplyClose(app, doc, isModified),
                forceConfirm: discardsChanges, "unsaved_changes",
                targetDocLabel: backgroundLabel, manageTransaction: false);
        });
    }

    /// <summary>
    /// Shape of each entry in the set_list reply: the set's handle and its element count.
    /// </summary>
    static Dictionary<string, object?> SetSummary(string handle, int count)
        => new() { ["handle"] = handle, ["count"] = count };

    // --- set command handlers --------------------------------------------

    internal static string? FlexString(JsonNode? n)
        => n is not JsonValue v ? null
            : v.TryGetValue<string>(out var s) ? s
            : v.ToJsonString();

    // Explicit-kind argument readers: absent/null stays "not supplied", and a value that
    // is present but the wrong JSON shape throws an ArgumentException naming the argument.
    internal static string? ArgString(JsonNode? n, string action, string name)
    {
        // An absent argument counts as not supplied. A JSON null inside an object is read as a
        // null node, so it is not supplied too.
        if (n is null) return null; // not supplied
        // A present non-string throws. For example, 5 gives "action 'name' must be a string (got a
        // number)."
        if (n is not JsonValue v || !v.TryGetValue<string>(out var s))
            throw ArgShape(action, name, "a string", n);
        return s;
    }

    internal static bool? ArgBool(JsonNode? n, string action, string name)
    {
        if (n is null) return null;
        // Only JSON true or false is accepted; a string "true" throws.
        if (n is not JsonValue v || !v.TryGetValue<bool>(out var b))
            throw ArgShape(action, name, "true or false", n);
        return b;
    }

    internal static int? ArgInt(JsonNode? n, string action, string name)
    {
        if (n is null) return null;
        // TryGetValue<int> fails for fractions or values outside the int range, e.g. 2.5, so those
        // throw as "a whole number".
        if (n is not JsonValue v || !v.TryGetValue<int>(out var i))
            throw ArgShape(action, name, "a whole number", n);
        return i;
    }

    internal static double ArgNumber(JsonNode? n, string action, string name)
    {
        // No null pass-through here: an absent argument throws with "got null", and the result is
        // never nullable.
        if (n is not JsonValue v || !v.TryGetValue<double>(out var d))
            throw ArgShape(action, name, "a number", n);
        return d;
    }

    /// <summary>
    /// Null stays null, while any present non-array, including a string or object, throws.
    /// </summary>
    internal static JsonArray? ArgArray(JsonNode? n, string action, string name)
        => n is null ? null
            : n as JsonArray ?? throw ArgShape(action, name, "an array", n);

    internal static JsonObject? ArgObject(JsonNode? n, string action, string name)
        => n is null ? null
            : n as JsonObject ?? throw ArgShape(action, name, "an object", n);

    /// <summary>An element-id list. Null stays null: each caller keeps its own presence rule
    /// (some require the list, `set_filter` treats absence as "filter the whole set").</summary>
    internal static List<string>? ArgStrings(JsonNode? n, string action, string name)
    {
        // Reuses ArgArray, so a non-array throws before any element is read.
        var a = ArgArray(n, action, name);
        if (a is null) return null;
        // Each element is read with an indexed name. A null element makes ArgString return null,
        // so the ?? throws; for example, ["a", null] reports 'ids[1]' must be a string (got null).
        return a.Select((e, i) => ArgString(e, action, $"{name}[{i}]")
            ?? throw ArgShape(action, $"{name}[{i}]", "a string", e)).ToList();
    }

    /// <summary>
    /// The message names the action, the argument and the expected shape, plus the actual kind from
    /// JsonKind.
    /// </summary>
    static ArgumentException ArgShape(string action, string name, string expected, JsonNode? got)
        => new($"{action} '{name}' must be {expected} (got {JsonKind(got)}).");

    /// <summary>
    /// Describes a node's kind for error messages only. A null node and a JSON null both read as
    /// "null".
    /// </summary>
    internal static string JsonKind(JsonNode? n) => n?.GetValueKind() switch
    {
        null => "null",
        JsonValueKind.Null => "null",
        JsonValueKind.String => "a string",
        JsonValueKind.Number => "a number",
        JsonValueKind.True or JsonValueKind.False => "a boolean",
        JsonValueKind.Array => "an array",
        JsonValueKind.Object => "an object",
        _ => "an unreadable value",
    };

    static List<BenchQueryService.QueryPredicate>? ParseWherePredicates(JsonNode node)
    {
        // An absent or empty where, or one that is not an array, gives null. Callers then see no
        // predicates rather than an error.
        if (node["where"] is not JsonArray wh || wh.Count == 0) return null;
        var preds = new List<BenchQueryService.QueryPredicate>();
        foreach (var w in wh) preds.Add(ParseWherePredicate(w));
        return preds;
    }

    /// <summary>
    /// One <c>where</c> predicate. <c>value</c> is either a flex scalar (string / number /
    /// bool) or a <c>{"value":N,"unit":U}</c> measure for a range predicate.
    /// </summary>
    internal static BenchQueryService.QueryPredicate ParseWherePredicate(JsonNode? w)
    {
        // A predicate needs a string parameter. A missing predicate or parameter throws this
        // message, while a non-string parameter makes GetValue<string> throw.
        if (w?["parameter"]?.GetValue<string>() is not { } p)
            throw new ArgumentException("each 'where' predicate needs a 'parameter'.");
        string param = p;
        // op defaults to "eq" and is not checked against known operators here.
        string op = w["op"]?.GetValue<string>() ?? "eq";
        // A non-object value becomes a flex scalar. For example, 3 becomes "3" and true becomes
        // "true", while an absent value gives a null scalar and no measure.
        if (w["value"] is not JsonObject m)
            return new BenchQueryService.QueryPredicate(param, op,
                FlexString(w["value"]), null);

        // A measure is EXACTLY {"value": <number>, "unit": <string>} and nothing else:
        // a bare number states no unit, and no unit is invented for it.
        if (m.Count == 2
            && m["value"] is JsonValue vv && vv.TryGetValue<double>(out double v)
            && m["unit"] is JsonValue uu && uu.TryGetValue<string>(out string? unit) && !string.IsNullOrEmpty(unit))
            return new BenchQueryService.QueryPredicate(param, op, null,
                new BenchQueryService.Measure(v, unit));
        throw new ArgumentException(
            $"Predicate on '{param}': an object 'value' must be exactly " +
            "{\"value\": <number>, \"unit\": <string>}.");
    }

    /// <summary>
    /// category is required. The optional arguments are read before marshalling and passed to the
    /// scope as-is, null included, despite the ! marks.
    /// </summary>
    static async Task<string> HandleSetCreateAsync(JsonNode node, string requestId)
    {
        string category = node["category"]?.GetValue<string>()
            ?? throw new ArgumentException("set_create requires 'category'");
        var filterParam = node["filterParam"]?.GetValue<string>();
        string? filterEquals = FlexString(node["filterEquals"]);
        bool filterEmpty = node["filterEmpty"]?.GetValue<bool>() ?? false;
        // null when no usable where array was given, as ParseWherePredicates returns.
        var predicates = ParseWherePredicates(node);
        var name = node["name"]?.GetValue<string>();
        // The scope also receives the raw node, which it can use to target a document inside the
        // marshalled call.
        return await Marshal(app => new SaveQuerySetScope
        {
            node = node, category = category, filterParam = filterParam!, filterEquals = filterEquals!,
            filterEmpty = filterEmpty, predicates = predicates!, name = name!, requestId = requestId,
        }.Run(app));
    }

    static async Task<string> HandleSetFromSelectionAsync(JsonNode node, string requestId)
    {
        // Only the optional name is read here; the elements come from the scope run inside the
        // marshalled call.
        var name = node["name"]?.GetValue<string>();
        return await Marshal(app => new SaveSelectionSetScope { node = node, name = name!, requestId = requestId }.Run(app));
    }

    static async Task<string> HandleSetCombineAsync(JsonNode node, string requestId)
    {
        // op is required but not checked against union, intersect or subtract here; it is passed
        // on as text.
        string op = node["op"]?.GetValue<string>()
            ?? throw new ArgumentException("set_combine requires 'op' (union|intersect|subtract)");
        string a = node["a"]?.GetValue<string>() ?? throw new ArgumentException("set_combine requires 'a'");
        string b = node["b"]?.GetValue<string>() ?? throw new ArgumentException("set_combine requires 'b'");
        var name = node["name"]?.GetValue<string>();
        return await Marshal(app => new CombineSetsScope
        {
            node = node, handleA = a, handleB = b, op = op, name = name!, requestId = requestId,
        }.Run(app));
    }

    static async Task<string> HandleSetFilterAsync(JsonNode node, string requestId)
    {
        // The source set's handle is required. The filter arguments are read just as set_create
        // reads them.
        string srcHandle = node["handle"]?.GetValue<string>()
            ?? throw new ArgumentException("set_filter requires 'handle'");
        var filterParam = node["filterParam"]?.GetValue<string>();
        string? filterEquals = FlexString(node["filterEquals"]);
        bool filterEmpty = node["filterEmpty"]?.GetValue<bool>() ?? false;
        var predicates = ParseWherePredicates(node);
        var name = node["name"]?.GetValue<string>();
        return await Marshal(app => new FilterSetScope
        {
            node = node, srcHandle = srcHandle, filterParam = filterParam!, filterEquals = filterEquals!,
            filterEmpty = filterEmpty, predicates = predicates!, name = name!, requestId = requestId,
        }.Run(app));
    }

    static async Task<string> HandleSetListAsync(JsonNode node, string requestId)
        => await Marshal(app =>
        {
            // Lists the sets of the resolved document, each reduced to its handle and count
            // through SetSummary.
            var sets = ElementSetStore.List(DocTargeting.ResolveDoc(app, node)).Select(s => SetSummary(s.Handle, s.Count)).ToList();
            return Ok(requestId, "sets", sets);
        });

    static async Task<string> HandleSetInspectAsync(JsonNode node, string requestId)
    {
        string handle = node["handle"]?.GetValue<string>()
            ?? throw new ArgumentException("set_inspect requires 'handle'");
        // Negative offsets become 0. The limit defaults to 50 and is clamped to 1..500; for
        // example, 0 becomes 1 and 1000 becomes 500.
        int offset = Math.Max(node["offset"]?.GetValue<int>() ?? 0, 0);
        int limit = Math.Clamp(node["limit"]?.GetValue<int>() ?? 50, 1, 500);
        // A fields value that is not an array is ignored, giving null. Each array element is read
        // with GetValue<string>.
        var fields = node["fields"] is JsonArray fa ? fa.Select(n => n!.GetValue<string>()).ToList() : null;
        return await Marshal(app => new InspectSetScope
        {
            node = node, handle = handle, offset = offset, limit = limit, fields = fields!, requestId = requestId,
        }.Run(app));
    }

    static async Task<string> HandleSetDeleteAsync(JsonNode node, string requestId)
    {
        // The handle is required; nothing else is read before marshalling.
        string handle = node["handle"]?.GetValue<string>()
            ?? throw new ArgumentException("set_delete requires 'handle'");
        return await Marshal(app => new DeleteSetScope { node = node, handle = handle, requestId = requestId }.Run(app));
    }

    static async Task<string> HandleListTypeOptionsAsync(JsonNode node, string requestId)
        => await Marshal(app =>
        {
            // Resolves the document, element ids and scope from the request. The scope is added to
            // the type-option data, so the reply states what was targeted.
            var t = WriteTargets.Resolve(app, node);
            var data = BenchTypeService.ListTypeOptions(t.Doc, t.Ids);
            data["scope"] = t.Scope;
            return Ok(requestId, "typeOptions", data);
        });
}
