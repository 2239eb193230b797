using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Per-batch record of which <c>bim_element_id</c>s an upsert removed.
/// </summary>
/// <remarks>
/// <para>
/// <c>create_wall</c> on a live id is a replace: the existing element is deleted and a new
/// one built, for opening authoring and "Edit with Dralelor" alike. Any other action still
/// compiled against that id meant the element that existed before the replace, so it must
/// not quietly land on the new one.
/// </para>
/// <para>
/// The record is process-wide: <see cref="BeginBatch"/> resets it at the start of each batch,
/// and every access is taken under a lock.
/// </para>
/// </remarks>
public static class UpsertLedger
{
    /// <summary>
    /// Default string comparer, so it is ordinal and case-sensitive: ids that differ only in case
    /// are separate entries.
    /// </summary>
    private static readonly HashSet<string> ReplacedThisBatch = new();

    private static readonly object Gate = new();

    /// <summary>Starts a new batch, forgetting every id the previous one recorded.</summary>
    public static void BeginBatch()
    {
        // Must run before a batch's first upsert, or ids recorded by the previous batch still read
        // as replaced.
        lock (Gate) ReplacedThisBatch.Clear();
    }

    /// <summary>Records that <paramref name="bimElementId"/> was removed by an upsert.</summary>
    public static void RecordReplaced(string? bimElementId)
    {
        // Null and empty ids are never recorded, and WasReplaced answers false for them, so a
        // command without an id is never blocked here.
        if (string.IsNullOrEmpty(bimElementId)) return;
        lock (Gate) ReplacedThisBatch.Add(bimElementId);
    }

    /// <summary>True when an earlier upsert in this batch removed the element.</summary>
    public static bool WasReplaced(string? bimElementId)
    {
        if (string.IsNullOrEmpty(bimElementId)) return false;
        lock (Gate) return ReplacedThisBatch.Contains(bimElementId);
    }
}
