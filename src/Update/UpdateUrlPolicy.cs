/*
 * Accepts a link only when it is non-blank and, matched case-insensitively from its start, is
 * https under the plugin folder of the updates bucket on Google Cloud Storage, or https on a
 * subdomain of the site domain.
 */
using System.Text.RegularExpressions;

namespace Dralelor.RevitPlugin.Update
{
    /// <summary>Restricts update and release-notes links to the vetted hosts.</summary>
    public static class UpdateUrlPolicy
    {
        private const string UpdatesBucket = "updates.ixvatia.com";
        private const string SiteDomain = "ixvatia.com";

        /// <summary>
        /// The site pattern needs at least one label before the site domain, so a link on the bare
        /// domain matches neither pattern.
        /// </summary>
        private static readonly Regex[] AllowedUpdateUrlPatterns =
        {
            new Regex(
                "^https://storage\\.googleapis\\.com/" + Regex.Escape(UpdatesBucket) + "/plugin/",
                RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(
                "^https://[A-Za-z0-9._-]+\\." + Regex.Escape(SiteDomain) + "/",
                RegexOptions.IgnoreCase | RegexOptions.Compiled),
        };

        public static bool IsUpdateUrlAllowed(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            foreach (Regex pattern in AllowedUpdateUrlPatterns)
            {
                if (pattern.IsMatch(url))
                    return true;
            }
            return false;
        }
    }
}
