namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The unit an aggregate reports against, per operation, and the rejection a meaningless <c>unit</c> argument earns.
/// </summary>
/// <remarks>
/// A <c>count</c> carries no unit; every other operation reports in the caller's <c>unit</c>, or in Revit's internal
/// units when none was sent. Pulled out of <see cref="PipeDispatcher"/> so the rule is pinned here.
/// </remarks>
internal static class AggregateUnitPlan
{
    /// <summary>
    /// The unit label a row carries: null for <c>count</c>, otherwise the caller's unit, or <see cref="InternalLabel"/>
    /// when none was given.
    /// </summary>
    internal static string? RowUnit(string op, string? unitSent)
        => op == "count" ? null : !string.IsNullOrWhiteSpace(unitSent) ? unitSent : InternalLabel;

    /// <summary>
    /// The fatal argument for a caller passing <c>unit</c> where the conversion does not apply, or null when sending it
    /// is meaningful.
    /// </summary>
    internal static string? ForbiddenArg(string op, string? unitSent)
        => op == "count" && unitSent is not null ? "unit" : null;

    /// <summary>The <c>unit</c> label for a figure the server read in Revit's internal units.</summary>
    internal const string InternalLabel = "internal";
}
