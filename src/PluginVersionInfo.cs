using System;
using System.Linq;
using System.Reflection;

namespace Dralelor.RevitPlugin;

/// <summary>
/// Exposes the plugin version + build details for diagnostics. Version and
/// CommitHash are read from the assembly attributes. Builds without that
/// metadata return "0.0.0-local" / "local".
/// </summary>
public static class PluginVersionInfo
{
    internal const string FallbackVersion = "0.0.0-local";
    internal const string FallbackCommitHash = "local";

    /// <summary>Live version data, lazily resolved from assembly attributes.</summary>
    public static VersionData Current => _current.Value;

    /// <summary>Build configuration ("Debug", "Release") for diagnostics headers.</summary>
    public static string Configuration => _configuration.Value;

    /// <summary>
    /// True when the binary was compiled with the <c>DEBUG</c> symbol defined
    /// (set by default in Debug configuration). Release-build artifacts leave
    /// this false — useful in support logs to confirm what was shipped.
    /// </summary>
    public static bool DebugDefined
    {
#if DEBUG
        get => true;
#else
        get => false;
#endif
    }

    /// <summary>
    /// Pure resolver — exposed for tests.
    /// </summary>
    internal static VersionData Resolve(string? informationalVersion, string? commitHash)
    {
        var version = string.IsNullOrWhiteSpace(informationalVersion) ? FallbackVersion : informationalVersion!;
        var hash = string.IsNullOrWhiteSpace(commitHash) ? FallbackCommitHash : commitHash!;
        return new VersionData(version, hash);
    }

    private static VersionData ReadFromAssembly(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var hash = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                           .FirstOrDefault(a => a.Key == "CommitHash")?.Value;
        return Resolve(informational, hash);
    }

    private static readonly Lazy<VersionData> _current = new(() =>
        ReadFromAssembly(typeof(PluginVersionInfo).Assembly));

    private static readonly Lazy<string> _configuration = new(() =>
        typeof(PluginVersionInfo).Assembly
                                 .GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration!);

    public sealed record VersionData(string Version, string CommitHash);
}
