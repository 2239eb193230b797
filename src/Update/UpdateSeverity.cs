namespace Dralelor.RevitPlugin.Update
{
    /// <summary>
    /// Severity of an update the server offers.
    /// </summary>
    public enum UpdateSeverity
    {
        /// <summary>
        /// Implicit values are Optional 0, Recommended 1, Mandatory 2; reordering changes them.
        /// </summary>
        Optional,
        Recommended,
        Mandatory,
    }
}
