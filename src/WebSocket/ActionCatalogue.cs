using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// The 'get_capabilities' DESCRIPTION — every action the plugin decodes, its
/// surface, parameters, reply and PROVENANCE.
///
/// Provenance rides the catalogue capability, never a second per-caller
/// encoding:
///   version      — an MSBuild package version (Directory.Build.props), so NuGet
///                  ordering matches the build version.
///   commitHash   — the source revision (embedded via SourceRevisionId) or null.
///   configuration / debugDefined — the build CONFIGURATION (Release/Debug).
///   bundledFamilies — source + byte-exact SHA-256 of every family the build
///                  ships (Articulated Melnetro).
/// What the plugin authors graduates into the catalogue per-action as a
/// vertical action lands.
///
/// Entries are (action, surface) PAIRS — surfaces are independent routing
/// namespaces. Plain action names at the ids identify the ENVELOPE
/// surface (`get_capabilities`); namespaced identifiers (`batch_element:*`)
/// identify other surfaces. A capability list is addressed by `id`, so the
/// same action name may appear under two surfaces with independent parameter
/// and reply contracts.
///
/// `replyType` / `replyFields` declare the wire shape both sides conform to:
/// click's cross-language contract tests assert its frozen
/// wire-field tuple per action equals the reply's WIRE NAMES (the serialized
/// property name — the wire name is the property name unless a
/// `JsonPropertyName` attribute overrides it; see `WireFields`), and its
/// Revit-free check that each namespaced action URI is a member of the
/// catalogue — so the ids, their surfaces and their parameters are emitted
/// HERE, not hand-maintained in click.
/// </summary>
public static class ActionCatalogue
{
    /// <summary>
    /// One catalogue row. Parameters are emitted in this order and as given. ReplyType is only read
    /// by reflection: its first constructor's `Type` default becomes the discriminator, and its
    /// public properties become replyFields. A type without a string-defaulted `Type` parameter
    /// advertises a null replyType. A null PlacementKind keeps the row out of both kind lists.
    /// Entitlement is matched with the caller collection's own Contains, so its comparer decides
    /// case handling.
    /// </summary>
    public sealed record ActionSpec(
        string Action,
        string Surface,
        bool Mutates,
        IReadOnlyList<string> Parameters,
        Type ReplyType,
        string? PlacementKind = null,
        // Served ONLY to principals holding this
        // entitlement (like placeKinds). Null = unentitled, served to all.
        string? Entitlement = null);

    // Surfaces (independent id namespaces). Values are FROZEN on
    // the v1 wire, hence `surface` and `sessionOpen`.

    public const string SurfaceEnvelope = "envelope";
    /// <summary>
    /// An action name, not a surface. The catalogue entry and the PayloadQueryActions exclusion
    /// both spell "agent_dispatch" as a literal. Changing this value alone would leave them out of
    /// step with it.
    /// </summary>
    public const string AgentDispatchAction = "agent_dispatch";
    /// <summary>
    /// Both PayloadQueryActions and MutatingActions select entries by an exact ordinal match on
    /// this value. An entry given a differently spelled surface silently drops out of both.
    /// </summary>
    public const string SurfacePayload = "payload";
    /// <summary>
    /// Describe treats this surface specially. It reports the shared ResultResponse discriminator,
    /// while replyFields still come from the entry's own ReplyType.
    /// </summary>
    public const string SurfaceBatchElement = "batch_element";
    /// <summary>
    /// The only entitlement the catalogue names. Entries carrying it are left out of both `actions`
    /// and `placementKinds` for a caller whose grant set lacks this exact string.
    /// </summary>
    public const string MelnetroEntitlement = "melnetro";

    // The entry surface needs its OWN entry: left absent,
    // an agent's own-surface call falsely FRAMES a clean supersession (404)
    // as ambiguity — the IDs read as one action on two surfaces.
    public const string Door = "websocket";

    /// <summary>
    /// The only envelope-surface entry. Its name is plain, not namespaced.
    /// </summary>
    public const string GetCapabilitiesAction = "get_capabilities";

