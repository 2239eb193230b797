using System.Text;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Logging;

/// <summary>
/// The structured-event line grammar: one event per line, space-separated
/// <c>key=value</c> pairs — NOT JSON, chosen for grepability. The
/// connect-events ring speaks the same grammar.
///
/// <code>[HH:mm:ss.fff] [INFO] evt=connect_phase phase=app_init t=3412ms sid=9f83c2a1 aid=0000003a</code>
///
/// Pure and Revit-free.
/// </summary>
internal static class StructuredLogLine
{
    /// <summary>
    /// Backslash is not a trigger, so a value whose only special character is a backslash is
    /// emitted plain and unescaped.
    /// </summary>
    private static readonly char[] QuoteTriggers = { ' ', '"', '=', '\t', '\n', '\r' };

    /// <summary>Build the payload (the part after the listener's <c>[HH:mm:ss.fff] [INFO] </c>).
    /// AttemptId is omitted (no aid= field) when null/empty — lifecycle events outside an attempt.</summary>
    public static string Build(string eventType, string sessionId, string? attemptId,
        IEnumerable<(string Key, string Value)>? props = null, string? msg = null)
    {
        var sb = new StringBuilder(64);
        // Event types and keys are appended unescaped. Only values pass through FormatValue.
        sb.Append("evt=").Append(eventType);
        sb.Append(" sid=").Append(sessionId);
        if (!string.IsNullOrEmpty(attemptId))
            sb.Append(" aid=").Append(attemptId);
        if (props is not null)
        {
            foreach (var (key, value) in props)
            {
                // A pair with an empty key is dropped so no line contains a bare "=value".
                if (string.IsNullOrEmpty(key)) continue;
                sb.Append(' ').Append(key).Append('=').Append(FormatValue(value));
            }
        }
        if (!string.IsNullOrEmpty(msg))
            sb.Append(" msg=").Append(FormatValue(msg!));
        return sb.ToString();
    }

    /// <summary>Build with the live correlation context.</summary>
    public static string Build(string eventType,
        IEnumerable<(string Key, string Value)>? props = null, string? msg = null)
        => Build(eventType, TelemetryContext.SessionId, TelemetryContext.AttemptId, props, msg);

    /// <summary>Value formatter grammar: plain when safe; double-quoted with
    /// <c>\"</c> and <c>\\</c> escapes when it contains space, quote, <c>=</c>,
    /// tab, or newline; empty → <c>""</c>; tabs and newlines are flattened to a
    /// space so a round-tripped message can never forge a fake log line.</summary>
    internal static string FormatValue(string? value)
    {
        // An empty or null value becomes "" so a key is never followed directly by a space.
        if (string.IsNullOrEmpty(value)) return "\"\"";
        if (value.IndexOfAny(QuoteTriggers) < 0) return value;
        // Backslashes are doubled first so the backslashes added for quotes are not doubled again.
        // Example: a"b becomes "a\"b".
        string escaped = value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("\t", " ");
        return "\"" + escaped + "\"";
    }
}
