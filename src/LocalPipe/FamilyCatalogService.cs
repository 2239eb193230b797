using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The filesystem half of <c>searchFamilies</c>: root resolution against the enrolled libraries,
/// the walk over family files, the real-file validation of resolved refs, and the
/// IsInsideLibraries boundary that every path crossing the protocol passes through.
/// </summary>
internal static class FamilyCatalogService
{
    /// <summary>
    /// A "root" that escapes the library policy. <see cref="CallerPath"/> is what the caller
    /// sent; the message itself never contains a path.
    /// </summary>
    internal sealed class OutsideLibraryException : Exception
    {
        public OutsideLibraryException(string callerPath)
            : base("path outside the library roots")
            => CallerPath = callerPath;

        internal string CallerPath { get; }
    }

    /// <summary>
    /// Resolve the walk's start points. Without requested roots every enrolled library with a
    /// usable canonical path is a start point. Otherwise each requested path is canonicalized and
    /// must lie inside an enrolled root without passing through a link; anything else throws
    /// <see cref="OutsideLibraryException"/>.
    /// </summary>
    internal static List<(int RootIndex, string Dir)> ResolveRoots(
        IReadOnlyList<(string Name, string Path)> libs, IReadOnlyList<string>? requested) {
        // Unusable roots become "" instead of being dropped, so each index here still equals the
        // index into libs that RootIndex carries.
        var roots = libs.Select(l => FamilyCatalogPlan.Canonical(l.Path) ?? "").ToList();
        // Only null means "all libraries"; an empty requested list yields no start points at all.
        if (requested is null)
            return roots.Select((c, i) => (i, c)).Where(t => t.Item2.Length > 0).ToList();
        var starts = new List<(int RootIndex, string Dir)>();
        foreach (var raw in requested)
        {
            var canon = FamilyCatalogPlan.Canonical(raw);
            var rootIndex = canon is null ? null : FamilyCatalogPlan.RootIndexFor(roots, canon);
            // One bad entry rejects the whole request, and the exception carries the raw path as
            // sent, not the canonical one.
            if (canon is null || rootIndex is not { } i || ReachedThroughLink(roots[i], canon))
                throw new OutsideLibraryException(raw);
            starts.Add((i, canon));
        }
        return starts;
    }

    /// <summary>
    /// Whether any component on the way DOWN to <paramref name="path"/> (inclusive of the path
    /// itself, exclusive of the root) is a link. The walk never DESCENDS into a folder link, but a
    /// caller may NAME one as its start point, so the caller's path is checked — and deriving a
    /// start point by dirname is exactly how a link used to be laundered into one: the file's
    /// parent is a genuine directory even when that directory is reached THROUGH a link.
    /// </summary>
    internal static bool ReachedThroughLink(string root, string path, Func<string, bool>? isLink = null)
    {
        var isLinkDir = isLink ?? IsLink;
        // Walks upward from path and stops at the root, so the root itself is never tested.
        // GetDirectoryName returning null gives "", which ends the loop.
        for (var d = path; d.Length > root.Length && FamilyCatalogPlan.IsUnder(root, d); d = Path.GetDirectoryName(d) ?? "")
            if (Directory.Exists(d) && isLinkDir(d)) return true;
        return false;
    }

