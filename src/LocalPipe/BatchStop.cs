namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The user Stop control for a running batch: pure decision functions for whether the next
/// step may run and how many steps a stop skipped.
/// </summary>
internal static class BatchStop
{
    /// <summary>The <c>stoppedByUser</c> phrase.</summary>
    public const string StoppedByCancel = "cancel";

    /// <summary>
    /// Whether the step that is about to run must not run: sampled between steps, before
    /// dispatching the next one. A step already in flight is not interrupted.
    /// </summary>
    public static bool ShouldStop(bool stopRequested) => stopRequested;

    /// <summary>
    /// Steps a stop skipped without attempting: the remainder after the steps already recorded.
    /// Zero when the sequence ran out. Clamped so the result is never negative.
    /// </summary>
    public static int NotAttempted(int total, int stoppedAt) => Math.Max(0, total - Math.Max(0, stoppedAt));
}
