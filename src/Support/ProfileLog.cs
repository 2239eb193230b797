using Dralelor.RevitPlugin.Logging;

namespace Dralelor.RevitPlugin.Support;

/// <summary>
/// The profile log: <c>profile.log</c> beside plugin.log, one UTC-stamped structured line per
/// <c>batch_profile</c>/<c>write_profile</c> event. Never throws.
/// </summary>
internal static class ProfileLog
{
    private const string FileName = "profile.log";
    private static readonly object Gate = new();

    /// <summary>The file, or empty before <see cref="PluginLogger.Initialize"/> has set the log folder.</summary>
    internal static string PathName =>
        string.IsNullOrEmpty(PluginLogger.LogFolder) ? "" : Path.Combine(PluginLogger.LogFolder, FileName);

    /// <summary>Appends one line; before the logger is up the line is dropped.</summary>
    internal static void Append(string line)
    {
        string path = PathName;
        if (path.Length == 0) return;
        try
        {
            lock (Gate)
                File.AppendAllText(path, $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z] {line}{Environment.NewLine}");
        }
        catch { /* never throw — the profile log is a side-channel */ }
    }
}
