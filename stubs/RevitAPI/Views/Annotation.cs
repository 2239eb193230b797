// Stands in for the Revit API so that the add-in builds and runs without Revit.

namespace Autodesk.Revit.DB
{
    /// <summary>A tag of one or more references, with a head and per-reference leader points; its text is the
    /// tagged element's parameter that the tag type labels.</summary>
    public class IndependentTag : Element
    {
        private readonly List<Reference> _references = new List<Reference>();
        private readonly Dictionary<Reference, XYZ> _elbows = new Dictionary<Reference, XYZ>();
        private readonly Dictionary<Reference, XYZ> _ends = new Dictionary<Reference, XYZ>();

        internal IndependentTag() { }

        public XYZ TagHeadPosition
        {
            get => HeadPosition;
            set
            {
                CheckValid();
                if (IsInStore) Document.RequireModifiable("move a tag");
                HeadPosition = value;
            }
        }

        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;

        internal XYZ HeadPosition { get; set; } = XYZ.Zero;

        /// <summary>The tagged element ids as text (so that the document file form keeps them).</summary>
        internal string TaggedIdsText
        {
            get => string.Join(",", _references.Select(r => r.ElementId.Value));
            set
            {
                _references.Clear();
                foreach (var part in (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (long.TryParse(part, out var id) && Document?.GetElement(new ElementId(id)) is Element element)
                        _references.Add(new Reference(element));
            }
        }
        internal bool HasLeader { get; set; }
        internal TagOrientation Orientation { get; set; }

        /// <summary>
        /// The label: the tagged element's parameter that the tag type names in its "Label" parameter, else the element's
        /// Mark, else its type's Type Mark (empty when none is set, as a tag of an unmarked element shows).
        /// </summary>
        public string TagText
        {
            get
            {
                CheckValid();
                var tagged = _references.Select(r => Document.GetElement(r.ElementId)).FirstOrDefault(e => e != null);
                if (tagged == null) return string.Empty;
                var type = Document.GetElement(tagged.GetTypeId());
                var label = Document.GetElement(GetTypeId())?.LookupParameter("Label")?.AsString();
                if (!string.IsNullOrEmpty(label))
                    return Text(tagged.LookupParameter(label)) ?? Text(type?.LookupParameter(label)) ?? string.Empty;
                return NonEmpty(Text(tagged.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)))
                    ?? NonEmpty(Text(type?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)))
                    ?? string.Empty;
            }
        }

        private static string Text(Parameter parameter) => parameter == null ? null : parameter.AsValueString() ?? parameter.AsString();

        private static string NonEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId,
            Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            if (document.GetElement(ownerDBViewId) is not View view || view is ViewSchedule || view is ViewSheet || view.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tags can only be placed in a graphical model view.");
            var tagged = referenceToTag == null ? null : document.GetElement(referenceToTag.ElementId);
            if (tagged == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not point at an element of the document.");
            var tag = ViewFactory.Typed(new IndependentTag
            {
                Document = document,
                OwnerViewId = ownerDBViewId,
                HeadPosition = pnt ?? XYZ.Zero,
                HasLeader = addLeader,
                Orientation = tagOrientation,
            }, symbolId);
            tag._references.Add(referenceToTag);
            document.AddDependant(tagged.Id, tag.Id);
            return tag;
        }

        public IList<Reference> GetTaggedReferences() => new List<Reference>(_references);
        public ICollection<ElementId> GetTaggedLocalElementIds() => _references.Select(r => r.ElementId).ToList();

        public XYZ GetLeaderElbow(Reference referenceTagged) => _elbows.TryGetValue(Key(referenceTagged), out var p) ? p : TagHeadPosition;
        public void SetLeaderElbow(Reference referenceTagged, XYZ elbowPosition) => _elbows[Key(referenceTagged)] = elbowPosition;

        /// <summary>Where the leader ends: as set (free end), else the tagged element's location or box centre.</summary>
        public XYZ GetLeaderEnd(Reference referenceTagged)
        {
            if (_ends.TryGetValue(Key(referenceTagged), out var p)) return p;
            var tagged = Document?.GetElement(referenceTagged?.ElementId);
            return tagged?.Location switch
            {
                LocationPoint { Point: XYZ point } => point,
                LocationCurve { Curve: Curve curve } => curve.Evaluate(0.5, true),
                _ => tagged?.GetBoundingBox(null) is BoundingBoxXYZ box ? (box.Min + box.Max) / 2 : TagHeadPosition,
            };
        }

        public void SetLeaderEnd(Reference referenceTagged, XYZ endPosition)
        {
            if (LeaderEndCondition != LeaderEndCondition.Free)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The leader end can only be set when the leader end condition is Free.");
            _ends[Key(referenceTagged)] = endPosition;
        }

        /// <summary>The tag's own reference that points at the same element (references compare by element).</summary>
        private Reference Key(Reference reference) =>
            _references.FirstOrDefault(r => r.ElementId == reference?.ElementId)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not tagged by this tag.");

        /// <summary>The tag head's extent in the view: the text at 3/32 in high and 2/32 in a character, times the view's scale.</summary>
        internal override BoundingBoxXYZ GetBoundingBox(View view)
        {
            var owner = view ?? Document?.GetElement(OwnerViewId) as View;
            double scale = Math.Max(1, owner?.Scale ?? 100);
            // Revit measures the tag's real text and font. Here, for a 10-character label at scale
            // 100, the half width is 10 × 2/384 ft × 100 / 2 ≈ 2.60 ft and the half height is
            // 3/384 ft × 100 / 2 ≈ 0.39 ft.
            double halfW = Math.Max(1, TagText.Length) * (2.0 / 32 / 12) * scale / 2;
            double halfH = (3.0 / 32 / 12) * scale / 2;
            if (Orientation == TagOrientation.Vertical) (halfW, halfH) = (halfH, halfW);
            var right = owner?.RightDirection ?? XYZ.BasisX;
            var up = owner?.UpDirection ?? XYZ.BasisY;
            var corners = new[] { -1, 1 }.SelectMany(i => new[] { -1, 1 }.Select(j => HeadPosition + right * (i * halfW) + up * (j * halfH))).ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                Max = new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)),
            };
        }
    }

    public class FilledRegion : Element
    {
        private readonly List<CurveLoop> _boundaries = new List<CurveLoop>();

        internal FilledRegion() { }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (document.GetElement(typeId) is not FilledRegionType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a filled region type.");
            if (document.GetElement(viewId) is not View view || view is View3D || view is ViewSchedule)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A filled region needs a 2D view.");
            // Revit also rejects loops that are open, self-intersecting or overlapping. This stub
            // only requires at least one non-empty loop, so any curves are accepted.
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(b => b == null || !b.Any()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be curve loops.");
            var region = ViewFactory.Typed(new FilledRegion { Document = document, OwnerViewId = viewId }, typeId);
            region._boundaries.AddRange(boundaries);
            return region;
        }

        public IList<CurveLoop> GetBoundaries() => new List<CurveLoop>(_boundaries);

        internal override BoundingBoxXYZ GetBoundingBox(View view)
        {
            // Only the curve end points count here, so an arc that bulges past its ends lies
            // partly outside this box, whereas Revit's box covers the full curves.
            var points = _boundaries.SelectMany(loop => loop).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }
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
