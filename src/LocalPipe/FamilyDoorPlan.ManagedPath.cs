namespace Dralelor.RevitPlugin.LocalPipe;

internal static partial class FamilyDoorPlan
{
    /// <summary>
    /// Maps a caller's root-relative family path into the managed folder. False for a rooted or
    /// drive-prefixed path, a reserved device name, or a path that escapes the root.
    /// </summary>
    internal static bool TryResolveManaged(string root, string callerPath, out string fullPath)
    {
        fullPath = "";
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(callerPath))
        {
            return false;
        }

        // Both separators count on every OS, so "\x.rfa" is rooted and "a\..\..\x" escapes.
        var relative = callerPath.Replace('\\', '/');
        if (relative.StartsWith('/') || DrivePrefix.IsMatch(relative) || Path.IsPathRooted(callerPath))
        {
            return false;
        }

        var segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // "CON.rfa" names a device, not a file, whatever its extension.
        if (segments.Length == 0 || segments.Any(s => s == ".." || ReservedDeviceName.IsMatch(s.Split('.')[0])))
        {
            return false;
        }

        try
        {
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var candidate = Path.GetFullPath(Path.Combine(new[] { rootFull }.Concat(segments).ToArray()));
            if (!candidate.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            fullPath = candidate;
            return true;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
