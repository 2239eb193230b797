using System;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;

namespace Dralelor.RevitPlugin.LocalPipe;

// Marks an element as agent output so `cleanup_agent_artifacts` can tell what the agent created. The
// stamp is an ExtensibleStorage entity on the element itself.
internal static class AgentArtifact
{
    private const string SchemaName = "DralelorAgentArtifact";
    private const string VendorId = "com.ixvatia";
    private const string FieldCreatedUtc = "createdUtc";
    private const string FieldKind = "kind";
    private const string FieldOrigin = "origin";

    // The element's own UniqueId is recorded at stamp time and checked when the stamp is read back, so a
    // copy that carried the entity along does not count as agent-created.
    private const string FieldSourceUniqueId = "sourceUniqueId";

    /// <summary>
    /// Cap applied by `SanitizeName` after whitespace has been collapsed.
    /// </summary>
    private const int MaxNameLength = 200;

    /// <summary>
    /// Stamps are found only by this GUID. Changing it makes every existing stamp invisible to
    /// `IsAgentCreated`, `HasStamp` and `ReadTag`.
    /// </summary>
    private static readonly Guid SchemaGuid = new("21C77DC8-46CF-4D5D-BAC7-78D6C73BD3F1");

    // Characters kept out of element names, in addition to control characters.
    private static readonly char[] ForbiddenNameChars = ['\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~'];

    // Override with `SetNamePrefix`.
    public const string DefaultNamePrefix = "⟨CAI⟩ ";

    /// <summary>
    /// Static, so one prefix is shared by every document in the process until it is set again.
    /// </summary>
    private static string _namePrefix = DefaultNamePrefix;

    public static string NamePrefix => _namePrefix;

    /// Sets the name prefix. `null` reverts to the default; empty or all-forbidden input disables the prefix.
    public static string SetNamePrefix(string? prefix)
    {
        // Null and blank input are handled apart: null restores the default, while blank turns the
        // prefix off.
        if (prefix is null) { _namePrefix = DefaultNamePrefix; return _namePrefix; }
        if (string.IsNullOrWhiteSpace(prefix)) { _namePrefix = ""; return ""; }
        var trimmed = prefix.Trim();
        var kept = new StringBuilder(trimmed.Length);
        foreach (var ch in trimmed)
        {
            // Drops control characters and the characters barred from names, rather than replacing
            // them with spaces.
            if (ch is not '<' and not '>' && !char.IsControl(ch) && System.Array.IndexOf(ForbiddenNameChars, ch) < 0)
            {
                kept.Append(ch);
            }
        }

        // Removing characters can expose new whitespace at the ends.
        trimmed = kept.ToString().Trim();
        if (trimmed.Length == 0) { _namePrefix = ""; return ""; }
        // The cap counts UTF-16 code units, so a 40-character cut can split a surrogate pair.
        if (trimmed.Length > 40) trimmed = trimmed.Substring(0, 40);
        // Drops a high surrogate left alone by the cut, so no broken character ends the prefix.
        if (trimmed.Length > 0 && char.IsHighSurrogate(trimmed[^1])) trimmed = trimmed[..^1];
        // Adds a space after a trailing letter or digit, so "CAI" becomes "CAI " and does not run
        // into the name.
        if (trimmed.Length > 0 && char.IsLetterOrDigit(trimmed[^1])) trimmed += " ";
        _namePrefix = trimmed;
        return _namePrefix;
    }

    /// The configured prefix, applied at most once.
    public static string Decorate(string name)
    {
        // Read once, so a `SetNamePrefix` call made meanwhile cannot give the check and the
        // concatenation different prefixes.
        var prefix = _namePrefix;
        if (string.IsNullOrEmpty(prefix)) return name;
        // A name already carrying the prefix is returned as is, so decorating twice does not
        // double it.
        return name.StartsWith(prefix, StringComparison.Ordinal) ? name : prefix + name;
    }

    /// Sanitises a caller-supplied name for a type or instance: controls and `{ } [ ] | ; : \ < > ? \` ~`
    /// become spaces, runs collapse, the ends trim, the result caps at 200 characters, and an empty
    /// result yields `fallback`.
    public static string SanitizeName(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        var sb = new StringBuilder(raw.Length);
        var lastWasSpace = false;
        foreach (var ch in raw)
        {
            // Whitespace is treated like a forbidden character, so tabs and runs of spaces
            // collapse into a single space.
            var space = char.IsControl(ch) || Array.IndexOf(ForbiddenNameChars, ch) >= 0 || char.IsWhiteSpace(ch);
            if (space)
            {
                if (!lastWasSpace) { sb.Append(' '); lastWasSpace = true; }
                continue;
            }

            sb.Append(ch);
            lastWasSpace = false;
        }

        var cleaned = sb.ToString().Trim();
        if (cleaned.Length == 0) return fallback;
        // A cut at 200 can end on the collapsed space, hence the `TrimEnd`.
        return cleaned.Length <= MaxNameLength ? cleaned : cleaned[..MaxNameLength].TrimEnd();
    }

    private static Schema GetOrCreateSchema()
    {
        // Reuses the registered schema, so the schema is built only when none exists under this
        // GUID.
        var existing = Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetVendorId(VendorId);
        // Public access lets any add-in read and write the stamp.
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);

        builder.AddSimpleField(FieldCreatedUtc, typeof(string));
        builder.AddSimpleField(FieldKind, typeof(string));
        builder.AddSimpleField(FieldOrigin, typeof(string));
        builder.AddSimpleField(FieldSourceUniqueId, typeof(string));
        return builder.Finish();
    }

    public static void Stamp(Element element, string kind, string origin)
    {
        var schema = GetOrCreateSchema();
        var entity = new Entity(schema);
        // Round-trip ("O") format, so the time reads back with its UTC marker.
        entity.Set(FieldCreatedUtc, DateTime.UtcNow.ToString("O"));
        entity.Set(FieldKind, kind ?? "");
        entity.Set(FieldOrigin, origin ?? "");
        entity.Set(FieldSourceUniqueId, element.UniqueId ?? "");
        element.SetEntity(entity);
    }

    public static bool IsAgentCreated(Element element)
    {
        var schema = Schema.Lookup(SchemaGuid);
        // With no schema registered, nothing has been stamped under it, so this is a plain false
        // and not an error.
        if (schema is null) return false;
        var entity = element.GetEntity(schema);
        if (entity is null || !entity.IsValid()) return false;

        // A stamp only counts on the element it was written to; a copy carries the entity but not the id.
        try { return entity.Get<string>(FieldSourceUniqueId) == element.UniqueId; }
        catch { return false; }
    }

    // Whether the element carries a stamp at all, without the source-id check.
    internal static bool HasStamp(Element element)
    {
        // A Revit or invalid-operation failure while reading counts as unstamped, so this call
        // does not throw for those errors.
        try
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema is null) return false;
            var entity = element.GetEntity(schema);
            return entity is not null && entity.IsValid();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return false;
        }
        catch (System.InvalidOperationException)
        {
            return false;
        }
    }

    /// `(kind, createdUtc, origin)` from a stamp, or `null` when there is none.
    public static (string Kind, string CreatedUtc, string Origin)? ReadTag(Element element)
    {
        // No source-id check is made here, so an element that is only a copy still reports the tag
        // it carried along.
        var schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return null;
        var entity = element.GetEntity(schema);
        return entity is not null && entity.IsValid()
            ? (entity.Get<string>(FieldKind), entity.Get<string>(FieldCreatedUtc), entity.Get<string>(FieldOrigin))
            : null;
    }
}