    /// <summary>
    /// Walk <paramref name="starts"/> (each a canonical directory inside an enrolled root), match by
    /// <paramref name="query"/> + <paramref name="category"/>. Returns rows
    /// <c>{ rootIndex, relativePath, name, folder, hasTypeCatalog, typeCount }</c> and an extras
    /// map ready for the protocol result.
    /// </summary>
    internal static (List<Dictionary<string, object?>> Families, Dictionary<string, object?> Extra)
        Search(IReadOnlyList<(string Name, string Path)> libs,
               IReadOnlyList<(int RootIndex, string Dir)> starts,
               string? query, string? category, bool? hasTypeCatalog, int? limitRequested, int scanCap = 100000)
    {
        var (limit, limitCapped) = FamilyCatalogPlan.Limit(limitRequested);
        var rows = new List<Dictionary<string, object?>>();
        int entriesVisited = 0, dirsSkipped = 0;
        bool stopped = false, scanCapped = false;

        foreach (var (rootIndex, start) in starts)
        {
            // Relative paths are taken against the enrolled root, not the start directory, so rows
            // from a nested start still read e.g. "Doors/Interior/D1.rfa".
            var rootCanonical = FamilyCatalogPlan.Canonical(libs[rootIndex].Path)!;
            var pending = new Stack<string>();
            pending.Push(start);
            while (pending.Count > 0 && !stopped && !scanCapped)
            {
                var dir = pending.Pop();
                string[] families, subs;
                try
                {
                    families = Directory.GetFiles(dir, "*.rfa"); // case-insensitive on Windows
                    subs = Directory.GetDirectories(dir);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable or vanished directory is counted and skipped; the rest of the
                    // walk goes on.
                    dirsSkipped++;
                    continue;
                }
                // Sorting makes the visit order, and therefore which rows survive the limit, the
                // same on every run.
                Array.Sort(families, StringComparer.OrdinalIgnoreCase);
                Array.Sort(subs, StringComparer.OrdinalIgnoreCase);

                // Push subdirectories in reverse so the stack pops them in case-insensitive ASC
                // order, and skip folder links (cycle guard).
                for (var s = subs.Length - 1; s >= 0; s--)
                    if (!IsLink(subs[s]))
                        pending.Push(subs[s]);

                foreach (var file in families)
                {
                    // Backups and file links are skipped before the scan cap, so they never use up
                    // scanCap.
                    if (FamilyCatalogPlan.IsBackupFile(Path.GetFileName(file))) continue;
                    if (IsFileLink(file)) continue;
                    // The cap is tested before counting, so entriesVisited never exceeds scanCap.
                    // With scanCap 3 and exactly 3 eligible files, scanCapped stays false; a 4th
                    // eligible file sets it.
                    if (entriesVisited >= scanCap) { scanCapped = true; break; }
                    entriesVisited++;

                    var relative = FamilyCatalogPlan.RelativePath(rootCanonical, file);
                    var folderIdx = relative.LastIndexOf('/');
                    // For "Doors/Interior/D1.rfa", folder is "Doors/Interior" and folderName below
                    // is "Interior". A file at the root has folder "".
                    var folder = folderIdx < 0 ? "" : relative.Substring(0, folderIdx);
                    if (!FamilyCatalogPlan.Matches(query, category, Path.GetFileName(file), folder)) continue;

                    var catalog = Path.ChangeExtension(file, ".txt"); // safe: extension verified *.rfa above
                    bool typed = File.Exists(catalog);
                    // A null hasTypeCatalog keeps files with and without a catalog.
                    if (hasTypeCatalog is { } wantType && wantType != typed) continue;

                    // Collection cap: stop at the first match past the limit, so truncation is
                    // detectable and the walk bounds its work on huge libraries.
                    if (rows.Count >= limit) { stopped = true; break; }

                    // An unreadable catalog still reports hasTypeCatalog true, but with null type
                    // names.
                    var typeNames = typed ? ReadCatalogTypes(catalog) : null;
                    var segs = folder.Split('/');
                    var folderName = segs.LastOrDefault(s => s.Length > 0) ?? "";
                    rows.Add(FamilyCatalogPlan.Row(rootIndex, relative, folderName, typed, typeNames));
                }
            }
            // A stop or cap also ends the remaining start points, not just the current one.
            if (stopped || scanCapped) break;
        }
        // Each root is listed once, in ascending order, even when several start points share it or
        // none of them matched.
        var usedRoots = starts.Select(s => s.RootIndex).Distinct().OrderBy(i => i).Select(i => new Dictionary<string, object?> { ["rootIndex"] = i, ["name"] = libs[i].Name }).ToList();
        return (rows, FamilyCatalogPlan.Extras(limit, limitCapped, entriesVisited, stopped, scanCapped, dirsSkipped, usedRoots));
    }

