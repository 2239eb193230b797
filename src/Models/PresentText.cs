using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// A wire response field whose JSON null and never-sent are different answers.
/// Deserialized as a plain string, both would collapse into C# null; as this type,
/// an absent field stays a null <see cref="PresentText"/> while a JSON null becomes
/// a <see cref="PresentText"/> whose <see cref="Value"/> is null.
/// </summary>
[JsonConverter(typeof(PresentTextConverter))]
public sealed record PresentText(
    // The string's value; null only when the JSON answer named null.
    string? Value);

/// <summary>
/// Reads and writes the JSON a <see cref="PresentText"/> field carries: a string or
/// null; see <see cref="PresentText"/>.
/// </summary>
public sealed class PresentTextConverter : JsonConverter<PresentText>
{
    /// <summary>
    /// Without this, the serializer returns a null PresentText for a JSON null without calling
    /// Read, erasing the null-versus-absent split; null instances also reach Write.
    /// </summary>
    public override bool HandleNull => true;

    /// <summary>
    /// Numbers, booleans, objects and arrays throw instead of being coerced.
    /// </summary>
    public override PresentText? Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => new PresentText(reader.GetString()!),
            JsonTokenType.Null => new PresentText(null),
            _ => throw new JsonException($"Expected a string or null, found {reader.TokenType}."),
        };

    public override void Write(Utf8JsonWriter writer, PresentText value,
        JsonSerializerOptions options)
    {
        // A null instance and a null Value both write JSON null.
        if (value?.Value is null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue(value.Value);
    }
}
