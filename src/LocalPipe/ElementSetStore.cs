using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Named element ID sets. A set is a snapshot of element ids a consumer (today:
/// combine_element_sets) resolves at call time as if it had been passed
/// inline; mutating the set never mutates any view.
/// </summary>
/// <remarks>
/// In-memory per doc model (PathName + Title identity) so two concurrently open
/// models can each have a "wall_runs" set, and deletion cannot reach another project.
/// Nested <c>docKey → name → sortedIds</c>, one instance lock per document,
/// sorted-ascending snapshots for deterministic reads.
///
/// A per-document cap (<see cref="MaxSetsPerDoc"/>) with a dedicated error message
/// naming <c>delete_element_set</c>: the agent manages its own sets, so creation past
/// the cap is refused explicitly rather than silently dropping a named set.
/// </remarks>
internal static class ElementSetStore
{
    /// <summary>Named sets per document — a working-set bound, not a leak guard. Creation past it is refused with a delete_element_set hint.</summary>
    private const int MaxSetsPerDoc = 64;
    /// <summary>
    /// Shared by every document, so set-N numbers are process-wide: two models never get the same
    /// auto handle. Nothing in this class lowers or resets it, so a deleted handle is not minted
    /// again.
    /// </summary>
    private static int _counter;

    /// <summary>The fixed handle referring to the elements the most recent successful write changed.</summary>
    public const string LastChangedHandle = "last-changed";

    /// <summary>
    /// One document's named sets.
    /// </summary>
    private sealed class DocSets
    {
        /// <summary>
        /// Ordinal keys make handles case-sensitive, so "Walls" and "walls" are two sets. The
        /// last-changed check in Save is case-insensitive, so "Last-Changed" is refused too.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.SortedSet<long>> Sets =
            new(System.StringComparer.Ordinal);

        /// <summary>Per-document lock.</summary>
        public readonly object Gate = new();
    }

    /// <summary>
    /// Per-document tables, keyed by <see cref="Dralelor.RevitPlugin.Revit.DocumentIdentity.KeyOf"/>
    /// (PathName + Title).
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, DocSets> Tables =
        new(System.StringComparer.Ordinal);

    /// <summary>Guards Tables only (per-doc data is under each DocSets.Gate).</summary>
    private static readonly object TablesGate = new();

    private static string DocKey(Autodesk.Revit.DB.Document doc) => Dralelor.RevitPlugin.Revit.DocumentIdentity.KeyOf(doc.PathName, doc.Title);

    private static DocSets For(Autodesk.Revit.DB.Document doc)
    {
        string key = DocKey(doc);
        // One lock around lookup and insert, so concurrent first calls for one document get the
        // same DocSets and the same Gate. Get, List and Delete also create an empty table on first
        // touch, and nothing in this class removes a table.
        lock (TablesGate)
        {
            if (!Tables.TryGetValue(key, out DocSets d))
            {
                Tables[key] = d = new DocSets();
            }

            return d;
        }
    }

    /// <summary>
    /// True if the handle matches the auto-generated <c>set-&lt;int&gt;</c> shape that
    /// <see cref="Save"/> would mint — reserved for generated handles, so a
    /// caller-supplied name of that shape is refused.
    /// </summary>
    internal static bool IsAutoHandle(string handle)
    {
        const string prefix = "set-";
        // The length test stops a bare "set-" from counting as the auto shape. "set-12" and
        // "set-007" match; "set-" and "set-1a" do not.
        if (!handle.StartsWith(prefix, System.StringComparison.Ordinal) || handle.Length == prefix.Length)
        {
            return false;
        }

        for (int i = prefix.Length; i < handle.Length; i++)
        {
            // The explicit '0'..'9' range accepts ASCII digits only. char.IsDigit would also
            // accept other Unicode decimal digits.
            if (handle[i] < '0' || handle[i] > '9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Stores a sorted snapshot of the ids under a given name, or under a
    /// monotonically increasing <c>set-N</c> handle if the name is empty. Returns
    /// the resolved handle and the member count.
    /// <paramref name="allowReserved"/> permits the fixed
    /// <see cref="LastChangedHandle"/>; the save_element_set callers leave it at
    /// <c>false</c>, so the reservation stays refused there.
    /// Overwriting is allowed: a name is a label the agent reuses.
    /// </summary>
    /// <exception cref="System.ArgumentException">The name matches the reserved auto-handle shape (<c>IsAutoHandle</c>) or is the reserved <see cref="LastChangedHandle"/>.</exception>
    /// <exception cref="System.InvalidOperationException">This document already has <see cref="MaxSetsPerDoc"/> sets — delete one first (delete_element_set).</exception>
    public static (string Handle, int Count) Save(
        Autodesk.Revit.DB.Document doc,
        System.Collections.Generic.IEnumerable<long> ids,
        string name = null,
        bool allowReserved = false)
    {
        // Built before taking the lock, so the caller's sequence is enumerated outside it.
        // Duplicate ids collapse here, so the returned Count is the number of distinct ids.
        System.Collections.Generic.SortedSet<long> snapshot = new(ids);

        DocSets d = For(doc);
        lock (d.Gate)
        {
            string handle;
            // A null, empty or whitespace-only name gets an auto handle.
            if (string.IsNullOrWhiteSpace(name))
            {
                // The number is taken before the cap check, so a save refused at the cap still
                // uses up one set-N value.
                handle = $"set-{System.Threading.Interlocked.Increment(ref _counter)}";
            }
            else
            {
                // The trimmed name is the key, so " runs " and "runs" store to the same set.
                handle = name.Trim();
                // Applies even when allowReserved is true; that flag only lifts the last-changed
                // reservation.
                if (IsAutoHandle(handle))
                {
                    throw new System.ArgumentException(
                        $"'{handle}' is reserved for auto-generated handles (set-<number>). " +
                        "Choose a different name, or omit name to get an auto handle.");
                }

                // last-changed always names exactly what the most recent write
                // changed — an agent-named set under that handle would be
                // silently clobbered.
                if (!allowReserved &&
                    string.Equals(handle, LastChangedHandle,
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new System.ArgumentException(
                        $"'{LastChangedHandle}' is reserved for the set of elements a " +
                        "write just changed. Choose a different name.");
                }
            }

            // Count rule: overwriting an existing name is never subject to the cap —
            // only genuinely new handles past the working-set bound are refused.
            if (!d.Sets.ContainsKey(handle) && d.Sets.Count >= MaxSetsPerDoc)
            {
                throw new System.InvalidOperationException(
                    $"This document already has {MaxSetsPerDoc} element sets — delete some with " +
                    "delete_element_set before creating more.");
            }

            // Overwrite replaces the whole member list and never merges with the old one. Because
            // the stored instance is replaced and not mutated, earlier Get results keep their old
            // contents.
            d.Sets[handle] = snapshot;
            return (handle, snapshot.Count);
        }
    }

    /// <summary>
    /// The stored sorted snapshot of a handle — the stored instance itself, never a copy.
    /// </summary>
    public static System.Collections.Generic.SortedSet<long> Get(Autodesk.Revit.DB.Document doc, string handle)
    {
        DocSets d = For(doc);
        lock (d.Gate)
        {
            if (!d.Sets.TryGetValue(handle, out System.Collections.Generic.SortedSet<long> set))
            {
                throw new System.ArgumentException(
                    $"No element set '{handle}' for this document. Call list_element_sets " +
                    "to see the handles (sets are scoped to the document they were created in).");
            }

            // The store itself never mutates a stored set once saved. Only a caller that mutates
            // this returned instance can change what later reads see.
            return set;
        }
    }

    /// <summary>
    /// Forgets a handle; false if it did not exist. Never touches a view — pure data.
    /// </summary>
    public static bool Delete(Autodesk.Revit.DB.Document doc, string handle)
    {
        DocSets d = For(doc);
        lock (d.Gate)
        {
            // Deleting from a document that has no sets still creates its empty table through For.
            return d.Sets.Remove(handle);
        }
    }

    /// <summary>Every handle this document holds with its current member count.</summary>
    public static System.Collections.Generic.List<(string Handle, int Count)> List(Autodesk.Revit.DB.Document doc)
    {
        DocSets d = For(doc);
        lock (d.Gate)
        {
            // Materialised inside the lock so a concurrent Save or Delete cannot change the
            // dictionary mid-enumeration. The result is in dictionary order, not sorted by handle.
            return
            [
                .. d.Sets
                    .Select(kv => (kv.Key, kv.Value.Count)),
            ];
        }
    }

    /// <summary>
    /// Combines two resolved id collections by a closed op — union, intersect,
    /// subtract — into a fresh SortedSet. Pure, no lock, no Revit: the caller
    /// resolves both operands first and stores the result; the inputs are never
    /// mutated. Throws <see cref="System.ArgumentException"/> on an unknown op,
    /// listing the three that exist.
    /// </summary>
    public static System.Collections.Generic.SortedSet<long> Combine(
        string op,
        System.Collections.Generic.IEnumerable<long> a,
        System.Collections.Generic.IEnumerable<long> b)
    {
        // A copy of a, so neither input collection is changed. Subtract is order-sensitive:
        // a={1,2,3}, b={2,4} gives union {1,2,3,4}, intersect {2}, subtract {1,3}.
        System.Collections.Generic.SortedSet<long> result = new(a);
        // The op token is trimmed and case-insensitive, so " Union " is accepted.
        switch (op.Trim().ToLowerInvariant())
        {
            case "union":
                result.UnionWith(b);
                break;
            case "intersect":
                result.IntersectWith(b);
                break;
            case "subtract":
                result.ExceptWith(b);
                break;
            default:
                throw new System.ArgumentException(
                    $"Unknown set op '{op}'. Use union | intersect | subtract.");
        }

        return result;
    }
}
