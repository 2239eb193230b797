using System;
using System.Diagnostics;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Folds the per-write <c>Trace</c> line one agent call emits into a single figure, so a batch of writes
/// reads as one summary instead of one trace line each.
/// </summary>
internal static class AgentWriteScope
{
    /// <summary>Per-thread nesting depth; only the outermost scope owns the flush.</summary>
    [ThreadStatic]
    private static int _depth;

    /// <summary>Per-thread running tally for the active scope.</summary>
    [ThreadStatic]
    private static AgentModifiedTally? _tally;

    /// <summary>True while any scope is entered on this thread.</summary>
    internal static bool IsActive => _depth > 0;

    /// <summary>Enter a scope; the returned <see cref="Scope"/> flushes the tally on its outermost dispose.</summary>
    internal static Scope Enter()
    {
        // Only the outermost Enter starts a tally; nested scopes add to the same one, so a whole
        // batch yields one line.
        if (_depth == 0) _tally = new AgentModifiedTally();
        _depth++;
        return new Scope();
    }

    /// <summary>The running tally on this thread, or null when no scope is active.</summary>
    internal static AgentModifiedTally? Tally => _depth > 0 ? _tally : null;

    /// <summary>Credit the host a wall-part write produced. Inert outside an active scope.</summary>
    internal static void NoteCreateWallPartsHost(long elementId) => Tally?.NoteHost(elementId);

    /// <summary>Emit the active tally's single line, if a batch produced one. Called once, on the outermost exit.</summary>
    private static void Flush()
    {
        var line = _tally?.Line();
        _tally = null;
        if (line is not null)
            Trace.TraceInformation("[AgentWriteScope] " + line);
    }

    /// <summary>Releases one nesting level on dispose; the outermost dispose flushes.</summary>
    internal sealed class Scope : IDisposable
    {
        /// <summary>True once this scope has released its nesting level; makes a second dispose a no-op.</summary>
        private bool _released;

        /// <inheritdoc />
        public void Dispose()
        {
            // A second Dispose of the same scope must not release an outer scope's level and flush
            // it early.
            if (_released) return;
            _released = true;
            // The guard keeps depth at zero or more; a dispose at zero still reaches Flush, which
            // then finds no tally and writes nothing.
            if (_depth > 0) _depth--;
            if (_depth == 0) Flush();
        }
    }
}
