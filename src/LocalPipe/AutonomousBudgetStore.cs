/*
 * Reads and writes the JSON file of administrator-entered automatic-write limits, and turns it
 * into the effective limits this process enforces. Parse takes whole-number overrides for known
 * limit names, and ParseEnabled takes boolean switches from the "enabled" object. Load passes both
 * to AutonomousBudgets.Resolve, logs every skipped or clamped value, installs the result with
 * AutonomousBudgets.Use and logs what is in force. Save goes the other way: ToStore and
 * EnabledToStore drop anything equal to what would apply anyway, Serialize renders what remains,
 * and the text replaces the file through a temporary sibling. Load then runs again, so Changes can
 * compare against the limits in force before.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// Persists the automatic-write limits an administrator has changed. The
    /// result is the AutonomousBudgets.Resolve that the session runs under,
    /// read from a file, which is what lets a limit that moves have a place
    /// to live.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The file is a plain JSON object, for an administrator who is already
    /// editing the plugin's configuration by hand. It holds the entered value for
    /// as many limits as they have changed, and nothing for a limit they have not,
    /// so that withdrawing an override is a matter of taking the line out and
    /// having the plugin's default again on the next read rather than a decision
    /// to remember:
    /// </para>
    /// <code>
    /// { "perWriteCeiling": 400, "rateWindowSeconds": 30 }
    /// </code>
    /// <para>
    /// A limit's switch is held in the "enabled" stanza, and only when it differs
    /// from the state the limit would have anyway. An unreadable value is reported
    /// and leaves the limit it targets on its default, because that is the only
    /// value anyone can vouch for; whatever is readable still applies. An
    /// unreadable file leaves every limit at its default, for the same reason.
    /// </para>
    /// </remarks>
    internal static class AutonomousBudgetStore
    {
        /// <summary>The one stanza that is never a write limit.</summary>
        internal const string EnabledKey = "enabled";

        /// <summary>
        /// Where the file lives. Under the roaming application data the operator
        /// keeps preferences in, so it travels with the profile and a backup of
        /// it is a backup of the deployment's own limits.
        /// </summary>
        internal static string StorePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dralelor", "autonomy-budgets.json");

        /// <summary>
        /// Reads the values that are recognisable, and nothing else.
        /// </summary>
        /// <remarks>
        /// A value that is there but is not a whole number is reported and has no
        /// effect: a guess at what the administrator meant would read past an
        /// intent it could not read. An unrecognised key is ignored without
        /// comment, so that a newer plugin's keys in a shared file do not make an
        /// older one fail to start.
        /// </remarks>
        internal static IReadOnlyDictionary<string, long?> Parse(string json, ICollection<string>? ignored = null)
        {
            // Ordinal comparison means key case must match exactly, so "PerWriteCeiling" is not
            // "perWriteCeiling" and is skipped as an unknown key.
            var values = new Dictionary<string, long?>(StringComparer.Ordinal);
            // Only names in the AutonomousBudgets.All catalogue are read, and this same check is
            // what passes over the "enabled" object.
            var known = AutonomousBudgets.All.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
            JsonDocument document;
            // Malformed text returns an empty map, which Resolve receives exactly as it would an
            // empty file; only JsonException is caught here.
            try { document = JsonDocument.Parse(json); }
            catch (JsonException ex)
            {
                Trace.TraceWarning($"[AutonomousBudgets] budget file is not valid JSON ({ex.Message}); every default applies.");
                return values;
            }

            // The document holds pooled memory, so it is disposed once every needed value has been
            // copied out as a long or a string.
            using (document)
            {
                // A root that is an array, number or string applies no overrides and adds nothing
                // to ignored.
                if (document.RootElement.ValueKind != JsonValueKind.Object) return values;
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // "enabled" is the only boolean a budget file holds, and it is
                    // never a write limit, so it is read by ParseEnabled and passed
                    // over here in silence rather than reported as an unknown key.
                    if (!known.Contains(property.Name)) continue;
                    // TryGetInt64 fails for fractions and for numbers outside the long range. So
                    // 400 is kept, while 400.5 or the string "400" lands in ignored as, for
                    // example, perWriteCeiling=400.5. A key repeated in the object keeps its last
                    // readable value.
                    if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt64(out var n))
                        values[property.Name] = n;
                    else
                        ignored?.Add($"{property.Name}={property.Value.GetRawText()}");
                }
            }
            // Only readable numbers are ever stored, so no entry in this map is null even though
            // the value type allows it.
            return values;
        }

        /// <summary>
        /// Reads the switch stanza: a recognisable value is taken, and the rest
        /// are reported, since a value that would not be read would otherwise
        /// be silently overruled.
        /// </summary>
        internal static IReadOnlyDictionary<string, bool> ParseEnabled(string json, ICollection<string>? ignored = null)
        {
            var values = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Only catalogue entries marked Switchable may be switched, and a switch for any other
            // name is dropped silently rather than reported.
            var known = AutonomousBudgets.All.Where(s => s.Switchable).Select(s => s.Name)
                .ToHashSet(StringComparer.Ordinal);
            JsonDocument document;
            // Unlike Parse, invalid JSON is not logged here, because Load calls Parse on the same
            // text and that call already warns.
            try { document = JsonDocument.Parse(json); }
            catch (JsonException) { return values; }

            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object) return values;
                // An "enabled" value that is not an object, such as "enabled": true, is ignored
                // without a report.
                if (document.RootElement.TryGetProperty(EnabledKey, out var switches)
                    && switches.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in switches.EnumerateObject())
                    {
                        if (!known.Contains(property.Name)) continue;
                        // Only JSON true and false count. A string "true" or the number 1 is
                        // reported as, for example, enabled.rateMaxWrites="true".
                        if (property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            values[property.Name] = property.Value.GetBoolean();
                        else
                            ignored?.Add($"{EnabledKey}.{property.Name}={property.Value.GetRawText()}");
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Reads the file and produces the limits this process's servers will
        /// conform to, and says so.
        /// </summary>
        /// <remarks>
        /// Every failure here is handled the way every other one in this store is,
        /// and none of it stops a limit from being in force: an absent file is the
        /// ordinary case and is said to apply the defaults rather than to have
        /// loaded; a file that cannot be opened is reported and the defaults
        /// apply, because the door has to come up regardless; a value that is
        /// wrong is named with the number that applies instead.
        /// </remarks>
        internal static void Load()
        {
            string json;
            // The file as it stood when it was read, so the report can say what is
            // in force and how old the file it came from is. That is the entire
            // diagnosis when two estates of servers are reading two different
            // application data folders and neither is sure which file is theirs.
            DateTime? fileModifiedUtc = null;
            try
            {
                // The timestamp is taken before the read. With no file it stays null, and
                // FileStamp then reports that every default applies.
                if (File.Exists(StorePath)) fileModifiedUtc = File.GetLastWriteTimeUtc(StorePath);
                // A missing file is read as an empty object, so the same parsing path resolves
                // every limit to its default.
                json = File.Exists(StorePath) ? File.ReadAllText(StorePath) : "{}";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and access failures are caught. The fallback text keeps Load from
                // throwing for them, so limits are still installed.
                Trace.TraceWarning($"[AutonomousBudgets] {StorePath} unreadable ({ex.Message}); defaults apply.");
                json = "{}";
            }

            // Separate lists let each kind of unreadable value be logged with its own wording.
            var ignored = new List<string>();
            var ignoredSwitches = new List<string>();
            // The same text is parsed twice, once for numbers and once for switches, and both
            // results go to Resolve together.
            var effective = AutonomousBudgets.Resolve(Parse(json, ignored), ParseEnabled(json, ignoredSwitches));

            foreach (var line in ignored)
                Trace.TraceWarning($"[AutonomousBudgets] ignored {line}: not a whole number; its default applies.");
            foreach (var line in ignoredSwitches)
                Trace.TraceWarning($"[AutonomousBudgets] ignored {line}: not true or false; its default switch applies.");
            // Clamped marks a limit whose Requested value could not be used; the warning names
            // both it and the Value actually in force.
            foreach (var (name, budget) in effective.ByName)
            {
                if (!budget.Clamped) continue;
                Trace.TraceWarning($"[AutonomousBudgets] {name}={budget.Requested} cannot apply; {budget.Value} applies.");
            }

            // Installing the result is what makes it AutonomousBudgets.Current, which the shorter
            // TryAutoApply and Snapshot overloads in AutonomousEnvelope read.
            AutonomousBudgets.Use(effective);
            Trace.TraceInformation($"[AutonomousBudgets] in force: {Describe(effective)}; {FileStamp(fileModifiedUtc)}");
        }

        /// <summary>
        /// What belongs in the file given what was entered: a value that is the
        /// default is not a value at all, and taking it out is what lets the
        /// default move with the next release rather than being frozen in from a
        /// save the administrator made once. A value that is not the default holds
        /// its number exactly, whether or not its limit is switched on.
        /// </summary>
        internal static Dictionary<string, long> ToStore(
            IReadOnlyDictionary<string, long> entered)
        {
            // Example: if perWriteCeiling's Default is 500, entering 500 stores nothing and
            // entering 400 stores 400. Names that are not in the catalogue never reach the file.
            return AutonomousBudgets.All
                .Where(s => entered.TryGetValue(s.Name, out var v)
                    // A default *value* is nothing, regardless of its switch. A
                    // non-default value is held even while the limit is switched
                    // off, so switching it back on needs no re-entry.
                    && v != s.Default)
                .ToDictionary(s => s.Name, s => entered[s.Name], StringComparer.Ordinal);
        }

        /// <summary>
        /// The stanza itself: only a switch whose state is *not* the one its limit
        /// would have anyway has an entry in the file. A limit that holds a stored
        /// number, or whose default is on, is taken as switched on.
        /// </summary>
        internal static Dictionary<string, bool> EnabledToStore(
            IReadOnlyDictionary<string, long> storedValues,
            IReadOnlyDictionary<string, bool> enabled)
        {
            // Example: for a switchable limit with DefaultEnabled false and a stored number, the
            // expected state is on. Then enabled=true writes nothing and enabled=false writes
            // false. With no stored number, enabled=true is what gets written. Non-switchable
            // limits never get an entry.
            return AutonomousBudgets.All
                .Where(s => s.Switchable && enabled.TryGetValue(s.Name, out var e)
                    // The expected state is on when a number is stored or the
                    // switch defaults to on; anything else is an entry.
                    && e != (storedValues.ContainsKey(s.Name) || s.DefaultEnabled))
                .ToDictionary(s => s.Name, s => enabled[s.Name], StringComparer.Ordinal);
        }

        /// <summary>
        /// The file's own text: what the two collections above select, in the
        /// catalogue's order, written with indentation a person can read and
        /// edit by hand. <paramref name="enabled"/> is the whole stanza; leaving
        /// it out, or giving it empty, writes no stanza at all.
        /// </summary>
        internal static string Serialize(
            IReadOnlyDictionary<string, long> stored,
            IReadOnlyDictionary<string, bool>? enabled = null)
        {
            // Object values let numbers and the nested switch map share one dictionary handed to
            // the serializer.
            var limits = new Dictionary<string, object>(StringComparer.Ordinal);
            // Walking the catalogue rather than the input drops any name not in the catalogue.
            foreach (var spec in AutonomousBudgets.All)
                if (stored.TryGetValue(spec.Name, out var stanza)) limits[spec.Name] = stanza;
            // An empty stanza is left out entirely, so a file with no differing switches carries
            // no "enabled" key.
            if (enabled is not null && enabled.Count > 0)
            {
                var switches = new Dictionary<string, bool>(StringComparer.Ordinal);
                foreach (var spec in AutonomousBudgets.All)
                    if (enabled.TryGetValue(spec.Name, out var state)) switches[spec.Name] = state;
                limits[EnabledKey] = switches;
            }
            // Indented output puts one key per line, which is the layout an administrator edits by
            // hand.
            return JsonSerializer.Serialize(limits,
                new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// The limits that differ between two resolutions, each as
        /// "name: before -> after" in the catalogue's order. A limit differs when
        /// its value, where it came from, or its switch differs.
        /// </summary>
        internal static IReadOnlyList<string> Changes(AutonomousBudgets.Effective before, AutonomousBudgets.Effective after) =>
            AutonomousBudgets.All
                .Select(s => (s.Name, Before: before.ByName[s.Name], After: after.ByName[s.Name]))
                .Where(x => !(x.Before.Value == x.After.Value && x.Before.Source == x.After.Source
                                                              && x.Before.Enabled == x.After.Enabled))
                .Select(x => $"{x.Name}: {Show(x.Before)} -> {Show(x.After)}")
                .ToList();

        /// <summary>
        /// Writes the entered values to the file and then reads it back the way
        /// the next server to start does, which is what makes the diff a statement
        /// about what is now in force rather than a guess, and saves the operator
        /// from believing they have lowered something when they have not.
        /// </summary>
        /// <remarks>
        /// The file is written to a sibling and moved over the target, because a
        /// server that lost a race with this write would otherwise read the file
        /// half-written, find it unparseable, and quietly use every default for a
        /// session.
        /// </remarks>
        internal static void Save(IReadOnlyDictionary<string, long> entered, IReadOnlyDictionary<string, bool> enabled)
        {
            // The limits in force are captured before anything is written, so Changes has a
            // baseline once Load replaces Current.
            var before = AutonomousBudgets.Current;
            // On a first save the folder may not exist yet; CreateDirectory does nothing when it
            // already does.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);

            // The temporary name is fixed, so a .tmp left over from an earlier save is simply
            // overwritten by WriteAllText.
            var temp = StorePath + ".tmp";
            // The trimmed map also decides which switch states count as expected, so
            // EnabledToStore must see it rather than the entered values.
            var stored = ToStore(entered);
            var text = Serialize(stored, EnabledToStore(stored, enabled));
            // Write and move failures are not caught here. They reach the caller, and Load does
            // not run.
            File.WriteAllText(temp, text);
            File.Move(temp, StorePath, overwrite: true);
            // Reloading sends the file back through Parse and Resolve, so clamped or rejected
            // values show up in the comparison below.
            Load();

            // An empty list means the save left every value, source and switch as it was, which is
            // logged as nothing changed.
            var changed = Changes(before, AutonomousBudgets.Current);
            foreach (var line in changed)
                Trace.TraceInformation($"[AutonomousBudgets] changed in the settings panel: {line}");
            if (changed.Count == 0)
                Trace.TraceInformation("[AutonomousBudgets] saved from the settings panel; nothing changed.");
        }

        /// <summary>
        /// The file's age is what says whether the copy being read is the one
        /// just saved, and a missing file is what says every number in force is a
        /// default rather than the servers having refused to load.
        /// </summary>
        internal static string FileStamp(DateTime? modifiedUtc) => modifiedUtc is null
            ? "no file (every default)"
            : $"file last written {modifiedUtc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)}";

        /// <summary>
        /// Produces one name=value(source) entry per catalogue limit, in catalogue order, with
        /// ",off" inside the parentheses for a switched-off limit.
        /// </summary>
        internal static string Describe(AutonomousBudgets.Effective budgets) =>
            string.Join(", ", AutonomousBudgets.All.Select(s => $"{s.Name}={Show(budgets.ByName[s.Name])}"));

        /// <summary>
        /// The off marker is what distinguishes a disabled limit that still carries a number from
        /// one that is enforced.
        /// </summary>
        private static string Show(AutonomousBudgets.Budget b) => b.Enabled ? $"{b.Value}({b.Source})" : $"{b.Value}({b.Source},off)";
    }
}
