using System.Text.Json;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// A batch whose every row was declined, with nothing replacing and writes not
/// locked, is answered by the gate without touching the document.
/// </summary>
internal static class AllDeclinedBatch
{
    /// <summary>
    /// rows &gt; 0 keeps an empty batch out. Example: 3 rows, 3 declined, 0 replacing, unlocked
    /// gives true; any replacing row or a lock gives false.
    /// </summary>
    internal static bool Applies(int rows, int declined, int replacing, bool writesLocked) =>
        rows > 0 && declined == rows && replacing == 0 && !writesLocked;

    /// <summary>
    /// The reply reports nothing changed and echoes the caller's mode name.
    /// </summary>
    internal static string GateReply(string modeWireName) =>
        JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["writeResult"] = new Dictionary<string, object>
            {
                ["changed"] = 0,
                ["affectedCount"] = 0,
                ["mode"] = modeWireName,
            },
        });
}
