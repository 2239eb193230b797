using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The Revit half of the document verbs: open (in the background or active), new from a
/// template, save-as and close. The decisions live in <see cref="DocumentLifecyclePolicy"/>;
/// every document this opens or creates is marked in <see cref="AgentOpenedDocuments"/>.
/// </summary>
internal static class DocumentLifecycleService
{
    /// <summary>Set by App: reports a document this service made active (pairing and project signal).</summary>
    internal static Action<Document>? ActivatedDocumentReporter { get; set; }

    /// <summary>The agent mark's key for a document: its path and the live document.</summary>
    internal static AgentOpenedDocuments.Key AgentKey(Document? doc) => new(doc?.PathName, doc);

    /// <summary>
    /// The open document at <paramref name="path"/> to adopt instead of reopening it, or null. An
    /// attached copy is not adopted when a detached one was asked for.
    /// </summary>
    internal static Document? PreflightOpen(UIApplication app, string path, bool detach)
    {
        var match = OpenDocs(app).FirstOrDefault(d => DocumentLifecyclePolicy.MatchesIdentity(d.PathName, d.Title, path, null));
        if (match is null || (detach && !match.IsDetached)) return null;
        Trace.TraceInformation($"[Dralelor] open_document: {DocumentLifecyclePolicy.LogValue(path)} is already open as '{match.Title}'; adopting it.");
        return match;
    }

    /// <summary>The reply for a document that was already open and is adopted as it is.</summary>
    internal static Dictionary<string, object?> DescribeAdopted(Document doc)
    {
        var reply = Describe(doc);
        reply["changed"] = 0;
        reply["opened"] = false;
        reply["alreadyOpen"] = true;
        return reply;
    }

