using System.Globalization;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The log line a delete transaction's preview phase emits.
///
/// Deterministic key order; every value is an unquoted ASCII token except
/// <c>verb</c>, which the caller supplies. No value culture-sensitive.
/// </summary>
internal static class DeletePreviewLine
{
    /// <summary>
    /// Invariant culture keeps the decimal separator a period, so 12.345 prints as previewMs=12.3.
    /// Booleans print as 1 or 0.
    /// </summary>
    internal static string Format(
        string verb, bool dryRun, bool trial, int targets, int dependents,
        double previewMs, double typesMs) =>
        string.Create(CultureInfo.InvariantCulture,
            $"evt=delete_preview verb={verb} " +
            $"dryRun={(dryRun ? 1 : 0)} trial={(trial ? 1 : 0)} " +
            $"targets={targets} dependents={dependents} " +
            $"previewMs={previewMs:F1} typesMs={typesMs:F1}");
}
