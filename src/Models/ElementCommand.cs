/*
 * A single flat class holds every field any element in a batch can carry. Each element object
 * fills only some of them, and the rest keep their defaults: null for the nullable properties,
 * false for Structural and an empty string for Action. Nullable flags such as Reset, AssumedDepth
 * and ReplaceForeignJoints stay null when absent, so a consumer can tell a missing flag from an
 * explicit false.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// Wire contract for a single element inside a batch. Each element is a JSON object matching this shape.
    /// </summary>
    public class ElementCommand
    {
        [JsonPropertyName("bimElementId")]
        public string? BimElementId { get; set; }

        /// <summary>
        /// Revit ElementId for Modify* actions. Long (not int) so 64-bit element ids fit. Emitted as a JSON number.
        /// </summary>
        [JsonPropertyName("revitElementId")]
        public long? RevitElementId { get; set; }

        /// <summary>
        /// BatchCommand.StampEntry returns this value for the element's index in the batch, so
        /// leaving it null makes StampEntry return null for this element.
        /// </summary>
        [JsonPropertyName("planFingerprint")]
        public string? PlanFingerprint { get; set; }

        // Wall/floor — endpoints.
        [JsonPropertyName("p1")]
        public Point3D? P1 { get; set; }

        [JsonPropertyName("p2")]
        public Point3D? P2 { get; set; }

        // Wall & floor sizing/typing
        [JsonPropertyName("wallType")]
        public string? WallType { get; set; }

        [JsonPropertyName("levelName")]
        public string? LevelName { get; set; }

        [JsonPropertyName("heightFt")]
        public double? HeightFt { get; set; }

        /// <summary>
        /// Non-nullable, unlike the other flags here: an omitted key reads as false, the same as an
        /// explicit false.
        /// </summary>
        [JsonPropertyName("structural")]
        public bool Structural { get; set; }

        [JsonPropertyName("baseOffsetFt")]
        public double? BaseOffsetFt { get; set; }

        [JsonPropertyName("topConstraintLevel")]
        public string? TopConstraintLevel { get; set; }

        [JsonPropertyName("topOffsetFt")]
        public double? TopOffsetFt { get; set; }

        /// <summary>
        /// Kept as a raw JsonElement, so this model does not fix its JSON kind; a reader has to
        /// check ValueKind before taking a string or a number from it.
        /// </summary>
        [JsonPropertyName("locationLine")]
        public JsonElement? LocationLine { get; set; }

        // Column-specific
        [JsonPropertyName("position")]
        public Point3D? Position { get; set; }

        [JsonPropertyName("hostWallIndex")]
        public int? HostWallIndex { get; set; }

        [JsonPropertyName("familyType")]
        public string? FamilyType { get; set; }

        [JsonPropertyName("sillHeightFt")]
        public double? SillHeightFt { get; set; }

        [JsonPropertyName("startPoint")]
        public Point3D? StartPoint { get; set; }

        [JsonPropertyName("endPoint")]
        public Point3D? EndPoint { get; set; }

        [JsonPropertyName("structuralType")]
        public string? StructuralType { get; set; }

        [JsonPropertyName("elementType")]
        public string? ElementType { get; set; }

        [JsonPropertyName("wallDirection")]
        public Point3D? WallDirection { get; set; }

        /// <summary>
        /// A long like RevitElementId, so 64-bit element ids fit here too.
        /// </summary>
        [JsonPropertyName("hostId")]
        public long? HostId { get; set; }

        [JsonPropertyName("ownerRef")]
        public string? OwnerRef { get; set; }

        [JsonPropertyName("levelUniqueId")]
        public string? LevelUniqueId { get; set; }

        [JsonPropertyName("offsetFromLevelFt")]
        public double? OffsetFromLevelFt { get; set; }

        [JsonPropertyName("fillId")]
        public string? FillId { get; set; }

        [JsonPropertyName("generationId")]
        public string? GenerationId { get; set; }

        [JsonPropertyName("layerIndex")]
        public int? LayerIndex { get; set; }

        [JsonPropertyName("layerCheck")]
        public DivideLayerCheck? LayerCheck { get; set; }

        [JsonPropertyName("frame")]
        public DivideFrame? Frame { get; set; }

        [JsonPropertyName("gapFt")]
        public double? GapFt { get; set; }

        [JsonPropertyName("joints")]
        public List<DivideJointSpec>? Joints { get; set; }

        [JsonPropertyName("pieces")]
        public List<DividePieceSpec>? Pieces { get; set; }

        /// <summary>
        /// Nullable, so null (key absent) stays distinct from an explicit false.
        /// </summary>
        [JsonPropertyName("replaceForeignJoints")]
        public bool? ReplaceForeignJoints { get; set; }

        // Floor-specific
        [JsonPropertyName("outline")]
        public List<Point3D>? Outline { get; set; }

        /// <summary>
        /// One list of points per hole. Null when the key is absent, which differs from an empty
        /// outer list meaning no holes were sent.
        /// </summary>
        [JsonPropertyName("holes")]
        public List<List<Point3D>>? Holes { get; set; }

        [JsonPropertyName("materialName")]
        public string? MaterialName { get; set; }

        [JsonPropertyName("materialFromFamilyType")]
        public string? MaterialFromFamilyType { get; set; }

        /// <summary>
        /// Width and Depth have their own wire keys, separate from widthFt and depthFt further
        /// down, so a sender that fills one pair leaves the other null.
        /// </summary>
        [JsonPropertyName("width")]
        public double? Width { get; set; }

        [JsonPropertyName("depth")]
        public double? Depth { get; set; }

        /// <summary>
        /// Rotation is a different key from rotationDeg below; the two are never merged here.
        /// </summary>
        [JsonPropertyName("rotation")]
        public double? Rotation { get; set; }

        [JsonPropertyName("headerConfiguration")]
        public string? HeaderConfiguration { get; set; }

        [JsonPropertyName("engineeredHeader")]
        public EngineeredHeaderWire? EngineeredHeader { get; set; }

        /// <summary>
        /// Nested like Holes: each inner list is one point sequence, with null for an absent key.
        /// </summary>
        [JsonPropertyName("contours")]
        public List<List<Point3D>>? Contours { get; set; }

        [JsonPropertyName("floorType")]
        public string? FloorType { get; set; }

        [JsonPropertyName("floorTypeBase")]
        public string? FloorTypeBase { get; set; }

        [JsonPropertyName("ceilingType")]
        public string? CeilingType { get; set; }

        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("roomNumber")]
        public string? RoomNumber { get; set; }

        [JsonPropertyName("offsetFt")]
        public double? OffsetFt { get; set; }

        [JsonPropertyName("faceNormalU")]
        public int? FaceNormalU { get; set; }

        [JsonPropertyName("faceUFt")]
        public double? FaceUFt { get; set; }

        /// <summary>
        /// Nullable, so an omitted reset is null rather than false.
        /// </summary>
        [JsonPropertyName("reset")]
        public bool? Reset { get; set; }

        [JsonPropertyName("expectOffsetFt")]
        public double? ExpectOffsetFt { get; set; }

        [JsonPropertyName("hostBimElementId")]
        public string? HostBimElementId { get; set; }

        [JsonPropertyName("familyName")]
        public string? FamilyName { get; set; }

        [JsonPropertyName("typeName")]
        public string? TypeName { get; set; }

        [JsonPropertyName("widthFt")]
        public double? WidthFt { get; set; }

        [JsonPropertyName("diameterFt")]
        public double? DiameterFt { get; set; }

        [JsonPropertyName("shape")]
        public string? Shape { get; set; }

        [JsonPropertyName("depthFt")]
        public double? DepthFt { get; set; }

        [JsonPropertyName("rotationDeg")]
        public double? RotationDeg { get; set; }

        [JsonPropertyName("structuralRole")]
        public string? StructuralRole { get; set; }

        [JsonPropertyName("typeId")]
        public string? TypeId { get; set; }

        [JsonPropertyName("lengthFt")]
        public double? LengthFt { get; set; }

        [JsonPropertyName("thicknessFt")]
        public double? ThicknessFt { get; set; }

        [JsonPropertyName("zOffsetFt")]
        public double? ZOffsetFt { get; set; }

        /// <summary>
        /// Nullable, so absent and false stay distinct.
        /// </summary>
        [JsonPropertyName("assumedDepth")]
        public bool? AssumedDepth { get; set; }

        /// <summary>
        /// Uses the same GeneratedRebarDto element type as BakeCxrReinforcementCommand.Rebar, with
        /// null when the key is absent rather than an empty list.
        /// </summary>
        [JsonPropertyName("pileRebar")]
        public List<GeneratedRebarDto>? PileRebar { get; set; }

        /// <summary>
        /// Bar type list of the same type the column commands send as barTypes.
        /// </summary>
        [JsonPropertyName("pileBarTypes")]
        public List<BarTypeDefinitionDto>? PileBarTypes { get; set; }

        /// <summary>
        /// Wire names in this class mix Ft, M and Mm suffixes (for example pileCageTopM and
        /// pileCoverMm beside lengthFt), and nothing in this class converts between them.
        /// </summary>
        [JsonPropertyName("pileCageTopM")]
        public double? PileCageTopM { get; set; }

        [JsonPropertyName("pileCoverMm")]
        public double? PileCoverMm { get; set; }

        /// <summary>
        /// Same bar type as PileRebar, sent under its own key.
        /// </summary>
        [JsonPropertyName("footingRebar")]
        public List<GeneratedRebarDto>? FootingRebar { get; set; }

        [JsonPropertyName("footingSoffitM")]
        public double? FootingSoffitM { get; set; }

        [JsonPropertyName("footingCoverMm")]
        public double? FootingCoverMm { get; set; }

        [JsonPropertyName("syncIdBase")]
        public string? SyncIdBase { get; set; }

        [JsonPropertyName("syncIdPrefix")]
        public string? SyncIdPrefix { get; set; }

        /// <summary>
        /// Null when the key is absent, which differs from an empty list sent explicitly.
        /// </summary>
        [JsonPropertyName("keepSyncIds")]
        public List<string>? KeepSyncIds { get; set; }

        [JsonPropertyName("fcMpa")]
        public double? FcMpa { get; set; }

        [JsonPropertyName("concreteKind")]
        public string? ConcreteKind { get; set; }

        [JsonPropertyName("material")]
        public string? Material { get; set; }

        /// <summary>
        /// Declared last, but System.Text.Json matches properties by name, so the key's position in
        /// the JSON object does not matter. It is an empty string when the key is omitted.
        /// </summary>
        [JsonPropertyName("action")]
        public string Action { get; set; } = "";
    }
}
