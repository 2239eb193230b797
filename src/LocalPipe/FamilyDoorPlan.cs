using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pure decisions behind the family door: the managed root, family name validation, temp-XML
/// deletion, and the refusal shapes.
/// </summary>
internal static partial class FamilyDoorPlan
{
    /// <summary>The folder under the system temp dir that holds load_family's PartAtom export.</summary>
    internal const string PartAtomTempFolder = "dralelor-partatom";

    /// <summary>
    /// This one value sets the file mapping, the accepted saveAs prefix and the refusal texts, so
    /// renaming it changes which caller paths are accepted.
    /// </summary>
    internal const string FamiliesFolder = "Families";

    /// <summary>The longest family name accepted, without its .rfa extension.</summary>
    internal const int MaxNameLength = 100;

    /// <summary>
    /// These reason strings are read by callers as a contract, unlike the prose messages, so
    /// renaming any of them breaks callers.
    /// </summary>
    internal const string ReasonEmpty = "empty";
    internal const string ReasonSeparator = "separator";
    internal const string ReasonIllegalChar = "illegal_char";
    internal const string ReasonReserved = "reserved";
    internal const string ReasonExtension = "extension";
    internal const string ReasonTrailingDot = "trailing_dot";
    internal const string ReasonTooLong = "too_long";

    // Characters refused in a family name, besides control characters.
    private const string IllegalChars = ":*?\"<>|";

    // Why a family file could not be opened; the message is prose, the reason is the classification.
    internal const string ReasonOpenFailed = "open_failed";
    internal const string ReasonIoError = "io_error";
    internal const string ReasonRevitException = "revit_exception";

    // A rooted path that lies outside every family library root configured in Revit.
    internal const string ReasonOutsideLibraryRoots = "outside_library_roots";

    /// <summary>
    /// The reply as the door hands it on: a relayed reply carries no temp XML path.
    /// </summary>
    internal static Dictionary<string, object?> ForDoor(Dictionary<string, object?> reply, bool relayed)
    {
        // This removes the key from the caller's own dictionary. TempXmlToDelete must read xmlPath
        // from the same reply before this runs, or it finds no path and nothing is deleted.
        if (relayed)
        {
            reply.Remove("xmlPath");
        }

        return reply;
    }

