/*
 * Holds the plugin's fixed naming, host, sign-in and relay settings as compile-time constants,
 * with two computed checks that report whether the domain or sign-in client ID is still a
 * placeholder value.
 */
using System;

namespace Dralelor.RevitPlugin;

internal static class Brand
{
    public const string Name = "Dralelor";
    public const string DisplayName = "Contoso Design";
    public const string Slug = "dralelor";
    public const string EnvPrefix = "DRALELOR_";
    public const string VendorId = "com.contoso";
    public const string TokenPrefix = "dralelor_";
    public const string Domain = "contoso.example";
    public const string AppHost = "app.contoso.example";
    public const string StagingHost = "staging.contoso.example";
    public const string SupportEmail = "support@contoso.example";
    public const string UpdateBucket = "updates.contoso.example";

    public const string ClerkIssuer = "https://clerk.contoso.example";
    public const string ClerkClientId = "<clerk-client-id>";
    public const string ClerkClientIdPlaceholderPrefix = "PLACEHOLDER-";
    /// <summary>
    /// Scopes form one space-separated string; offline_access is the OpenID Connect scope that asks
    /// for a refresh token.
    /// </summary>
    public const string ClerkScopes = "openid email profile offline_access";

    public const string RelayUrl = "https://mcp.contoso.example";
    public const string MeBaseUrl = "https://mcp.contoso.example";
    public const string MePath = "/v1/me";

    /// <summary>
    /// Ordinal comparison makes the suffix test case-sensitive, so a domain ending in ".INVALID"
    /// does not count as a placeholder.
    /// </summary>
    public static bool DomainIsPlaceholder =>
        Domain.EndsWith(".invalid", StringComparison.Ordinal);

    /// <summary>
    /// Matches only the exact "PLACEHOLDER-" prefix, case-sensitively.
    /// </summary>
    public static bool ClerkClientIdIsPlaceholder =>
        ClerkClientId.StartsWith(ClerkClientIdPlaceholderPrefix, StringComparison.Ordinal);
}
