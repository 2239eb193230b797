using System.Collections.Generic;
using System.Linq;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Defines what Read-only mode allows and what it refuses, in one place. Read-only mode allows
/// reads but refuses navigation: it refuses `open_document` and `activate_view`. It does NOT
/// refuse `close_document`, because closing is cleanup, not mutation.
/// Only the user can change the mode, from the ribbon.
/// </summary>
internal static class ReadOnlyPolicy
{
    /// <summary>
    /// Wording for the refused reads. It names the ribbon because agents cannot leave Read-only
    /// mode.
    /// </summary>
    internal const string RefusedReadMessage =
        "Revit is in Read-only mode: agents may read the model, but opening documents and " +
        "switching views are refused too. Only the user can change the mode, from the " +
        "Axolotl BIM ribbon.";

    /// <summary>The reads that Read-only mode refuses anyway. Opening a document or switching
    /// the active view changes what the user sees. These are refused before the catalogue is
    /// checked.</summary>
    internal static readonly IReadOnlySet<string> RefusedReads = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "open_document", "activate_view",
    };

    /// <summary>Route-1 actions, checked against the WebSocket action catalogue.</summary>
    internal static readonly IReadOnlySet<string> Route1 = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "create_batch",
        "set_compound_structure",
    };

    /// <summary>A relayed inner action is answered in Read-only mode only when the catalogue
    /// for its route lists a non-mutating action under that name. Unknown inner names are
    /// refused.</summary>
    internal static bool AnswersRelayed(string innerAction)
    {
        // Checked before either catalogue, so open_document and activate_view stay refused even if
        // a catalogue lists them as non-mutating. A name found in neither catalogue makes Any
        // return false and is refused. Names must match exactly: the sets use ordinal comparison
        // and the catalogue lookup uses string equality, so case variants are unknown names.
        if (RefusedReads.Contains(innerAction)) return false;
        // The route decides which catalogue is checked.
        return Route1.Contains(innerAction)
            ? ActionCatalogue.All.Any(s => s.Action == innerAction && !s.Mutates)
            : PipeActionCatalogue.All.Any(s => s.Action == innerAction && !s.Mutates);
    }

    /// <summary>Whether Read-only mode refuses a relayed inner action.</summary>
    internal static bool RefusesRelayed(WriteMode mode, string innerAction)
        => mode == WriteMode.ReadOnly && !AnswersRelayed(innerAction);

    /// <summary>Whether Read-only mode refuses a plugin-local action arriving on the pipe.</summary>
    internal static bool RefusesOnPipe(WriteMode mode, string action)
        => mode == WriteMode.ReadOnly && RefusedReads.Contains(action);
}
