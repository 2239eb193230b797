using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Ladder names the mechanism that produced the file. Highlighted is true only when that PNG's hash
/// differed from a plain baseline.
/// </summary>
public record SetCaptureResult(string Path, long Bytes, double Ms, string Ladder, bool Highlighted, string Note);

internal static class ViewCaptureService
{
    /// <summary>
    /// The root is per process, so two running instances never delete each other's captures.
    /// </summary>
    private static readonly string SessionRoot = Path.Combine(Path.GetTempPath(), "dralelor-captures",
        $"pid-{Environment.ProcessId}");

    /// <summary>
    /// Every call wipes the whole session root, so only the most recent capture directory survives
    /// and paths returned earlier stop existing. Delete failures are ignored, so older directories
    /// may linger.
    /// </summary>
    private static string NewCaptureDir()
    {
        try
        {
            if (Directory.Exists(SessionRoot))
                Directory.Delete(SessionRoot, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        var dir = Path.Combine(SessionRoot, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static CaptureResult ExportImage(Document doc, int pixelSize)
    {
        var dir = NewCaptureDir();
        var prefix = Path.Combine(dir, "capture");
        // FitToPage with a horizontal fit makes pixelSize the image width, e.g. 1024 gives a PNG
        // 1024 pixels wide.
        var opts = new ImageExportOptions
        {
            ZoomType = ZoomFitType.FitToPage,
            PixelSize = pixelSize,
            FilePath = prefix,
            FitDirection = FitDirectionType.Horizontal,
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            ImageResolution = ImageResolution.DPI_72,
            ExportRange = ExportRange.VisibleRegionOfCurrentView,
        };
        var sw = Stopwatch.StartNew();
        doc.ExportImage(opts);
        sw.Stop();
        // Revit picks the final file name from the prefix, so the PNG is found by searching the
        // fresh directory. A missing file yields 0 bytes and a note.
        var file = Directory.GetFiles(dir, "*.png").FirstOrDefault();
        long bytes = file == null ? 0 : new FileInfo(file).Length;
        return new CaptureResult(sw.Elapsed.TotalMilliseconds, bytes, file,
            file == null ? "ExportImage produced no PNG (view not exportable?)" : null);
    }

    public static IReadOnlyList<LadderResult> InTransactionExportProbe(Document doc, int pixelSize)
    {
        var view = doc.ActiveView ?? throw new InvalidOperationException("No active view to probe");
        // The first element in the view that can be hidden serves as the override target. When
        // there is none, each rung still exports without an override.
        var victim = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()
            .FirstOrDefault(e => e.CanBeHidden(view))?.Id;
        var hasVictim = victim != null && victim != ElementId.InvalidElementId;
        var ogs = new OverrideGraphicSettings();
        ogs.SetProjectionLineColor(new Color(255, 0, 0));
        string note = hasVictim ? null : "no overridable element in view — ran export in an empty open transaction";

        var results = new List<LadderResult>
        {
            RunLadder("A_in_transaction", note, () =>
            {
                using var t = new Transaction(doc, "Dralelor: Probe in-txn export");
                t.Start();
                if (hasVictim) view.SetElementOverrides(victim!, ogs);
                var bytes = ExportToTemp(doc, pixelSize);
                // The export has already read the overridden view, so rolling back only discards
                // the override.
                t.RollBack(); // cleanup; result already measured
                return bytes;
            }),
            RunLadder("B_commit_undo_group", null, () =>
            {
                using var tg = new TransactionGroup(doc, "Dralelor: Probe commit-capture-undo");
                tg.Start();
                using (var t1 = new Transaction(doc, "Dralelor: Probe apply override"))
                {
                    t1.Start();
                    if (hasVictim) view.SetElementOverrides(victim!, ogs);
                    t1.Commit();
                }
                var bytes = ExportToTemp(doc, pixelSize);
                // The group rollback also undoes the override committed by t1.
                tg.RollBack();
                return bytes;
            }),
            RunLadder("C_no_transaction", null, () => ExportToTemp(doc, pixelSize)),
        };
        return results;
    }

    /// <summary>
    /// Exceptions are caught per rung so one failing mechanism never stops the others. A failed
    /// rung reports 0 bytes, and its note joins the caller's note with the exception type and
    /// message.
    /// </summary>
    private static LadderResult RunLadder(string name, string note, Func<long> body)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var bytes = body();
            sw.Stop();
            return new LadderResult(name, true, sw.Elapsed.TotalMilliseconds, bytes, note);
        }
        catch (Exception e)
        {
            sw.Stop();
            return new LadderResult(name, false, sw.Elapsed.TotalMilliseconds, 0, (note == null ? "" : note + "; ") + e.GetType().Name + ": " + e.Message);
        }
    }

    private static long ExportToTemp(Document doc, int pixelSize)
    {
        // throwaway prefix dir so the probe never litters the document folder
        var (bytes, _) = ExportView(doc, pixelSize);
        return bytes;
    }

    // PNG-export options used by ExportView.
    private static ImageExportOptions PngOptions(string prefix, int pixelSize) => new()
    {
        ZoomType = ZoomFitType.FitToPage,
        PixelSize = pixelSize,
        FilePath = prefix,
        FitDirection = FitDirectionType.Horizontal,
        HLRandWFViewsFileType = ImageFileType.PNG,
        ShadowViewsFileType = ImageFileType.PNG,
        ImageResolution = ImageResolution.DPI_72,
        ExportRange = ExportRange.VisibleRegionOfCurrentView,
    };

    // exports the current active view into a fresh dir created by this call
    // and takes the first PNG found there.
    private static (long bytes, string file) ExportView(Document doc, int pixelSize)
    {
        var dir = NewCaptureDir();
        doc.ExportImage(PngOptions(Path.Combine(dir, "capture"), pixelSize));
        var file = Directory.GetFiles(dir, "*.png").FirstOrDefault();
        return (file == null ? 0 : new FileInfo(file).Length, file);
    }

    // exports ONE explicit view (used by pair/set mode, where the work view is
    // not active). Returns 0 bytes and a null file if Revit cannot export the
    // view; otherwise the first PNG in a fresh dir is taken.
    private static (long bytes, string file) ExportViewById(Document doc, View view, int pixelSize)
    {
        var dir = NewCaptureDir();
        var opts = new ImageExportOptions
        {
            ZoomType = ZoomFitType.FitToPage,
            PixelSize = pixelSize,
            FilePath = Path.Combine(dir, "view"),
            FitDirection = FitDirectionType.Horizontal,
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            ImageResolution = ImageResolution.DPI_72,
            ExportRange = ExportRange.SetOfViews,
        };
        // SetOfViews exports exactly this view, whether or not it is active.
        opts.SetViewsAndSheets(new List<ElementId> { view.Id });
        try
        {
            doc.ExportImage(opts);
        }
        catch (global::Autodesk.Revit.Exceptions.ArgumentException)
        {
            // Revit rejects views it cannot export with an ArgumentException. That is reported as
            // 0 bytes and a null file rather than thrown.
            return (0, null);
        }
        var file = Directory.GetFiles(dir, "*.png").FirstOrDefault();
        return (file == null ? 0 : new FileInfo(file).Length, file);
    }

    // CaptureSpecificView — export ONE view without any highlight. The note
    // says so if Revit produces no PNG for it.
    public static SetCaptureResult CaptureSpecificView(Document doc, View view, int pixelSize)
    {
        var sw = Stopwatch.StartNew();
        var (bytes, file) = ExportViewById(doc, view, pixelSize);
        sw.Stop();
        var note = file == null ? "Revit produced no image for this view" : null;
        return new SetCaptureResult(file, bytes, sw.Elapsed.TotalMilliseconds, "specific_view", false, note);
    }

    // CaptureSet — export the active work view with `ids` temporarily isolated.
    //
    // A ladder of mechanisms is tried in turn; a rung counts only when its PNG
    // differs from a plain baseline export, otherwise the next rung is tried.
    // When no rung changes anything, the capture is exported PLAIN and tagged
    // Highlighted=false — the caller never receives marked pixels it cannot see
    // marked.
    public static SetCaptureResult CaptureSet(
        Document doc,
        View view,
        IReadOnlyList<ElementId> ids,
        string highlight,
        int pixelSize,
        bool allowTransactions)
    {
        var sw = Stopwatch.StartNew();
        // Any highlight value other than "none" (case-insensitive) takes the isolate ladder. An
        // empty id list exports plain.
        if (ids.Count <= 0 || string.Equals(highlight, "none", StringComparison.OrdinalIgnoreCase))
        {
            var (bytesP, fileP) = ExportView(doc, pixelSize);
            sw.Stop();
            return new SetCaptureResult(fileP, bytesP, sw.Elapsed.TotalMilliseconds, "plain", false, null);
        }
        // Check before isolating: SafeClearTempMode would otherwise switch off the user's own
        // temporary mode.
        if (IsTempIsolateActive(view))
        {
            // never disturb the user's own temporary isolate/hide view mode
            var (bytesK, fileK) = ExportView(doc, pixelSize);
            sw.Stop();
            return new SetCaptureResult(fileK, bytesK, sw.Elapsed.TotalMilliseconds,
                "plain_user_temp_mode", false,
                "active view already has a temporary isolate/hide; captured without disturbing it");
        }

        var idList = ids.ToList();
        // baseline: compare hashes of non-highlight vs highlight renders
        var baselineHash = CaptureVerdict.HashOf(ExportView(doc, pixelSize).file);
        var attempts = new List<string>();
        try
        {
            // rung 1: temporary view isolate, export OUTSIDE any transaction.
            view.IsolateElementsTemporary(idList);
            // Redraw so the export reflects the isolate just applied.
            RefreshActiveView(doc);
            var (bytes1, file1) = ExportView(doc, pixelSize);
            // Clear before comparing so the view is restored whether or not this rung counts.
            SafeClearTempMode(view, allowTransactions);
            if (CaptureVerdict.Differs(baselineHash, CaptureVerdict.HashOf(file1)))
            {
                sw.Stop();
                return new SetCaptureResult(file1, bytes1, sw.Elapsed.TotalMilliseconds,
                    "isolate_no_txn", true, null);
            }
            attempts.Add("isolate_no_txn");
        }
        catch (Exception)
        {
            SafeClearTempMode(view, allowTransactions);
        }
        // attempts is empty here only when rung 1 threw; otherwise rung 1 ran but left the PNG
        // unchanged.
        if (!allowTransactions)
        {
            // --read-only: no transaction can be opened, so no further rung can
            // run. Export plain and say why — highlight needs a write.
            var (bytesRo, fileRo) = ExportView(doc, pixelSize);
            sw.Stop();
            return attempts.Count == 0
                ? new SetCaptureResult(fileRo, bytesRo, sw.Elapsed.TotalMilliseconds, "plain_read_only", false,
                    "read-only: highlight needs a transaction, exported without it")
                : new SetCaptureResult(fileRo, bytesRo, sw.Elapsed.TotalMilliseconds, "plain_isolate_no_effect", false,
                    CaptureVerdict.NoEffectNote(attempts));
        }
        // rung 2: isolate-temporary inside a preview transaction, undone by
        // direct rollback.
        try
        {
            // The isolate and the export both run inside this preview transaction. The rollback
            // below happens before the comparison.
            using (var t = PreviewTransaction.Start(doc, "Dralelor: ephemeral capture"))
            {
                view.IsolateElementsTemporary(idList);
                RefreshActiveView(doc);
                var (bytes, file) = ExportView(doc, pixelSize);
                // Roll back before clearing: SafeClearTempMode may start its own Transaction, and
                // Revit refuses to start one while another is still open.
                t.RollBack();
                SafeClearTempMode(view, allowTransactions);
                if (CaptureVerdict.Differs(baselineHash, CaptureVerdict.HashOf(file)))
                {
                    sw.Stop();
                    return new SetCaptureResult(file, bytes, sw.Elapsed.TotalMilliseconds,
                        "isolate_in_txn", true, null);
                }
                attempts.Add("isolate_in_txn");
            }
        }
        catch (Exception)
        {
            SafeClearTempMode(view, allowTransactions);
        }

        // rung 3: same, but wrapped in a TransactionGroup with a COMMITTED isolate
        // that the group rolls back.
        try
        {
            using (var tg = new TransactionGroup(doc, "Dralelor: ephemeral capture"))
            {
                tg.Start();
                using (var t = new Transaction(doc, "Dralelor: Isolate"))
                {
                    t.Start();
                    view.IsolateElementsTemporary(idList);
                    t.Commit();
                }
                RefreshActiveView(doc);
                var (bytes, file) = ExportView(doc, pixelSize);
                // Rolling back the group also undoes the committed isolate. The clear still runs
                // in case the temporary mode survives the rollback.
                tg.RollBack();
                SafeClearTempMode(view, allowTransactions);
                if (CaptureVerdict.Differs(baselineHash, CaptureVerdict.HashOf(file)))
                {
                    sw.Stop();
                    return new SetCaptureResult(file, bytes, sw.Elapsed.TotalMilliseconds,
                        "isolate_commit_undo", true, null);
                }
                attempts.Add("isolate_commit_undo");
            }
        }
        catch (Exception outer)
        {
            SafeClearTempMode(view, allowTransactions);
            var (bytesF, fileF) = ExportView(doc, pixelSize);
            sw.Stop();
            return new SetCaptureResult(fileF, bytesF, sw.Elapsed.TotalMilliseconds,
                "plain_fallback", false, "highlight unavailable, exported without it: " + outer.GetType().Name + ": " + outer.Message
                    + (attempts.Count > 0 ? "; " + CaptureVerdict.NoEffectNote(attempts) : ""));
        }
        // every mechanism ran without making the highlight visible: export plain
        // and say so instead of handing back an indistinguishable PNG.
        var (bytesPlain, filePlain) = ExportView(doc, pixelSize);
        sw.Stop();
        return new SetCaptureResult(filePlain, bytesPlain, sw.Elapsed.TotalMilliseconds,
            "plain_isolate_no_effect", false, CaptureVerdict.NoEffectNote(attempts));
    }

    // redraw the active view before exporting. No-op on builds whose
    // UIDocument wrapper refuses to do it.
    private static void RefreshActiveView(Document doc)
    {
        try { new UIDocument(doc).RefreshActiveView(); }
        catch (global::Autodesk.Revit.Exceptions.ArgumentException) { }
        catch (global::Autodesk.Revit.Exceptions.InvalidOperationException) { }
    }

    // best-effort peek at the view's temporary hide/isolate state; false when
    // Revit refuses to answer.
    private static bool IsTempIsolateActive(View view)
    {
        try { return view.IsTemporaryHideIsolateActive(); }
        catch { return false; }
    }

    // disable whatever temporary isolate mode the capture left on the view
    // (callers check IsTempIsolateActive first and skip capturing with isolate
    // when the user had one on). Clearing is best-effort: first without a
    // transaction, then inside one when transactions are allowed.
    private static void SafeClearTempMode(View view, bool allowTransactions)
    {
        if (!IsTempIsolateActive(view))
            return; // already off - nothing to clear, and clearing it again can itself raise
        // A successful clear without a transaction returns at once, so no transaction is opened.
        try { view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate); return; }
        catch { }
        // Without transactions the isolate stays on the view; only a warning is traced.
        if (!allowTransactions)
        {
            // --read-only promised NO transactions, so this clear cannot run here
            Trace.TraceWarning("[Dralelor.Capture] temporary isolate could not be cleared without a transaction; left on screen (Read-only commits nothing).");
            return;
        }
        try
        {
            using var t = new Transaction(view.Document, "Dralelor: clear temporary isolate");
            t.Start();
            view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            t.Commit();
        }
        catch
        {
        }
    }

    public static CaptureResult ScreenCapture(UIDocument uidoc)
    {
        var doc = uidoc.Document;
        // Only an open UIView whose view is the active view can be captured.
        var uiview = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == doc.ActiveView.Id)
                     ?? throw new InvalidOperationException("Active view has no open UIView");
        var r = uiview.GetWindowRectangle();
        // The window rectangle is in screen pixels: Left 100 and Right 900 give a width of 800.
        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        if (w <= 0 || h <= 0)
            throw new InvalidOperationException($"Degenerate view rectangle {w}x{h}");

        var dir = NewCaptureDir();
        var path = Path.Combine(dir, "screen.png");
        var sw = Stopwatch.StartNew();
        // CopyFromScreen reads desktop pixels, so anything drawn over the view rectangle lands in
        // the PNG.
        using (var bmp = new System.Drawing.Bitmap(w, h))
        {
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.CopyFromScreen(r.Left, r.Top, 0, 0, new System.Drawing.Size(w, h));
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        sw.Stop();
        return new CaptureResult(sw.Elapsed.TotalMilliseconds, new FileInfo(path).Length, path,
            "Captures whatever overlaps the view rect (dialogs, other windows)");
    }

    public static CaptureResult CustomExporterWalk(Document doc)
    {
        if (doc.ActiveView is not View3D view3D)
            throw new InvalidOperationException("custom_exporter_walk requires an active 3D view (CustomExporter is 3D-only)");
        var ctx = new CountingExportContext();
        var ce = new CustomExporter(doc, ctx);
        ce.IncludeGeometricObjects = false;
        // Errors on single elements do not abort the walk.
        ce.ShouldStopOnError = false;
        var sw = Stopwatch.StartNew();
        ce.Export(view3D);
        sw.Stop();
        return new CaptureResult(sw.Elapsed.TotalMilliseconds, 0, null,
            $"Geometry walk only (no image): {ctx.ElementCount} elements, {ctx.PolymeshCount} polymeshes, {ctx.VertexCount} vertices");
    }

    /// <summary>
    /// This context only counts. Every node returns Proceed, so instances and links are walked too.
    /// VertexCount is a long because per-mesh point counts are summed over the whole view.
    /// </summary>
    private sealed class CountingExportContext : IExportContext
    {
        public int ElementCount { get; private set; }
        public int PolymeshCount { get; private set; }
        public long VertexCount { get; private set; }
        public bool Start() => true;
        public void Finish() { }
        public bool IsCanceled() => false;
        public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
        public void OnViewEnd(ElementId elementId) { }
        public RenderNodeAction OnElementBegin(ElementId elementId) { ElementCount++; return RenderNodeAction.Proceed; }
        public void OnElementEnd(ElementId elementId) { }
        public RenderNodeAction OnInstanceBegin(InstanceNode node) => RenderNodeAction.Proceed;
        public void OnInstanceEnd(InstanceNode node) { }
        public RenderNodeAction OnLinkBegin(LinkNode node) => RenderNodeAction.Proceed;
        public void OnLinkEnd(LinkNode node) { }
        public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;
        public void OnFaceEnd(FaceNode node) { }
        public void OnPolymesh(PolymeshTopology node) { PolymeshCount++; VertexCount += node.NumberOfPoints; }
        public void OnRPC(RPCNode node) { }
        public void OnLight(LightNode node) { }
        public void OnMaterial(MaterialNode node) { }
    }
}
