using System.Diagnostics;

namespace Dralelor.RevitPlugin.Support;

// Observation that runs after a transaction has committed. A failure there must
// not make a write that already happened report as failed, so it is logged and
// dropped.
internal static class PostCommit
{
    // One measurement. Failures are logged and swallowed - the write has
    // already happened and must not be reported as wrong.
    internal static void Measure(string what, Action measure)
    {
        // OperationCanceledException and its subclasses are not caught, so cancellation still
        // reaches the caller.
        try
        {
            measure();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Goes to the configured trace listeners and includes the exception's message text.
            Trace.TraceWarning(
                $"[PostCommit] evt=post_commit_measure_failed what={what}: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
