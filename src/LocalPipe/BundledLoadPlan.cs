using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

// The Revit-independent core of loading a bundled family: resolves a family name to its file in the pack.
internal static class BundledLoadPlan
{
    // The two uninstalled-pack shapes.
    internal const string PackMissing = "pack_missing";
    internal const string FileMissing = "file_missing";

    // The bundled families that have a file; families still awaiting a file are left out.
    internal static IReadOnlyList<BundledFamilies.Info> Table { get; } =
        BundledFamilies.All.Where(i => !BundledFamilies.AwaitingFile.Contains(i)).ToList();

    /// <summary>
    /// Ordinal sorting keeps the list in the refusal in the same order on every run.
    /// </summary>
    internal static List<string> Available(IReadOnlyList<BundledFamilies.Info> table)
        => table.Select(i => i.FamilyName).OrderBy(n => n, StringComparer.Ordinal).ToList();

    // An unknown name is refused with the list of available names; a known name without a pack
    // directory or without its file on disk is refused as unavailable.
    internal static (string? Path, PredicateRefusal? Refusal) Resolve(
        string bundled, IReadOnlyList<BundledFamilies.Info> table, string? packDir, Func<string, bool> fileExists)
    {
        // When several entries share a family name, the first entry's file is used.
        var entry = table.Where(i => string.Equals(i.FamilyName, bundled, StringComparison.Ordinal)).ToList();
        if (entry.Count == 0)
        {
            return (null, PredicateRefusal.BundledFamilyUnknown(bundled, Available(table)));
        }

        // The name is checked before the pack. An unknown name is therefore reported as unknown,
        // with the available list, even when no pack is installed.
        if (packDir is null)
        {
            return (null, PredicateRefusal.BundledFamilyUnavailable(bundled, PackMissing));
        }

        var path = Path.Combine(packDir, entry[0].FileName);
        return fileExists(path)
            ? (path, null)
            : (null, PredicateRefusal.BundledFamilyUnavailable(bundled, FileMissing));
    }
}
