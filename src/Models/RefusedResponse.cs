/*
 * Describes the JSON reply sent when a request is refused, as one immutable record that
 * System.Text.Json serializes with camelCase wire names taken from the attributes. Every reply
 * carries the request id, an error string, and the fixed markers type "result" and status
 * "refused". The many optional detail fields are grouped by the verb or refusal kind that fills
 * them. A caller sets only the fields that apply, and the null-skip attributes drop the rest from
 * the output, so each refusal kind yields a compact object with its own set of keys.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Only RequestId and Error are required, so every parameter added later must have a default, and
/// C# permits that only after the required pair. Adding parameters at the end keeps positional
/// construction working for existing callers. Type, Status and AnsweredFrom carry no null-skip
/// attribute, so they are always written, and AnsweredFrom appears as null when unset. Parameters
/// typed object, such as Available, Level or Candidates, are serialized by their runtime type. Wire
/// names must stay distinct, because System.Text.Json rejects a type in which two properties map to
/// the same JSON name.
/// </summary>
public record RefusedResponse(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("type")] string Type = "result",
    [property: JsonPropertyName("status")] string Status = "refused",
    // detail fields
    // byte cap for response_too_large refusals
    [property: JsonPropertyName("limitBytes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? LimitBytes = null,
    [property: JsonPropertyName("answeredFrom")] AnsweredFrom? AnsweredFrom = null,
    [property: JsonPropertyName("confirmReasonCode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ConfirmReasonCode = null,
    [property: JsonPropertyName("confirmReason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ConfirmReason = null,
    [property: JsonPropertyName("hostId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? HostId = null,
    [property: JsonPropertyName("sharedWith"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? SharedWith = null,
    [property: JsonPropertyName("found"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Found = null,
    // verb-specific overwrite refusal fields
    [property: JsonPropertyName("notOursIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? NotOursIds = null,
    [property: JsonPropertyName("existingBimElementIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? ExistingBimElementIds = null,
    [property: JsonPropertyName("existingTruncated"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ExistingTruncated = null,
    // get_element_parameters allow-list rejection fields
    [property: JsonPropertyName("parameter"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Parameter = null,
    [property: JsonPropertyName("specTypeId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PresentText? SpecTypeId = null,
    // garbage unit / unit-contract-mismatch refusal fields
    [property: JsonPropertyName("unit"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Unit = null,
    [property: JsonPropertyName("validUnits"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? ValidUnits = null,
    // garbage/refused parameter-type token fields
    [property: JsonPropertyName("typeToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TypeToken = null,
    [property: JsonPropertyName("validTypes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? ValidTypes = null,
    // read_shared_parameter_values partial-read tallies (owned / foreign / duplicate / candidate)
    [property: JsonPropertyName("ownedCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? OwnedCount = null,
    [property: JsonPropertyName("foreignCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ForeignCount = null,
    [property: JsonPropertyName("duplicateCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? DuplicateCount = null,
    [property: JsonPropertyName("candidateCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? CandidateCount = null,
    [property: JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason = null,
    // rename_families partial-failure per-host refusals
    [property: JsonPropertyName("hosts"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<HostRefusal>? Hosts = null,
    [property: JsonPropertyName("memberIndex"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? MemberIndex = null,
    // transfer_project_standards refusal fields
    [property: JsonPropertyName("ownerRef"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OwnerRef = null,
    [property: JsonPropertyName("confirmedNotOwned"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? ConfirmedNotOwned = null,
    // delete_crew_instances / unlock_model_elements refusal fields
    [property: JsonPropertyName("unresolved"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<HostUnresolvedRow>? Unresolved = null,
    [property: JsonPropertyName("unresolvedTruncated"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? UnresolvedTruncated = null,
    // add_shared_parameters / delete_shared_parameters refusal fields
    [property: JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name = null,
    [property: JsonPropertyName("existingKind"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExistingKind = null,
    [property: JsonPropertyName("existingId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ExistingId = null,
    [property: JsonPropertyName("guid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Guid = null,
    [property: JsonPropertyName("mismatch"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? Mismatch = null,
    // delete_shared_parameters / export_project_dictionary refusal fields
    [property: JsonPropertyName("arg"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Arg = null,
    [property: JsonPropertyName("available"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Available = null,
    // merge_project_dictionary refusal fields
    [property: JsonPropertyName("path"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Path = null,
    [property: JsonPropertyName("definitionName"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DefinitionName = null,
    // intended-document-key refusal mismatch fields
    [property: JsonPropertyName("expectedDocumentKey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExpectedDocumentKey = null,
    [property: JsonPropertyName("resolvedDocumentKey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ResolvedDocumentKey = null,
    [property: JsonPropertyName("resolvedTitle"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ResolvedTitle = null,
    [property: JsonPropertyName("expectedTitle"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExpectedTitle = null,
    // confirmation-decline / family-resolution refusal discriminators
    [property: JsonPropertyName("family"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Family = null,
    [property: JsonPropertyName("message"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Message = null,
    [property: JsonPropertyName("modelChanged"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ModelChanged = null,
    [property: JsonPropertyName("relayStatus"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RelayStatus = null,
    [property: JsonPropertyName("relayError"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RelayError = null,
    [property: JsonPropertyName("expectedTotal"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ExpectedTotal = null,
    [property: JsonPropertyName("actualTotal"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ActualTotal = null,
    [property: JsonPropertyName("digestMatches"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? DigestMatches = null,
    [property: JsonPropertyName("scope"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Scope = null,
    [property: JsonPropertyName("mismatchedIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? MismatchedIds = null,
    [property: JsonPropertyName("mismatchedTruncated"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? MismatchedTruncated = null,
    // radius-sample precondition breach
    [property: JsonPropertyName("maxRadiusFt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? MaxRadiusFt = null,
    [property: JsonPropertyName("category"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Category = null,
    [property: JsonPropertyName("validCategories"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? ValidCategories = null,
    // built-in category refusal: whether this verb accepts the category at all
    [property: JsonPropertyName("acceptsBuiltInCategory"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? AcceptsBuiltInCategory = null,
    [property: JsonPropertyName("rootIndex"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RootIndex = null,
    [property: JsonPropertyName("splitUFt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? SplitUFt = null,
    [property: JsonPropertyName("lengthFt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? LengthFt = null,
    [property: JsonPropertyName("minInsideFt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? MinInsideFt = null,
    // projection discriminators
    [property: JsonPropertyName("cutPoint"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<string, double>? CutPoint = null,
    [property: JsonPropertyName("distanceFt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? DistanceFt = null,
    [property: JsonPropertyName("limitFt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? LimitFt = null,
    [property: JsonPropertyName("insertId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? InsertId = null,
    [property: JsonPropertyName("bandUFt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<double>? BandUFt = null,
    [property: JsonPropertyName("wallId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? WallId = null,
    // shared-element discriminators
    [property: JsonPropertyName("embeddedIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? EmbeddedIds = null,
    [property: JsonPropertyName("id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Id = null,
    [property: JsonPropertyName("ends"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? Ends = null,
    // assembly-ownership discriminators
    [property: JsonPropertyName("groupId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? GroupId = null,
    [property: JsonPropertyName("designOptionId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? DesignOptionId = null,
    [property: JsonPropertyName("owner"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Owner = null,
    [property: JsonPropertyName("kind"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Kind = null,
    [property: JsonPropertyName("field"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Field = null,
    // collection-cap discriminators
    [property: JsonPropertyName("limit"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Limit = null,
    [property: JsonPropertyName("count"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Count = null,
    [property: JsonPropertyName("validKinds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? ValidKinds = null,
    // shaft level-mismatch discriminators
    [property: JsonPropertyName("level"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Level = null,
    [property: JsonPropertyName("levels"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Levels = null,
    [property: JsonPropertyName("areaScheme"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? AreaScheme = null,
    [property: JsonPropertyName("lengthMm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? LengthMm = null,
    [property: JsonPropertyName("minLengthMm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? MinLengthMm = null,
    [property: JsonPropertyName("typeName"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TypeName = null,
    [property: JsonPropertyName("wiringType"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WiringType = null,
    [property: JsonPropertyName("validWiringTypes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? ValidWiringTypes = null,
    [property: JsonPropertyName("totalPoints"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? TotalPoints = null,
    [property: JsonPropertyName("minimum"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Minimum = null,
    [property: JsonPropertyName("viewType"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ViewType = null,
    // connector / system discriminators
    [property: JsonPropertyName("elementId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ElementId = null,
    [property: JsonPropertyName("connectorIndex"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ConnectorIndex = null,
    [property: JsonPropertyName("connectors"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Connectors = null,
    [property: JsonPropertyName("domain"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Domain = null,
    // fitting discriminators (connect_fitting content-invalid)
    [property: JsonPropertyName("fitting"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Fitting = null,
    [property: JsonPropertyName("validFittings"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? ValidFittings = null,
    [property: JsonPropertyName("got"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Got = null,
    [property: JsonPropertyName("domains"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? Domains = null,
    [property: JsonPropertyName("elementIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? ElementIds = null,
    // managed-configuration discriminator
    [property: JsonPropertyName("configurationPresent"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ConfigurationPresent = null,
    [property: JsonPropertyName("service"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Service = null,
    [property: JsonPropertyName("services"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Services = null,
    [property: JsonPropertyName("button"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Button = null,
    [property: JsonPropertyName("buttons"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Buttons = null,
    [property: JsonPropertyName("condition"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Condition = null,
    [property: JsonPropertyName("conditions"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Conditions = null,
    [property: JsonPropertyName("widthMm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? WidthMm = null,
    [property: JsonPropertyName("heightMm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? HeightMm = null,
    // shared-selection-refusal
    [property: JsonPropertyName("candidateIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? CandidateIds = null,
    [property: JsonPropertyName("holderId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? HolderId = null,
    [property: JsonPropertyName("revisionId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? RevisionId = null,
    [property: JsonPropertyName("sequence"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Sequence = null,
    [property: JsonPropertyName("elementCategory"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ElementCategory = null,
    [property: JsonPropertyName("placementType"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PlacementType = null,
    [property: JsonPropertyName("expected"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Expected = null,
    [property: JsonPropertyName("requested"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Requested = null,
    // connect_elements partial-failure discriminators
    [property: JsonPropertyName("arm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Arm = null,
    [property: JsonPropertyName("accepted"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? Accepted = null,
    [property: JsonPropertyName("index"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Index = null,
    [property: JsonPropertyName("gapFt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? GapFt = null,
    [property: JsonPropertyName("source"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Source = null,
    [property: JsonPropertyName("base"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ShaftLevelRef? Base = null,
    [property: JsonPropertyName("top"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ShaftLevelRef? Top = null,
    [property: JsonPropertyName("ids"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? Ids = null,
    // per-verb refusal discriminators
    [property: JsonPropertyName("scheduleId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ScheduleId = null,
    [property: JsonPropertyName("verb"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Verb = null,
    [property: JsonPropertyName("viewId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ViewId = null,
    [property: JsonPropertyName("viewName"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ViewName = null,
    [property: JsonPropertyName("triedNames"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? TriedNames = null,
    [property: JsonPropertyName("wallIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<long>? WallIds = null,
    [property: JsonPropertyName("wallIdsTruncated"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? WallIdsTruncated = null,
    [property: JsonPropertyName("dzMm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? DzMm = null,
    [property: JsonPropertyName("hint"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Hint = null,
    // disambiguate_name refusal/structured fields
    [property: JsonPropertyName("unmatchedPins"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? UnmatchedPins = null,
    // disambiguate_name structured discriminators.
    [property: JsonPropertyName("candidates"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Candidates = null,
    [property: JsonPropertyName("pinned"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Pinned = null,
    [property: JsonPropertyName("active"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Active = null,
    // decline / cancel
    [property: JsonPropertyName("pendingConfirmation"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PendingConfirmationWire? PendingConfirmation = null,
    [property: JsonPropertyName("exceptionType"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExceptionType = null,
    [property: JsonPropertyName("openNow"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? OpenNow = null,
    [property: JsonPropertyName("isActive"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? IsActive = null,
    [property: JsonPropertyName("title"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Title = null,
    [property: JsonPropertyName("documentKey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DocumentKey = null,
    // bundled co-located member refusal message
    [property: JsonPropertyName("bundled"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Bundled = null,
    // member-set-mismatch
    [property: JsonPropertyName("members"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<Dictionary<string, object?>>? Members = null,
    // assemblyId refusal discriminator
    [property: JsonPropertyName("assemblyId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? AssemblyId = null,
    // sheetId refusal discriminator
    [property: JsonPropertyName("sheetId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? SheetId = null,
    [property: JsonPropertyName("activeDesignOption"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ActiveDesignOptionWire? ActiveDesignOption = null,
    // paginated project-parameter enumeration: a negotiated byte budget was out of range
    [property: JsonPropertyName("budgetLimit"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BudgetLimit = null,
    [property: JsonPropertyName("why"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Why = null);
