using System;
using System.Diagnostics;
using System.IO;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The bundle's OWN shared-parameter definition file (<c>DRALELOR_SharedParams.txt</c>), packed beside the
/// bundled families.
/// </summary>
internal static class BundledSharedParams
{
    /// <summary>The one fixed name the packed text rides under.</summary>
    internal const string FileName = "DRALELOR_SharedParams.txt";

    /// <summary>The packed text's absolute path, or <c>null</c> when there is no bundle families
    /// directory or the file is absent from it.</summary>
    internal static string? PathOrNull()
    {
        // Returns null when there is no bundle directory, before any path is built.
        string? dir = FamilyEnsurer.BundleFamiliesDir();
        if (dir is null) return null;
        string path = Path.Combine(dir, FileName);
        // File.Exists also returns false for a path that cannot be accessed, so that case is
        // reported as absent too.
        return File.Exists(path) ? path : null;
    }

    /// <summary>The packed text verbatim, or <c>null</c> when absent (see <see cref="PathOrNull"/>)
    /// or unreadable. A read failure is LOGGED, not thrown.</summary>
    internal static string? ReadText()
    {
        string? path = PathOrNull();
        if (path is null) return null;
        // The file can vanish between the existence check and this read. FileNotFoundException
        // derives from IOException, so that case also yields null. Exceptions other than these two
        // propagate.
        try { return File.ReadAllText(path); }
        catch (IOException ex)
        {
            Trace.TraceWarning(
                $"[{nameof(BundledSharedParams)}] {FileName} could not be read: {ex.Message}");
            return null;
        }
        catch (UnauthorizedAccessException ex)
        {
            Trace.TraceWarning(
                $"[{nameof(BundledSharedParams)}] {FileName} could not be read: {ex.Message}");
            return null;
        }
    }
}