    /// <summary>
    /// Kind values go on the wire in `placementKinds` and in each entry's `placementKind`. Two
    /// kinds, "insulation_batt" and "wall_layer", are written as literals in their entries, so this
    /// block is not the full set; PlacementKinds is.
    /// </summary>
    public const string PlacementKindWall = "wall";
    public const string PlacementKindDoor = "door";
    /// <summary>
    /// Unrelated to Door ("websocket") and to the snapshot's "door" key. This is only the kind tag
    /// carried by `place_door`.
    /// </summary>
    public const string PlacementKindWindow = "window";
    /// <summary>
    /// Carried by `place_framing`. The concrete `create_framing` action carries
    /// PlacementKindConcreteFraming instead, so the action name and the kind do not line up.
    /// </summary>
    public const string PlacementKindFraming = "framing";
    public const string PlacementKindColumn = "column";
    public const string PlacementKindFooting = "footing";
    public const string PlacementKindPile = "pile";
    /// <summary>
    /// Tags `create_framing` on the batch_element surface. It is distinct from "framing", which
    /// `place_framing` carries.
    /// </summary>
    public const string PlacementKindConcreteFraming = "concrete_framing";
    public const string PlacementKindRoom = "room";
    public const string PlacementKindFloor = "floor";
    public const string PlacementKindCeiling = "ceiling";
    public const string PlacementKindAirTerminal = "air_terminal";
    public const string PlacementKindLightingFixture = "lighting_fixture";
    public const string PlacementKindSprinkler = "sprinkler";
    /// <summary>
    /// The only kind attached to a payload-surface action (`create_cxr_column_host`). All other
    /// kinds tag batch_element entries.
    /// </summary>
    public const string PlacementKindCxrColumnHost = "cxr_column_host";

