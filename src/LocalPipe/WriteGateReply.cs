/*
 * Turns the JSON text of a write reply into a WriteGateReply and derives from it the refusal or
 * failure code to relay. Read uses the writeResult object when there is one, otherwise the reply
 * itself. It pulls each field through the small typed readers at the bottom (Text, Flag, Number,
 * Count, Int, Names, Ids), which give null for a field that is absent, of the wrong JSON kind or
 * out of their range. For error_response bodies on the pipe, PipeRefusalCode filters the code
 * against a fixed set. Each Pipe*Detail method then re-parses the same JSON and fills its detail
 * struct only for the codes it knows, returning default otherwise. RelayRefusalCode and
 * RelayFailureCode work only on a reply that Read has already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// The service's reply to a write: the writeResult object, or an error_response.
    /// It reports what the gate decided and carries no decision authority.
    /// </summary>
    internal sealed record WriteGateReply(
        bool Refused,
        bool Declined,
        bool RolledBack,
        string Reason,
        long? AuditSeq,
        string AuditPrevHash,
        string AuditHash,
        int? ChangedCount,
        int? AffectedCount,
        string Mode,
        bool? ForceConfirm,
        string Kind,
        string DecidedBy,
        string ConfirmOutcome = null,
        string ConfirmReasonCode = null,
        string ConfirmReason = null,
        string Undo = null,
        string NotAppliedStage = null,
        int? DeleteCount = null,
        IReadOnlyList<BatchRowClass> RowClasses = null,
        string GateRefusalCode = null,
        ActiveDesignOptionWire ActiveDesignOption = null,
        // autonomous_limit_reached only.
        string BudgetLimit = null,
        // autonomous_needs_person only, why the write needs a person.
        string Why = null)
    {
        /// <summary>
        /// Pipe refusals that are relayed as they are. Any other code on the pipe is not passed on.
        /// </summary>
        internal static readonly IReadOnlyCollection<string> RelayedPipeRefusals =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "path_exists", "unit_unknown", "unit_spec_mismatch", "param_unresolved",
                "owned_unconfirmed", "owned_foreign", "host_sync_id_shared",
                "host_stamps_invalid", "replace_not_ours", "sync_id_exists",
                "parameter_exists", "shared_param_unknown", "shared_param_name_mismatch",
                "argument_not_allowed", "name_invalid",
                "template_not_found", "path_not_managed", "path_not_found",
                "workshared_central", "edit_not_persisted",
                "parameter_type_unknown", "revit_not_ready", "document_changed", "family_unreadable",
                "no_active_project_pairing", "artifact_upload_failed", "stale_listing",
                "scope_mismatch", "radius_invalid", "category_unknown"
            };

        /// <summary>Error codes that the gate itself refuses with, kept on the reply as they are.</summary>
        internal static readonly IReadOnlySet<string> GateRefusalCodes =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "no_active_project_pairing", "active_design_option",
                "autonomous_limit_reached", "autonomous_needs_person"
            };

        /// <summary>
        /// Filled by PipeRefusalDetail for the three unit codes, and left as default for any other
        /// code or for a body that cannot be read.
        /// </summary>
        internal readonly record struct UnitDetail(
            string Parameter, PresentText SpecTypeId, string Unit, List<string> ValidUnits,
            int? CandidateCount = null);

        /// <summary>
        /// Filled by PipeScopeRadiusDetail: scope_mismatch sets Scope, MismatchedIds and
        /// MismatchedTruncated, while radius_invalid sets Reason and MaxRadiusFt.
        /// </summary>
        internal readonly record struct ScopeRadiusDetail(
            string Scope, List<long> MismatchedIds, bool? MismatchedTruncated,
            string Reason, double? MaxRadiusFt);

        /// <summary>
        /// Filled by PipeCategoryDetail for category_unknown only.
        /// </summary>
        internal readonly record struct CategoryDetail(
            string Category, List<string> ValidCategories, bool? AcceptsBuiltInCategory);

        /// <summary>
        /// Filled by PipeStaleDetail for stale_listing. The totals are read with Int, not Count, so
        /// negative values pass through.
        /// </summary>
        internal readonly record struct StaleDetail(int? ExpectedTotal, int? ActualTotal, bool? DigestMatches);

        /// <summary>
        /// Filled by PipeArtifactDetail for artifact_upload_failed only.
        /// </summary>
        internal readonly record struct ArtifactDetail(int? RelayStatus, string RelayError, int? LimitBytes);

        /// <summary>
        /// Filled by PipeUnreadableDetail for family_unreadable. All four fields are strings, each
        /// null when absent.
        /// </summary>
        internal readonly record struct UnreadableDetail(string Path, string Family, string Reason, string Message);

        /// <summary>
        /// Filled by PipeDocumentDetail for document_changed. The constructor order puts
        /// ResolvedTitle before ExpectedTitle, unlike the key pair.
        /// </summary>
        internal readonly record struct DocumentDetail(
            string ExpectedDocumentKey, string ResolvedDocumentKey,
            string ResolvedTitle, string ExpectedTitle);

        /// <summary>
        /// Filled by PipeTypeDetail for parameter_type_unknown only.
        /// </summary>
        internal readonly record struct TypeDetail(string TypeToken, List<string> ValidTypes);

        /// <summary>
        /// Filled by PipeFamilyDetail. Which fields are set depends on the code, and RootIndex only
        /// ever comes from path_not_managed.
        /// </summary>
        internal readonly record struct FamilyDetail(
            string Arg, string Reason, List<string> Available, string Path,
            int? RootIndex = null);

        /// <summary>
        /// Filled by PipeParameterDetail. DefinitionName is set only for
        /// shared_param_name_mismatch, and ExistingKind, ExistingId and Mismatch only for
        /// parameter_exists.
        /// </summary>
        internal readonly record struct ParameterDetail(
            string Name, string ExistingKind, long? ExistingId, string Guid, List<string> Mismatch,
            string DefinitionName = null);

        /// <summary>
        /// Filled by PipeShapeDetail. Each of the three codes sets its own field or pair and leaves
        /// the rest null.
        /// </summary>
        internal readonly record struct ShapeDetail(
            string Reason, List<long> NotOursIds,
            List<string> ExistingBimElementIds = null, bool? ExistingTruncated = null);

        /// <summary>
        /// Filled by PipeOwnedDetail. HostId and Hosts are read for all three codes; the counts and
        /// id lists only for the code that carries them.
        /// </summary>
        internal readonly record struct OwnedDetail(
            long? HostId, int? OwnedCount, List<long> SharedWith,
            int? ForeignCount = null, int? DuplicateCount = null,
            List<HostRefusal> Hosts = null, List<long> ConfirmedNotOwned = null);

        /// <summary>The code a locked gate refuses with: agent_off when the mode is off, otherwise read_only.</summary>
        internal string LockedRefusalCode =>
            Mode == WriteGate.WireName(WriteMode.Off) ? "agent_off" : "read_only";

        /// <summary>
        /// Picks one refusal code in a fixed priority: a locked gate, then a gate refusal code,
        /// then a declined or expired confirmation. Null means the reply is not a refusal.
        /// </summary>
        internal string RelayRefusalCode()
        {
            // Refused outranks everything else, so a reply flagged refused reports agent_off or
            // read_only even when it also holds a gate code.
            if (Refused) return LockedRefusalCode;
            if (GateRefusalCode != null) return GateRefusalCode;
            // Only the two listed outcomes count as refusals. Any other value, including a null
            // ConfirmOutcome, gives null.
            return ConfirmOutcome switch
            {
                "declined" => "declined",
                "expired" => "confirm_expired",
                _ => null
            };
        }

        /// <summary>
        /// A failure is reported only when nothing was refused, and a rollback outranks a write
        /// that was not applied.
        /// </summary>
        internal string RelayFailureCode()
        {
            // Refusal and failure are exclusive, so a refused reply never also reports
            // write_rolled_back.
            if (RelayRefusalCode() != null) return null;
            if (RolledBack) return "write_rolled_back";
            // Read sets NotAppliedStage only when applied is false and stage is op or save, so any
            // other stage yields null here.
            return NotAppliedStage != null ? "write_not_applied" : null;
        }

        /// <summary>The code of an error_response on the pipe, when it is one that is relayed.</summary>
        internal static string PipeRefusalCode(string json)
        {
            // Invalid JSON, a non-object root, another type, or a code outside RelayedPipeRefusals
            // all give null, and nothing is passed on.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                if (Text(root, "type") != "error_response") return null;

                string code = Text(root, "code");
                // The set compares ordinally, so a code that differs only in case counts as not
                // relayed.
                return code != null && RelayedPipeRefusals.Contains(code) ? code : null;
            }
            catch (JsonException) { return null; }
        }

        internal static WriteGateReply.CategoryDetail PipeCategoryDetail(string json, string code)
        {
            // The code is checked before parsing, so a code that does not match costs no parse.
            if (code != "category_unknown") return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                // acceptsBuiltInCategory is kept only when it is a JSON boolean. A string such as
                // "true" reads as null.
                bool? accepts = root.TryGetProperty("acceptsBuiltInCategory", out var a)
                                && a.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? a.GetBoolean() : null;

                // validCategories keeps only its string entries, and a missing or non-array field
                // gives null.
                return new CategoryDetail(Text(root, "category"),
                                          Names(root, "validCategories"), accepts);
            }
            catch (JsonException) { return default; }
        }

        // scope_mismatch carries the scope and the mismatched ids; radius_invalid the reason and the upper bound.
        internal static WriteGateReply.ScopeRadiusDetail PipeScopeRadiusDetail(string json, string code)
        {
            // Any code other than the two handled here returns default without parsing.
            if (code != "scope_mismatch" && code != "radius_invalid") return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                // For radius_invalid, the scope, the ids and the truncation flag stay null.
                if (code == "radius_invalid")
                {
                    bool? truncated = null;
                    string reason = Text(root, "reason");
                    // maxRadiusFt is read as a double, so a fractional bound like 2.5 is kept,
                    // unlike in the integer readers.
                    double? maxRadius = root.TryGetProperty("maxRadiusFt", out var m)
                                        && m.ValueKind == JsonValueKind.Number
                        ? m.GetDouble() : null;
                    return new ScopeRadiusDetail(null, null, truncated, reason, maxRadius);
                }

                string scope = Text(root, "scope");
                List<long> ids = Ids(root, "mismatchedIds");
                // Truncation is recorded only as true. An explicit false and an absent field both
                // give null.
                bool? t =
                    root.TryGetProperty("mismatchedTruncated", out var tr)
                    && tr.ValueKind == JsonValueKind.True
                        ? true : null;
                return new ScopeRadiusDetail(scope, ids, t, null, null);
            }
            catch (JsonException) { return default; }
        }

        // A stale_listing refusal's totals and digest cross-check.
        internal static WriteGateReply.StaleDetail PipeStaleDetail(string json, string code)
        {
            // Any code but stale_listing returns default before parsing.
            if (code != "stale_listing") return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                // digestMatches is kept only as a JSON boolean, so an explicit false stays false
                // rather than turning into null.
                bool? match = root.TryGetProperty("digestMatches", out var d)
                              && d.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? d.GetBoolean() : null;

                // The totals use Int, which takes any value that fits an int, negatives included,
                // and gives null for fractional or oversized numbers.
                return new StaleDetail(Int(root, "expectedTotal"),
                                       Int(root, "actualTotal"), match);
            }
            catch (JsonException) { return default; }
        }

        // The failed relay's status and error, and the size limit.
        internal static WriteGateReply.ArtifactDetail PipeArtifactDetail(string json, string code)
        {
            // Any code but artifact_upload_failed returns default before parsing.
            if (code != "artifact_upload_failed") return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                // relayStatus and limitBytes are null when absent or outside the int range; a
                // limitBytes of 3000000000, for example, reads as null.
                return new ArtifactDetail(Int(root, "relayStatus"),
                                          Text(root, "relayError"), Int(root, "limitBytes"));
            }
            catch (JsonException) { return default; }
        }

        /// <summary>
        /// A field as an int, treating one that is absent or does not fit as null.
        /// </summary>
        private static int? Int(JsonElement o, string name) =>
            o.TryGetProperty(name, out JsonElement e)
            && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt32(out int v)
                ? v
                : null;

        /// <summary>
        /// Returns default unless the code is family_unreadable. Each of the four fields is null
        /// when absent or not a string.
        /// </summary>
        internal static WriteGateReply.UnreadableDetail PipeUnreadableDetail(string json,
                                                                             string code)
        {
            if (code != "family_unreadable") return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                return new UnreadableDetail(Text(root, "path"), Text(root, "family"),
                                            Text(root, "reason"), Text(root, "message"));
            }
            catch (JsonException) { return default; }
        }

        /// <summary>
        /// Only document_changed is handled. The two keys and the two titles are read
        /// independently, so any subset of them may be null.
        /// </summary>
        internal static WriteGateReply.DocumentDetail PipeDocumentDetail(string json, string code)
        {
            if (code != "document_changed") return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                return new DocumentDetail(Text(root, "expectedDocumentKey"),
                                          Text(root, "resolvedDocumentKey"),
                                          Text(root, "resolvedTitle"),
                                          Text(root, "expectedTitle"));
            }
            catch (JsonException) { return default; }
        }

        /// <summary>
        /// A parameter_type_unknown refusal carries the token that did not name a type and the
        /// tokens that do; every other refusal leaves both null.
        /// </summary>
        internal static WriteGateReply.TypeDetail PipeTypeDetail(string json, string code)
        {
            if (code != "parameter_type_unknown") return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                // validTypes drops entries that are not strings, and is null when the field is not
                // an array.
                return new TypeDetail(Text(root, "typeToken"), Names(root, "validTypes"));
            }
            catch (JsonException) { return default; }
        }

        /// <summary>
        /// The family-lifecycle refusals carry the argument that failed, why, what would have been
        /// valid, and the path.
        /// </summary>
        internal static WriteGateReply.FamilyDetail PipeFamilyDetail(string json, string code)
        {
            // All six codes are members of RelayedPipeRefusals. Any other code returns default
            // before parsing.
            bool known = code is "argument_not_allowed" or "name_invalid"
                or "template_not_found" or "path_not_managed"
                or "path_not_found" or "path_exists";
            if (!known) return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                // Each code reads only its own fields: argument_not_allowed sets Arg and Reason,
                // template_not_found sets only Available. rootIndex is read only under
                // path_not_managed, as any int, negative ones included.
                return code switch
                {
                    "argument_not_allowed" => new FamilyDetail(
                        Text(root, "arg"), Text(root, "reason"), null, null),
                    "name_invalid" => new FamilyDetail(
                        null, Text(root, "reason"), null, null),
                    "template_not_found" => new FamilyDetail(
                        null, null, Names(root, "available"), null),
                    "path_not_managed" => new FamilyDetail(
                        null, Text(root, "reason"), null, Text(root, "path"),
                        root.TryGetProperty("rootIndex", out JsonElement ri)
                        && ri.ValueKind == JsonValueKind.Number
                        && ri.TryGetInt32(out int index)
                            ? index : null),
                    // path_not_found and path_exists carry only the path.
                    _ => new FamilyDetail(null, null, null, Text(root, "path"))
                };
            }
            catch (JsonException) { return default; }
        }

        /// <summary>
        /// A refusal that says what the parameter already is: the occupant's kind and identity, or
        /// the definition's own fields when they differ. Empty for every other code.
        /// </summary>
        internal static WriteGateReply.ParameterDetail PipeParameterDetail(string json, string code)
        {
            bool known = code is "parameter_exists" or "shared_param_unknown"
                or "shared_param_name_mismatch";
            // Any other code returns default before parsing.
            if (!known) return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                // shared_param_unknown carries only the guid.
                if (code == "shared_param_unknown")
                    return new ParameterDetail(null, null, null, Text(root, "guid"), null);

                // A name mismatch keeps both the name that was sent and the definition's own name,
                // with the guid between them.
                if (code == "shared_param_name_mismatch")
                    return new ParameterDetail(Text(root, "name"), null, null,
                                               Text(root, "guid"), null,
                                               Text(root, "definitionName"));

                // Only parameter_exists reaches this point. existingId must be an integral number
                // within the long range, or it reads as null.
                return new ParameterDetail(
                    Text(root, "name"),
                    Text(root, "existingKind"),
                    root.TryGetProperty("existingId", out var idElement)
                    && idElement.ValueKind == JsonValueKind.Number
                    && idElement.TryGetInt64(out var existingId)
                        ? existingId : null,
                    Text(root, "guid"),
                    Names(root, "mismatch"));
            }
            catch (JsonException) { return default; }
        }

        /// <summary>
        /// The refusals a caller resolves by sending a different element id: what host_stamps_invalid
        /// refused, which ids a replace_not_ours stopped on, and which elements own a colliding
        /// sync_id. Empty for every other code, and for a body that is not an object.
        /// </summary>
        internal static WriteGateReply.ShapeDetail PipeShapeDetail(string json, string code)
        {
            bool known = code == "host_stamps_invalid" || code == "replace_not_ours"
                         || code == "sync_id_exists";
            // Any other code returns default without parsing.
            if (!known) return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                string reason = code == "host_stamps_invalid" ? Text(root, "reason") : null;
                // notOursIds are sorted in ascending order, so [9, 2, 5] becomes [2, 5, 9]. Ids
                // first drops entries that are not integers, and an absent field stays null.
                var ids = code != "replace_not_ours"
                    ? null
                    : Ids(root, "notOursIds") is { } raw
                        ? raw.OrderBy(id => id).ToList()
                        : null;
                // existingBimElementIds are read as strings, not numeric ids. The truncation flag
                // beside them keeps true, false or null as sent.
                var owners = code == "sync_id_exists" ? Names(root, "existingBimElementIds") : null;
                bool? owners_truncated = code == "sync_id_exists" ? Flag(root, "existingTruncated") : null;
                return new ShapeDetail(reason, ids, owners, owners_truncated);
            }
            catch (JsonException) { return default; }
        }

        /// <summary>
        /// The ownership refusals a caller resolves differently: a host whose control data cannot
        /// be confirmed (owned_unconfirmed), foreign or duplicate owners (owned_foreign), and a
        /// host_sync_id shared with other elements. Empty for every other code, and for a body that
        /// is not an object.
        /// </summary>
        internal static WriteGateReply.OwnedDetail PipeOwnedDetail(string json, string code)
        {
            bool known = code == "owned_unconfirmed" || code == "owned_foreign"
                || code == "host_sync_id_shared";
            // Any other code returns default without parsing.
            if (!known) return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                // hostId is read for all three codes, and HostRows runs for each of them too, so
                // Hosts can be set whatever the top-level code.
                long? host = Number(root, "hostId");
                // The counts go through Count, so a negative value or one beyond the int range
                // reads as null.
                int? owned = code == "owned_unconfirmed" ? Count(root, "ownedCount") : null;
                var shared = code == "host_sync_id_shared" ? Ids(root, "sharedWith") : null;
                int? foreign = code == "owned_foreign" ? Count(root, "foreignCount") : null;
                int? duplicates = code == "owned_foreign" ? Count(root, "duplicateCount") : null;
                var foreign_rows = HostRows(root);
                var confirmed = code == "owned_unconfirmed" ? Ids(root, "confirmedNotOwned") : null;
                return new OwnedDetail(host, owned, shared, foreign, duplicates, foreign_rows, confirmed);
            }
            catch (JsonException) { return default; }
        }

        /// <summary>
        /// The hosts behind one ownership refusal. Null where the body carries none.
        /// </summary>
        private static List<HostRefusal> HostRows(JsonElement root)
        {
            // An absent or non-array hosts field gives null, not an empty list.
            if (!root.TryGetProperty("hosts", out var hosts) || hosts.ValueKind != JsonValueKind.Array)
                return null;

            var rows = new List<HostRefusal>();
            foreach (var h in hosts.EnumerateArray())
            {
                // Entries that are not objects are skipped without failing the whole list.
                if (h.ValueKind != JsonValueKind.Object) continue;

                var hostId = Number(h, "hostId");
                // A row is dropped when hostId is absent or not an integer that fits a long.
                if (hostId is not long host) continue;

                var error = Text(h, "error");
                // A row carries the fields of its own code and no other's, so only an
                // owned_foreign row carries the foreign and duplicate counts, and only
                // host_sync_id_shared rows carry sharedWith.
                if (error is null) continue;
                bool foreign = error == "owned_foreign";
                // The fourth HostRefusal argument is always null in the rows read here.
                rows.Add(new HostRefusal(
                    host,
                    error,
                    error == "host_sync_id_shared" ? Ids(h, "sharedWith") : null,
                    null,
                    error == "owned_unconfirmed" ? Count(h, "ownedCount") : null,
                    foreign ? Count(h, "foreignCount") : null,
                    foreign ? Count(h, "duplicateCount") : null));
            }

            // An array whose rows were all dropped also gives null, so an empty result and an
            // absent field look the same.
            return rows.Count > 0 ? rows : null;
        }

        // The string entries of an array field, or null when the field is not an array.
        private static List<string> Names(JsonElement o, string name) =>
            o.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray()
                   .Where(x => x.ValueKind == JsonValueKind.String)
                   .Select(x => x.GetString())
                   .ToList()
                : null;

        /// <summary>
        /// Keeps only entries that are integers fitting a long, so [1, 2.5, "3"] reads as [1]. Null
        /// when the field is absent or not an array.
        /// </summary>
        private static List<long> Ids(JsonElement o, string name) =>
            o.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray()
                   .Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt64(out _))
                   .Select(x => x.GetInt64())
                   .ToList()
                : null;

        /// <summary>
        /// The unit refusals carry the parameter, the unit and the units that would have been valid;
        /// param_unresolved carries the parameter and how many candidates matched it.
        /// </summary>
        internal static WriteGateReply.UnitDetail PipeRefusalDetail(string json, string code)
        {
            // param_unresolved is checked apart from the two unit codes because it fills different
            // fields.
            bool unresolved = code == "param_unresolved";
            if (code != "unit_unknown" && code != "unit_spec_mismatch" && !unresolved) return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return default;

                // candidateCount goes through Count, so a negative count reads as null.
                if (unresolved)
                    return new UnitDetail(Text(root, "parameter"), null, null, null,
                                          Count(root, "candidateCount"));

                List<string> validUnits = Names(root, "validUnits");
                // Only unit_spec_mismatch keeps the parameter and the spec type; unit_unknown
                // carries just the unit and validUnits.
                bool mismatch = code == "unit_spec_mismatch";
                // For a mismatch the spec type is wrapped in PresentText even when specTypeId is
                // absent, so the wrapper is then built around a null.
                return new UnitDetail(
                    mismatch ? Text(root, "parameter") : null,
                    mismatch ? new PresentText(Text(root, "specTypeId")) : null,
                    Text(root, "unit"),
                    validUnits);
            }
            catch (JsonException) { return default; }
        }

        /// <summary>
        /// Reads a reply, taking the writeResult object when there is one and the reply itself
        /// otherwise. A reply that is not JSON reads as an empty outcome.
        /// </summary>
        public static WriteGateReply Read(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // writeResult is used only when it is an object. Otherwise the fields come from
                // the reply's own top level.
                var body = root.TryGetProperty("writeResult", out var wr)
                           && wr.ValueKind == JsonValueKind.Object
                    ? wr : root;

                // Missing flags read as false here, so an empty body reports nothing refused and
                // nothing rolled back.
                bool refused = Flag(body, "refused") ?? false;
                // A decline needs an explicit confirmed: false. An absent confirmed is not a
                // decline.
                bool declined = Flag(body, "confirmed") == false;
                bool rolledBack = Flag(body, "rolledBack") ?? false;
                // The reason falls back to the mode text when there is no reason string.
                string reason = Text(body, "reason") ?? Text(body, "mode");
                // changedCount wins over changed when both are present.
                long? changed = Number(body, "changedCount") ?? Number(body, "changed");
                long? affected = Number(body, "affectedCount");
                // The is-pattern binds before &&, so this needs applied false and a stage of op or
                // save. Applied false with any other stage, or no stage, is not counted as not
                // applied.
                bool notApplied = Flag(body, "applied") == false
                                  && Text(body, "stage") is "op" or "save";

                // The error code is read from the top level, not from writeResult, and only when
                // the type is error_response.
                string code = Text(root, "type") == "error_response" ? Text(root, "code") : null;
                // Only the four gate codes are kept on the reply. Any other error code is left off
                // here.
                string gateCode = code != null && GateRefusalCodes.Contains(code) ? code : null;

                // budgetLimit and why are read from the top level, and each only under its own
                // code.
                return new WriteGateReply(
                    refused, declined, rolledBack, reason,
                    Number(body, "auditSeq"), Text(body, "auditPrevHash"), Text(body, "auditHash"),
                    (int?)changed, (int?)affected,
                    Text(body, "mode"), Flag(body, "forceConfirm"),
                    Text(body, "kind"), Text(body, "decidedBy"),
                    Text(body, "confirmOutcome"), Text(body, "confirmReasonCode"),
                    Text(body, "confirmReason"), Text(body, "undo"),
                    notApplied ? Text(body, "stage") : null,
                    Count(body, "deleteCount"),
                    ReadRowClasses(body),
                    gateCode,
                    ReadActiveDesignOption(body),
                    code == "autonomous_limit_reached" ? Text(root, "budgetLimit") : null,
                    code == "autonomous_needs_person" ? Text(root, "why") : null);
            }
            catch (JsonException)
            {
                // Text that does not parse gives every flag false and every value null, and both
                // RelayRefusalCode and RelayFailureCode then return null.
                return new WriteGateReply(false, false, false, null, null, null, null,
                                          null, null, null, null, null, null);
            }
        }

        /// <summary>
        /// Returns null unless activeDesignOption is an object. Inside it, each field is null when
        /// absent or of the wrong kind.
        /// </summary>
        private static ActiveDesignOptionWire ReadActiveDesignOption(JsonElement body)
        {
            if (!body.TryGetProperty("activeDesignOption", out JsonElement o)
                || o.ValueKind != JsonValueKind.Object)
                return null;

            return new ActiveDesignOptionWire(Number(o, "id"), Text(o, "name"), Text(o, "set"),
                                              Flag(o, "isPrimary"), Flag(o, "readFailed"));
        }

        /// <summary>
        /// Accepts only integers from 0 to int.MaxValue: -1 and 3000000000 both read as null, while
        /// 7 reads as 7.
        /// </summary>
        private static int? Count(JsonElement o, string name)
        {
            var v = Number(o, name);
            return v is >= 0 and <= int.MaxValue ? (int)v : null;
        }

        /// <summary>
        /// Needs an integral number within the long range, so 4.5 reads as null.
        /// </summary>
        private static long? Number(JsonElement o, string name) =>
            o.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt64(out long v)
                ? v
                : null;

        /// <summary>
        /// Only JSON true or false count. The string "true" or the number 1 reads as null.
        /// </summary>
        private static bool? Flag(JsonElement o, string name)
        {
            bool ok = o.TryGetProperty(name, out JsonElement e)
                      && e.ValueKind is JsonValueKind.True or JsonValueKind.False;
            return ok ? e.GetBoolean() : null;
        }

        /// <summary>
        /// Only JSON strings are read. A number or a JSON null in the field reads as null.
        /// </summary>
        private static string Text(JsonElement o, string name) =>
            o.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;

        /// <summary>The rows a dry_run batch classified, or null when the reply carries none.</summary>
        private static List<BatchRowClass> ReadRowClasses(JsonElement body)
        {
            // An absent or non-array rowClasses field gives null.
            if (!body.TryGetProperty("rowClasses", out JsonElement a)
                || a.ValueKind != JsonValueKind.Array)
                return null;

            var rows = new List<BatchRowClass>();
            foreach (var r in a.EnumerateArray())
            {
                // Entries that are not objects are skipped and do not shift the index of the
                // remaining rows.
                if (r.ValueKind != JsonValueKind.Object) continue;
                // A missing index reads as 0 and missing text fields as empty strings, while
                // deleteCount stays nullable.
                rows.Add(new BatchRowClass(
                    Count(r, "index") ?? 0,
                    Text(r, "action") ?? "",
                    Text(r, "class") ?? "",
                    Count(r, "deleteCount"),
                    Text(r, "why") ?? ""));
            }
            // An array with no object rows gives null, the same as an absent field.
            return rows.Count == 0 ? null : rows;
        }
    }
}
