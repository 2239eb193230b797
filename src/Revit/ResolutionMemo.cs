using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Remembers resolved element ids per document, kind and name. Every access
/// goes through the same lock, so nothing above this class has to know the
/// lookup is locked or how.
/// </summary>
internal sealed class ResolutionMemo
{
    /// <summary>
    /// One process-wide instance; cells for different documents are kept apart only by DocumentKey,
    /// so every caller must pass the same key for the same document.
    /// </summary>
    internal static ResolutionMemo Shared { get; } = new();

    private readonly object _gate = new();
    private readonly Dictionary<(string DocumentKey, string Kind, string Name), long> _ids = new();
    private long _hits;
    private long _misses;

    /// <summary>
    /// Serve a remembered id, but only after proving it still names something
    /// with this bim-id's identity. That one caller-supplied callback is what
    /// ties the two together: the memo is partly keyed by name, and a name is
    /// not something the caller is promised to keep still.
    /// </summary>
    internal bool TryGet(string documentKey, string kind, string name, System.Func<long, bool> stillMatches, out long id)
    {
        var key = (documentKey, kind, name);
        lock (_gate)
        {
            if (!_ids.TryGetValue(key, out id))
            {
                _misses++;
                // Colons in kind become underscores in the counter name, e.g. kind "a:b" counts
                // under "resolve.miss.a_b".
                Support.Profile.Count("resolve.miss." + kind.Replace(':', '_'));
                return false;
            }
        }

        // The callback runs outside the lock, so a slow or reentrant check never blocks other
        // lookups. The cell can change in the meantime, which the conditional remove below allows
        // for.
        if (stillMatches(id))
        {
            lock (_gate) _hits++;
            return true;
        }

        lock (_gate)
        {
            // Only forget it if it is still the id we just vetted; a
            // concurrent Record for the same cell may already have put a
            // fresh, good id back, and that must not be thrown away.
            if (_ids.TryGetValue(key, out var current) && current == id) _ids.Remove(key);
            _misses++;
            Support.Profile.Count("resolve.miss." + kind.Replace(':', '_'));
        }
        // Zeroed so a rejected id is never handed back through the out parameter.
        id = 0;
        return false;
    }

    /// <summary>
    /// Remember what a successful full resolution just proved: the name now
    /// maps to this bim-id. Callers must only do this after they have already
    /// validated the element and accepted it — recording merely because
    /// the find step ran would undo TryGet rejecting a mismatch.
    /// </summary>
    internal void Record(string documentKey, string kind, string name, long id)
    {
        lock (_gate) _ids[(documentKey, kind, name)] = id;
        Support.Profile.Count("resolve.recorded." + kind.Replace(':', '_'));
    }

    /// <summary>
    /// Forget every cell for a document.
    /// </summary>
    internal void Invalidate(string documentKey)
    {
        lock (_gate)
        {
            // The matching keys are copied out first because removing from a Dictionary while
            // enumerating its Keys throws.
            foreach (var key in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_ids.Keys, k => k.DocumentKey == documentKey)))
                _ids.Remove(key);
        }
    }

    /// <summary>Drop everything.</summary>
    internal void Clear()
    {
        lock (_gate) _ids.Clear();
    }
    /// <summary>
    /// Hits and misses are cumulative; Clear and Invalidate never reset them.
    /// </summary>
    internal (long Hits, long Misses) Counts { get { lock (_gate) return (_hits, _misses); } }
    internal int Count { get { lock (_gate) return _ids.Count; } }
}
