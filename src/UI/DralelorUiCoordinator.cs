namespace Dralelor.RevitPlugin.UI
{
    public enum IconTheme
    {
        Light,
        Dark,
    }

    /// <summary>
    /// Paired implies connected; there is no disconnected-but-paired state.
    /// </summary>
    public enum RibbonState
    {
        Disconnected,
        ConnectedUnpaired,
        ConnectedPaired,
    }
}
