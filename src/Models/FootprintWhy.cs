namespace Dralelor.RevitPlugin.Models
{
    // Wire string tables for the footprint/origin surfaces.
    public static class FootprintWhy
    {
        public const string Inside = "inside";
        public const string Outside = "outside";
        public const string Agent = "agent";
        public const string Declared = "declared";
        public const string ConvertReclassified = "convert_reclassified";
        public const string Undeclared = "undeclared";
        public const string RoleMismatch = "role_mismatch";
        public const string ProvenanceUnreadable = "provenance_unreadable";
        public const string UnlistedVerb = "unlisted_verb";
        /// <summary>
        /// Provenance values are upper case, unlike the lower snake case reason strings above; keep
        /// both exactly as written.
        /// </summary>
        public const string ProvenanceAgent = "AGENT";
        public const string ProvenanceUser = "USER";
    }
}
