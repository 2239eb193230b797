using System;
using System.Collections.Generic;
using System.IO;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The decisions behind create_revit_document and open_and_activate_document, kept free of
/// any Revit call so they can be checked on their own.
/// </summary>
internal static class DocumentLifecyclePolicy
{
    // ------------------------------------------------------------------ validation
    internal static bool IsRvtPath(string? path)
        => !string.IsNullOrWhiteSpace(path) && Path.GetExtension(path)!.Equals(".rvt", StringComparison.OrdinalIgnoreCase);

    /// <summary>Why a save_as destination is refused, or None.</summary>
    internal enum SaveAsRefusal
    {
        /// <summary>
        /// None means the destination is accepted. Its message is empty and its code is null.
        /// </summary>
        None,
        NotAnRvtPath,
        NotAbsolute,
        PathExists,
    }

    /// <summary>The save_as / create_revit_document destination contract.</summary>
    internal static SaveAsRefusal ValidateSaveAs(string? path, bool pathExists) => IsRvtPath(path)
        ? !Path.IsPathRooted(path!) ? SaveAsRefusal.NotAbsolute
        : pathExists ? SaveAsRefusal.PathExists
        : SaveAsRefusal.None
        : SaveAsRefusal.NotAnRvtPath;

    /// <summary>
    /// A new document's 'saveAs' destination must satisfy the same save_as contract.
    /// </summary>
    internal static SaveAsRefusal ValidateNewDocument(string? saveAs, bool pathExists)
        => ValidateSaveAs(saveAs, pathExists);

    /// <summary>The refusal text for a failed save_as contract (path verbs).</summary>
    internal static string SaveAsRefusalMessage(SaveAsRefusal refusal, string? path, string verb = "save_as", string argument = "path") =>
        refusal switch
        {
            SaveAsRefusal.NotAnRvtPath => verb == "save_as"
                ? "save_as requires 'path' (the .rvt path to write)."
                : $"{verb} requires '{argument}' (the .rvt path to create).",
            SaveAsRefusal.NotAbsolute => $"'{argument}' must be an absolute path (got '{path}').",
            SaveAsRefusal.PathExists => $"'{path}' already exists, and {verb} never replaces a file. Pick another path, one that does not exist.",
            _ => "",
        };

    /// <summary>
    /// The code on a PathExists save_as verdict, or null for any other verdict.
    /// </summary>
    internal static string? SaveAsRefusalCode(SaveAsRefusal refusal) =>
        refusal == SaveAsRefusal.PathExists ? "path_exists" : null;

    // ------------------------------------------------- new_project / new_detached_project
    internal static bool IsRtePath(string? path)
        => !string.IsNullOrWhiteSpace(path) && Path.GetExtension(path)!.Equals(".rte", StringComparison.OrdinalIgnoreCase);

    /// <summary>The tool's 'template' argument, extension-normalized to a .rte name.</summary>
    internal static string TemplateWantName(string template)
        => template.EndsWith(".rte", StringComparison.OrdinalIgnoreCase) ? template : template + ".rte";

    /// <summary>
    /// The title promised for a detached copy saved at <paramref name="path"/>: the saved
    /// basename with the "_detached" suffix.
    /// </summary>
    internal static string DetachedTitle(string path)
        => Path.GetFileNameWithoutExtension(path) + "_detached";

