namespace Dralelor.RevitPlugin.UI
{
    /// <summary>
    /// Filename contract shared with runtime/generate_icons.ps1 — keep the theme tokens in sync.
    /// </summary>
    public static class IconNaming
    {
        public static string ResolveFileName(string commandKey, int size, IconTheme theme)
        {
            // Any theme other than Dark maps to "light".
            var themeToken = theme == IconTheme.Dark ? "dark" : "light";
            // Example: ("ConnectToAgent", 32, Dark) gives "connecttoagent_32_dark.png". The key is
            // lowercased with invariant culture.
            return $"{commandKey.ToLowerInvariant()}_{size}_{themeToken}.png";
        }
    }
}
