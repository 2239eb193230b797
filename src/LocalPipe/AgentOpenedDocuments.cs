using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Threading;

namespace Dralelor.RevitPlugin.LocalPipe;

// The documents an agent opened or created, marked so that the project picker and similar prompts
// are suppressed for them. A mark is keyed by the document's path and, when available, the live
// document object the open call returned.
internal static class AgentOpenedDocuments
{
    // A document's identity for marking: its path and the live document object.
    internal sealed record Key(string? Path, object? Live)
    {
        internal bool SameDocument(Key other, out bool dead)
        {
            dead = false;
            // The path is compared first. The live comparison, and with it any dead report, runs
            // only when the paths differ, so a path match never retires a mark.
            return DocumentLifecyclePolicy.SamePath(Path, other.Path) || SameLive(other, out dead);
        }

        // A throw from the live object's Equals must degrade the comparison, not propagate out of
        // the mark decision: the mark is reported dead so the caller retires it.
        internal bool SameLive(Key other, out bool dead)
        {
            dead = false;
            if (Live is null || other.Live is null)
            {
                return false;
            }

            try
            {
                return Live.Equals(other.Live);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not ThreadAbortException)
            {
                Trace.TraceWarning($"[Dralelor] agent mark dropped: its document's Equals threw ({ex.GetType().Name}: {ex.Message}).");
                dead = true;
                return false;
            }
        }
    }

    private static readonly object Lock = new();
    /// <summary>
    /// Marked and Closing are read and changed only under Lock. The scope depth is kept apart with
    /// Interlocked.
    /// </summary>
    private static readonly List<Key> Marked = new();
    private static readonly Dictionary<int, Key> Closing = new();

