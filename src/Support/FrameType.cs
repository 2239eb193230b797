using System.Text;
using System.Text.Json;

namespace Dralelor.RevitPlugin.Support;

// One read of a frame (or a hello-ack) for its "type". Null when the text is
// not a JSON object or carries no string "type" - callers treat that as
// "not addressed to me".
internal static class FrameType
{
    internal static string? Of(string json)
    {
        if (string.IsNullOrEmpty(json))
            return null;

        try
        {
            // Utf8JsonReader reads bytes, so the whole string is encoded once.
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(json));

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                return null;

            // Only top-level properties are examined. Skip steps over nested values, so a "type"
            // inside them is never taken. The first top-level "type" decides.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                bool isType = reader.ValueTextEquals("type");

                if (!reader.Read())
                    return null;

                if (isType)
                    return reader.TokenType == JsonTokenType.String ? reader.GetString() : null;

                reader.Skip();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        // Reached at the end of the object with no "type" property.
        return null;
    }
}