    /// <summary>Opens the file in the background; the document on screen does not change.</summary>
    internal static Dictionary<string, object?> OpenDocument(UIApplication app, string path, bool detach)
    {
        Document doc;
        using (AgentOpenedDocuments.OpenScope())
        {
            doc = app.Application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), OpenOptionsFor(detach))
                ?? throw new InvalidOperationException($"Revit did not open '{path}'.");
            MarkOpened("open", doc);
        }

        var reply = Describe(doc);
        reply["changed"] = 1;
        reply["opened"] = true;
        reply["alreadyOpen"] = false;
        reply["isActive"] = IsActiveDoc(app, doc);
        reply["note"] = "Opened in the BACKGROUND: reads and writes reach it only when pinned (targetDocPath/targetDocKey/targetDocTitle).";
        return reply;
    }

    /// <summary>The plan for open_and_activate_document, from the open documents and the file.</summary>
    internal static (DocumentLifecyclePolicy.OpenAndActivatePlan plan, Document? activeDoc) PlanOpenAndActivate(
        UIApplication app, string path, bool detach)
    {
        var docs = OpenDocs(app).ToList();
        var match = docs.FirstOrDefault(d => DocumentLifecyclePolicy.MatchesIdentity(d.PathName, d.Title, path, null));
        // A detached copy has no saved path; only the title it was promised identifies it.
        var detachedCopy = docs.FirstOrDefault(d => d.IsDetached
            && DocumentLifecyclePolicy.MatchesIdentity(d.PathName, d.Title, null, DocumentLifecyclePolicy.DetachedTitle(path)));
        bool fileExists = File.Exists(path);
        bool central = match is null && fileExists && !detach && IsWorksharedCentral(path);
        var plan = DocumentLifecyclePolicy.PlanOpenAndActivate(detach, match is not null,
            match is not null && IsActiveDoc(app, match), match?.IsDetached ?? false,
            detachedCopy is not null, fileExists, central);
        Trace.TraceInformation($"[Dralelor] open_and_activate_document {DocumentLifecyclePolicy.LogValue(path)} detach={detach}: {plan}.");
        return (plan, match ?? (plan == DocumentLifecyclePolicy.OpenAndActivatePlan.DetachedCopyAlreadyOpen ? detachedCopy : null));
    }

    /// <summary>The reply for a document that is already open and active.</summary>
    internal static Dictionary<string, object?> DescribeAlreadyActive(UIApplication app, Document doc)
    {
        var reply = Describe(doc);
        reply["changed"] = 0;
        reply["opened"] = false;
        reply["alreadyOpen"] = true;
        reply["isActive"] = IsActiveDoc(app, doc);
        return reply;
    }

    /// <summary>Opens the file as the active document and reports the activation.</summary>
    internal static Dictionary<string, object?> ApplyOpenAndActivate(UIApplication app, string path, bool detach, bool alreadyPreflighted)
    {
        if (!alreadyPreflighted)
        {
            var (plan, open) = PlanOpenAndActivate(app, path, detach);
            if (plan == DocumentLifecyclePolicy.OpenAndActivatePlan.AlreadyActive && open is not null)
                return DescribeAlreadyActive(app, open);
            if (plan != DocumentLifecyclePolicy.OpenAndActivatePlan.Open)
                throw new InvalidOperationException(DocumentLifecyclePolicy.OpenAndActivateRefusalMessage(plan, path, open?.Title));
        }

        Document doc;
        using (AgentOpenedDocuments.OpenScope())
        {
            var uiDoc = app.OpenAndActivateDocument(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), OpenOptionsFor(detach), false)
                ?? throw new InvalidOperationException($"Revit did not open '{path}'.");
            doc = uiDoc.Document;
            MarkOpened("open_and_activate", doc);
        }

        bool active = IsActiveDoc(app, doc);
        if (active) ActivatedDocumentReporter?.Invoke(doc);
        var reply = Describe(doc);
        reply["changed"] = 1;
        reply["opened"] = true;
        reply["alreadyOpen"] = false;
        reply["isActive"] = active;
        if (!active) reply["reason"] = "Revit opened the document but did not make it the active one";
        return reply;
    }

    /// <summary>The project template (.rte) to create from: the named one, else Revit's default.</summary>
    internal static string ResolveTemplate(UIApplication app, string? template)
    {
        string? fallback = app.Application.DefaultProjectTemplate;
        if (string.IsNullOrWhiteSpace(template))
        {
            if (DocumentLifecyclePolicy.IsRtePath(fallback) && File.Exists(fallback)) return fallback!;
            throw new InvalidOperationException("new_document: no 'template' was given and Revit has no default project template configured.");
        }

        if (Path.IsPathRooted(template))
        {
            if (DocumentLifecyclePolicy.IsRtePath(template) && File.Exists(template)) return template;
            throw new InvalidOperationException($"new_document: no project template (.rte) exists at '{template}'.");
        }

        // A bare name is looked up beside the default template, then in the library folders.
        string want = DocumentLifecyclePolicy.TemplateWantName(template);
        var folders = new List<string>();
        if (!string.IsNullOrEmpty(fallback) && Path.GetDirectoryName(fallback) is { Length: > 0 } defaultDir) folders.Add(defaultDir);
        folders.AddRange(app.Application.GetLibraryPaths().Values.Where(Directory.Exists));
        foreach (var folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var hit = Directory.EnumerateFiles(folder, "*.rte", SearchOption.AllDirectories)
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), want, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) return hit;
        }

        throw new InvalidOperationException($"new_document: no project template named '{want}' was found "
            + $"(looked in {(folders.Count == 0 ? "no template folder" : string.Join(", ", folders))}). Pass an absolute .rte path.");
    }

    /// <summary>
    /// Creates a project from the template, saves it to <paramref name="saveAs"/>, then closes
    /// the windowless document and reopens the saved file as the active one.
    /// </summary>
    internal static Dictionary<string, object?> ApplyNewDocument(UIApplication app, string templatePath, string saveAs)
    {
        Document doc;
        using (AgentOpenedDocuments.OpenScope())
        {
            doc = app.Application.NewProjectDocument(templatePath)
                ?? throw new InvalidOperationException($"Revit did not create a project from '{templatePath}'.");
            MarkOpened("new", doc);
        }

        bool saved = false;
        try
        {
            doc.SaveAs(saveAs);
            saved = true;
        }
        finally
        {
            // A project that could not be saved is not left behind as an unnamed document.
            if (!saved)
            {
                AgentOpenedDocuments.Unmark(AgentKey(doc));
                doc.Close(false);
            }
        }

        string title = doc.Title;
        bool workshared = doc.IsWorkshared;
        string? closeFailure = DocumentLifecyclePolicy.NewDocumentNotClosedReason(saved, doc.IsModified);
        Dictionary<string, object?>? activation = null;
        if (closeFailure is null)
        {
            var key = AgentKey(doc);
            if (!doc.Close(false))
            {
                closeFailure = "Revit refused to close it";
            }
            else
            {
                AgentOpenedDocuments.Unmark(key);
                try
                {
                    activation = ApplyOpenAndActivate(app, saveAs, detach: false, alreadyPreflighted: true);
                }
                catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
                {
                    activation = new Dictionary<string, object?> { ["isActive"] = false, ["opened"] = false, ["reason"] = ex.Message };
                }
            }
        }

        return DocumentLifecyclePolicy.MergeNewDocumentActivation(saveAs, title, workshared, activation, closeFailure);
    }

    /// <summary>Saves the project to a new path; the document follows the new file.</summary>
    internal static Dictionary<string, object?> ApplySaveAs(UIApplication app, Document doc, string path)
    {
        string? from = string.IsNullOrEmpty(doc.PathName) ? null : doc.PathName;
        doc.SaveAs(path);
        var reply = Describe(doc);
        reply["changed"] = 1;
        reply["savedTo"] = path;
        reply["savedFrom"] = from;
        reply["isActive"] = IsActiveDoc(app, doc);
        return reply;
    }

    /// <summary>The open document named by path (preferred) or exact title; throws when none or several match.</summary>
    internal static Document FindDocToClose(UIApplication app, string? path, string? title)
    {
        string? wantPath = string.IsNullOrWhiteSpace(path) ? null : path;
        string? wantTitle = string.IsNullOrWhiteSpace(title) ? null : title;
        var docs = OpenDocs(app).ToList();
        var matches = docs.Where(d => DocumentLifecyclePolicy.MatchesIdentity(d.PathName, d.Title, wantPath, wantTitle)).ToList();
        string wanted = wantPath is not null ? $"path '{wantPath}'" : $"title '{wantTitle}'";
        if (matches.Count == 0)
            throw new InvalidOperationException($"close_document: no open document has {wanted}. Open documents: "
                + (docs.Count == 0 ? "none" : string.Join(", ", docs.Select(d => $"'{d.Title}'"))) + ".");
        if (matches.Count > 1)
            throw new InvalidOperationException($"close_document: {matches.Count} open documents have {wanted}; pass 'path' to pick one.");
        return matches[0];
    }

    /// <summary>Whether the document is the one Revit shows.</summary>
    internal static bool IsActiveDoc(UIApplication app, Document doc)
    {
        var active = app.ActiveUIDocument?.Document;
        if (active is null || doc is null) return false;
        if (ReferenceEquals(active, doc) || active.Equals(doc)) return true;
        // Unsaved documents share an empty path, so the title must agree as well.
        return string.Equals(active.PathName, doc.PathName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(active.Title, doc.Title, StringComparison.Ordinal);
    }

    /// <summary>Closes a background document without saving.</summary>
    internal static Dictionary<string, object?> ApplyClose(UIApplication app, Document doc, bool isModified)
    {
        var reply = Describe(doc);
        var key = AgentKey(doc);
        if (!doc.Close(false))
            throw new InvalidOperationException($"Revit refused to close '{reply["title"]}'.");
        AgentOpenedDocuments.Unmark(key);
        reply["changed"] = 1;
        reply["closed"] = true;
        reply["discardedChanges"] = isModified;
        return reply;
    }

    private static IEnumerable<Document> OpenDocs(UIApplication app)
    {
        foreach (Document? d in app.Application.Documents)
            if (d is not null && d.IsValidObject && !d.IsLinked) yield return d;
    }

    private static OpenOptions OpenOptionsFor(bool detach) => new()
    {
        DetachFromCentralOption = detach ? DetachFromCentralOption.DetachAndPreserveWorksets : DetachFromCentralOption.DoNotDetach,
    };

    // A central file is refused unless detached; a local copy or a plain file opens.
    private static bool IsWorksharedCentral(string path)
    {
        try
        {
            var info = BasicFileInfo.Extract(path);
            return info.IsWorkshared && info.IsCentral;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            Trace.TraceWarning($"[Dralelor] could not read the file info of {DocumentLifecyclePolicy.LogValue(path)}: {ex.Message}");
            return false;
        }
    }

    private static void MarkOpened(string operation, Document doc)
    {
        var match = AgentOpenedDocuments.Mark(AgentKey(doc));
        Trace.TraceInformation(AgentOpenedDocuments.MarkLine(operation, doc.Title, null, AgentOpenedDocuments.MarkOutcome(match)));
    }

    private static Dictionary<string, object?> Describe(Document doc) => new()
    {
        ["title"] = doc.Title,
        ["path"] = doc.PathName,
        ["documentKey"] = DocumentKey.For(doc.PathName),
        ["isFamily"] = doc.IsFamilyDocument,
        ["isWorkshared"] = !doc.IsFamilyDocument && doc.IsWorkshared,
        ["isDetached"] = !doc.IsFamilyDocument && doc.IsDetached,
    };
}
