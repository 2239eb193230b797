namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// A family op argument the parsers refuse in a typed way: either a wrong shape
/// (<see cref="Failure"/>) or an argument this op does not allow (<see cref="NotAllowedArg"/>).
/// The dispatcher turns it into an argument_shape / argument_not_allowed refusal.
/// </summary>
internal sealed class FamilyOpArgumentException : ArgumentException
{
    internal FamilyOpArgumentException(FamilyEditPlan.FlexArgFailure failure)
        : base(failure.Message, failure.Field)
    {
        Failure = failure;
    }

    internal FamilyOpArgumentException(string notAllowedArg, string message, string? notAllowedReason)
        : base(message, notAllowedArg)
    {
        NotAllowedArg = notAllowedArg;
        NotAllowedReason = notAllowedReason;
    }

    internal FamilyEditPlan.FlexArgFailure? Failure { get; }

    internal string? NotAllowedArg { get; }

    internal string? NotAllowedReason { get; }
}
