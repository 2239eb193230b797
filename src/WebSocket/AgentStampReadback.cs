namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Tallies the agent provenance stamps read back from a division's pieces and makers.
/// </summary>
internal sealed class AgentStampReadback
{
    private int _n;
    private int _sourceUidMatch;
    private int _hashPresent;
    private int _userEdited;

    /// <summary>
    /// Counts one element read back. Every element counts towards N; the other three counts only
    /// when the element carries a stamp.
    /// </summary>
    internal void Observe(string kind, bool stamped, bool sourceUidMatch, bool hashPresent, bool userEdited)
    {
        _n++;
        if (!stamped) return;
        if (sourceUidMatch) _sourceUidMatch++;
        if (hashPresent) _hashPresent++;
        if (userEdited) _userEdited++;
    }

    /// <summary>The elements read back, and how many of them had a stamp of their own, a state hash and a user edit.</summary>
    internal (int N, int SourceUidMatch, int HashPresent, int UserEdited) Counts =>
        (_n, _sourceUidMatch, _hashPresent, _userEdited);
}
