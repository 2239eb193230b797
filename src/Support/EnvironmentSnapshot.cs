using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Dralelor.RevitPlugin.Logging;

namespace Dralelor.RevitPlugin.Support;

public static class EnvironmentSnapshot
{
    /// <summary>
    /// The host facts worth asking for when a log is read in the open - none of
    /// them name a user. Each read is guarded: a probe that throws must not cost
    /// the session its diagnostics.
    /// </summary>
    public static IReadOnlyList<(string Key, string Value)> Capture(
        string revitVersion,
        string revitBuild,
        string revitLanguage)
    {
        // Entries appear in the order the Add calls run below.
        var props = new List<(string Key, string Value)>();

        Add("install_id", () => TelemetryContext.InstallId);

        Add("plugin_version", () => PluginVersionInfo.Current.Version);
        Add("commit_hash", () => PluginVersionInfo.Current.CommitHash);

        Add("revit_version", () => revitVersion);
        Add("revit_build", () => revitBuild);
        Add("revit_language", () => revitLanguage);

        Add("dotnet", () => RuntimeInformation.FrameworkDescription);
        Add("os", () => RuntimeInformation.OSDescription);
        Add("os_arch", () => RuntimeInformation.OSArchitecture.ToString());

        Add("ui_culture", () => CultureInfo.CurrentUICulture.Name);
        Add("culture", () => CultureInfo.CurrentCulture.Name);
        Add("installed_ui_culture", () => CultureInfo.InstalledUICulture.Name);

        Add("proxy", DescribeSystemProxy);
        Add("proxy_env", DescribeProxyEnvVars);

        Add("elevated", () => IsElevated() ? "true" : "false");

        Add("free_disk_mb", FreeDiskOnLogVolumeMb);

        return props;

        // A null read is recorded as "". A throwing read records only the exception's type name,
        // so no message text enters the snapshot.
        void Add(string key, Func<string?> read)
        {
            try
            {
                props.Add((key, read() ?? ""));
            }
            catch (Exception ex)
            {
                props.Add((key, $"<error:{ex.GetType().Name}>"));
            }
        }
    }

    /// <summary>
    /// The destination the system proxy is resolved for. Only its scheme, host and port matter to
    /// the comparison below.
    /// </summary>
    static readonly Uri ProbeTarget = new("https://app.tidewater.example");

    static string DescribeSystemProxy() =>
        // What HttpClient would actually do with a request to the host, not
        // HttpClient.DefaultProxy's raw read.
        DescribeProxyFor(HttpClient.DefaultProxy, ProbeTarget);

    /// <summary>
    /// The reading for one destination: "host:port" (or just "host" on the
    /// scheme's default port) when a request there would actually be proxied -
    /// non-loopback, not in the proxy's bypass list, and the proxy address a
    /// distinct destination - else "direct".
    /// </summary>
    public static string DescribeProxyFor(IWebProxy proxy, Uri target)
    {
        Uri? resolved = ResolveProxy(proxy, target);

        if (resolved is null)
            return "direct";

        return resolved.IsDefaultPort
            ? resolved.Host
            : $"{resolved.Host}:{resolved.Port}";
    }

    /// <summary>
    /// Whether a request to <paramref name="target"/> through <paramref name="proxy"/>
    /// would be proxied - the same resolution <see cref="DescribeProxyFor"/> reports
    /// on.
    /// </summary>
    public static bool IsProxiedFor(IWebProxy proxy, Uri target) =>
        ResolveProxy(proxy, target) is not null;

    static Uri? ResolveProxy(IWebProxy proxy, Uri target)
    {
        // Loopback destinations are never proxied, whatever the configured
        // proxy says.
        if (target.IsLoopback)
            return null;

        // The bypass list is checked before GetProxy, so a bypassed target is direct whatever
        // GetProxy would return.
        if (proxy.IsBypassed(target))
            return null;

        var resolved = proxy.GetProxy(target);

        // A "proxy" that resolves to the destination itself is no proxy at all.
        return resolved is null || UriEquals(resolved, target) ? null : resolved;
    }

    static readonly string[] ProxyEnvVarNames = ["HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY"];

    static string DescribeProxyEnvVars()
    {
        var present = new List<string>();

        foreach (string name in ProxyEnvVarNames)
        {
            // Only presence is reported; the values themselves are never logged.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                present.Add(name.ToLowerInvariant());
        }

        // With HTTPS_PROXY and ALL_PROXY set, this gives "https_proxy+all_proxy".
        return present.Count == 0 ? "none" : string.Join("+", present);
    }

    static bool IsElevated()
    {
        // The identity is disposed once the role check is done.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    static string FreeDiskOnLogVolumeMb()
    {
        string folder = PluginLogger.LogFolder;
        // An empty log folder, or one with no root, reports "unknown" without touching DriveInfo.
        string? root = string.IsNullOrEmpty(folder) ? null : Path.GetPathRoot(folder);

        if (string.IsNullOrEmpty(root))
            return "unknown";

        // Integer division truncates. 1,572,864,000 free bytes gives "1500".
        return (new DriveInfo(root).AvailableFreeSpace / (1024L * 1024L))
            .ToString(CultureInfo.InvariantCulture);
    }

    static bool UriEquals(Uri a, Uri b) =>
        Uri.Compare(
            a,
            b,
            UriComponents.SchemeAndServer,
            UriFormat.SafeUnescaped,
            StringComparison.OrdinalIgnoreCase) == 0;
}
