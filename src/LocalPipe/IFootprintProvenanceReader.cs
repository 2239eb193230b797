namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// Reads an owned row's write provenance.
    /// </summary>
    internal interface IFootprintProvenanceReader
    {
        RowReading Read(RowTargetRef target);
    }

    /// <summary>
    /// Unreadable is a third outcome, kept apart from both Agent and User.
    /// </summary>
    internal enum RowProvenance { Agent, User, Unreadable }

    internal enum RowTargetKind { None, Id, SyncId, LayerParts, WallSlot, Unnamed }
}
