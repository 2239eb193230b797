namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// A snapshot of whether a stored sign-in is present, taken by <see cref="Observe"/>
/// and readable from any thread.
/// </summary>
internal static class StoredSignIn
{
    // volatile bool: the only cross-thread contract here is one boolean.
    private static volatile bool _present;

    internal static bool Present => _present;

    /// <summary>
    /// Present reflects only the last Observe call and stays false until one runs.
    /// </summary>
    internal static void Observe(ConnectionSettings settings) => _present = settings.HasStoredSignIn;
}
