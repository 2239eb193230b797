// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A piece of a host divided into parts (one per layer, or per division).</summary>
    public class Part : Element
    {
        private readonly Dictionary<Face, double> _faceOffsets = new Dictionary<Face, double>();

        public bool Excluded { get; set; }
        public PartMaker PartMaker { get; internal set; }

        public ICollection<LinkElementId> GetSourceElementIds() => new List<LinkElementId>();

        public bool CanOffsetFace(Face face) => face is PlanarFace;

        public double GetFaceOffset(Face face) => _faceOffsets.TryGetValue(face, out double offset) ? offset : 0;

        public void SetFaceOffset(Face face, double offset) => _faceOffsets[face] = offset;

        public void ResetFaceOffset(Face face) => _faceOffsets.Remove(face);
    }

    /// <summary>The element that made a set of parts from its source elements.</summary>
    public class PartMaker : Element
    {
        public ICollection<LinkElementId> GetSourceElementIds() => new List<LinkElementId>();
    }

    /// <summary>The divided-volumes properties of a PartMaker that divided parts.</summary>
    public class PartMakerMethodToDivideVolumes : IDisposable
    {
        public double DivisionGap { get; set; }

        public void Dispose() { }
    }

    public static class PartUtils
    {
        public static bool AreElementsValidForCreateParts(Document hostDocument, ICollection<ElementId> hostIds) => true;

        public static void CreateParts(Document hostDocument, ICollection<ElementId> hostIds) { }

        public static bool HasAssociatedParts(Document hostDocument, ElementId elementId) => false;

        public static ICollection<ElementId> GetAssociatedParts(Document hostDocument, ElementId elementId, bool includePartsWithAssociatedParts, bool includeAllChildren) =>
            new List<ElementId>();

        public static PartMaker DivideParts(Document document, ICollection<ElementId> elementIdsToDivide, ICollection<ElementId> intersectingReferenceIds, IList<Curve> curveArray, ElementId sketchPlaneId) =>
            null;

        public static PartMakerMethodToDivideVolumes GetPartMakerMethodToDivideVolumeFW(PartMaker partMaker) => null;
    }
}
