using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Reads a <b>detached copy</b> of a Revit model on the plugin's own behalf.
/// </summary>
/// <remarks>
/// <para><b>How it opens.</b> A workshared file is opened with <c>OpenOptions.DetachFromCentralOption =
/// DetachAndPreserveWorksets</c> and a <c>WorksetConfigurationOption.CloseAllWorksets</c>
/// configuration; any other file is opened without detaching. The read delegate is run
/// <i>on the document</i> and its result returned, and the document is closed again without
/// saving.</para>
/// </remarks>
public static class MelnetroDocumentOpener
{
    /// <summary>
    /// Opens <paramref name="path"/>, runs <paramref name="read"/> against the document
    /// and closes it again without saving. The caller never sees the document itself — only what
    /// the delegate extracted from it.
    /// </summary>
    /// <param name="openedDetached">
    /// <c>true</c> when the document was opened detached from its central model; <c>false</c>
    /// when it was opened without detaching, or when the file was already open in this session
    /// and was read in place instead (in which case the result is <i>not</i> a detached read and
    /// must not be described as one).
    /// </param>
    /// <exception cref="FileNotFoundException">
    /// The absolute path does not exist.
    /// </exception>
    public static T OpenDetachedAndRead<T>(
        Application app,
        string path,
        System.Func<Document, T> read,
        out bool openedDetached)
    {
        // Whitespace-only input is rejected here so it never reaches GetFullPath.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new System.ArgumentException("No document path supplied.", nameof(path));
        }

        // An absolute path is needed because the in-place check compares it against each open
        // document's PathName. For example, a relative path resolves against the process's current
        // directory.
        string resolvedPath = System.IO.Path.GetFullPath(path);
        if (!System.IO.File.Exists(resolvedPath))
        {
            throw new FileNotFoundException("Revit model not found: " + resolvedPath, resolvedPath);
        }

        // A document already open in this session is read IN PLACE rather than opened a second time.
        foreach (Document open in app.Documents)
        {
            // A linked instance of the same file is skipped, so only a document the user opened
            // themselves is read in place; otherwise the file gets opened separately below.
            if (!open.IsLinked && string.Equals(
                    open.PathName, resolvedPath, System.StringComparison.OrdinalIgnoreCase))
            {
                Trace.TraceInformation(
                    $"[MelnetroDocumentOpener] '{open.Title}' is already open in this session — " +
                    "reading it in place rather than opening a second copy. NOT a detached read.");
                openedDetached = false;
                // This document belongs to the session, so it is never closed here. Any change the
                // delegate makes stays in the open document.
                return read(open);
            }
        }

        var openOptions = new OpenOptions
        {
            Audit = false,
            DetachFromCentralOption = IsWorkshared(resolvedPath)
                ? DetachFromCentralOption.DetachAndPreserveWorksets
                : DetachFromCentralOption.DoNotDetach,
        };
        // A workset configuration is applied only to detached workshared opens. With
        // CloseAllWorksets, no workset is opened on load.
        if (openOptions.DetachFromCentralOption == DetachFromCentralOption.DetachAndPreserveWorksets)
        {
            openOptions.SetOpenWorksetsConfiguration(
                new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets));
        }

        // This is set before the open call, so if OpenDocumentFile throws, the out value already
        // reflects the options chosen.
        openedDetached = openOptions.DetachFromCentralOption != DetachFromCentralOption.DoNotDetach;

        ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(resolvedPath);
        var stopwatch = Stopwatch.StartNew();
        Document opened = app.OpenDocumentFile(modelPath, openOptions);
        Trace.TraceInformation(
            $"[MelnetroDocumentOpener] Opened '{opened.Title}' in {stopwatch.ElapsedMilliseconds} ms " +
            $"(detached={openedDetached}) from {resolvedPath}");

        // The finally block closes the document even when the delegate throws. The delegate's
        // exception still reaches the caller once the close has been attempted.
        try
        {
            return read(opened);
        }
        finally
        {
            try
            {
                // saveModified false discards anything the delegate changed, which leaves the file
                // on disk as it was.
                opened.Close(saveModified: false);
                Trace.TraceInformation("[MelnetroDocumentOpener] Closed without saving.");
            }
            catch (System.Exception error)
            {
                // Deliberately non-fatal: the read already happened.
                Trace.TraceError(
                    $"[MelnetroDocumentOpener] Failed to close the detached document: {error.Message}. " +
                    "It stays open in this Revit session; the file on disk is still unmodified.");
            }
        }
    }

    // An unreadable header (Revit raising on the contents, or a truncated/corrupt file) must not
    // break the read, so it degrades to opening without detaching.
    private static bool IsWorkshared(string path)
    {
        try
        {
            // This reads only the file header and does not open the model.
            return BasicFileInfo.Extract(path).IsWorkshared;
        }
        catch (System.Exception error)
        {
            Trace.TraceWarning(
                $"[MelnetroDocumentOpener] Could not read the Revit file header of '{path}': " +
                $"{error.Message}. Assuming not workshared.");
            return false;
        }
    }
}

