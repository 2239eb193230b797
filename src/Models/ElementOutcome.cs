namespace Dralelor.RevitPlugin.Models
{
    // Per-element outcome strings.
    public static class ElementOutcome
    {
        /// <summary>
        /// Public const values are baked into calling assemblies at compile time.
        /// </summary>
        public const string Created = "created";
        public const string Updated = "updated";
        public const string Replaced = "replaced";
        public const string RolledBack = "rolled_back";
        public const string Deleted = "deleted";
    }
}
