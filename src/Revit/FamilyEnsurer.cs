using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Side-loads the plugin's bundled default families into the active document when a
/// batch needs a kind and none is there, so the model ends up owning a recognisable
/// family of every kind it exported.
///
/// A bundle that cannot be found or loaded marks the kind unavailable process-wide so
/// a broken bundle does not cost a failed load attempt per element per batch; a load
/// that fails only for this document leaves the kind available for other documents.
/// </summary>
public static class FamilyEnsurer
{
    /// <summary>
    /// These sets are static, so they are shared by every open document in the process. Every
    /// access goes through Gate.
    /// </summary>
    private static readonly HashSet<BundledFamilies.Kind> UnavailableKinds = new();
    private static readonly object Gate = new();

    /// <summary>Families loaded or minted this batch, compared case-insensitively.</summary>
    private static readonly HashSet<string> LoadedThisBatch = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kinds whose document copy has already been checked against the bundled
    /// revision this batch.
    /// </summary>
    private static readonly HashSet<BundledFamilies.Kind> FreshenedThisBatch = new();

    /// <summary>
    /// (Document, kind, pack version) triples that already had their one refresh
    /// attempt this session, so a refresh that did not take is not retried.
    /// </summary>
    private static readonly HashSet<(Guid Document, BundledFamilies.Kind Kind, int? Version)>
        RefreshAttempted = new();

    /// <summary>The Families folder shipped next to the executing assembly, or null
    /// when it is not there.</summary>
    public static string BundleFamiliesDir()
    {
        // The bundle sits one level above the assembly folder. An assembly in ".../Plugin/bin"
        // gives ".../Plugin/Families", and GetFullPath collapses the "..".
        var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // Location is empty for an assembly loaded from bytes. In that case no bundle is found.
        if (string.IsNullOrEmpty(assemblyDir)) return null;
        var dir = Path.GetFullPath(Path.Combine(assemblyDir, "..", "Families"));
        return Directory.Exists(dir) ? dir : null;
    }

    /// <param name="doc">Document to load the family into.</param>
    /// <param name="info">Bundled family to load if missing.</param>
    /// <param name="markUnavailableOnFailure">Whether a load failure should mark this
    /// bundled kind unavailable for the rest of the session. Callers that can recover
    /// the default from authored/user/library fabrication after a failed open-document
    /// ensure attempt pass false so one document cannot poison bundled fallback for
    /// later documents.</param>
    public static string EnsureLoaded(Document doc, BundledFamilies.Info info,
        bool markUnavailableOnFailure = true)
    {
        // LoadFamily needs its own transaction: close any open batch first.
        BatchTx.SplitIfOpen("a bundled family load");
        // Only the set check is held under Gate. The load itself runs outside the lock, so a slow
        // load does not block other callers.
        lock (Gate)
        {
            if (UnavailableKinds.Contains(info.Kind)) return null;
        }

        var familiesDir = BundleFamiliesDir();
        if (familiesDir == null)
        {
            // With false, the caller recovers through another tier, so the missing folder is
            // reported only by the null return.
            if (markUnavailableOnFailure)
                MarkUnavailable(info.Kind, "bundle Families folder not found (dev side-load without the seed pack?)");
            return null;
        }

        var bundlePath = Path.Combine(familiesDir, info.FileName);
        var result = FamilyLoader.Load(
            doc, info.FamilyName, bundlePath, BundledFamilies.PackVersion);
        if (!result.Success)
        {
            // Only a Bundle-scoped failure takes the kind out for the session. A failure confined
            // to this document just logs and keeps the tier.
            if (ShouldDisableTier(markUnavailableOnFailure, result.FailureScope))
                MarkUnavailable(info.Kind, result.Error ?? "unknown load failure");
            else
                Trace.TraceWarning(
                    $"[FamilyEnsurer] Bundled default '{info.Kind}' could not be loaded into THIS " +
                    $"document ({result.Error ?? "unknown load failure"}); the bundled tier stays " +
                    "available for other documents this session.");
            return null;
        }

        // The loader may report a name other than the bundle's. Fall back to the bundle's name
        // when it reports none.
        var familyName = result.FamilyName ?? info.FamilyName;
        // AlreadyLoaded means nothing changed. It is neither recorded nor logged, so repeated
        // ensures per element stay quiet.
        if (!result.AlreadyLoaded)
        {
            NoteLoaded(AddedFamilyEntry(familyName, result.ReplacedEmptyShell));
            Trace.TraceWarning("[FamilyEnsurer] " +
                DescribeAdd(info.FamilyName, result.Reloaded, result.ReplacedEmptyShell));
        }
        return familyName;
    }