    // ------------------------------------------------------------ open_and_activate
    /// <summary>
    /// Case-insensitive path equality after lexical normalization (GetFullPath), so a relative and
    /// an absolute spelling of the same path match. An empty path never matches.
    /// </summary>
    internal static bool SamePath(string? a, string? b)
    {
        // Two unsaved documents both have an empty path, and they must never count as the same
        // file.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;

        string left = a;
        string right = b;
        // GetFullPath can throw on malformed input. The raw string is then compared as given.
        // Normalization is lexical only, and relative paths resolve against the process's current
        // directory.
        try { left = Path.GetFullPath(a); } catch { }
        try { right = Path.GetFullPath(b); } catch { }
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Match an open document by path when the caller supplied one, otherwise by the exact
    /// title. A detached copy has no saved path, so only its title can identify it.
    /// </summary>
    internal static bool MatchesIdentity(string? pathName, string? title, string? wantPath, string? wantTitle)
    {
        // A supplied path always wins, and the title is ignored then. With neither a path nor a
        // title, nothing matches.
        if (wantPath == null)
            return wantTitle != null && string.Equals(title, wantTitle, StringComparison.Ordinal);

        return SamePath(pathName, wantPath);
    }

    /// <summary>
    /// What open_and_activate_document does with a request, before it touches Revit.
    /// </summary>
    internal enum OpenAndActivatePlan
    {
        /// <summary>File exists and is not open: open it (detached when asked).</summary>
        Open,

        /// <summary>Already open and already active: nothing to switch, nothing to close.</summary>
        AlreadyActive,

        /// <summary>
        /// Already open but NOT active. Refusing here is deliberate: "activate" means activate.
        /// </summary>
        OpenInBackground,

        /// <summary>
        /// The same central model already open ATTACHED while a detached copy was requested.
        /// </summary>
        AttachedButDetachRequested,

        /// <summary>
        /// A detached copy is requested but another detached copy of the same model is
        /// already open; this has to be decided before the attempt.
        /// </summary>
        DetachedCopyAlreadyOpen,

        /// <summary>
        /// A workshared central opened without detaching: a plain open would connect this
        /// session to the central model. Detach into a sandbox first, or open a local copy in Revit.
        /// </summary>
        WorksharedCentralWithoutDetach,

        /// <summary>
        /// Reached only when no open document matches, so an open document is never reported
        /// missing.
        /// </summary>
        FileMissing,
    }

    /// <summary>The plan for an open_and_activate_document request, from what is already known.</summary>
    internal static OpenAndActivatePlan PlanOpenAndActivate(bool detachFromCentral, bool matchIsOpen, bool matchIsActive,
        bool matchIsDetached, bool detachedCopyOpen, bool fileExists, bool isWorksharedCentral)
    {
        // An open match is judged before the file's existence, so a document already open still
        // activates or refuses even if its file is gone.
        if (matchIsOpen)
        {
            // The detach mismatch is checked before the active state, so even an active attached
            // match is refused when a detached copy was asked for.
            if (detachFromCentral && !matchIsDetached) return OpenAndActivatePlan.AttachedButDetachRequested;
            return matchIsActive ? OpenAndActivatePlan.AlreadyActive : OpenAndActivatePlan.OpenInBackground;
        }

        if (!fileExists) return OpenAndActivatePlan.FileMissing;

        // A detached open does not connect to the central, so the workshared check below is
        // skipped. Only an existing detached copy blocks it.
        if (detachFromCentral)
            return detachedCopyOpen ? OpenAndActivatePlan.DetachedCopyAlreadyOpen : OpenAndActivatePlan.Open;

        // Only a non-detached open of a workshared central is refused. Any other existing file
        // opens.
        return isWorksharedCentral ? OpenAndActivatePlan.WorksharedCentralWithoutDetach : OpenAndActivatePlan.Open;
    }

    // ------------------------------------------------------------ new_project / new_detached_project
    /// <summary>
    /// Why a created document may NOT be closed and reopened by its saved path, or null when it may.
    /// </summary>
    internal static string? NewDocumentNotClosedReason(bool saveSucceeded, bool isModified)
    {
        // A failed save is reported ahead of the modified state. Null is the only answer that
        // permits closing.
        if (!saveSucceeded) return "the save did not succeed";
        if (isModified) return "the document reads as modified after the save, so closing it could lose work";
        return null;
    }

    /// <summary>
    /// The create_revit_document report, merged with the outcome of reopening the saved document
    /// as the active one. The report states plainly whether the new document is active.
    /// </summary>
    internal static Dictionary<string, object?> MergeNewDocumentActivation(
        string savedTo, string title, bool isWorkshared, Dictionary<string, object?>? activation, string? closeFailure)
    {
        // 'isActive' is reported as the activation says, never assumed.
        bool activeNow = activation is not null
            && activation.TryGetValue("isActive", out object? a) && a is true;

        // The activation's title replaces the given one only when the document is active and the
        // title is a string. With no activation report at all, 'opened' reads true.
        var args = new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["created"] = true,
            ["savedTo"] = savedTo,
            ["title"] = activation is not null && activeNow
                && activation.TryGetValue("title", out object? t) && t is string tt ? tt : title,
            ["isWorkshared"] = isWorkshared,
            ["isActive"] = activeNow,
            ["opened"] = activation is null || (activation.TryGetValue("opened", out object? o) && o is true),
        };

        // Only these keys are copied, and only when present. An absent key stays absent rather
        // than becoming null.
        if (activation is not null)
            foreach (var key in new[] { "path", "isFamily", "isDetached", "alreadyOpen" })
                if (activation.TryGetValue(key, out object? v)) args[key] = v;

        // 'note' and 'reason' are exclusive. An active document gets only the note, and any other
        // document gets only the reason.
        if (activeNow)
        {
            args["note"] =
                "The new project is saved, OPEN and the ACTIVE document: the next read or write lands "
                + "in it. It carries the template's content only.";
        }
        else
        {
            // A close failure replaces the activation's reason in the text. That reason is
            // appended only when it is a string; otherwise the sentence ends with a period.
            args["reason"] = closeFailure is null
                ? "The new project was created and saved to '" + savedTo + "' but is NOT the active document" +
                  (activation is not null && activation.TryGetValue("reason", out object? r) && r is string rr ? ": " + rr : ".") +
                  " Do not write until it is."
                : $"The new project was created and saved to '{savedTo}', but it is a windowless "
                + $"in-memory document and was not closed to be reopened as the active one "
                + $"({closeFailure}). It is NOT the active document: do not write until it is.";
        }

        return args;
    }

