namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>What a row targets: a live element, a sync id, or a batch slot and layer.</summary>
internal sealed record RowTargetRef(
    RowTargetKind Kind,
    long? ElementId = null,
    string? SyncId = null,
    int? Slot = null,
    int? Layer = null)
{
    /// <summary>
    /// Shared instances. NoTarget has kind None and NoName has kind Unnamed, so a row with no
    /// target stays distinct from one that names nothing.
    /// </summary>
    internal static readonly RowTargetRef NoTarget = new(RowTargetKind.None);

    internal static readonly RowTargetRef NoName = new(RowTargetKind.Unnamed);
}
