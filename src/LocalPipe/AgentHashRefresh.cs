using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Re-stamp an agent's own element after its committed change, so the next agent read does not
/// report the agent's edit as human.
/// </summary>
/// <remarks>
/// The freshness judgment is the agent's own state hash: <see cref="AgentStateHash"/> compared
/// with the hash in the element's stamp. Only elements that were clean agent state before the
/// commit are refreshed.
/// </remarks>
internal static class AgentHashRefresh
{
    /// <summary>
    /// How long the pre-commit classification is allowed to take. Past this the pass skips and
    /// says so.
    /// </summary>
    internal const long SnapshotBudgetMs = 5000L;

    /// <summary>
    /// Classify the committing document's agent stamps, once per tally: which stamped elements are
    /// clean agent state right now. Later calls on the same tally do nothing.
    /// </summary>
    internal static void CaptureSnapshot(Document doc)
    {
        AgentModifiedTally? tally = AgentWriteScope.Tally;
        // SnapshotTried is set both by a completed classification and by a skip, so a skip also
        // blocks a retry for the rest of this tally.
        if (tally is null || tally.SnapshotTried)
        {
            return;
        }

        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // No agent stamp has ever existed here, so no schema: nothing to classify, and the
            // collector below would pay a full-model pass to learn that.
            if (Schema.Lookup(AgentProvenance.SchemaGuid) is null)
            {
                tally.SetSnapshot(Array.Empty<long>(), 0, sw.ElapsedMilliseconds);
                return;
            }

            List<long> clean = new List<long>();
            int stampedCount = 0;
            using FilteredElementCollector collector = new FilteredElementCollector(doc)
                .WherePasses(new ExtensibleStorageFilter(AgentProvenance.SchemaGuid));
            foreach (Element element in collector)
            {
                // The budget is checked before each element. On timeout no partial clean set is
                // kept, so the refresh pass touches nothing.
                if (sw.ElapsedMilliseconds > SnapshotBudgetMs)
                {
                    tally.SetSnapshotSkipped("timeout");
                    return;
                }

                stampedCount++;
                // Elements whose stamp no longer reads as agent state are left out of the clean
                // set, and so they are never re-stamped after the commit.
                if (AgentProvenance.ReadNow(element).IsAgent)
                {
                    clean.Add(element.Id.Value);
                }
            }

            tally.SetSnapshot(clean, stampedCount, sw.ElapsedMilliseconds);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            tally.SetSnapshotSkipped($"revit_error:{ex.GetType().Name}");
        }
        catch (InvalidOperationException ex)
        {
            tally.SetSnapshotSkipped($"invalid_operation:{ex.GetType().Name}");
        }
    }

    /// <summary>Re-stamp the given elements' hash to their current state. Returns how many changed.</summary>
    internal static int Apply(Document doc, IEnumerable<long> ids)
    {
        int refreshed = 0;
        foreach (long raw in ids)
        {
            Element? element = doc.GetElement(new ElementId(raw));
            if (element is null)
            {
                continue;
            }

            string hash = AgentStateHash.Of(element);
            // An empty hash is never written. An element counts only when RefreshHash reports that
            // it changed.
            if (hash.Length > 0 && AgentProvenance.RefreshHash(element, hash))
            {
                refreshed++;
            }
        }

        return refreshed;
    }

    /// <summary>
    /// Log the refresh summary line, if there is one.
    /// </summary>
    internal static void Log(int refreshed)
    {
        string? line = AgentWriteScope.Tally?.RefreshLine(refreshed);
        if (line != null)
        {
            Trace.TraceInformation("[AgentHashRefresh] " + line);
        }
    }

    /// <summary>
    /// Record why the pre-commit classification did not run, and emit the line.
    /// </summary>
    internal static void LogSkipped(string reason)
    {
        AgentWriteScope.Tally?.SetSnapshotSkipped(reason);
        // A skip line reports only the reason and the modified count, so the refreshed value
        // passed here does not appear.
        Log(0);
    }

    /// <summary>
    /// Refresh the agent's own elements in their own transaction, then log the summary line.
    /// </summary>
    internal static void RefreshAfterCommit(Document doc)
    {
        AgentModifiedTally? tally = AgentWriteScope.Tally;
        if (tally is null)
        {
            return;
        }

        // The created-id set is empty, so no candidate is excluded as newly created.
        IReadOnlyCollection<long> ids = tally.RefreshIds(new HashSet<long>());
        int refreshed = 0;
        // With no candidates no transaction is opened, but Log still runs, so a skip or zero-count
        // line is still emitted.
        if (ids.Count > 0)
        {
            try
            {
                using Transaction txn = new Transaction(doc, "Dralelor: Agent Hash Refresh");
                txn.Start();
                refreshed = Apply(doc, ids);

                // A commit that did not go through discarded the refreshed hashes, so the summary
                // line must not count them.
                TransactionStatus refresh = txn.Commit();
                if (refresh != TransactionStatus.Committed)
                {
                    refreshed = 0;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // Best-effort: the agent's write is already committed by the time this runs.
                Trace.TraceWarning(
                    $"[AgentHashRefresh] evt=agent_hash_refresh failed, the write is unaffected: {ex.Message}");
                refreshed = 0;
            }
            catch (InvalidOperationException ex)
            {
                Trace.TraceWarning(
                    $"[AgentHashRefresh] evt=agent_hash_refresh failed, the write is unaffected: {ex.Message}");
                refreshed = 0;
            }
        }

        Log(refreshed);
    }
}
