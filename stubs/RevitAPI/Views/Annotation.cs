// Stands in for the Revit API so that the add-in builds and runs without Revit.

namespace Autodesk.Revit.DB
{
    /// <summary>A tag of one or more references, with a head and per-reference leader points.</summary>
    public class IndependentTag : Element
    {
        private readonly List<Reference> _references = new List<Reference>();
        private readonly Dictionary<Reference, XYZ> _elbows = new Dictionary<Reference, XYZ>();
        private readonly Dictionary<Reference, XYZ> _ends = new Dictionary<Reference, XYZ>();

        internal IndependentTag() { }

        public XYZ TagHeadPosition { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;
        public string TagText => string.Empty;

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId,
            Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            var tag = ViewFactory.Typed(new IndependentTag { Document = document, OwnerViewId = ownerDBViewId, TagHeadPosition = pnt }, symbolId);
            tag._references.Add(referenceToTag);
            return tag;
        }

        public IList<Reference> GetTaggedReferences() => new List<Reference>(_references);
        public ICollection<ElementId> GetTaggedLocalElementIds() => _references.Select(r => r.ElementId).ToList();

        public XYZ GetLeaderElbow(Reference referenceTagged) => _elbows.TryGetValue(referenceTagged, out var p) ? p : TagHeadPosition;
        public void SetLeaderElbow(Reference referenceTagged, XYZ elbowPosition) => _elbows[referenceTagged] = elbowPosition;
        public XYZ GetLeaderEnd(Reference referenceTagged) => _ends.TryGetValue(referenceTagged, out var p) ? p : TagHeadPosition;
        public void SetLeaderEnd(Reference referenceTagged, XYZ endPosition) => _ends[referenceTagged] = endPosition;
    }

    public class FilledRegion : Element
    {
        private readonly List<CurveLoop> _boundaries = new List<CurveLoop>();

        internal FilledRegion() { }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            var region = ViewFactory.Typed(new FilledRegion { Document = document, OwnerViewId = viewId }, typeId);
            region._boundaries.AddRange(boundaries);
            return region;
        }

        public IList<CurveLoop> GetBoundaries() => new List<CurveLoop>(_boundaries);
    }

    public class FilledRegionType : ElementType
    {
        internal FilledRegionType() { }
    }

    public enum LeaderEndCondition
    {
        Attached = 0,
        Free = 1,
    }

    public enum TagOrientation
    {
        Horizontal = 0,
        Vertical = 1,
    }
}
