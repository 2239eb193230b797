namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The <c>rejected</c> code of a write that previewed nothing to change
/// (<see cref="PipeDispatcher.Declined"/>): why it did not run.
/// </summary>
internal static class WriteRejection
{
    /// <summary>The targets already are what the write would make them; nothing to change.</summary>
    internal const string NoOp = "no_op";

    /// <summary>Targets were named, but none of them resolved to an element.</summary>
    internal const string TargetsNotFound = "targets_not_found";

    /// <summary>The targets exist, but the write cannot apply to them.</summary>
    internal const string CannotApply = "cannot_apply";

    /// <summary>The request named no targets at all.</summary>
    internal const string NoTargets = "no_targets";

    /// <summary>
    /// A parameter write: no targets named, none found, or targets found that do not take the
    /// value (the parameter missing, read-only or refused on every one of them).
    /// </summary>
    internal static string ForSetParameter(bool anyGiven, int resolvedCount, int rejectedCount) =>
        !anyGiven ? NoTargets
        : resolvedCount == 0 ? TargetsNotFound
        : CannotApply;

    /// <summary>A type change: no targets named, none found, or none that would change type.</summary>
    internal static string ForChangeType(bool explicitIds, int resolvedCount) =>
        !explicitIds ? NoTargets
        : resolvedCount == 0 ? TargetsNotFound
        : NoOp;

    /// <summary>Any other set write whose preview matched nothing.</summary>
    internal static string ForTargets(bool named) => named ? TargetsNotFound : NoTargets;
}
