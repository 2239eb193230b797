namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Shared, thread-safe cache of host framing scans, keyed by document and model version.
/// </summary>
internal sealed class HostFramingScanCache
{
    /// <summary>
    /// Separates a document key from a sub-key appended to it.
    /// </summary>
    internal const char SubKeySeparator = '#';

    private readonly object _gate = new();
    private readonly Dictionary<string, (long Version, HostFramingScan Scan)> _entries =
        new(StringComparer.Ordinal);

    internal static HostFramingScanCache Shared { get; } = new();

    /// <summary>
    /// Returns the cached scan of <paramref name="documentKey"/> when it was stored at this
    /// <paramref name="version"/>; otherwise runs <paramref name="scan"/> and stores its result
    /// under the document's entry. <paramref name="hit"/> tells whether the cached scan was used.
    /// </summary>
    internal HostFramingScan Get(
        string documentKey, long version, Func<HostFramingScan> scan, out bool hit)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(documentKey, out var existing) && existing.Version == version)
            {
                hit = true;
                return existing.Scan;
            }
        }

        // The scan runs outside the lock so a slow scan does not block other callers. Two callers
        // that miss together may both scan, and the later store wins. If scan throws, nothing is
        // stored.
        var fresh = scan();

        lock (_gate)
        {
            // Replaces any entry of another version, so each key holds one scan.
            _entries[documentKey] = (version, fresh);
        }
        hit = false;
        return fresh;
    }

    /// <summary>
    /// Drops every entry of this document: the document key itself and every key that
    /// extends it after <see cref="SubKeySeparator"/>.
    /// </summary>
    internal void Invalidate(string documentKey)
    {
        lock (_gate)
        {
            // ToList copies the matching keys first, since removing while enumerating throws. The
            // appended separator keeps "doc1" from dropping "doc10".
            foreach (var key in _entries.Keys
                .Where(k => k == documentKey
                    || k.StartsWith(documentKey + SubKeySeparator, StringComparison.Ordinal))
                .ToList())
            {
                _entries.Remove(key);
            }
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    internal int Count
    {
        get { lock (_gate) { return _entries.Count; } }
    }
}
