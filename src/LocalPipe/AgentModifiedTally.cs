using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Counts what an agent write's commit touched: which stamp kinds the marker saw on elements
/// Revit reports modified, the looked-up hosts, and the hash-refresh classification.
/// </summary>
internal sealed class AgentModifiedTally
{
    /// <summary>
    /// The ordinal sorted dictionary gives the kinds a fixed, culture-independent order in the log
    /// line.
    /// </summary>
    private readonly SortedDictionary<string, int> _byKind =
        new SortedDictionary<string, int>(StringComparer.Ordinal);

    /// <summary>Every stamped host the commit looked up.</summary>
    private readonly HashSet<long> _hosts = new HashSet<long>();

    /// <summary>The looked-up hosts Revit reported modified.</summary>
    private readonly HashSet<long> _hostsModified = new HashSet<long>();

    /// <summary>Agent-stamped elements Revit reported modified in this commit (refresh candidates).</summary>
    private readonly HashSet<long> _modifiedStamped = new HashSet<long>();

    private int _snapshotStamped;
    private long _snapshotMs;
    private string? _skipReason;

    /// <summary>
    /// Which stamped elements were clean agent state at classify time. Null until the
    /// classification has run, or when it was skipped.
    /// </summary>
    private HashSet<long>? _clean;

    /// <summary>Agent-scoped updater notifications seen in this commit.</summary>
    private int _fired;

    /// <summary>Whether the classification has run or been skipped.</summary>
    private bool _snapshotTried;

    /// <summary>Candidates found by the last <see cref="RefreshIds"/>.</summary>
    private int _eligible;

    /// <summary>Modified elements without an agent stamp.</summary>
    private int _unstamped;

    internal void Fired() => _fired++;

    /// <summary>A stamped host the commit looked up; counted as modified if Revit then reports it.</summary>
    internal void NoteHost(long elementId) => _hosts.Add(elementId);

    internal void NoteRefreshCandidate(long elementId) => _modifiedStamped.Add(elementId);

    internal bool SnapshotTried => _snapshotTried;

    internal void SetSnapshot(IEnumerable<long> clean, int stampedCount, long milliseconds)
    {
        _snapshotTried = true;
        // The stamped count is kept separately, because the clean set holds only the stamped
        // elements that read as agent state.
        _clean = new HashSet<long>(clean);
        _snapshotStamped = stampedCount;
        _snapshotMs = milliseconds;
        // Clears any earlier skip reason, so a later successful classification wins.
        _skipReason = null;
    }

    internal void SetSnapshotSkipped(string reason)
    {
        _snapshotTried = true;
        _clean = null;
        _skipReason = reason;
    }

    /// <summary>
    /// Which logged candidates the refresh pass may touch: ones that were clean agent state at
    /// classify time, except the given created elements. Ordered by ascending raw id.
    /// </summary>
    internal IReadOnlyCollection<long> RefreshIds(IReadOnlySet<long> createdIds)
    {
        // When the classification was skipped or never ran, nothing is eligible, and _eligible
        // keeps its previous value.
        if (_clean is null)
        {
            return Array.Empty<long>();
        }

        // Example: modified {5, 3, 9}, clean {3, 9, 12} and created {9} give [3].
        List<long> ids = _modifiedStamped
            .Where(id => _clean.Contains(id) && !createdIds.Contains(id))
            .OrderBy(id => id)
            .ToList();
        _eligible = ids.Count;
        return ids;
    }

    /// <summary>
    /// The refresh summary line, or null when the classification never ran or found no stamped
    /// elements. A skip is always logged.
    /// </summary>
    internal string? RefreshLine(int refreshed)
    {
        if (!_snapshotTried)
        {
            return null;
        }

        if (_skipReason is not null)
        {
            // A skip is logged even when no element was stamped.
            return string.Create(CultureInfo.InvariantCulture, $"evt=agent_hash_refresh skipped reason={_skipReason} modified={_modifiedStamped.Count}");
        }

        if (_snapshotStamped == 0)
        {
            return null;
        }

        // _clean is non-null here: only SetSnapshot leaves _snapshotTried true with no skip
        // reason, and it always sets _clean.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"evt=agent_hash_refresh stamped={_snapshotStamped} clean={_clean!.Count} modified={_modifiedStamped.Count} eligible={_eligible} refreshed={refreshed} snapshotMs={_snapshotMs}");
    }

    /// <summary>
    /// The log line, or null when nothing was seen in this commit. Formatted with
    /// <see cref="CultureInfo.InvariantCulture"/>.
    /// </summary>
    internal string? Line()
    {
        // Noted hosts count as activity even when no notification fired.
        if (_fired == 0 && _hosts.Count == 0)
        {
            return null;
        }

        int stamped = _byKind.Values.Sum();
        string kinds = _byKind.Count == 0 ? "none" : string.Join(",", _byKind.Select(kv => kv.Key + ":" + kv.Value.ToString(CultureInfo.InvariantCulture)));
        return string.Create(
            CultureInfo.InvariantCulture,
            $"evt=agent_modified fired={_fired} stamped={stamped} kinds={kinds} unstamped={_unstamped} cwpHosts={_hosts.Count} cwpHostsModified={_hostsModified.Count}");
    }

    internal void Observe(long elementId, string? kind)
    {
        // The host check runs before the stamp check, so an unstamped host still counts as
        // modified.
        if (_hosts.Contains(elementId))
        {
            _hostsModified.Add(elementId);
        }

        if (kind is null)
        {
            _unstamped++;
            return;
        }

        _modifiedStamped.Add(elementId);
        // Example: kinds "wall", "" and "wall" log as kinds=unknown:1,wall:2.
        string name = kind.Length == 0 ? "unknown" : kind;
        _byKind[name] = _byKind.TryGetValue(name, out int n) ? n + 1 : 1;
    }
}
