using System;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// A refusal raised by a worksharing contract check that must stop an edit
/// rather than report "not synchronized yet". Distinguishing it from other
/// invalid-operation failures lets the plugin map an edit's worksharing
/// failure to its stable error code.
/// </summary>
internal sealed class WorksharedCentralRefusal : InvalidOperationException
{
    internal WorksharedCentralRefusal(string message) : base(message) { }

    /// <summary>
    /// Finds the worksharing refusal anywhere in the inner-exception chain.
    /// The refusal may arrive wrapped in other exceptions, so type-matching
    /// only the outermost exception would miss it.
    /// </summary>
    internal static WorksharedCentralRefusal? Unwrap(Exception ex)
    {
        // Follows InnerException links outward-in and returns the first match.
        for (Exception? current = ex; current != null; current = current.InnerException)
            if (current is WorksharedCentralRefusal refusal)
                return refusal;
        // Null means no link in the chain is a worksharing refusal.
        return null;
    }
}