    /// <summary>
    /// The PartAtom temp XML to delete, or null. Only a relayed reply's path qualifies, and only
    /// when it is an .xml file under this process's dralelor-partatom temp folder.
    /// </summary>
    /// <remarks>
    /// Both folders are resolved (Path.GetFullPath) before the containment test: GetTempPath need
    /// not be absolute, and an unresolved path turns the test into a relative match the reply could trick.
    /// </remarks>
    internal static string? TempXmlToDelete(Dictionary<string, object?> reply, bool relayed)
    {
        if (!relayed || reply.GetValueOrDefault("xmlPath") is not string path)
        {
            return null;
        }

        try
        {
            // The appended separator keeps the folder itself and any sibling sharing its prefix,
            // such as "dralelor-partatom2", from passing the StartsWith test.
            var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), PartAtomTempFolder)) + Path.DirectorySeparatorChar;
            // GetFullPath collapses "..", so "...\dralelor-partatom\..\x.xml" resolves outside the
            // folder and is refused.
            var resolved = Path.GetFullPath(path);
            return resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetExtension(resolved), ".xml", StringComparison.OrdinalIgnoreCase) ? resolved : null;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes the PartAtom temp XML. A file that is already gone, locked, or not writable does
    /// not fail the reply; any other error propagates.
    /// </summary>
    internal static void TryDeleteTempXml(string? file)
    {
        if (file is null)
        {
            return;
        }

        try
        {
            // File.Delete does not throw for a missing file. A missing directory raises
            // DirectoryNotFoundException, an IOException, so it is swallowed too.
            File.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The local family store: ApplicationData\Dralelor.</summary>
    internal static string DefaultRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dralelor");

    /// <summary>
    /// Why a family name is unusable, or null if it is usable.
    /// </summary>
    internal static string? NameProblem(string name)
    {
        // A name of only spaces reports empty, not trailing_dot.
        if (string.IsNullOrWhiteSpace(name))
        {
            return ReasonEmpty;
        }

        if (name.Contains('/') || name.Contains('\\'))
        {
            return ReasonSeparator;
        }

        // Code points 0 to 31 are the control characters.
        if (name.Any(c => c <= 31 || IllegalChars.Contains(c)))
        {
            return ReasonIllegalChar;
        }

        // Only the part before the first dot is tested, so "CON.backup" and "nul.x" are refused as
        // reserved, as the file system treats them as devices.
        var device = name.Contains('.') ? name[..name.IndexOf('.')] : name;
        if (ReservedDeviceName.IsMatch(device))
        {
            return ReasonReserved;
        }

        // The first failing check decides the reason. "NUL.rfa" reports reserved, and a
        // 150-character name with a slash reports separator, because length is tested last.
        if (name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
        {
            return ReasonExtension;
        }

        // The file system treats a trailing dot/space as "normalize and retry"; never worth allowing.
        if (name.EndsWith('.') || name.EndsWith(' '))
        {
            return ReasonTrailingDot;
        }

        // The limit excludes ".rfa", since a name carrying the extension was already refused.
        if (name.Length > MaxNameLength)
        {
            return ReasonTooLong;
        }

        return null;
    }

    /// <summary>The one mapping from a family name to its file under the managed root.</summary>
    internal static string FamilyFile(string root, string name) =>
        Path.Combine(root, FamiliesFolder, name + ".rfa");

    /// <summary>As relative to the managed root for a reply, always /-separated whatever the OS separator.</summary>
    internal static string ToWirePath(string root, string fullPath) =>
        Path.GetRelativePath(root, fullPath).Replace('\\', '/');

    /// <summary>
    /// The install's template folder for a Revit language, or null when the language has none.
    /// The English variants are split by the document's unit system.
    /// </summary>
    internal static string? TemplateLanguageFolder(string? revitLanguage, bool? documentIsMetric) => revitLanguage switch
    {
        "English_USA" => documentIsMetric == true ? "English" : "English-Imperial",
        "English_GB" => documentIsMetric == false ? "English-Imperial" : "English",
        "German" => "German",
        "Spanish" => "Spanish",
        "French" => "French",
        "Italian" => "Italian",
        "Chinese_Simplified" => "Chinese",
        "Chinese_Traditional" => "Traditional Chinese",
        "Japanese" => "Japanese",
        "Korean" => "Korean",
        "Russian" => "Russian",
        "Czech" => "Czech",
        "Polish" => "Polish",
        "Brazilian_Portuguese" => "Portuguese",
        _ => null
    };

    /// <summary>
    /// Detail entries are written after the base keys, so one named "code", "message", "type" or
    /// "requestId" would overwrite it. Callers keep them distinct.
    /// </summary>
    private static Dictionary<string, object?> Refusal(
        string? requestId, string code, string message, params (string Key, object? Value)[] detail)
    {
        var reply = new Dictionary<string, object?>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = message,
            ["code"] = code
        };
        foreach (var (key, value) in detail)
        {
            reply[key] = value;
        }

        return reply;
    }

    /// <summary>The target verdict again: the active document changed in the gap.</summary>
    internal static Dictionary<string, object?> DocumentChanged(string? requestId, DocumentTargetPlan.Mismatch m)
    {
        var reply = Refusal(
            requestId, "document_changed", DocumentTargetPlan.Message(m),
            ("expectedDocumentKey", m.ExpectedKey),
            ("resolvedTitle", m.ResolvedTitle));
        // Optional keys are added only when non-null, so a caller sees an absent key rather than a
        // null value.
        if (m.ActiveKey is not null)
        {
            reply["resolvedDocumentKey"] = m.ActiveKey;
        }

        if (m.ExpectedTitle is not null)
        {
            reply["expectedTitle"] = m.ExpectedTitle;
        }

        return reply;
    }

    /// <summary>
    /// The origin guard, caller not paired: no origin is readable, so the door refuses before any
    /// document is touched.
    /// </summary>
    internal static Dictionary<string, object?> NoActiveProjectPairing(string? requestId) =>
        Refusal(
            requestId, "no_active_project_pairing",
            "preflight_update_targets: this plugin is not connected to a Axolotl BIM organization, so no origin "
            + "can be read. Connect from the Axolotl BIM ribbon.");

    /// <summary>
    /// The origin guard: a document paired to another organization is refused rather than written.
    /// </summary>
    internal static Dictionary<string, object?> OriginRefused(string? requestId, OriginRule.Decision decision) =>
        Refusal(
            requestId, "no_active_project_pairing",
            decision.RefusalMessage
            ?? "the target document is paired to a different Axolotl BIM organization than this connection, so it is not "
            + "this connection's to write; nothing was changed.");

    /// <summary>
    /// The reason a family file could not be opened.
    /// </summary>
    internal static string UnreadableReason(Exception ex) => ex switch
    {
        IOException => ReasonIoError,
        Autodesk.Revit.Exceptions.ApplicationException => ReasonRevitException,
        _ => ReasonOpenFailed
    };

    internal static Dictionary<string, object?> FamilyUnreadable(
        string? requestId, string? path, string? family, string reason, string message)
    {
        var reply = Refusal(requestId, "family_unreadable", message, ("reason", reason));
        if (path is not null)
        {
            reply["path"] = path;
        }

        if (family is not null)
        {
            reply["family"] = family;
        }

        // This is always present and always false, since every path here refuses before the model
        // is written.
        reply["modelChanged"] = false;
        return reply;
    }

    /// <summary>
    /// The guid is not in the plugin's bundled shared parameter file.
    /// </summary>
    internal static Dictionary<string, object?> SharedParamUnknown(string? requestId, string guid) =>
        Refusal(
            requestId, "shared_param_unknown",
            $"edit_family: no shared parameter with GUID '{guid}' is in the plugin's bundled DRALELOR_SharedParams.txt. "
            + "Nothing was changed.",
            ("guid", guid));

    /// <summary>
    /// The guid is bundled under another name.
    /// </summary>
    internal static Dictionary<string, object?> SharedParamNameMismatch(
        string? requestId, string guid, string name, string definitionName) =>
        Refusal(
            requestId, "shared_param_name_mismatch",
            $"edit_family: the bundled definition for GUID '{guid}' is named '{definitionName}', not '{name}'. "
            + "Nothing was changed.",
            ("guid", guid), ("name", name), ("definitionName", definitionName));

    /// <summary>Local-path wrapping of the shared ParameterPlan.ExistsPayload; the family door answers no choice set.</summary>
    internal static Dictionary<string, object?> FamilyParameterExists(
        string? requestId, string name, string existingKind, long existingId, string guid) =>
        ParameterPlan.ExistsPayload(requestId, name, existingKind, existingId, guid, mismatch: null);

    /// <summary>
    /// Reads an args member as a bool: a raw JSON bool, or the strings "true"/"false". An absent
    /// member reads as false; anything else is not a bool.
    /// </summary>
    internal static bool TryReadBool(JsonNode? node, out bool value)
    {
        // The out value is set first so every false return leaves it defined.
        value = false;
        if (node is null)
        {
            // An absent member reads as false and succeeds. A JSON null literal is held as a null
            // node, so it also lands here.
            return true;
        }

        if (node is JsonValue raw)
        {
            if (raw.TryGetValue(out bool direct))
            {
                value = direct;
                return true;
            }

            // bool.TryParse ignores case and surrounding whitespace, so "True" and " false " are
            // accepted. "1" and "0" are not, and return false.
            if (raw.TryGetValue(out string? text) && bool.TryParse(text, out var parsed))
            {
                value = parsed;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An argument this door cannot satisfy. The reason string is the caller's contract; messages
    /// are prose and change freely.
    /// </summary>
    internal static Dictionary<string, object?> ArgumentNotAllowed(string? requestId, string verb, string arg) =>
        Refusal(
            requestId, "argument_not_allowed",
            arg == "save"
                ? $"{verb}: 'save' needs a family opened by 'path'; a family taken from a loaded document has no file of its own."
                : $"{verb}: '{arg}' is not allowed on this door.",
            ("arg", arg));

    /// <summary>
    /// A flex arg of the wrong shape, refused naming what the caller should send.
    /// </summary>
    internal static Dictionary<string, object?> ArgumentShape(string? requestId, string verb, FamilyEditPlan.FlexArgFailure f)
    {
        var reply = Refusal(requestId, "argument_shape", $"{verb}: {f.Message}", ("field", f.Field), ("reason", f.Reason));
        if (f.Limit is { } limit)
        {
            reply["limit"] = limit;
        }

        if (f.Count is { } count)
        {
            reply["count"] = count;
        }

        if (f.ValidUnits is { } units)
        {
            reply["validUnits"] = units;
        }

        if (f.Expected is { } expected)
        {
            reply["expected"] = expected;
        }

        return reply;
    }

    /// <summary>
    /// A face the host does not offer (within 1 ft of its plane) is refused with what it does
    /// offer, never recovered by guessing.
    /// </summary>
    internal static Dictionary<string, object?> FaceUnresolved(
        string? requestId, string verb, long hostId, object? requested, IReadOnlyList<object> available, int facesSkippedDepth = 0)
    {
        var reply = Refusal(
            requestId, "face_unresolved",
            verb + ": the host does not offer that face (or the point is more than 1 ft off its plane); 'available' lists what it does offer."
            + (facesSkippedDepth > 0
                ? $" {facesSkippedDepth} more planar face(s) lie in families nested too deep to offer ('facesSkippedDepth')."
                : ""),
            ("hostId", hostId), ("requested", requested), ("available", available));
        // This key appears exactly when the message mentions it, because both are gated on a
        // positive count.
        if (facesSkippedDepth > 0)
        {
            reply["facesSkippedDepth"] = facesSkippedDepth;
        }

        return reply;
    }

    /// <summary>
    /// A family kind the chosen placement arm cannot place.
    /// </summary>
    internal static Dictionary<string, object?> FamilyPlacementUnsupported(
        string? requestId, string verb, string kind, string arm, string? hint = null) =>
        Refusal(
            requestId, "family_placement_unsupported",
            $"{verb}: a {kind} family cannot be placed by the '{arm}' arm." + (hint is null ? "" : " " + hint),
            ("kind", kind), ("arm", arm));

    /// <summary>
    /// A host whose category the chosen arm does not accept.
    /// </summary>
    internal static Dictionary<string, object?> HostUnsupported(
        string? requestId, string verb, long hostId, string category, string arm, IReadOnlyList<string> accepted) =>
        Refusal(
            requestId, "host_unsupported",
            $"{verb}: a {category} host cannot take a curtain system by face; the '{arm}' arm takes {string.Join(", ", accepted)}.",
            ("hostId", hostId), ("category", category), ("arm", arm), ("accepted", accepted));

    /// <summary>
    /// create_sweep's gate: a sweep path whose segments do not join end to start, in order.
    /// </summary>
    internal static Dictionary<string, object?> PathNotContinuous(
        string? requestId, int index, double gapFt, string source) =>
        Refusal(
            requestId, "path_not_continuous",
            $"create_sweep: the sweep path is not continuous: segment {index} does not meet segment {index + 1} "
            + $"(gap {Math.Round(gapFt, 4)} ft). Segments must join end to start within 1/32 in, in order.",
            ("index", index), ("gapFt", Math.Round(gapFt, 6)), ("source", source));

    /// <summary>
    /// The family has no reference plane of the requested name to sketch on.
    /// </summary>
    internal static Dictionary<string, object?> ReferencePlaneNotFound(string? requestId, string name) =>
        Refusal(
            requestId, "reference_plane_not_found",
            $"edit_family: this family has no '{name}' reference plane to sketch an extrusion on "
            + "(a Profile, annotation or tag template holds no model geometry). Nothing was changed.",
            ("name", name));

    /// <summary>
    /// A name not usable as a family name.
    /// </summary>
    internal static Dictionary<string, object?> NameInvalid(string? requestId, string reason, string verb = "new_family") =>
        Refusal(
            requestId, "name_invalid",
            verb == "new_family"
                ? "new_family: 'name' is not usable as a family file name (" + reason + ")."
                : $"{verb}: 'saveAs' must be exactly {FamiliesFolder}/<name>.rfa, and the name is not usable ("
                  + reason + ").",
            ("reason", reason));

    /// <summary>
    /// A named starting template not among the installed ones; the reply names what would have
    /// worked, and the language folder when one was listed.
    /// </summary>
    internal static Dictionary<string, object?> TemplateNotFound(
        string? requestId, string template, IReadOnlyList<string> available, string? folder = null, int otherFolders = 0) =>
        Refusal(
            requestId, "template_not_found",
            folder is null
                ? $"new_family: no family template named '{template}'. Available: {string.Join(", ", available)}."
                : $"new_family: no family template named '{template}'. Available in '{folder}', the folder for this "
                  + $"document's language ({otherFolders} other language folder(s) not listed; any installed template "
                  + $"name is accepted): {string.Join(", ", available)}.",
            ("available", available));

    /// <summary>
    /// The target family file already exists.
    /// </summary>
    internal static Dictionary<string, object?> PathExists(string? requestId, string wirePath, string verb = "new_family") =>
        Refusal(
            requestId, "path_exists",
            verb + ": '" + wirePath + "' already exists; nothing was written. Pick another name, or load_family the existing one.",
            ("path", wirePath));

    /// <summary>
    /// A caller path that is not relative to the managed family folder or escapes it.
    /// </summary>
    internal static Dictionary<string, object?> PathNotManaged(string? requestId, string callerPath, string @field = "path", string verb = "edit_family") =>
        Refusal(
            requestId, "path_not_managed",
            verb + ": '" + @field + "' must be relative to the managed family folder and stay inside it.",
            ("path", callerPath));

    /// <summary>
    /// edit_family with nothing carrying the edit back; refused rather than edit a throwaway copy.
    /// </summary>
    internal static Dictionary<string, object?> EditNotPersisted(string? requestId) =>
        Refusal(
            requestId, "edit_not_persisted",
            "edit_family: an edit must persist. Pass 'save': true to write back the file opened by 'path', or "
            + $"'saveAs': '{FamiliesFolder}/<name>.rfa' for a copy. Without either the edit would have no effect.");

    /// <summary>
    /// A new family loads only from the managed family folder, never from a rooted path.
    /// </summary>
    internal static Dictionary<string, object?> PathNotManagedRooted(string? requestId, string callerPath, string verb = "load_family") =>
        Refusal(
            requestId, "path_not_managed", verb + ": a new family loads only from "
                + FamiliesFolder + "/<name>.rfa under the managed family folder, not from a rooted path.",
            ("path", callerPath), ("reason", "rooted"));

    /// <summary>
    /// A rooted path inside none of the family library roots configured in Revit.
    /// </summary>
    internal static Dictionary<string, object?> PathNotManagedOutsideLibrary(
        string? requestId, string callerPath, string verb, int? rootIndex = null)
    {
        var reply = Refusal(
            requestId, "path_not_managed", verb + ": the path is not inside a family library root configured in Revit.",
            ("path", callerPath));
        if (rootIndex is { } index)
        {
            reply["rootIndex"] = index;
        }

        // This is set after rootIndex, so reason is present whether or not an index was given.
        reply["reason"] = ReasonOutsideLibraryRoots;
        return reply;
    }

    /// <summary>
    /// No family file exists at the caller's path.
    /// </summary>
    internal static Dictionary<string, object?> PathNotFound(string? requestId, string callerPath, string verb = "edit_family") =>
        Refusal(
            requestId, "path_not_found", verb + ": no family file at '" + callerPath + "'.",
            ("path", callerPath));

    /// <summary>
    /// The pattern is anchored, so "CONSOLE" and "COM0" pass while "com1" and "Lpt9" do not.
    /// </summary>
    private static readonly Regex ReservedDeviceName =
        new("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex DrivePrefix = new("^[A-Za-z]:", RegexOptions.Compiled);

    /// <summary>
    /// The starting templates available: a name-to-file table built once per list.
    /// </summary>
    /// <remarks>
    /// Reported basenames are what the caller sends back as <c>args.template</c>. When file stems
    /// collide case-insensitively, the first path in sorted order wins.
    /// </remarks>
    internal sealed record TemplateIndex(IReadOnlyList<string> Names, IReadOnlyDictionary<string, string> Files)
    {
        /// <summary>A starting template file's basename is the name a caller sends back as 'args.template'.</summary>
        internal static TemplateIndex Build(IEnumerable<string> templateFiles)
        {
            var first = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Sorting before TryAdd makes the winner of a case-insensitive stem collision
            // deterministic, since the first path in order keeps the key.
            foreach (var file in templateFiles.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var key = Path.GetFileNameWithoutExtension(file);
                // A file named only by its extension, such as ".rft", has an empty stem and is
                // skipped.
                if (key.Length > 0)
                {
                    first.TryAdd(key, file);
                }
            }

            return new TemplateIndex(
                first.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                first);
        }

        /// <summary>The file for a reported name, or null when this install has no such template.</summary>
        internal string? Find(string? name) => name is not null && Files.TryGetValue(name.Trim(), out var file) ? file : null;
    }

    /// <summary>
    /// The starting templates listed for a document: those in the install's folder for the
    /// document's language, with how many other language folders were found; otherwise every
    /// template name and no folder.
    /// </summary>
    internal sealed record TemplateListing(IReadOnlyList<string> Names, string? Folder, int OtherFolders)
    {
        /// <summary>The first folder below the template root that holds a file, or null when it lies outside the root or directly in it.</summary>
        private static string? TopFolder(string root, string file)
        {
            // GetRelativePath returns a path starting with ".." for a file above the root, and the
            // file's own rooted path when there is no common root, such as another drive. Neither
            // has a top folder.
            var relativePath = Path.GetRelativePath(root, file).Replace('\\', '/');
            if (relativePath.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relativePath))
            {
                return null;
            }

            var separator = relativePath.IndexOf('/');
            // With root T, the file T\English\Metric.rft gives "English". A file directly in T has
            // no '/' and gives null.
            return separator > 0 ? relativePath[..separator] : null;
        }

        /// <summary>The listing for a document: the language folder's names when that folder exists, else all names.</summary>
        internal static TemplateListing ForLanguage(
            IReadOnlyList<string> templateFiles, string? root, string? folder)
        {
            // The full list is built first because it is the answer whenever no language folder
            // applies.
            var all = TemplateIndex.Build(templateFiles).Names;
            if (folder is null || string.IsNullOrEmpty(root))
            {
                return new TemplateListing(all, Folder: null, OtherFolders: 0);
            }

            var groups = templateFiles
                .Select(f => (Folder: TopFolder(root, f), Name: Path.GetFileNameWithoutExtension(f)))
                .Where(x => x.Folder is not null && x.Name.Length > 0)
                .GroupBy(x => x.Folder!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Name).ToList(), StringComparer.OrdinalIgnoreCase);
            // The matched folder is one of the groups, so with three language folders OtherFolders
            // is 2. Stems are deduplicated because subfolders of one language folder can repeat a
            // name.
            return groups.TryGetValue(folder, out var names)
                ? new TemplateListing(
                    names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                    folder, groups.Count - 1)
                : new TemplateListing(all, Folder: null, OtherFolders: 0);
        }
    }

    /// <summary>
    /// saveAs's verdict, the family file it targets and its wire path, or the name problem.
    /// </summary>
    internal readonly record struct SaveAsPlan(SaveAsVerdict Verdict, string Target, string Wire, string? Reason);

    internal enum SaveAsVerdict
    {
        Ok,
        NotManaged,
        NameInvalid
    }

    /// <summary>
    /// saveAs's family target and wire reply, or why there is none. Only a root-relative name of
    /// exactly 'Families/&lt;name&gt;.rfa' is accepted.
    /// </summary>
    internal static SaveAsPlan PlanSaveAs(string root, string raw)
    {
        // Target and Wire stay empty unless the verdict is Ok.
        var plan = new SaveAsPlan(SaveAsVerdict.NotManaged, "", "", null);
        // Only the verdict of this check is used. The target is rebuilt from the name through
        // FamilyFile so the written file and the reply follow one mapping.
        if (!TryResolveManaged(root, raw, out _))
        {
            return plan;
        }

        // Backslashes are normalized so "Families\door.rfa" passes the prefix test. The prefix
        // match ignores case, but the target is rebuilt with FamiliesFolder's own spelling.
        var wire = raw.Replace('\\', '/');
        const string prefix = FamiliesFolder + "/";
        if (!wire.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return plan;
        }

        // Deeper folders stay in the tail. "Families/sub/x.rfa" gives name "sub/x", which is
        // refused as separator, so only files directly in Families are targeted.
        var tail = wire[prefix.Length..];
        var hasExtension = tail.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase);
        var name = hasExtension ? tail[..^".rfa".Length] : tail;
        // A tail without ".rfa" is reported as extension only when the name is otherwise fine.
        // "Families/x.rfa.rfa" gives name "x.rfa", which NameProblem itself refuses as extension.
        var problem = NameProblem(name) ?? (hasExtension ? null : ReasonExtension);
        if (problem is not null)
        {
            return new SaveAsPlan(SaveAsVerdict.NameInvalid, "", "", problem);
        }

        var target = FamilyFile(root, name);
        // With root "C:\R" and name "door", Target is "C:\R\Families\door.rfa" and Wire is
        // "Families/door.rfa".
        return new SaveAsPlan(SaveAsVerdict.Ok, target, ToWirePath(root, target), null);
    }

    /// <summary>
    /// Removes the managed root from a message: the root followed by a separator is dropped, so the
    /// relative remainder stays, and any other occurrence becomes "&lt;managed root&gt;".
    /// </summary>
    internal static string? ScrubRoot(string? text, string? root)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(root))
        {
            return text;
        }

        // Trailing separators are trimmed so a root given with or without one builds the same
        // pattern, and the separator is matched by the first pass instead.
        var rootTrimmed = root.TrimEnd('\\', '/');
        const string separator = @"(?:\\\\|\\|/)";

        // Regex.Escape turns each backslash of the root into an escaped pair, and each pair is
        // swapped for an alternation that matches a doubled backslash, a single one or a forward
        // slash. So "C:\R" also matches "C:/R" and the JSON-escaped "C:\\R". The doubled form
        // comes first in the alternation so it is consumed whole.
        var rootPattern = Regex.Escape(rootTrimmed).Replace(@"\\", separator);
        // Root plus separator is removed before the bare root is replaced, and this order matters.
        // With root "C:\R\", the text "saved C:\R\Families\a.rfa; see C:\R" becomes "saved
        // Families\a.rfa; see <managed root>". Reversing the passes would leave "<managed
        // root>\Families\a.rfa".
        var scrubbed = Regex.Replace(text, rootPattern + separator, "", RegexOptions.IgnoreCase);
        return Regex.Replace(scrubbed, rootPattern, "<managed root>", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// A rooted path on the product door that would load a family not yet loaded.
    /// </summary>
    internal static bool RootedFreshLoadRefused(
        bool productDoor, string rawPath, bool familyAlreadyLoaded) =>
        productDoor
        && !familyAlreadyLoaded
        && !string.IsNullOrWhiteSpace(rawPath)
        && Path.IsPathRooted(rawPath);

    /// <summary>
    /// An argument this target does not permit, with the reason.
    /// </summary>
    internal static Dictionary<string, object?> ArgumentNotAllowedFor(
        string? requestId, string verb, string arg, string reason) =>
        Refusal(
            requestId, "argument_not_allowed", $"{verb}: '{arg}' is not allowed here ({reason}).",
            ("arg", arg), ("reason", reason));
}