    private sealed class Scope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: a second dispose does not lower the depth
            // again.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Interlocked.Decrement(ref _openDepth);
            }
        }
    }

    private static int _openDepth;

    /// <summary>
    /// The mark's key for an open call: the trimmed path, plus the document Revit handed back when
    /// the call returned one. Null when there is neither.
    /// </summary>
    internal static Key? KeyFor(string? pathName, object? liveDocument)
    {
        // A whitespace-only path counts as no path. Example: " a.rvt " becomes "a.rvt".
        string? path = string.IsNullOrWhiteSpace(pathName) ? null : pathName.Trim();
        return path is null && liveDocument is null ? null : new Key(path, liveDocument);
    }

    /// <summary>
    /// The open scope: until disposed, documents opened are the handler's own. Scopes nest.
    /// </summary>
    internal static IDisposable OpenScope()
    {
        Interlocked.Increment(ref _openDepth);
        return new Scope();
    }

    /// <summary>
    /// A volatile read, because the depth changes through Interlocked outside the lock.
    /// </summary>
    internal static bool InOpenScope => Volatile.Read(ref _openDepth) > 0;

    internal enum MarkMatch { NoKey, New, ByLive, ByPath }

    /// <summary>
    /// Mark a document the handler vouches for. Matching a held mark refreshes it with the key's
    /// values; otherwise the mark is new.
    /// </summary>
    internal static MarkMatch Mark(Key key)
    {
        if (key is null)
        {
            return MarkMatch.NoKey;
        }

        lock (Lock)
        {
            int index = FindLocked(key, liveOnly: false);
            if (index >= 0)
            {
                // The match kind is read from the held mark before merging. FindLocked may have
                // matched it by path alone.
                bool sameLive = Marked[index].SameLive(key, out _);
                // Merging keeps a held path or live document that the new key lacks.
                Marked[index] = Merge(Marked[index], key);
                return sameLive ? MarkMatch.ByLive : MarkMatch.ByPath;
            }

            Marked.Add(key);
            return MarkMatch.New;
        }
    }

    /// <summary>
    /// Update a mark that matches the key's live document with the key's values. Returns false
    /// when the key has no live document or no mark matches it.
    /// </summary>
    internal static bool Rekey(Key key)
    {
        // Matching is by live document only, so a path-only key never rekeys a mark.
        if (key?.Live is null)
        {
            return false;
        }

        lock (Lock)
        {
            int index = FindLocked(key, liveOnly: true);
            if (index < 0)
            {
                return false;
            }

            Marked[index] = Merge(Marked[index], key);
            return true;
        }
    }

    internal static void Unmark(Key key)
    {
        if (key is null)
        {
            return;
        }

        lock (Lock)
        {
            // Removes every mark matching the document, not only the first, and also any mark
            // whose comparison reported it dead.
            Marked.RemoveAll(m => m.SameDocument(key, out bool dead) | dead);
        }
    }

    /// <summary>
    /// Note a document's close: remember which mark the closing document matches, so the closed
    /// notification can retire it.
    /// </summary>
    internal static bool NoteClosing(int documentId, Key key)
    {
        lock (Lock)
        {
            // Only a live-document match is noted. A miss clears any earlier note for this id, so
            // a stale note cannot retire a mark later.
            int index = key is null ? -1 : FindLocked(key, liveOnly: true);
            if (index < 0)
            {
                Closing.Remove(documentId);
                return false;
            }

            // The record itself is stored, and Closed retires this exact record by reference.
            Closing[documentId] = Marked[index];
            return true;
        }
    }

    /// <summary>
    /// Finish a close: retire the mark noted for this id when the close succeeded. Returns -1 when
    /// nothing was noted for the id.
    /// </summary>
    internal static int Closed(int documentId, bool succeeded)
    {
        lock (Lock)
        {
            if (!Closing.Remove(documentId, out Key? noted))
            {
                return -1;
            }

            // The note is dropped either way. A failed close keeps the mark.
            return succeeded
                ? Marked.RemoveAll(m => ReferenceEquals(m, noted))
                : 0;
        }
    }

    internal static bool IsMarked(Key key)
    {
        if (key is null)
        {
            return false;
        }

        lock (Lock)
        {
            return FindLocked(key, liveOnly: false) >= 0;
        }
    }

    /// <summary>
    /// One suppression decision: inside an open scope the document is marked on the spot and
    /// suppressed; otherwise it is suppressed when marked.
    /// </summary>
    internal static bool SuppressPicker(Key key)
    {
        if (InOpenScope)
        {
            // Inside an open scope the picker is suppressed even when the key is null and Mark
            // records nothing.
            Mark(key);
            return true;
        }

        return IsMarked(key);
    }

    internal enum PickerGuard { None, AgentOpened, Headless }

    /// <summary>
    /// Why the picker is guarded: an agent-opened document first, then a headless session.
    /// </summary>
    internal static PickerGuard DecidePicker(bool agentOpened, bool headless) =>
        agentOpened ? PickerGuard.AgentOpened : headless ? PickerGuard.Headless : PickerGuard.None;

    /// <summary>
    /// The trace line for a mark decision.
    /// </summary>
    internal static string? MarkLine(string operation, string? title, int? documentId, string outcome) =>
        $"[Dralelor] agent mark: {operation}{(title is null ? "" : $" '{title}'")}{(documentId is int id ? $" id={id}" : "")}: {outcome} (marks held: {Count})";

    /// <summary>
    /// The trace line for a suppressed project picker.
    /// </summary>
    internal static string PickerSuppressedLine(string? title) =>
        $"[Dralelor] '{title ?? "(untitled)"}' was opened or created by an agent and carries no " +
        "project pairing: the project picker is NOT shown, and the connection stays unpaired. Agent " +
        "calls do not need a pairing (FER-940); the web app's pairing is still available from the " +
        "ribbon's Change Project.";

    /// <summary>The mark's own outcome label for <see cref="MarkLine"/>.</summary>
    internal static string MarkOutcome(MarkMatch match) => match switch
    {
        MarkMatch.New => "marked, new",
        MarkMatch.ByLive => "marked, matched by live document",
        MarkMatch.ByPath => "marked, matched by path only",
        _ => "not marked, no key",
    };

    internal static void ResetForTests()
    {
        lock (Lock)
        {
            Marked.Clear();
            Closing.Clear();
        }

        // Also zeroes the scope depth, so scopes left open in one test do not carry into the next.
        Interlocked.Exchange(ref _openDepth, 0);
    }

    internal static int Count
    {
        get { lock (Lock) { return Marked.Count; } }
    }

    // Returns the index of the first held mark the key matches, removing along the way any mark
    // whose comparison reported it dead.
    private static int FindLocked(Key key, bool liveOnly)
    {
        for (int i = 0; i < Marked.Count;)
        {
            // The index advances only when nothing was removed at it, so removing a dead mark does
            // not skip its successor.
            bool same = liveOnly
                ? Marked[i].SameLive(key, out bool dead)
                : Marked[i].SameDocument(key, out dead);
            if (dead)
            {
                Marked.RemoveAt(i);
                continue;
            }
            if (same)
            {
                return i;
            }

            i++;
        }

        return -1;
    }

    // The fresher key's values win field by field; a missing value keeps the held one.
    private static Key Merge(Key held, Key fresh) =>
        new(fresh.Path ?? held.Path, fresh.Live ?? held.Live);
}
