namespace Dralelor.RevitPlugin.Models
{
    // Write failure code strings.
    public static class FailureCodes
    {
        /// <summary>
        /// Two distinct codes; keep each literal unique within this table.
        /// </summary>
        public const string WriteRolledBack = "write_rolled_back";
        public const string WriteNotApplied = "write_not_applied";
    }
}
