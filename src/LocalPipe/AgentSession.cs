using System.Diagnostics;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Resolves a pipe client's process to the agent session behind it, so that the several processes
/// and connections of one agent CLI count as one client.
/// </summary>
internal static class AgentSession
{
    /// <summary>Image names of the agent CLIs whose process stands for one session.</summary>
    private static readonly string[] AgentImages = { "claude", "codex" };

    /// <summary>How many ancestors are followed at most.</summary>
    private const int MaxDepth = 16;

    /// <summary>The process and its ancestors, nearest first; just the pid when the parents cannot be read.</summary>
    internal static IReadOnlyList<uint> Chain(uint pid)
    {
        var chain = new List<uint> { pid };
        var current = pid;
        while (chain.Count < MaxDepth && ParentOf(current) is uint parent && parent != 0 && !chain.Contains(parent))
        {
            chain.Add(parent);
            current = parent;
        }
        return chain;
    }

    /// <summary>
    /// A stable key for the agent session the process belongs to: the nearest agent CLI process in its
    /// chain. Null when no agent CLI is in the chain.
    /// </summary>
    internal static string? KeyFor(uint pid, IReadOnlyList<uint> chain)
    {
        foreach (var p in chain)
        {
            var image = ImageOf(p);
            if (image is not null && AgentImages.Any(a => image.StartsWith(a, StringComparison.OrdinalIgnoreCase)))
                return $"session:{image.ToLowerInvariant()}:{p}";
        }
        return null;
    }

    private static string? ImageOf(uint pid)
    {
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The parent pid from <c>/proc</c> where it exists; null elsewhere or when unreadable.</summary>
    private static uint? ParentOf(uint pid)
    {
        try
        {
            var stat = $"/proc/{pid}/stat";
            if (!File.Exists(stat)) return null;
            // The fields after the parenthesised image name: state, then the parent pid.
            var text = File.ReadAllText(stat);
            var fields = text[(text.LastIndexOf(')') + 2)..].Split(' ');
            return uint.TryParse(fields[1], out var parent) ? parent : null;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"[Dralelor.Pipe] Could not read the parent of pid {pid}: {ex.Message}");
            return null;
        }
    }
}
