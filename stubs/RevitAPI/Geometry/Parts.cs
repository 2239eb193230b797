// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A piece of a host divided into parts: one layer of a wall's compound structure, or a cell of
    /// a divided part. Its body is the layer's slab of the wall, between its ends along the wall and
    /// its bottom and top; a side that is a division cut gives up half its maker's gap, and each of
    /// its six faces can be offset.
    /// </summary>
    public class Part : Element
    {
        internal static readonly string[] FaceKeys = { "u0", "u1", "w0", "w1", "z0", "z1" };

        private bool _excluded;

        internal Part() { }

        public bool Excluded
        {
            get => _excluded;
            set
            {
                CheckValid();
                if (IsInStore) Document.RequireModifiable("exclude a part");
                _excluded = value;
            }
        }

        public PartMaker PartMaker => Document?.GetElement(MakerId) as PartMaker;

        // ---- the part's own state (kept in properties so that the file form keeps it) ----

        /// <summary>The wall whose layer this is.</summary>
        internal ElementId HostId { get; set; } = ElementId.InvalidElementId;
        /// <summary>The element this part was made from: the wall, or the part it was divided from.</summary>
        internal ElementId SourceId { get; set; } = ElementId.InvalidElementId;
        internal ElementId MakerId { get; set; } = ElementId.InvalidElementId;
        internal int LayerIndex { get; set; }

        /// <summary>
        /// Ends along the wall (feet from the curve's start) and bottom and top (feet above the wall's
        /// base). Each side is the wall's own unless a division cut it: then it lies where the cutting
        /// sketch curve (…Curve) lies, gives up half the gap of the maker that cut it (…Cut), and keeps
        /// its last place (the plain value) should the curve go.
        /// </summary>
        internal double U0 { get; set; }
        internal double U1 { get; set; }
        internal double Z0 { get; set; }
        internal double Z1 { get; set; }
        internal ElementId U0Cut { get; set; } = ElementId.InvalidElementId;
        internal ElementId U1Cut { get; set; } = ElementId.InvalidElementId;
        internal ElementId Z0Cut { get; set; } = ElementId.InvalidElementId;
        internal ElementId Z1Cut { get; set; } = ElementId.InvalidElementId;
        internal ElementId U0Curve { get; set; } = ElementId.InvalidElementId;
        internal ElementId U1Curve { get; set; } = ElementId.InvalidElementId;
        internal ElementId Z0Curve { get; set; } = ElementId.InvalidElementId;
        internal ElementId Z1Curve { get; set; } = ElementId.InvalidElementId;

        internal double OffsetU0 { get; set; }
        internal double OffsetU1 { get; set; }
        internal double OffsetW0 { get; set; }
        internal double OffsetW1 { get; set; }
        internal double OffsetZ0 { get; set; }
        internal double OffsetZ1 { get; set; }

        internal Wall HostWall => Document?.GetElement(HostId) as Wall;

        public ICollection<LinkElementId> GetSourceElementIds() => new List<LinkElementId> { new LinkElementId(SourceId) };

        /// <summary>Any of the part's own six planar faces can be offset while it is included.</summary>
        public bool CanOffsetFace(Face face) =>
            face is PlanarFace && ReferenceEquals(face.Owner, this) && FaceKeys.Contains(face.Key) && !Excluded;

        public double GetFaceOffset(Face face)
        {
            CheckFace(face);
            return Offset(face.Key);
        }

        /// <summary>Moves the face outward along its normal by <paramref name="offset"/> from where the part has it.</summary>
        public void SetFaceOffset(Face face, double offset)
        {
            CheckValid();
            if (!CanOffsetFace(face))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The face cannot be offset.");
            Document.RequireModifiable("offset a part face");
            SetOffset(face.Key, offset);
        }

        public void ResetFaceOffset(Face face) => SetFaceOffset(face, 0);

        private void CheckFace(Face face)
        {
            if (face == null || !ReferenceEquals(face.Owner, this) || !FaceKeys.Contains(face.Key))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The face is not a face of this part.");
        }

        private double Offset(string key) => key switch
        {
            "u0" => OffsetU0, "u1" => OffsetU1, "w0" => OffsetW0, "w1" => OffsetW1, "z0" => OffsetZ0, _ => OffsetZ1,
        };

        private void SetOffset(string key, double value)
        {
            switch (key)
            {
                case "u0": OffsetU0 = value; break;
                case "u1": OffsetU1 = value; break;
                case "w0": OffsetW0 = value; break;
                case "w1": OffsetW1 = value; break;
                case "z0": OffsetZ0 = value; break;
                default: OffsetZ1 = value; break;
            }
        }

        /// <summary>The layer's band across the wall: from its interior side to its exterior side, from the location line toward the exterior.</summary>
        internal (double From, double To)? LayerBand()
        {
            var wall = HostWall;
            var structure = wall?.WallType?.GetCompoundStructure();
            if (structure == null || LayerIndex >= structure.LayerCount) return null;
            var widths = structure.GetLayers().Select(l => l.Width).ToList();
            double to = wall.ExteriorFaceOffset(structure) - widths.Take(LayerIndex).Sum();
            return (to - widths[LayerIndex], to);
        }

        /// <summary>The nominal extent along the wall and up it, before gaps and offsets.</summary>
        internal (double U0, double U1, double Z0, double Z1) Cell()
        {
            var wall = HostWall;
            double length = (wall?.Location as LocationCurve)?.Curve?.Length ?? 0, height = wall?.Height ?? 0;
            double Side(ElementId curve, ElementId cut, double kept, double own, bool along) =>
                PartUtils.CutPosition(Document, wall, curve, along) ?? (cut == ElementId.InvalidElementId ? own : kept);
            return (Side(U0Curve, U0Cut, U0, 0, true), Side(U1Curve, U1Cut, U1, length, true),
                Side(Z0Curve, Z0Cut, Z0, 0, false), Side(Z1Curve, Z1Cut, Z1, height, false));
        }

        /// <summary>The key of the cell: which curves (or inherited sides) bound it.</summary>
        internal string CellKey => string.Join(",", U0Curve.Value, U1Curve.Value, Z0Curve.Value, Z1Curve.Value);

        private double HalfGap(ElementId cut) =>
            Document?.GetElement(cut) is PartMaker maker && maker.IsDivision ? maker.DivisionGap / 2 : 0;

        /// <summary>The slab; an excluded part has none.</summary>
        internal override GeometryElement GetGeometry(Options options)
        {
            var band = LayerBand();
            var wall = HostWall;
            if (Excluded || band == null || wall == null) return new GeometryElement(Array.Empty<GeometryObject>());
            var (u0, u1, z0, z1) = Cell();
            var solid = wall.Slab(
                band.Value.From - OffsetW0, band.Value.To + OffsetW1,
                u0 + HalfGap(U0Cut) - OffsetU0, u1 - HalfGap(U1Cut) + OffsetU1,
                z0 + HalfGap(Z0Cut) - OffsetZ0, z1 - HalfGap(Z1Cut) + OffsetZ1, this);
            return new GeometryElement(solid == null ? Array.Empty<GeometryObject>() : new GeometryObject[] { solid });
        }

        internal override BoundingBoxXYZ GetBoundingBox(View view) =>
            SolidBuilder.BoxOf(SolidBuilder.VerticesOf(GetGeometry(new Options())));

        internal override GeometryObject GeometryObjectFromReference(Reference reference) =>
            reference != null && reference.ElementId == Id ? SolidBuilder.FaceOf(GetGeometry(new Options { ComputeReferences = true }), reference) : null;

        internal override ICollection<ElementId> MaterialIds(bool returnPaintMaterials) =>
            LayerMaterial() is { } id && id != ElementId.InvalidElementId ? new List<ElementId> { id } : new List<ElementId>();

        private ElementId LayerMaterial()
        {
            var layers = HostWall?.WallType?.GetCompoundStructure()?.GetLayers();
            return layers != null && LayerIndex < layers.Count ? layers[LayerIndex].MaterialId ?? ElementId.InvalidElementId : ElementId.InvalidElementId;
        }

        /// <summary>Revit's part parameters, computed from the layer and read-only.</summary>
        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId)
        {
            switch (parameterId)
            {
                case BuiltInParameter.DPART_LAYER_INDEX:
                    return LiveParameter(parameterId, "Layer Index", StorageType.Integer, () => LayerIndex + 1, null);
                case BuiltInParameter.DPART_MATERIAL_ID_PARAM:
                    return LiveParameter(parameterId, "Material", StorageType.ElementId, () => LayerMaterial(), null);
                case BuiltInParameter.DPART_OFFSET_FROM_EXTERIOR:
                case BuiltInParameter.DPART_OFFSET_FROM_WALL_FACE_EXTERIOR:
                    return LiveParameter(parameterId, parameterId == BuiltInParameter.DPART_OFFSET_FROM_EXTERIOR ? "Offset From Exterior" : "Offset From Wall Face Exterior",
                        StorageType.Double, () => ExteriorInset(), null);
                case BuiltInParameter.HOST_AREA_COMPUTED:
                    return LiveParameter(parameterId, "Area", StorageType.Double, () =>
                    {
                        var (u0, u1, z0, z1) = Cell();
                        return Math.Max(0, u1 - u0) * Math.Max(0, z1 - z0);
                    }, null, SpecTypeId.Area);
                default:
                    return base.GetBuiltInParameter(parameterId);
            }
        }

        /// <summary>How far the layer's exterior side lies inside the wall's exterior face.</summary>
        private double ExteriorInset()
        {
            var layers = HostWall?.WallType?.GetCompoundStructure()?.GetLayers();
            return layers == null ? 0 : layers.Take(LayerIndex).Sum(l => l.Width);
        }
    }

    /// <summary>The element that made a set of parts from its source elements: the parts of a host, or a division.</summary>
    public class PartMaker : Element
    {
        internal PartMaker() { }

        /// <summary>True for a maker made by DivideParts.</summary>
        internal bool IsDivision { get; set; }
        internal double DivisionGap { get; set; }
        /// <summary>The source element ids, comma-separated.</summary>
        internal string Sources { get; set; } = string.Empty;
        /// <summary>The levels and grids a division also cuts at, comma-separated.</summary>
        internal string References { get; set; } = string.Empty;
        /// <summary>A division's sketch.</summary>
        internal ElementId SketchId { get; set; } = ElementId.InvalidElementId;

        public ICollection<LinkElementId> GetSourceElementIds() =>
            Sources.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new LinkElementId(new ElementId(long.Parse(s)))).ToList();
    }

    /// <summary>The divided-volumes properties of a PartMaker that divided parts.</summary>
    public class PartMakerMethodToDivideVolumes : IDisposable
    {
        private readonly PartMaker _maker;

        internal PartMakerMethodToDivideVolumes(PartMaker maker)
        {
            _maker = maker;
        }

        /// <summary>The width of the gap at every cut of the division; the divided parts follow it.</summary>
        public double DivisionGap
        {
            get => _maker.DivisionGap;
            set
            {
                if (value < 0)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The division gap cannot be negative.");
                if (_maker.IsInStore) _maker.Document.RequireModifiable("set the division gap");
                _maker.DivisionGap = value;
            }
        }

        public void Dispose() { }
    }

    /// <summary>Parts of walls (one per layer with thickness) and their division by straight cuts.</summary>
    public static class PartUtils
    {
        /// <summary>Basic walls whose type has a compound structure with thickness, not yet divided into parts.</summary>
        public static bool AreElementsValidForCreateParts(Document hostDocument, ICollection<ElementId> hostIds) =>
            hostIds != null && hostIds.Count > 0 && hostIds.All(id =>
                hostDocument.GetElement(id) is Wall wall && wall.WallType is { Kind: WallKind.Basic } type
                && type.GetCompoundStructure() is { } structure && structure.GetWidth() > 0
                && !HasAssociatedParts(hostDocument, id));

        /// <summary>For each host a PartMaker and one part per layer with thickness.</summary>
        public static void CreateParts(Document hostDocument, ICollection<ElementId> hostIds)
        {
            if (!AreElementsValidForCreateParts(hostDocument, hostIds))
                throw new Autodesk.Revit.Exceptions.ArgumentException("One or more of the elements cannot be divided into parts.");
            hostDocument.RequireModifiable("create parts");
            foreach (var hostId in hostIds.Distinct())
            {
                var wall = (Wall)hostDocument.GetElement(hostId);
                var maker = hostDocument.AddElement(new PartMaker { Document = hostDocument, Sources = hostId.Value.ToString() });
                hostDocument.AddDependant(hostId, maker.Id);
                var layers = wall.WallType.GetCompoundStructure().GetLayers();
                for (int i = 0; i < layers.Count; i++)
                {
                    if (!(layers[i].Width > 0)) continue;
                    var part = hostDocument.AddElement(new Part { Document = hostDocument, HostId = hostId, SourceId = hostId, MakerId = maker.Id, LayerIndex = i });
                    hostDocument.AddDependant(hostId, part.Id);
                    hostDocument.AddDependant(maker.Id, part.Id);
                }
            }
        }

        public static bool HasAssociatedParts(Document hostDocument, ElementId elementId) =>
            hostDocument.GetElements().OfType<Part>().Any(p => p.SourceId == elementId);

        /// <summary>
        /// The parts made from the element: directly, or with every descendant when
        /// <paramref name="includeAllChildren"/>; parts that were divided further are left out unless
        /// <paramref name="includePartsWithAssociatedParts"/>.
        /// </summary>
        public static ICollection<ElementId> GetAssociatedParts(Document hostDocument, ElementId elementId, bool includePartsWithAssociatedParts, bool includeAllChildren)
        {
            var parts = hostDocument.GetElements().OfType<Part>().ToList();
            var found = new List<Part>();
            var frontier = new List<ElementId> { elementId };
            while (frontier.Count > 0)
            {
                var next = parts.Where(p => frontier.Contains(p.SourceId) && !found.Contains(p)).ToList();
                found.AddRange(next);
                frontier = includeAllChildren ? next.Select(p => p.Id).ToList() : new List<ElementId>();
            }
            return found
                .Where(p => includePartsWithAssociatedParts || !parts.Any(c => c.SourceId == p.Id))
                .OrderBy(p => p.Id.Value).Select(p => p.Id).ToList();
        }

        /// <summary>
        /// Divides each part by the curves: a curve running up the wall cuts it across its length at
        /// the curve's place along the wall, one running along the wall cuts it at the curve's height.
        /// One new division PartMaker makes one new part per cell; its sketch holds the curves as
        /// model curves on the sketch plane, and the cells follow those curves when the document
        /// regenerates.
        /// </summary>
        public static PartMaker DivideParts(Document document, ICollection<ElementId> elementIdsToDivide, ICollection<ElementId> intersectingReferenceIds, IList<Curve> curveArray, ElementId sketchPlaneId)
        {
            var parts = (elementIdsToDivide ?? new List<ElementId>()).Select(id => document.GetElement(id) as Part).ToList();
            if (parts.Count == 0 || parts.Any(p => p == null || p.HostWall == null || HasAssociatedParts(document, p.Id)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements to divide must be undivided parts of walls.");
            var references = (intersectingReferenceIds ?? new List<ElementId>()).Where(id => document.GetElement(id) is Level || document.GetElement(id) is Grid).ToList();
            if ((curveArray == null || curveArray.Count == 0) && references.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("There are no curves or levels and grids to divide with.");
            var sketchPlane = document.GetElement(sketchPlaneId) as SketchPlane;
            document.RequireModifiable("divide parts");

            var maker = document.AddElement(new PartMaker
            {
                Document = document, IsDivision = true, Sources = string.Join(",", parts.Select(p => p.Id.Value)),
                References = string.Join(",", references.Select(id => id.Value)),
            });
            var sketch = document.AddElement(new Sketch { Document = document, SketchPlane = sketchPlane });
            maker.SketchId = sketch.Id;
            document.AddDependant(maker.Id, sketch.Id);
            foreach (var curve in curveArray ?? new List<Curve>())
            {
                var line = document.AddElement(new ModelCurve { Document = document, SketchPlane = sketchPlane });
                line.GeometryCurve = curve;
                sketch.AddMember(line.Id);
                document.AddDependant(sketch.Id, line.Id);
            }
            foreach (var part in parts) document.AddDependant(part.Id, maker.Id);
            Divide(document, maker);
            return maker;
        }

        /// <summary>Revit's regeneration of divisions: each division's cells follow its sketch curves as they are now.</summary>
        internal static void Regenerate(Document document)
        {
            if (!document.IsModifiable) return;
            foreach (var maker in document.GetElements().OfType<PartMaker>().Where(m => m.IsDivision).ToList())
                if (maker.IsValidObject && document.GetElement(maker.Id) != null) Divide(document, maker);
        }

        /// <summary>Brings a division's parts in line with its curves: cells still bounded by the same curves keep their
        /// parts, cells that went lose theirs and new cells get new parts.</summary>
        private static void Divide(Document document, PartMaker maker)
        {
            var curves = ((document.GetElement(maker.SketchId) as Sketch)?.GetAllElements() ?? new List<ElementId>())
                .Concat(maker.References.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => new ElementId(long.Parse(v)))).ToList();
            foreach (var source in maker.GetSourceElementIds().Select(l => document.GetElement(l.HostElementId)).OfType<Part>().ToList())
            {
                var wall = source.HostWall;
                if (wall == null) continue;
                var (u0, u1, z0, z1) = source.Cell();
                var us = new List<(double At, ElementId Curve, ElementId Cut)> { (u0, source.U0Curve, source.U0Cut) };
                var zs = new List<(double At, ElementId Curve, ElementId Cut)> { (z0, source.Z0Curve, source.Z0Cut) };
                foreach (var id in curves)
                {
                    bool along = IsAcross(document, wall, id);
                    double at = CutPosition(document, wall, id, along) ?? double.NaN;
                    if (along && at > u0 + 1e-6 && at < u1 - 1e-6 && us.All(c => Math.Abs(c.At - at) > 1e-6)) us.Add((at, id, maker.Id));
                    if (!along && at > z0 + 1e-6 && at < z1 - 1e-6 && zs.All(c => Math.Abs(c.At - at) > 1e-6)) zs.Add((at, id, maker.Id));
                }
                us.Add((u1, source.U1Curve, source.U1Cut));
                zs.Add((z1, source.Z1Curve, source.Z1Cut));
                us = us.OrderBy(c => c.At).ToList();
                zs = zs.OrderBy(c => c.At).ToList();

                var children = document.GetElements().OfType<Part>().Where(p => p.MakerId == maker.Id && p.SourceId == source.Id).ToList();
                var wanted = new HashSet<string>();
                for (int i = 0; i + 1 < us.Count; i++)
                    for (int k = 0; k + 1 < zs.Count; k++)
                    {
                        var cell = new Part
                        {
                            HostId = source.HostId, SourceId = source.Id, MakerId = maker.Id, LayerIndex = source.LayerIndex,
                            U0 = us[i].At, U1 = us[i + 1].At, Z0 = zs[k].At, Z1 = zs[k + 1].At,
                            U0Curve = us[i].Curve, U1Curve = us[i + 1].Curve, Z0Curve = zs[k].Curve, Z1Curve = zs[k + 1].Curve,
                            U0Cut = us[i].Cut, U1Cut = us[i + 1].Cut, Z0Cut = zs[k].Cut, Z1Cut = zs[k + 1].Cut,
                        };
                        wanted.Add(cell.CellKey);
                        var kept = children.FirstOrDefault(c => c.CellKey == cell.CellKey);
                        if (kept != null)
                        {
                            (kept.U0, kept.U1, kept.Z0, kept.Z1) = (cell.U0, cell.U1, cell.Z0, cell.Z1);
                            continue;
                        }
                        cell.Document = document;
                        document.AddDependant(maker.Id, cell.Id);
                    }
                var gone = children.Where(c => !wanted.Contains(c.CellKey) && c.IsValidObject).Select(c => c.Id).ToList();
                if (gone.Count > 0) document.Delete(gone);
            }
        }

        /// <summary>Whether a sketch curve (or grid) runs up the wall, so cuts across its length, rather than along it (as a level does).</summary>
        private static bool IsAcross(Document document, Wall wall, ElementId curveId)
        {
            if (document.GetElement(curveId) is Level) return false;
            if (document.GetElement(curveId) is not CurveElement { GeometryCurve: { } curve }) return true;
            var (ua, za) = WallCoordinates(wall, curve.GetEndPoint(0));
            var (ub, zb) = WallCoordinates(wall, curve.GetEndPoint(1));
            return Math.Abs(ua - ub) <= Math.Abs(za - zb);
        }

        /// <summary>Where a cutting curve lies: its middle's distance along the wall, or its middle's height above the
        /// wall's base; null when the curve is gone.</summary>
        internal static double? CutPosition(Document document, Wall wall, ElementId curveId, bool along)
        {
            if (wall == null || curveId == null || curveId == ElementId.InvalidElementId) return null;
            switch (document?.GetElement(curveId))
            {
                case Level level:
                    return along ? null : level.Elevation - (wall.BaseElevation + wall.BaseOffset);
                case Grid { Curve: Line grid } when along && ((LocationCurve)wall.Location).Curve is Line wallLine:
                    // Where the grid's line crosses the wall's line, in plan.
                    XYZ d1 = new XYZ(wallLine.Direction.X, wallLine.Direction.Y, 0), d2 = new XYZ(grid.Direction.X, grid.Direction.Y, 0);
                    double cross = d1.X * d2.Y - d1.Y * d2.X;
                    if (Math.Abs(cross) < 1e-9) return null;
                    XYZ delta = grid.GetEndPoint(0) - wallLine.GetEndPoint(0);
                    return (delta.X * d2.Y - delta.Y * d2.X) / cross;
                case CurveElement { GeometryCurve: not null }:
                    break;
                default:
                    return null;
            }
            var curve = ((CurveElement)document.GetElement(curveId)).GeometryCurve;
            var (ua, za) = WallCoordinates(wall, curve.GetEndPoint(0));
            var (ub, zb) = WallCoordinates(wall, curve.GetEndPoint(1));
            return along ? (ua + ub) / 2 : (za + zb) / 2;
        }

        /// <summary>A point's distance along the wall's curve from its start and its height above the wall's base.</summary>
        private static (double U, double Z) WallCoordinates(Wall wall, XYZ point)
        {
            var curve = ((LocationCurve)wall.Location).Curve;
            var start = curve.GetEndPoint(0);
            double u = curve is Line line
                ? (point - start).DotProduct(new XYZ(line.Direction.X, line.Direction.Y, 0).Normalize())
                : (curve.Project(new XYZ(point.X, point.Y, start.Z)).Parameter - curve.GetEndParameter(0))
                    / (curve.GetEndParameter(1) - curve.GetEndParameter(0)) * curve.Length;
            return (u, point.Z - (wall.BaseElevation + wall.BaseOffset));
        }

        /// <summary>The divided-volumes properties of a division maker; Revit refuses any other maker.</summary>
        public static PartMakerMethodToDivideVolumes GetPartMakerMethodToDivideVolumeFW(PartMaker partMaker)
        {
            if (partMaker == null || !partMaker.IsDivision)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The PartMaker does not divide volumes.");
            return new PartMakerMethodToDivideVolumes(partMaker);
        }
    }
}
