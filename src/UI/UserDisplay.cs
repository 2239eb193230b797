namespace Dralelor.RevitPlugin.UI
{
    /// <summary>
    /// Which value the plugin shows for a user, and where from.
    /// </summary>
    /// <remarks>
    /// Each helper returns the first of the values passed in that is not
    /// blank, in the order given.
    /// </remarks>
    internal static class UserDisplay
    {
        internal static string? Email(string? serverEmail, string? signedInAs)
            => FirstNonBlank(serverEmail, signedInAs);

        /// <summary>
        /// Server email comes before the signed-in name. The user id is used only when both are
        /// blank.
        /// </summary>
        internal static string? Name(string? serverEmail, string? signedInAs, string? userId)
            => FirstNonBlank(serverEmail, signedInAs, userId);

        /// <summary>
        /// The three identity lines an About/Help window shows, as one block,
        /// labelled the way the plugin's own windows label them.
        /// </summary>
        internal static string IdentityLines(
            string? email, string? userId, string? organizationId)
            => $"User:           {FirstNonBlank(email) ?? (FirstNonBlank(userId) == null ? "(not signed in)" : "(no email on file)")}\r\n" +
               $"User ID:        {FirstNonBlank(userId) ?? "(n/a)"}\r\n" +
               $"Org ID:         {FirstNonBlank(organizationId) ?? "(n/a)"}";

        /// <summary>
        /// Whitespace-only values count as blank. The first usable value is returned untrimmed, and
        /// null is returned when every value is blank or none are passed.
        /// </summary>
        private static string? FirstNonBlank(params string?[] values)
        {
            foreach (var value in values)
                if (!string.IsNullOrWhiteSpace(value)) return value;

            return null;
        }
    }
}