    /// <summary>
    /// Ensure the bundled family exists while a caller already owns the transaction.
    /// </summary>
    public static string EnsureLoadedInOpenTransaction(Document doc, BundledFamilies.Info info, out bool added)
    {
        added = false;
        if (IsUnavailable(info.Kind)) return null;

        var familiesDir = BundleFamiliesDir();
        if (familiesDir == null)
        {
            // This path has no opt-out: a missing folder always disables the kind for the session.
            MarkUnavailable(info.Kind, "bundle Families folder not found (dev side-load without the seed pack?)");
            return null;
        }

        // No BatchTx split here, because the caller's transaction hosts the load.
        var result = FamilyLoader.LoadInOpenTransaction(
            doc, info.FamilyName, Path.Combine(familiesDir, info.FileName));
        if (!result.Success)
        {
            if (ShouldDisableTier(markUnavailableOnFailure: true, result.FailureScope))
                MarkUnavailable(info.Kind, result.Error ?? "unknown load failure");
            else
                Trace.TraceWarning(
                    $"[FamilyEnsurer] Bundled default '{info.Kind}' could not be loaded into THIS " +
                    $"document ({result.Error ?? "unknown load failure"}); the bundled tier stays " +
                    "available for other documents this session.");
            return null;
        }

        var familyName = result.FamilyName ?? info.FamilyName;
        if (!result.AlreadyLoaded)
        {
            added = true;
            NoteLoaded(familyName);
            // This path always describes a plain load; the result's reload and shell flags are not
            // consulted.
            Trace.TraceWarning("[FamilyEnsurer] " +
                DescribeAdd(info.FamilyName, reloaded: false, replacedEmptyShell: false));
        }
        return familyName;
    }

    /// <summary>
    /// Once per kind per batch, bring the document's copy of the bundled family up
    /// to the stamp BundledFamilies.PackVersion declares. Documents carry the
    /// family they first loaded, and a later pack revision otherwise never reaches them.
    /// </summary>
    public static void EnsureCurrent(Document doc, BundledFamilies.Info info)
    {
        lock (Gate)
        {
            if (UnavailableKinds.Contains(info.Kind)) return;
            // The kind is claimed before the scan. A second call in the same batch returns at
            // once, even if the first found nothing to refresh.
            if (!FreshenedThisBatch.Add(info.Kind)) return;
        }

        // Names match case-insensitively, and the first match wins.
        var loaded = new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .FirstOrDefault(f =>
                string.Equals(f.Name, info.FamilyName, StringComparison.OrdinalIgnoreCase));
        // An absent family is not refreshed here; adding a missing one is EnsureLoaded's job.
        if (loaded == null) return;

        var stamp = FamilyLoader.ReadPackStamp(doc, loaded);
        if (!BundledFamilies.NeedsPackRefresh(stamp.Version, BundledFamilies.PackVersion)) return;

        lock (Gate)
        {
            // The key includes the stamp version. An unchanged stamp after a refresh means it did
            // not take. A different stale stamp gets its own single attempt.
            if (!RefreshAttempted.Add((doc.CreationGUID, info.Kind, stamp.Version)))
            {
                Trace.TraceInformation(
                    $"[FamilyEnsurer] '{info.FamilyName}' still reads as pack {stamp.Describe()} and a " +
                    "refresh was already attempted for this document this session — not retrying. " +
                    "The model keeps this definition until the family is reloaded by hand.");
                return;
            }
        }

        Trace.TraceInformation(
            $"[FamilyEnsurer] Document copy of '{info.FamilyName}' reads as pack {stamp.Describe()}; " +
            $"the plugin ships v{BundledFamilies.PackVersion} — attempting one refresh for this " +
            "document this session.");
        // False here, so one document's failed refresh cannot take the bundled tier away from
        // other documents.
        EnsureLoaded(doc, info, markUnavailableOnFailure: false);
    }

