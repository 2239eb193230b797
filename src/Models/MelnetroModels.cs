/*
 * Declares immutable records that System.Text.Json serializes as a response to an authoring
 * request, with each positional parameter's generated property mapped to a camelCase JSON name.
 * The response record nests the failure and association-verdict records, along with lists of
 * readback, baseline, room and unresolved entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// Pairs the subject that failed with its error text, both as plain strings.
    /// </summary>
    public record MelnetroFailure(
        [property: JsonPropertyName("subject")] string Subject,
        [property: JsonPropertyName("error")] string Error
    );

    /// <summary>
    /// Reports which mechanism was used, whether the lines category permits binding, and free-text
    /// evidence supporting that verdict.
    /// </summary>
    public record MelnetroAssociationVerdict(
        [property: JsonPropertyName("mechanism")] string Mechanism,
        [property: JsonPropertyName("linesCategoryAllowsBinding")] bool LinesCategoryAllowsBinding,
        [property: JsonPropertyName("evidence")] string Evidence
    );

    /// <summary>
    /// Only RequestId is required. Built from the id alone, a response has type
    /// "author_melnetro_response", status "done", empty style and view strings, zero counts,
    /// OrphansPurged false and null lists and objects.
    /// </summary>
    public record AuthorMelnetroResponse(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("type")] string Type = "author_melnetro_response",
        [property: JsonPropertyName("status")] string Status = "done",
        [property: JsonPropertyName("lineStyle")] string LineStyle = "",
        [property: JsonPropertyName("planView")] string PlanView = "",
        [property: JsonPropertyName("readbackPath")] string? ReadbackPath = null,
        [property: JsonPropertyName("readback")] List<MelnetroReadbackEntry>? Readback = null,
        [property: JsonPropertyName("baselinesCreated")] List<MelnetroBaselineInfo>? BaselinesCreated = null,
        [property: JsonPropertyName("baselinesExisting")] List<MelnetroBaselineInfo>? BaselinesExisting = null,
        [property: JsonPropertyName("orphanBaselines")] List<MelnetroBaselineInfo>? OrphanBaselines = null,
        [property: JsonPropertyName("orphansPurged")] bool OrphansPurged = false,
        [property: JsonPropertyName("separatorsCreated")] int SeparatorsCreated = 0,
        [property: JsonPropertyName("separatorsExisting")] int SeparatorsExisting = 0,
        [property: JsonPropertyName("roomTagsCreated")] int RoomTagsCreated = 0,
        [property: JsonPropertyName("rooms")] List<MelnetroRoomInfo>? Rooms = null,
        [property: JsonPropertyName("association")] MelnetroAssociationVerdict? Association = null,
        [property: JsonPropertyName("failures")] List<MelnetroFailure>? Failures = null,
        [property: JsonPropertyName("unresolved")] List<MelnetroUnresolvedEntry>? Unresolved = null
    );
}