/// <summary>
/// The Melnetro baseline line style — a dedicated Lines subcategory (<c>ELSANIA-BM LINE</c>).
/// </summary>
/// <remarks>
/// <para><b>Graphics:</b> colour teal <c>RGB 0,128,128</c>; projection line weight 1; a dash line
/// pattern when one is present.</para>
///
/// <para><b>Created via the Revit API</b> and addressed by the subcategory name.</para>
/// </remarks>
public static class MelnetroLineStyle
{
    /// <summary>The subcategory name. UPPERCASE, EXACTLY one space before <c>LINE</c>.</summary>
    public const string StyleName = "ELSANIA-BM LINE";

    /// <summary>RGB 0,128,128 — teal.</summary>
    private static readonly byte[] StyleRgb = { 0, 128, 128 };

    // A dash-ish line pattern by spec, with fallbacks — Revit line patterns vary by template; the
    // first match wins and a pattern is optional. Default line weight is 1.
    private static readonly string[] DashPatternNames = { "Dash", "Dashed", "Dash 1/8\"", "Hidden" };

    /// <summary>
    /// <c>true</c> when <paramref name="name"/> is the Melnetro baseline style's name, treating
    /// Unicode dash and no-break space variants as the ASCII hyphen and space.
    /// </summary>
    public static bool IsMelnetroStyleName(string name)
    {
        if (name == null)
        {
            return false;
        }

        return string.Equals(NormalizeDashes(name), StyleName, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// <paramref name="name"/> with Unicode dash variants mapped to ASCII <c>-</c> and
    /// no-break / figure spaces mapped to an ASCII space, trimmed. Returns an empty string for
    /// <c>null</c> or empty input.
    /// </summary>
    public static string NormalizeDashes(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }

        // Hyphen, non-breaking hyphen, figure dash, en/em/horizontal dash, minus sign: the
        // characters a display name's ASCII '-' can be replaced by.
        var normalized = new char[name.Length];
        for (int i = 0; i < name.Length; i++)
        {
            // The mapping is one character to one character, so the length is unchanged until the
            // final Trim.
            normalized[i] = name[i] switch
            {
                '\u2010' or '\u2011' or '\u2012' or '\u2013' or '\u2014' or '\u2015' or '\u2212' => '-',
                // No-break space, figure space and narrow no-break space.
                '\u00A0' or '\u2007' or '\u202F' => ' ',
                var c => c,
            };
        }

        return new string(normalized).Trim();
    }

    /// <summary>
    /// The existing projection <see cref="GraphicsStyle"/> for the Melnetro Lines subcategory, or
    /// <c>null</c> when the style has not been created yet.
    /// </summary>
    /// <remarks>Read-only — does not create or modify anything.</remarks>
    public static GraphicsStyle Find(Document doc)
    {
        Category linesCategory = doc.Settings.Categories[BuiltInCategory.OST_Lines];
        if (linesCategory == null)
        {
            return null;
        }

        // The first matching subcategory wins. Its style can still be null if Revit has not
        // produced a projection style for it yet.
        foreach (Category sub in linesCategory.SubCategories)
        {
            if (IsMelnetroStyleName(sub.Name))
            {
                return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
        }

        return null;
    }

    /// <summary>
    /// Idempotent: returns the existing Melnetro projection <see cref="GraphicsStyle"/> if present
    /// (<paramref name="created"/> <c>false</c>); otherwise creates the <c>ELSANIA-BM LINE</c>
    /// subcategory under the Lines category, regenerates, applies the graphics (teal; weight 1;
    /// a dash-ish line pattern when present — optional, default kept when absent) and
    /// returns its projection <see cref="GraphicsStyle"/> (<paramref name="created"/> <c>true</c>).
    /// </summary>
    /// <exception cref="System.InvalidOperationException">
    /// The document has no Lines category, or the style is created but Revit returns no
    /// projection <see cref="GraphicsStyle"/> for it.
    /// </exception>
    public static GraphicsStyle Ensure(Document doc, out bool created)
    {
        created = false;
        GraphicsStyle existing = Find(doc);
        if (existing != null)
        {
            Trace.TraceInformation(
                $"[MelnetroLineStyle] Style '{StyleName}' already present " +
                $"(GraphicsStyle {existing.Id.Value}) — left untouched.");
            return existing;
        }

        // Find returns null when the Lines category is missing, while Ensure treats the same case
        // as an error.
        Category linesCategory = doc.Settings.Categories[BuiltInCategory.OST_Lines];
        if (linesCategory == null)
        {
            throw new System.InvalidOperationException(
                "This document exposes no Lines category — ELSANIA-BM LINE cannot be created.");
        }

        // Creating the subcategory modifies the document, so the caller must already have a Revit
        // transaction open.
        Category lineStyle = doc.Settings.Categories.NewSubcategory(linesCategory, StyleName);
        // This is set as soon as the subcategory exists. It stays true even if styling fails
        // further down.
        created = true;

        using (Regen.Time("MelnetroLineStyle"))
        {
            // Regenerating lets the new subcategory settle before its graphics are set and its
            // GraphicsStyle is read.
            doc.Regenerate();
        }

        // Colour teal; projection line weight 1. Graphics styling is best-effort — a failure here
        // must not discard the already-created, usable style.
        try
        {
            lineStyle.LineColor = new Color(StyleRgb[0], StyleRgb[1], StyleRgb[2]);
            lineStyle.SetLineWeight(1, GraphicsStyleType.Projection);

            LinePatternElement dashPattern = FindLinePattern(doc);
            if (dashPattern != null)
            {
                lineStyle.SetLinePatternId(dashPattern.Id, GraphicsStyleType.Projection);
            }
        }
        catch (System.Exception error)
        {
            Trace.TraceWarning(
                $"[MelnetroLineStyle] Created '{StyleName}' but could not apply its graphics " +
                $"(teal / dashed): {error.Message}. The style is usable; only its appearance differs.");
        }

        // When no projection GraphicsStyle is available yet, regenerate once more and re-read it.
        GraphicsStyle projection = lineStyle.GetGraphicsStyle(GraphicsStyleType.Projection) ?? Find(doc);
        if (projection == null)
        {
            using (Regen.Time("MelnetroLineStyle"))
            {
                doc.Regenerate();
            }

            projection = Find(doc);
        }

        // Reaching this point means both direct reads and one extra regeneration produced nothing.
        if (projection == null)
        {
            throw new System.InvalidOperationException(
                $"Created subcategory '{StyleName}' but Revit returned no projection GraphicsStyle " +
                "for it even after a regeneration — the baselines would be drawn in the default " +
                "line style and would not be recognisable as Melnetro baselines.");
        }

        Trace.TraceInformation(
            $"[MelnetroLineStyle] Created style '{StyleName}': subcategory={lineStyle.Id.Value}, " +
            $"GraphicsStyle={projection.Id.Value}");
        return projection;
    }

    private static LinePatternElement FindLinePattern(Document doc)
    {
        // The collector is materialised once so that each candidate name scans the same list
        // instead of querying the document again.
        var patterns = new FilteredElementCollector(doc)
            .OfClass(typeof(LinePatternElement))
            .Cast<LinePatternElement>()
            .ToList();

        // Priority comes from the order of DashPatternNames, not from collector order. For
        // example, "Dash" beats "Hidden" when both exist.
        foreach (string wanted in DashPatternNames)
        {
            LinePatternElement match = patterns.FirstOrDefault(
                p => string.Equals(p.Name, wanted, System.StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }
}
