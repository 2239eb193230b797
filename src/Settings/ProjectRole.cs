using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.Settings
{
    /// <summary>
    /// What the model's authority over the project is, as a string in the
    /// project's plugin-config. Four values this plugin understands; anything
    /// else is refused.
    ///
    /// The reader and the writer live here together because they are the two
    /// halves of one contract: what a missing or unrecognised key means must
    /// be the same answer wherever it is asked. `changeAuthority` is a soft
    /// cache, never the sole enforcement point for a safety constraint; the
    /// server is the independent gate.
    /// </summary>
    public static class ProjectRole
    {
        /// <summary>
        /// Shipped to every existing project -- nothing was written for them,
        /// and nothing is migrated. A missing key reads as a role this client
        /// can act in.
        /// </summary>
        public const string ShippedDefault = "design_owner";

        /// <summary>The only key this feature owns in plugin-config.</summary>
        private const string Key = "changeAuthority";

        /// <summary>
        /// null when `value` is one this client can act on; otherwise the reason
        /// in terms a person can act on. There is no quiet third case: a role
        /// written by someone else's client is refused, never read as something
        /// it does not mean.
        /// </summary>
        public static string? Reject(string? value) =>
            value != null && !Values.Contains(value, StringComparer.Ordinal)
                ? $"'{value}' is not a role this project can take ({string.Join(", ", Values)})."
                : null;

        /// <summary>
        /// This feature's section of the config file only. The host writes
        /// plugin-config whole and never merges against disk, so the caller
        /// read-modify-writes the full JSON.
        /// </summary>
        public static string Serialize(string? value)
        {
            // Matching is ordinal and case-sensitive, so "Read_Only" is refused. Refusing before
            // writing keeps Deserialize from reading this output as broken. null passes and writes
            // {"changeAuthority":null}.
            var rejection = Reject(value);
            if (rejection != null) throw new ArgumentException(rejection, nameof(value));
            var node = new JsonObject { [Key] = value };
            return node.ToJsonString();
        }

        /// <summary>
        /// Parses the file into its own section only, and only when that section
        /// is readable. Everything else is ignored.
        /// </summary>
        public static Read? Deserialize(string? json)
        {
            // Blank input, a non-object root, a missing key, a non-string value and an unknown
            // role all return null. Only an explicit JSON null returns Read(null).
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                if (JsonNode.Parse(json) is not JsonObject obj) return null;
                // A missing key returns null, the same result as an unreadable file, not a Read.
                if (!obj.TryGetPropertyValue(Key, out var node)) return null;
                // An explicit JSON null is the unset role, kept apart from a missing key.
                if (node is null) return new Read(null);
                // Numbers, booleans, arrays and objects are unreadable here, never coerced to a
                // string.
                if (node is not JsonValue v || !v.TryGetValue<string>(out var s))
                    return null;
                // A value this client does not recognise (written by a client
                // that knows roles this one does not) reads as broken, not as
                // some role -- collapsing it onto one of these would be quiet.
                if (Reject(s) != null) return null;
                return new Read(s);
            }
            catch (JsonException) { return null; }
            // A syntactically valid but deep JSON document (JsonException.MaxDepth,
            // ~1000 nesting levels) throws this, not JsonException.
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// The readable states, deliberately kept apart rather than collapsed
        /// into one nullable role: a missing section and an explicitly unset
        /// role are the same operative state today, but not the same fact.
        /// </summary>
        public sealed record Read(string? ChangeAuthority);

        /// <summary>
        /// The closed set of roles this client accepts.
        /// </summary>
        public static IReadOnlyList<string> Values { get; } = new[]
        {
            "design_owner", // today's behavior: the client may write live work
            "propose_only", // read everything, write nothing live
            "fabrication_only",
            "read_only",
        };
    }
}
