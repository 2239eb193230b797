using System;
using System.Diagnostics;
using System.IO;

namespace Dralelor.RevitPlugin.Models;

public partial class ConnectionSettings
{
    /// <summary>
    /// Runs <paramref name="replace"/>, retrying while it fails with <see cref="SharingViolation"/>
    /// or <see cref="UnableToRemoveReplaced"/> (an antivirus scanner or indexer briefly holding the
    /// file), up to <see cref="ReplaceAttempts"/> tries with a growing <paramref name="sleep"/>
    /// (50, 100, 150, 200 ms) between them. The last failure, and any other, propagates.
    /// </summary>
    internal static void ReplaceRetrying(Action replace, Action<int> sleep)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                replace();
                return;
            }
            catch (IOException ex) when (attempt < ReplaceAttempts
                                         && (ex.HResult == SharingViolation || ex.HResult == UnableToRemoveReplaced))
            {
                Trace.TraceWarning($"[ConnectionSettings] Replace attempt {attempt} found the file in use; retrying");
                sleep(50 * attempt);
            }
        }
    }
}