    /// <summary>
    /// Whether the file is a link (symlink/reparse point). A file that cannot be inspected is
    /// treated as a link.
    /// </summary>
    internal static bool IsFileLink(string file)
    {
        try { return new FileInfo(file).LinkTarget is not null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    private static bool IsLink(string dir)
    {
        try { return new DirectoryInfo(dir).LinkTarget is not null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return true; } // unreadable or vanished: do not descend into it
    }

    private static List<string>? ReadCatalogTypes(string catalogPath)
    {
        // Only I/O and access errors become null.
        try { return FamilyCatalogPlan.ParseCatalogTypes(File.ReadLines(catalogPath, FamilyCatalogPlan.CatalogEncoding)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Whether an absolute file path lies strictly inside an enrolled root: the shared gate behind
    /// every path that crosses the protocol. Relative paths are refused outright, the path is
    /// canonicalized before the roots comparison, the root itself does not count, no directory on
    /// the way down may be a link, and an existing file must not be a link either.
    /// </summary>
    internal static bool IsInsideLibraries(
        IReadOnlyList<(string Name, string Path)> libs, string rawPath,
        Func<string, bool>? isDirLink = null, Func<string, bool>? isFileLink = null)
    {
        var path = FamilyCatalogPlan.Canonical(rawPath);
        // Rootedness is checked on the raw input, so a relative path is refused however it
        // canonicalizes.
        if (path is null || !Path.IsPathRooted(rawPath)) return false;
        var roots = libs.Select(l => FamilyCatalogPlan.Canonical(l.Path) ?? "").ToList();
        // Unusable roots are left out before the containing root is looked up.
        var rootIndex = FamilyCatalogPlan.RootIndexFor(roots.Where(r => r.Length > 0).ToList(), path);
        if (rootIndex is null) return false;
        // This must filter exactly as the lookup above did, or the index would pick the wrong
        // root.
        var canonical = roots.Where(r => r.Length > 0).ToList()[rootIndex.Value];
        if (string.Equals(canonical, path, StringComparison.OrdinalIgnoreCase)) return false;
        var directory = Path.GetDirectoryName(path);
        // The containing directory may be reached through a link too.
        if (directory is null || ReachedThroughLink(canonical, directory, isDirLink)) return false;
        if (File.Exists(path))
        {
            var treatAsLink = isFileLink ?? IsFileLink;
            return !treatAsLink(path);
        }
        return true;
    }

    /// <summary>
    /// Resolve a catalog library-relative reference to an absolute path under its owning root.
    /// The reference must be bounded (plain segments only), the result must lie strictly inside
    /// the root, no directory on the way down may be a link, and an existing file at the result
    /// must not be a link. Returns null otherwise.
    /// </summary>
    internal static string? ResolveLibraryRef(
        IReadOnlyList<(string Name, string Path)> libs, int rootIndex, string relativePath)
    {
        if (rootIndex < 0 || rootIndex >= libs.Count) return null;
        if (!FamilyCatalogPlan.RelativeIsBounded(relativePath)) return null;
        var canonical = FamilyCatalogPlan.Canonical(libs[rootIndex].Path);
        if (canonical is null) return null;
        // '/' separators become native ones. The combined path is canonicalized before the IsUnder
        // test, so the containment check runs on the resolved path.
        var candidate = FamilyCatalogPlan.Canonical(Path.Combine(canonical, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (candidate is null || !FamilyCatalogPlan.IsUnder(canonical, candidate)
            || string.Equals(canonical, candidate, StringComparison.OrdinalIgnoreCase)) return null;
        var directory = Path.GetDirectoryName(candidate);
        if (directory is null || ReachedThroughLink(canonical, directory)) return null;
        if (File.Exists(candidate) && IsFileLink(candidate)) return null;
        return candidate;
    }
}
