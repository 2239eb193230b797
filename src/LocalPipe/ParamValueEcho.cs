using System.Globalization;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
///     How a parameter VALUE round-trips on the wire — the one home every dialect shares.
/// </summary>
/// <remarks>
///     The bare value is always present, since a caller who must SET or FILTER needs the number; a label, when
///     there is one, is added beside it for readability rather than replacing it.
/// </remarks>
static class ParamValueEcho
{
    /// <summary>A choice VALUE's display text: just the bare number when there IS no label, else the label then the bare number.</summary>
    internal static string Integer(int value, string? label)
    {
        // Invariant culture keeps the bare number identical on every machine.
        var bare = value.ToString(CultureInfo.InvariantCulture);
        var l = label?.Trim();
        // A label equal to the number is dropped to avoid repeating it. For example, (3, "Fire")
        // gives "'Fire' (3)", while (3, null) and (3, " 3 ") both give "'3'".
        return string.IsNullOrEmpty(l) || l == bare ? $"'{bare}'" : $"'{l}' ({bare})";
    }
}