    /// <summary>Reset the per-batch loaded-family list and the once-per-kind refresh
    /// check at the start of a push batch.</summary>
    public static void BeginBatch()
    {
        // UnavailableKinds and RefreshAttempted are left alone here; they last the whole session.
        lock (Gate)
        {
            LoadedThisBatch.Clear();
            FreshenedThisBatch.Clear();
        }
    }

    /// <summary>Snapshot the families loaded this batch, sorted and distinct. Safe at any
    /// time.</summary>
    public static IReadOnlyList<string> LoadedFamilies()
    {
        lock (Gate)
        {
            // The set is already distinct case-insensitively. Sorting gives the receipt a stable
            // order.
            return LoadedThisBatch
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>Record a loaded family name, also for loads made outside this class.
    /// Null or blank names are dropped.</summary>
    internal static void NoteLoaded(string familyName)
    {
        if (string.IsNullOrWhiteSpace(familyName)) return;
        lock (Gate) { LoadedThisBatch.Add(familyName); }
    }

    /// <summary>Record a family type minted into the document, as "kind: type".
    /// Null or blank type names are dropped.</summary>
    internal static void NoteMinted(string kind, string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName)) return;
        // For example, NoteMinted("Door", " 900x2100 ") records "Door: 900x2100". Only the type
        // name is trimmed.
        lock (Gate) { LoadedThisBatch.Add(kind + ": " + typeName.Trim()); }
    }

    internal static string DescribeAdd(string familyName, bool reloaded, bool replacedEmptyShell)
    {
        // The shell check comes first, so a shell replacement is reported as such even when
        // reloaded is also true.
        if (replacedEmptyShell)
            return $"REPLACED a typeless shell of '{familyName}' with the bundled definition — " +
                   "the shell blocked loading and nothing could ever have been placed from it. " +
                   "The model now carries a family it can actually build with, where before it " +
                   "carried a name.";
        if (reloaded)
            return $"UPDATED {Brand.DisplayName} default family '{familyName}' to seed pack " +
                   $"v{BundledFamilies.PackVersion} — the model carried an older " +
                   "definition. Elements in this export are re-sized against the new one; any " +
                   "that were not exported keep what the old definition gave them until they are.";
        return $"Loaded {Brand.DisplayName} default family '{familyName}' from the plugin bundle — the model " +
               "had no suitable family for this element. It now appears in the Project Browser " +
               "and will be reused by future exports.";
    }

    /// <summary>The receipt entry for a load that took; a replaced shell is tagged.</summary>
    internal static string AddedFamilyEntry(string familyName, bool replacedEmptyShell) =>
        replacedEmptyShell ? familyName + " (replaced an empty shell)" : familyName;

    /// <summary>Whether a failed load should take the tier out for the rest of the
    /// session: only when the caller asked and the failure was the bundle's own.</summary>
    internal static bool ShouldDisableTier(bool markUnavailableOnFailure, LoadFailureScope scope) =>
        markUnavailableOnFailure && scope == LoadFailureScope.Bundle;

    internal static bool IsUnavailable(BundledFamilies.Kind kind)
    {
        lock (Gate) { return UnavailableKinds.Contains(kind); }
    }

    private static void MarkUnavailable(BundledFamilies.Kind kind, string reason)
    {
        bool added;
        lock (Gate)
        {
            added = UnavailableKinds.Add(kind);
        }
        // Add returns true only the first time, so each kind is logged once per session. The trace
        // runs outside the lock.
        if (added)
            Trace.TraceInformation(
                $"[FamilyEnsurer] Bundled default '{kind}' unavailable ({reason}); " +
                "the ensure-loaded tier is skipped for this kind this session.");
    }
}