    /// <summary>
    /// The C# literal a log line shows for a verdict argument — a path full of backslashes stays
    /// readable, and control characters never survive into the log either way.
    /// </summary>
    internal static string LogValue(string? text)
        => "\"" + (text ?? "")
            .Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\r", "\\r").Replace("\n", "\\n") + "\"";

    /// <summary>
    /// The code on a WorksharedCentralWithoutDetach verdict, or null for any other verdict.
    /// </summary>
    internal static string? OpenAndActivateRefusalCode(OpenAndActivatePlan plan) =>
        plan == OpenAndActivatePlan.WorksharedCentralWithoutDetach ? "workshared_central" : null;

    /// <summary>
    /// The text for a plan that cannot produce an open, active document; empty for the others.
    /// </summary>
    internal static string OpenAndActivateRefusalMessage(OpenAndActivatePlan plan, string path, string? openTitle) => plan switch
    {
        OpenAndActivatePlan.OpenInBackground =>
            $"'{openTitle}' is already open in this Revit session, but in the BACKGROUND. Revit's API has no "
            + "measured way to bring an open document to the front, so this refuses rather than guess. "
            + "Switch to it in Revit; do not write until it is the active document.",
        OpenAndActivatePlan.AttachedButDetachRequested =>
            $"'{openTitle}' is already open ATTACHED to central ('{path}'). Close it in Revit "
            + "first and reopen with detachFromCentral:true, or drop detachFromCentral to activate the "
            + "attached session as-is (its edits CAN reach the central).",
        OpenAndActivatePlan.DetachedCopyAlreadyOpen =>
            $"A detached copy of '{Path.GetFileName(path)}' is already open as '{openTitle}'. A detached "
            + $"doc has no saved path, so it cannot be activated or told apart by path. Close it in Revit "
            + $"('{openTitle}') before opening another (do NOT blindly retry a timed-out detach open).",
        OpenAndActivatePlan.WorksharedCentralWithoutDetach =>
            $"'{Path.GetFileName(path)}' is a WORKSHARED central model. Opening it without detaching "
            + "connects this session to the central (teammates' syncs can conflict, and any approved write "
            + "lands in the central). Call open_and_activate_document with detachFromCentral:true for a "
            + "detached sandbox, or open a local copy in Revit.",
        OpenAndActivatePlan.FileMissing => $"No file exists at '{path}'.",
        _ => "",
    };
}
