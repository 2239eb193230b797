namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// A bounded, newest-first record of the callers that reached the dispatcher
/// THIS session, so the settings window can show "last seen" next to each
/// caller the TRUST FILE holds. The file is cross-session memory of things
/// this copy never granted; nothing else in the UI says that — and a revoke
/// that found the file EMPTY while a caller is plainly working looks broken
/// until someone explains why the trust file is not a list of users.
///
/// Only callers that SURVIVED admission are recorded (via
/// <see cref="Note"/>): a refused caller is working as intended and must
/// never appear as if trusted. Nothing here outlives the session, and a
/// window that has not opened simply shows no attribution yet.
///
/// Thread-safe: <see cref="Note"/> is invoked from the named-pipe server
/// thread, <see cref="Snapshot"/> from the UI thread.
/// </summary>
internal static class RelayCallersSeen
{
    private static readonly object Lock = new();

    /// <summary>
    /// Plenty for a single-user fleet; the list only has to cover the callers
    /// a window is plausibly shown next to.
    /// </summary>
    internal const int Capacity = 8;

    private static readonly List<Caller> Seen = [];

    /// <summary>
    /// Records a caller that was just admitted to the dispatcher. The same
    /// pairing moves to the front rather than duplicating. The label is the
    /// caller's own app_name and rides unverified; a blank one earns no
    /// entry, because a caller nobody can name is not one to show anyone.
    /// </summary>
    internal static void Note(string pairingId, string label)
    {
        if (string.IsNullOrWhiteSpace(pairingId) || string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        lock (Lock)
        {
            // Removing the pairing before inserting keeps one entry per pairing and refreshes its
            // label and time to the latest admission.
            Seen.RemoveAll(c => c.PairingId == pairingId);
            // Only the label is trimmed. Pairing ids compare exactly, so one that differs only in
            // whitespace gets its own entry.
            Seen.Insert(0, new Caller(pairingId, label.Trim(), DateTime.UtcNow));
            // With Capacity 8, a ninth distinct caller drops the least recently seen one.
            if (Seen.Count > Capacity)
            {
                Seen.RemoveRange(Capacity, Seen.Count - Capacity);
            }
        }
    }

    internal static List<Caller> Snapshot()
    {
        lock (Lock)
        {
            // A copy lets the UI thread iterate without holding the lock while the pipe thread
            // keeps writing.
            return [.. Seen];
        }
    }

    /// <summary>Test seam: the record is shared session state.</summary>
    internal static void ResetForTests()
    {
        lock (Lock)
        {
            Seen.Clear();
        }
    }

    internal sealed record Caller(string PairingId, string Label, DateTime LastSeenUtc)
    {
        private const int DisplayIdChars = 11;

        /// <summary>
        /// Long ids are cut to 11 characters: label "Viewer" with a 20-character pairing id
        /// displays as "Viewer (" plus its first 11 characters plus ")".
        /// </summary>
        internal string Display =>
            $"{Label} ({(PairingId.Length <= DisplayIdChars ? PairingId : PairingId[..DisplayIdChars])})";
    }
}