    /// <summary>
    /// Order here is the wire order of the advertised `actions`, and the first tag of each kind
    /// fixes where it appears in `placementKinds`. Every derived set below reads this property
    /// while the type initializes. C# runs static initializers in textual order, so a derived set
    /// moved above this declaration would see null and fail the type initializer. Any new
    /// payload-surface entry joins PayloadQueryActions unless excluded there by name. If it also
    /// mutates, it joins MutatingActions.
    /// </summary>
    public static IReadOnlyList<ActionSpec> All { get; } = new List<ActionSpec>
    {
        new(
            Action: GetCapabilitiesAction,
            Surface: SurfaceEnvelope,
            Mutates: false,
            Parameters: new[] { "requestId", "action" },
            ReplyType: typeof(CapabilitiesResponse)),
        new(
            Action: "create_batch",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[]
            {
                "requestId", "elements",
                "hostStamp", "hostStamps", "replaceIds", "notSent", "targetDocument", "chunk", "priorApplyIds",
            },
            ReplyType: typeof(ResultResponse)),
        new(
            Action: "agent_dispatch",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[]
            {
                "requestId", "principal", "harnessSession", "pairingId",
                "idempotencyKey", "callerLabel", "payload",
            },
            ReplyType: typeof(AgentDispatchResponse)),
        new(
            Action: "create_levels",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[] { "requestId", "levels" },
            ReplyType: typeof(CreateLevelsResponse)),
        new(
            Action: "update_level",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[] { "requestId", "levels" },
            ReplyType: typeof(UpdateLevelsResponse)),
        new(
            Action: "create_grids",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[] { "requestId", "grids" },
            ReplyType: typeof(CreateGridsResponse)),
        // The CxR (precast + cast-in-place concrete) authoring
        // path. CxR is geometry-first: these three actions author Revit
        // Columns / structural Rebar from a CxR element's own plan tokens;
        // the high-performance artifacts are application OUTPUTS, never
        // re-authored here. Parameters stay camelCase on the wire.
        new(
            Action: "create_cxr_column_host",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[]
            {
                "requestId", "columnId", "bundle", "barTypes",
                "includeReinforcement", "position", "rotationDeg",
                "levelName", "topConstraintLevel", "topOffsetFt",
                "baseOffsetFt", "coverMm", "planFingerprint",
            },
            ReplyType: typeof(CreateCxrColumnHostResponse),
            PlacementKind: PlacementKindCxrColumnHost),
        // Bakes reinforcement into a host the geometry pass did
        // not generate. Failures report as a failed RESPONSE, not a decode
        // error.
        new(
            Action: "bake_cxr_reinforcement",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[]
            {
                "requestId", "columnId", "rebar", "barTypes", "rotationDeg",
            },
            ReplyType: typeof(BakeCxrReinforcementResponse)),
        // Wall CLADDING: replaces a wall type's compound layer
        // list, creating a per-wall UNIQUE type (copy semantics)
        // where the live layers disagree with the requested ones. Failures
        // report as a failed RESPONSE, not a decode error.
        new(
            Action: "set_compound_structure",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[]
            {
                "requestId", "wallTypeId", "layers",
                "exteriorShellCount", "interiorShellCount",
                "structuralMaterialIndex",
            },
            ReplyType: typeof(SetCompoundStructureResponse)),
        // The local layer-authoring
        // primitives.
        new(
            Action: "duplicate_type",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[] { "requestId", "sourceTypeId", "newTypeName", "parameters" },
            ReplyType: typeof(DuplicateTypeResponse)),
        new(
            Action: "load_family",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[] { "requestId", "familyName", "rfaPath" },
            ReplyType: typeof(LoadFamilyResponse)),
        new(
            Action: "get_parameters",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "targetElementId" },
            ReplyType: typeof(GetParametersResponse)),
        new(
            Action: "set_parameters",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[] { "requestId", "targetElementId", "parameterValues" },
            ReplyType: typeof(SetParametersResponse)),
        new(
            Action: "query_levels",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId" },
            ReplyType: typeof(LevelsResponse)),
        new(
            Action: "query_wall_types",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId" },
            ReplyType: typeof(WallTypesResponse)),
        new(
            Action: "query_families",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "categories" },
            ReplyType: typeof(FamiliesResponse)),
        new(
            Action: "query_view_info",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId" },
            ReplyType: typeof(ViewInfoResponse)),
        new(
            Action: "query_elements",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "elementIds" },
            ReplyType: typeof(ElementsQueryResponse)),
        new(
            Action: "query_by_sync_id",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "syncIds" },
            ReplyType: typeof(ElementsQueryResponse)),
        new(
            Action: "query_by_ctai_id",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "syncIds" },
            ReplyType: typeof(ElementsQueryResponse)),
        new(
            Action: "reconcile_elements",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "syncIds" },
            ReplyType: typeof(ElementsQueryResponse)),
        new(
            Action: "query_document_info",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId" },
            ReplyType: typeof(DocumentInfoResponse)),
        new(
            Action: "query_materials",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "filter" },
            ReplyType: typeof(MaterialsResponse)),
        new(
            Action: "query_wall_geometry",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "wallElementId" },
            ReplyType: typeof(WallGeometryResponse)),
        new(
            Action: "extract_walls_near",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "selectedWallIds", "radiusFt" },
            ReplyType: typeof(WallsNearResponse)),
        // Articulated Melnetro v0.2.
        // Only served to a principal holding the melnetro entitlement,
        // exactly like placeKinds.
        new(
            Action: "author_melnetro",
            Surface: SurfacePayload,
            Mutates: true,
            Parameters: new[]
            {
                "requestId", "documentPath", "detections", "detectionsPath",
                "readbackPath", "planViewName", "purgeOrphans",
                "createElevations", "placeElevationsOnSheet",
            },
            ReplyType: typeof(AuthorMelnetroResponse),
            Entitlement: MelnetroEntitlement),
        new(
            Action: "readback_melnetro",
            Surface: SurfacePayload,
            Mutates: false,
            Parameters: new[] { "requestId", "documentPath" },
            ReplyType: typeof(ReadBackMelnetroResponse),
            Entitlement: MelnetroEntitlement),
        // create_wall + the structural wave: --p1/--p2 stay
        // internal feet. wallType/levelName are the first-class location
        // surface.
        new(
            Action: "create_wall",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "planFingerprint", "p1", "p2", "wallType",
                "levelName", "heightFt", "structural", "baseOffsetFt",
                "topConstraintLevel", "topOffsetFt", "typeId", "label", "locationLine",
            },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindWall),
        new(
            Action: "place_door",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "planFingerprint", "position", "hostWallIndex",
                "familyType", "levelName",
            },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindDoor),
        new(
            Action: "place_window",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "planFingerprint", "position", "hostWallIndex",
                "familyType", "levelName", "sillHeightFt",
            },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindWindow),
        new(
            Action: "place_framing_in_host",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "planFingerprint", "hostId", "startPoint",
                "endPoint", "familyType", "elementType", "headerConfiguration",
                "ownerRef", "engineeredHeader",
            },
            ReplyType: typeof(CreatedElement)),
        new(
            Action: "place_insulation_batt",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "label", "familyType", "startPoint", "endPoint",
                "levelName", "levelUniqueId", "offsetFromLevelFt", "heightFt",
                "depthFt", "fillId", "generationId", "ownerRef", "planFingerprint",
            },
            ReplyType: typeof(CreatedElement),
            PlacementKind: "insulation_batt"),
        new(
            Action: "place_wall_layer",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "label", "familyType", "startPoint", "endPoint",
                "levelName", "levelUniqueId", "offsetFromLevelFt", "heightFt",
                "depthFt", "fillId", "generationId", "ownerRef", "planFingerprint",
                "materialName",
            },
            ReplyType: typeof(CreatedElement),
            PlacementKind: "wall_layer"),
        // A closed-polygon wall-width layer
        // slab for the named wall; plan-axis `holes` cut a swept-through void,
        // and the material comes from `materialName` or, absent that, the
        // family type. v0 carve scope.
        new(
            Action: "place_wall_layer_outline",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "label", "planFingerprint", "materialName",
                "materialFromFamilyType",
                "outline", "holes", "depthFt", "levelName", "levelUniqueId", "fillId",
                "generationId", "ownerRef",
            },
            ReplyType: typeof(CreatedElement),
            PlacementKind: "wall_layer"),
        // Callee: transform an authored plan-only wall-layer
        // slab into per-piece slabs with per-joint gap cuts.
        new(
            Action: "divide_wall_layer",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "planFingerprint", "label", "levelName", "ownerRef",
                "generationId", "levelUniqueId", "layerIndex", "layerCheck", "frame",
                "gapFt", "joints", "pieces", "replaceForeignJoints",
            },
            // The callee contract's reply wire type is the placement envelope.
            ReplyType: typeof(CreatedElement)),
        // The metadata-bearing ANCHOR stage of the
        // metadata-preserving division path. No payload knobs ride the wire
        // beyond the element and its owner.
        new(
            Action: "create_wall_parts",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "ownerRef" },
            ReplyType: typeof(CreatedElement)),
        // Offsets ONE cut part's face along its face normal, in Revit model
        // feet; `reset` restores the base.
        new(
            Action: "offset_part_face",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "revitElementId", "faceNormalU",
                "faceUFt", "offsetFt", "reset", "expectOffsetFt",
            },
            ReplyType: typeof(CreatedElement)),
        new(
            Action: "place_framing",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "startPoint", "endPoint", "familyType", "levelName", "elementType", "wallDirection", "headerConfiguration", "engineeredHeader" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindFraming),
        new(
            Action: "place_column",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "position", "familyName", "typeName", "shape", "widthFt", "depthFt", "diameterFt", "rotationDeg", "heightFt", "levelName", "baseOffsetFt", "topConstraintLevel", "topOffsetFt", "label", "typeId", "fcMpa", "concreteKind" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindColumn),
        // `footingRebar` / `footingSoffitM` / `footingCoverMm` — the
        // bottom-mat reinforcement the deployer optionally authors in the
        // SAME step; absent or default = the footing exactly as before.
        new(
            Action: "create_footing",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "position", "structuralRole", "familyName", "typeName", "widthFt", "lengthFt", "thicknessFt", "levelName", "zOffsetFt", "contours", "label", "typeId", "fcMpa", "concreteKind", "footingRebar", "footingSoffitM", "footingCoverMm" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindFooting),
        // `pileRebar` — the pile cage the deployer derives from the
        // pile's OWN token values. Absent or default = the pile exactly as
        // before.
        new(
            Action: "create_pile",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "position", "diameterFt", "depthFt", "levelName", "zOffsetFt", "label", "typeId", "fcMpa", "concreteKind", "pileRebar", "pileBarTypes", "pileCageTopM", "pileCoverMm" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindPile),
        new(
            Action: "create_framing",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "startPoint", "endPoint", "structuralRole", "familyName", "typeName", "widthFt", "depthFt", "levelName", "zOffsetFt", "label", "typeId", "fcMpa", "concreteKind", "material" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindConcreteFraming),
        new(
            Action: "create_room",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "position", "levelName", "label", "roomNumber" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindRoom),
        new(
            Action: "create_floor",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "contours", "floorType", "floorTypeBase", "levelName", "offsetFt", "thicknessFt", "structural" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindFloor),
        new(
            Action: "create_ceiling",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "contours", "ceilingType", "levelName", "offsetFt" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindCeiling),
        new(
            Action: "place_air_terminal",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "position", "familyType", "familyName", "typeName", "hostBimElementId", "widthFt", "heightFt", "diameterFt" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindAirTerminal),
        new(
            Action: "place_lighting_fixture",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "position", "familyType", "familyName", "typeName", "hostBimElementId", "widthFt", "heightFt", "diameterFt" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindLightingFixture),
        new(
            Action: "place_sprinkler",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "planFingerprint", "position", "familyType", "familyName", "typeName", "hostBimElementId", "widthFt", "heightFt", "diameterFt" },
            ReplyType: typeof(CreatedElement),
            PlacementKind: PlacementKindSprinkler),
        new(
            Action: "update_wall",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "revitElementId", "planFingerprint", "p1", "p2",
                "wallType", "levelName", "heightFt", "baseOffsetFt",
                "topConstraintLevel", "topOffsetFt",
            },
            ReplyType: typeof(CreatedElement)),
        new(
            Action: "update_door",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "revitElementId", "planFingerprint", "position",
                "familyType",
            },
            ReplyType: typeof(CreatedElement)),
        new(
            Action: "update_window",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "revitElementId", "planFingerprint", "position",
                "familyType", "sillHeightFt",
            },
            ReplyType: typeof(CreatedElement)),
        new(
            Action: "update_column",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[]
            {
                "bimElementId", "revitElementId", "planFingerprint", "position",
                "familyName", "typeName", "shape", "widthFt", "depthFt", "diameterFt",
                "rotationDeg", "heightFt", "levelName", "topOffsetFt", "label", "typeId",
            },
            ReplyType: typeof(CreatedElement)),
        new(
            Action: "delete_element",
            Surface: SurfaceBatchElement,
            Mutates: true,
            Parameters: new[] { "bimElementId", "revitElementId" },
            ReplyType: typeof(CreatedElement)),
    };

    // Payload-surface vertical actions the dispatcher routes through QueryAction
    // — everything except the bespoke create_batch, set_compound_structure,
    // and the instrument dispatch.
    public static HashSet<string> PayloadQueryActions { get; } = All
        .Where(a => a.Surface == SurfacePayload
            && a.Action != "create_batch"
            && a.Action != "set_compound_structure"
            && a.Action != "agent_dispatch")
        .Select(a => a.Action)
        .ToHashSet(StringComparer.Ordinal);

    // The per-surface provenance diagnostics key, so a mutating action
    // reported on an id the inbound envelope never was provably REFUSES.
    public static HashSet<string> MutatingActions { get; } = All
        .Where(a => a.Surface == SurfacePayload && a.Mutates)
        .Select(a => a.Action)
        .ToHashSet(StringComparer.Ordinal);

    // Mutating payload-surface actions that edit an EXISTING DEFINITION — the
    // authorized mutation surface of a definition target.
    // Kept beside MutatingActions — every member must be mutating AND
    // payload-surface.
    public static IReadOnlySet<string> EditsDefinition { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "set_compound_structure",
        "set_parameters",
    };

    /// <summary>
    /// Holds names only, not (action, surface) pairs. A name also used on another surface is
    /// indistinguishable here. Every entry on this surface is counted whether or not it mutates.
    /// These entries never reach MutatingActions, which reads the payload surface only.
    /// </summary>
    public static HashSet<string> BatchElementActions { get; } = All
        .Where(a => a.Surface == SurfaceBatchElement)
        .Select(a => a.Action)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Distinct kinds across ALL entries, with entitlement ignored. That differs from the
    /// per-caller `placementKinds` in Snapshot, which first drops entries the caller is not
    /// entitled to. Example: 18 entries carry a kind, but `place_wall_layer` and
    /// `place_wall_layer_outline` both carry "wall_layer", so the list holds 17. The first kind is
    /// "cxr_column_host", because its payload entry comes before `create_wall` in All.
    /// </summary>
    public static IReadOnlyList<string> PlacementKinds { get; } = All
        .Where(a => a.PlacementKind is not null)
        .Select(a => a.PlacementKind!)
        .Distinct(StringComparer.Ordinal)
        .ToList();

    // Snapshot for the envelope-surface `get_capabilities` action.
    // bundledFamilies is EXPLICIT about provenance: label, RFA source path,
    // byte-exact SHA-256 and the CTAI→family mapping — so the router can prove
    // which family BYTES shipped and a drift reads as a stale SHA.
    public static Dictionary<string, object?> Snapshot(
        string version,
        string? commitHash,
        string assemblyVersion,
        string configuration,
        bool debugDefined,
        Dictionary<string, object?> bundledFamilies,
        IReadOnlyCollection<string> entitlements) => new()
    {
        ["door"] = Door,
        ["plugin"] = new Dictionary<string, object?>
        {
            ["version"] = version,
            ["commitHash"] = commitHash,
            ["assemblyVersion"] = assemblyVersion,
            ["configuration"] = configuration,
            ["debugDefined"] = debugDefined,
        },
        // The catalogue advertises one capability record per
        // authorized entry. `entitlements` is the principal's grant set; an
        // entry with no entitlement requirement is served to everyone.
        ["actions"] = All
            .Where(a => a.Entitlement is null || entitlements.Contains(a.Entitlement))
            .Select(Describe)
            .ToList(),
        ["placementKinds"] = All
            .Where(a => a.Entitlement is null || entitlements.Contains(a.Entitlement))
            .Where(a => a.PlacementKind is not null)
            .Select(a => a.PlacementKind!)
            .Distinct(StringComparer.Ordinal)
            .ToList(),
        ["placementReport"] = PlacementReportContract(),
        ["bundledFamilies"] = bundledFamilies,
    };

    /// <summary>
    /// One authored entry, described by ITS OWN wire contract — surface included,
    /// because ids are namespaced.
    /// </summary>
    public static Dictionary<string, object?> Describe(ActionSpec spec) => new()
    {
        ["action"] = spec.Action,
        ["surface"] = spec.Surface,
        ["mutates"] = spec.Mutates,
        ["parameters"] = spec.Parameters.ToList(),
        // batch_element replies are carried by the shared ResultResponse, so
        // their discriminator is that envelope's; the fields are the element's.
        ["replyType"] = ReplyDiscriminator(spec.Surface == SurfaceBatchElement ? typeof(ResultResponse) : spec.ReplyType),
        ["replyFields"] = WireFields(spec.ReplyType),
        ["placementKind"] = spec.PlacementKind,
    };

    /// <summary>
    /// The contract of the per-element placement report: which fields every
    /// placed element carries, the allowed family sources, the fields of a
    /// declined family, and what a null family name or fingerprint means.
    /// </summary>
    public static Dictionary<string, object?> PlacementReportContract() => new()
    {
        ["elementFields"] = new List<string> { "familyName", "familySource", "planFingerprint" },
        ["familySourceValues"] = new List<string> { "document", "bundle", "declined" },
        ["declineFields"] = new List<string> { "familyRequested", "familyKind", "familySource" },
        ["nullFamilyNameMeans"] = "the element has no family at all (a DirectShape, or a Room) — not that the family was not reported",
        ["nullPlanFingerprintMeans"] = "the element carries no plan-fingerprint stamp: either the command sent none, or the write did not land. It is read back off the committed element, never echoed from the command",
    };

    /// <summary>
    /// The frozen reply `type` value — the ConstDiscriminator default of the
    /// wire record, recovered by reflection so the catalogue can
    /// never drift from the model.
    /// </summary>
    public static string? ReplyDiscriminator(Type replyType) =>
        replyType.GetConstructors()
            .FirstOrDefault()?
            .GetParameters()
            .FirstOrDefault(p => p.Name == "Type")?
            .DefaultValue as string;

    /// <summary>
    /// The reply's WIRE field names — what `JsonSerializer.Serialize` puts on the
    /// wire. Properties without a JsonPropertyName attribute serialize under their
    /// own name.
    /// </summary>
    public static List<string> WireFields(Type replyType) => replyType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(p => p.GetCustomAttribute<JsonIgnoreAttribute>() is null)
        .Select(p => p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? p.Name)
        .ToList();
}
