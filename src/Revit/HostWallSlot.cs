namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Resolves the host-wall slot of a door or window.
/// </summary>
internal static class HostWallSlot
{
    /// <summary>
    /// The slot index a door/window resolves its host wall by. Never negative and never out of
    /// range. The index is <em>not</em> defaulted: a door/window missing its slot is an error.
    /// </summary>
    internal static int Resolve(int? index, int slotCount)
    {
        // Absent is rejected rather than read as 0, because 0 is a real slot.
        if (!index.HasValue)
        {
            throw new InvalidOperationException(
                "hostWallIndex is absent: a door or window must name the wall slot that hosts " +
                "it (0 is a valid slot, but it has to be sent).");
        }
        // Valid slots are 0 to slotCount - 1, e.g. 0..2 for 3; with 0 slots every index fails.
        if (index < 0 || index >= slotCount)
            throw new InvalidOperationException(
                $"hostWallIndex {index} out of range (only {slotCount} wall slots available)");
        return index.Value;
    }
}
