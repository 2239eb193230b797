/*
 * Places annotation tags on a list of elements in one view and returns a report of what happened.
 * PreviewTag only builds a description; ApplyTag changes the document, so it must run inside an
 * open transaction. Rooms, spaces and areas get their own tag types. In an unscaled view every
 * other element is tagged at its own point. In a scaled view the elements are batched: tag sizes
 * are measured with temporary probe tags, LabelPlacer.PlaceAll places all heads against a
 * collision field of existing tags (and, in plans, walls and obstacles), the real tags are
 * created, and leader ends and elbows are set in passes separated by regenerations. The result is
 * then measured for the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Dralelor.RevitPlugin.Revit;
using RevitView = Autodesk.Revit.DB.View;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static class TagService
{
	/// <summary>
	/// Maps a model category to its category-specific tag category. Categories missing here fall
	/// back to a multi-category tag in ResolveTagType, and WouldLoadBundledTag uses the same map to
	/// predict that fallback.
	/// </summary>
	private static readonly Dictionary<BuiltInCategory, BuiltInCategory> TagCategoryOf = new Dictionary<BuiltInCategory, BuiltInCategory>
	{
		{ BuiltInCategory.OST_Walls, BuiltInCategory.OST_WallTags },
		{ BuiltInCategory.OST_Doors, BuiltInCategory.OST_DoorTags },
		{ BuiltInCategory.OST_Windows, BuiltInCategory.OST_WindowTags },
		{ BuiltInCategory.OST_Floors, BuiltInCategory.OST_FloorTags },
		{ BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_CeilingTags },
		{ BuiltInCategory.OST_Roofs, BuiltInCategory.OST_RoofTags },
		{ BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureTags },
		{ BuiltInCategory.OST_Casework, BuiltInCategory.OST_CaseworkTags },
		{ BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_GenericModelTags },
		{ BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_SpecialityEquipmentTags },
		{ BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PlumbingFixtureTags },
		{ BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentTags },
		{ BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingFixtureTags },
		{ BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalEquipmentTags },
		{ BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalFixtureTags },
		{ BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralColumnTags },
		{ BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFramingTags },
		{ BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralFoundationTags },
		{ BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctTags },
		{ BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctFittingTags },
		{ BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctAccessoryTags },
		{ BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctTerminalTags },
		{ BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeTags },
		{ BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeFittingTags },
		{ BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeAccessoryTags },
		{ BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_SprinklerTags },
		{ BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayTags },
		{ BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitTags },
		{ BuiltInCategory.OST_Parking, BuiltInCategory.OST_ParkingTags },
		{ BuiltInCategory.OST_Planting, BuiltInCategory.OST_PlantingTags }
	};

	/// <summary>
	/// A paper-space size in feet that is multiplied by the view scale to get model feet. At scale
	/// 100 it is 13/500 × 100 = 2.6 ft, which gives a default offset of 2.08 ft and estimated half
	/// sizes of 3.12 ft and 2.6 ft.
	/// </summary>
	private const double TagHeadPaperFt = 13.0 / 500.0;

	/// <summary>
	/// Multiples of an element's projected direction vector, added to its tag point when the
	/// placement footprint is built.
	/// </summary>
	private static readonly double[] EndFractions = new double[3] { 0.0, 0.5, 1.0 };

	/// <summary>
	/// Categories whose view bounding boxes become obstacles in plan views, in addition to wall
	/// bodies.
	/// </summary>
	private static readonly BuiltInCategory[] ObstacleCategories = new BuiltInCategory[14]
	{
		BuiltInCategory.OST_Doors,
		BuiltInCategory.OST_Windows,
		BuiltInCategory.OST_Columns,
		BuiltInCategory.OST_StructuralColumns,
		BuiltInCategory.OST_Furniture,
		BuiltInCategory.OST_Casework,
		BuiltInCategory.OST_PlumbingFixtures,
		BuiltInCategory.OST_GenericModel,
		BuiltInCategory.OST_SpecialityEquipment,
		BuiltInCategory.OST_MechanicalEquipment,
		BuiltInCategory.OST_Stairs,
		BuiltInCategory.OST_TextNotes,
		BuiltInCategory.OST_GenericAnnotation,
		BuiltInCategory.OST_DetailComponents
	};

	/// <summary>
	/// Does not filter ids; every id is returned as matched. The bundled-family sentence is added
	/// only when no tag type is forced and WouldLoadBundledTag predicts a load.
	/// </summary>
	public static (List<ElementId> matched, string caveat) PreviewTag(List<ElementId> ids, string label, RevitView view, string? tagTypeName = null)
	{
		string text = $"Place a tag on up to {ids.Count} element(s) ({label}) in view “{view.Name}” " + "(elements already tagged in the view are skipped).";
		if (string.IsNullOrWhiteSpace(tagTypeName) && TagService.WouldLoadBundledTag(view.Document, ids))
		{
			text = text + " No tag in this model fits some of them, so Dralelor also loads its tag family " + BundledFamilies.TagMultiCategory.FamilyName + " (one undo with the tags).";
		}
		return (matched: ids, caveat: text);
	}

	/// <summary>
	/// Returns false when the bundled family is marked unavailable, its file is not in the bundle
	/// folder, or any multi-category tag is already loaded. Otherwise it returns true if any
	/// distinct non-spatial category has no mapped tag category, or has one with no loaded tag
	/// symbol.
	/// </summary>
	private static bool WouldLoadBundledTag(Document doc, List<ElementId> ids)
	{
		if (FamilyEnsurer.IsUnavailable(BundledFamilies.TagMultiCategory.Kind))
		{
			return false;
		}
		string text = FamilyEnsurer.BundleFamiliesDir();
		if (text == null || !File.Exists(Path.Combine(text, BundledFamilies.TagMultiCategory.FileName)))
		{
			return false;
		}
		if (FirstLoadedTag(doc, BuiltInCategory.OST_MultiCategoryTags) is not null)
		{
			return false;
		}
		// Spatial elements are excluded because they are tagged through room, space and area tag
		// calls, not family tags. The category id value is cast straight to BuiltInCategory.
		return ids.Select((ElementId id) => doc.GetElement(id)).Where((Element e) => e != null && e.Category != null && !(e is SpatialElement)).Select((Element e) => (BuiltInCategory)e.Category.Id.Value)
			.Distinct()
			.Any((BuiltInCategory c) => !TagService.TagCategoryOf.TryGetValue(c, out BuiltInCategory tagCat) || TagService.FirstLoadedTag(doc, tagCat) is null);
	}

	/// <summary>
	/// Throws InvalidOperationException when tagTypeName is given but no annotation type has that
	/// name. Otherwise failures are counted per element under skipReasons instead of being thrown.
	/// Layout diagnostics are added to the result only when the view has a positive scale.
	/// </summary>
	public static Dictionary<string, object?> ApplyTag(Document doc, RevitView view, List<ElementId> ids, bool addLeader, string? tagTypeName, bool skipTagged, bool vertical, string placement = "auto", string side = "auto", double? offsetFt = null)
	{
		TagOrientation orientation = vertical ? TagOrientation.Vertical : TagOrientation.Horizontal;
		// When skipTagged is false the set stays empty, so hosts that already carry a tag get a
		// second one.
		HashSet<long> alreadyTagged = skipTagged ? TagService.TaggedInView(doc, view) : new HashSet<long>();
		// A scale of 0 means the Scale property threw; that view takes the direct path with no
		// collision handling.
		int scale = SafeScale(view);
		bool scaled = scale > 0;
		bool isPlan = view is ViewPlan;
		XYZ right = XYZ.BasisX;
		XYZ up = XYZ.BasisY;
		double clearance = 0.0;
		double offset = 0.0;
		double halfW = 0.0;
		double halfH = 0.0;
		CollisionField field = new CollisionField(null);
		if (scaled)
		{
			right = view.RightDirection;
			up = view.UpDirection;
			// The scaled sizes are computed before any tag is measured. The half sizes here are
			// only estimates, used for existing tags and as a fallback when no probe can be
			// measured.
			clearance = TagHeadPaperFt * scale * 0.5;
			// An explicit offsetFt wins over the scaled default, even a value of 0.
			offset = offsetFt.HasValue ? offsetFt.Value : TagHeadPaperFt * scale * 0.8;
			double longHalf = TagHeadPaperFt * scale * 1.2;
			double shortHalf = TagHeadPaperFt * scale * 1.0;
			// A vertical tag swaps the estimates, so its long side lies along the view's up
			// direction.
			halfW = vertical ? shortHalf : longHalf;
			halfH = vertical ? longHalf : shortHalf;
			if (isPlan)
			{
				TagService.BuildObstacles(doc, view, right, up, field);
			}
			// Existing tags in the view become obstacles under owner id 0 rather than an element
			// id. Their boxes use the estimated size because they are not measured.
			foreach (IndependentTag existing in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
			{
				try
				{
					XYZ head = existing.TagHeadPosition;
					Shape existingBox = Shape.Obb(new V2(head.DotProduct(right), head.DotProduct(up)), new V2(1.0, 0.0), halfW, halfH);
					field.Add(in existingBox, 0L);
				}
				catch
				{
				}
			}
		}
		// Both values are normalised here so that unknown strings fall back to 0 and "auto".
		int sideSign = TagService.ParseSide(side);
		string placementMode = TagService.ParsePlacement(placement);
		ElementId? forcedType = null;
		if (!string.IsNullOrWhiteSpace(tagTypeName))
		{
			// Matching is by type name, case-insensitive, after trimming. The type is activated
			// once here, not per element.
			forcedType = TagService.FindTagByName(doc, tagTypeName.Trim());
			if (forcedType is null)
			{
				throw new InvalidOperationException("No loaded annotation tag family named '" + tagTypeName + "'.");
			}
			TagService.ActivateAndRegen(doc, forcedType);
		}
		// The cache is keyed by element category, so each category resolves its tag type at most
		// once per call. bundledTag makes at most one load attempt for the whole call.
		Dictionary<BuiltInCategory, ElementId> typeCache = new Dictionary<BuiltInCategory, ElementId>();
		BundledTagLoad bundledTag = new BundledTagLoad();
		Dictionary<string, int> taggedByCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, int> skipReasons = new Dictionary<string, int>(StringComparer.Ordinal);
		// placed feeds the empty-text check at the end; tagPairs feeds the tag-to-host id report
		// and also holds spatial tags.
		List<(IndependentTag Tag, string Category, long Host)> placed = new List<(IndependentTag Tag, string Category, long Host)>();
		List<(long, long)> tagPairs = new List<(long, long)>();
		int tagged = 0;
		int offsetted = 0;
		double leaderTotal = 0.0;
		double leaderMax = 0.0;
		int leaderCount = 0;
		int perpToWall = 0;
		int screenSlanted = 0;
		double worstWallDev = 0.0;
		int elbowOrtho = 0;
		int elbowOvershoot = 0;
		double worstElbowDev = 0.0;
		// Elements whose tags go through LabelPlacer in a scaled view; they are created only after
		// every request is known.
		List<Batchable> batch = new List<Batchable>();
		foreach (ElementId id in ids)
		{
			Element element = doc.GetElement(id);
			// A missing element needs no continue, because the rest of the loop body sits in the
			// else branch.
			if (element == null)
			{
				TagService.Bump(skipReasons, "missing");
			}
			else
			{
				if (alreadyTagged.Contains(id.Value))
				{
					TagService.Bump(skipReasons, "already_tagged");
					continue;
				}
				string catName = element.Category?.Name ?? "(uncategorized)";
				if (element is SpatialElement spatial)
				{
					// Spatial tags go at the element's location point straight away, with no
					// collision placement. They are not added to placed, so the empty-text check
					// skips them.
					if (TagService.TryTagSpatial(doc, view, spatial, out Element? spatialTag, out string reason) && spatialTag != null)
					{
						tagPairs.Add((spatialTag.Id.Value, element.Id.Value));
						tagged++;
						TagService.Bump(taggedByCategory, catName);
					}
					else
					{
						TagService.Bump(skipReasons, reason);
					}
					continue;
				}
				ElementId? tagTypeId = forcedType ?? TagService.ResolveTagType(doc, element, typeCache, bundledTag);
				if (tagTypeId is null)
				{
					TagService.Bump(skipReasons, "no_tag_family_loaded");
					continue;
				}
				// TagPoint is the midpoint for curve-located elements and the location point or
				// bounding-box centre for the others.
				XYZ? point = TagService.TagPoint(element, view);
				if (point == null)
				{
					TagService.Bump(skipReasons, "no_location");
					continue;
				}
				if (!scaled)
				{
					try
					{
						// The direct path uses the element point as the head and addLeader exactly
						// as the caller passed it.
						IndependentTag directTag = IndependentTag.Create(doc, tagTypeId, view.Id, new Reference(element), addLeader, orientation, point);
						placed.Add((directTag, catName, element.Id.Value));
						tagPairs.Add((directTag.Id.Value, element.Id.Value));
						tagged++;
						TagService.Bump(taggedByCategory, catName);
						continue;
					}
					catch (Autodesk.Revit.Exceptions.ApplicationException)
					{
						TagService.Bump(skipReasons, "untaggable");
						continue;
					}
				}
				// Projects the model point onto the view axes, giving the 2D coordinates
				// LabelPlacer works in.
				double pointU = point.DotProduct(right);
				double pointV = point.DotProduct(up);
				(double dirU, double dirV) = TagService.ElementDirUV(element, right, up);
				// The squared-length threshold of 1E-12 means a projected length above 1E-6 ft; a
				// wall seen end-on in a section falls below it.
				bool hasDirection = dirU * dirU + dirV * dirV > 1E-12;
				// Half the projected length; for a 20 ft wall lying along the view's right axis
				// the direction is (20,0) and this is 10 ft.
				double anchorKeepFt = Math.Sqrt(dirU * dirU + dirV * dirV) * 0.5;
				// In auto mode only elements with a usable projected direction are offset;
				// point-based elements stay on the element.
				bool wantOffset = placementMode switch
				{
					"offset" => true, 
					"on_element" => false, 
					_ => hasDirection, 
				};
				// Offset mode needs a plan view, because the wall obstacles are built only there.
				// Elsewhere even "offset" falls back to OnElement, and a note is added to the
				// result.
				LabelPlacer.Mode mode = ((wantOffset && isPlan) ? LabelPlacer.Mode.Offset : LabelPlacer.Mode.OnElement);
				LabelPlacer.Request request = new LabelPlacer.Request(pointU, pointV, dirU, dirV, anchorKeepFt, halfW, halfH, mode, sideSign, offset);
				// The model tag point is stored as WallMid and later turned back into model space
				// by adding view-axis offsets to it.
				batch.Add(new Batchable(element, tagTypeId, point, pointU, pointV, dirU, dirV, request, catName));
			}
		}
		// The footprint is the rectangle in view coordinates holding each item's point plus 0, 0.5
		// and 1 times its direction vector. A point-based item adds only its point.
		LabelPlacer.Footprint? footprint = null;
		if (batch.Count > 0)
		{
			double minU = double.MaxValue;
			double maxU = double.MinValue;
			double minV = double.MaxValue;
			double maxV = double.MinValue;
			foreach (Batchable item in batch)
			{
				foreach (double fraction in TagService.EndFractions)
				{
					double u = item.Iu + item.DirU * fraction;
					double v = item.Iv + item.DirV * fraction;
					if (u < minU)
					{
						minU = u;
					}
					if (u > maxU)
					{
						maxU = u;
					}
					if (v < minV)
					{
						minV = v;
					}
					if (v > maxV)
					{
						maxV = v;
					}
				}
			}
			footprint = new LabelPlacer.Footprint(minU, maxU, minV, maxV);
		}
		// A half size of -1 marks an item whose probe group was not measured; such items get the
		// average afterwards.
		double[] boxHalfW = new double[batch.Count];
		double[] boxHalfH = new double[batch.Count];
		for (int index = 0; index < batch.Count; index++)
		{
			boxHalfW[index] = -1.0;
			boxHalfH[index] = -1.0;
		}
		double maxHalfH = 0.0;
		int groupsTotal = 0;
		int groupsProbed = 0;
		if (batch.Count > 0)
		{
			// Items sharing a tag type and an element type are assumed to give tags of the same
			// size, so each group is measured with a single probe.
			Dictionary<(long, long), List<int>> groups = new Dictionary<(long, long), List<int>>();
			for (int index = 0; index < batch.Count; index++)
			{
				(long, long) key = (batch[index].TagTypeId.Value, batch[index].E.GetTypeId().Value);
				if (!groups.TryGetValue(key, out List<int>? members))
				{
					members = new List<int>();
					groups[key] = members;
				}
				members.Add(index);
			}
			groupsTotal = groups.Count;
			List<(IndependentTag Probe, List<int> Members)> probes = new List<(IndependentTag Probe, List<int> Members)>(groups.Count);
			foreach (List<int> members in groups.Values)
			{
				try
				{
					Batchable first = batch[members[0]];
					// The probe has no leader and sits at the first member's point. If creating it
					// throws, the group stays unmeasured.
					IndependentTag probe = IndependentTag.Create(doc, first.TagTypeId, view.Id, new Reference(first.E), false, orientation, first.WallMid);
					probes.Add((probe, members));
				}
				catch
				{
				}
			}
			// The regeneration makes the probes' view bounding boxes valid before they are read.
			using (Regen.Time("TagService"))
			{
				doc.Regenerate();
			}
			double sumHalfW = 0.0;
			double sumHalfH = 0.0;
			int measured = 0;
			foreach (var (probe, members) in probes)
			{
				try
				{
					BoundingBoxXYZ bbox = probe.get_BoundingBox(view);
					if (bbox != null)
					{
						XYZ size = bbox.Max - bbox.Min;
						// Projects the box size onto the view axes to get half extents. With right
						// = (1,0,0), up = (0,1,0) and a size of (4,2,0), w = 2 and h = 1.
						double w = (Math.Abs(right.X) * size.X + Math.Abs(right.Y) * size.Y + Math.Abs(right.Z) * size.Z) / 2.0;
						double h = (Math.Abs(up.X) * size.X + Math.Abs(up.Y) * size.Y + Math.Abs(up.Z) * size.Z) / 2.0;
						foreach (int member in members)
						{
							boxHalfW[member] = w;
							boxHalfH[member] = h;
						}
						sumHalfW += w;
						sumHalfH += h;
						measured++;
						groupsProbed++;
					}
				}
				catch
				{
				}
			}
			// Probes are deleted, and the document regenerated, before the real tags are created,
			// so they never collide with them or stay in the model.
			foreach (var (probe, _) in probes)
			{
				try
				{
					doc.Delete(probe.Id);
				}
				catch
				{
				}
			}
			using (Regen.Time("TagService"))
			{
				doc.Regenerate();
			}
			// Unmeasured groups take the mean of the measured halves. If nothing was measured they
			// take the scaled estimate; in an unscaled view that estimate is 0.
			double avgHalfW = ((measured > 0) ? (sumHalfW / measured) : halfW);
			double avgHalfH = ((measured > 0) ? (sumHalfH / measured) : halfH);
			for (int index = 0; index < batch.Count; index++)
			{
				if (boxHalfW[index] < 0.0)
				{
					boxHalfW[index] = avgHalfW;
					boxHalfH[index] = avgHalfH;
				}
				maxHalfH = Math.Max(maxHalfH, boxHalfH[index]);
			}
		}
		// The placer and the collision counts below use a fixed clearance of 0.5 ft, and this
		// value is also the one reported.
		clearance = 0.5;
		List<LabelPlacer.Request> requests = new List<LabelPlacer.Request>(batch.Count);
		for (int index = 0; index < batch.Count; index++)
		{
			// Replaces the estimated size in each request with the measured or averaged size for
			// that item.
			LabelPlacer.Request sized = batch[index].Req with { TagHalfW = boxHalfW[index], TagHalfH = boxHalfH[index] };
			requests.Add(sized);
		}
		// Results are read by index below, so they are taken to follow the order of requests and
		// of the element-id list passed alongside them.
		List<LabelPlacer.Result> results = ((batch.Count > 0) ? LabelPlacer.PlaceAll(requests, field, clearance, batch.ConvertAll((Batchable b) => b.E.Id.Value), footprint) : new List<LabelPlacer.Result>());
		int onForeignWall = 0;
		int onOwnWall = 0;
		// These counts are diagnostics only and do not change where a tag goes. A box counts as
		// foreign when Collides with the host id as owner reports a hit; otherwise it is tested
		// again with owner 0.
		for (int index = 0; index < batch.Count; index++)
		{
			LabelPlacer.Result res = results[index];
			Shape box = Shape.Obb(new V2(res.U, res.V), new V2(1.0, 0.0), boxHalfW[index], boxHalfH[index]);
			long hostId = batch[index].E.Id.Value;
			if (field.Collides(in box, clearance, hostId))
			{
				onForeignWall++;
			}
			else if (field.Collides(in box, clearance, 0L))
			{
				onOwnWall++;
			}
		}
		List<(IndependentTag Tag, XYZ Anchor, XYZ Dir, XYZ Head)> leadered = new List<(IndependentTag Tag, XYZ Anchor, XYZ Dir, XYZ Head)>();
		List<(IndependentTag Tag, V2 Planned, double HalfW, double HalfH)> heads = new List<(IndependentTag Tag, V2 Planned, double HalfW, double HalfH)>();
		for (int index = 0; index < batch.Count; index++)
		{
			Batchable item = batch[index];
			LabelPlacer.Result res = results[index];
			// Turns the placer's 2D result back into model space. With Iu = 10 and res.U = 12 the
			// head lands 2 ft along the view's right direction from the element point, at the
			// point's own depth.
			XYZ headPoint = item.WallMid + right * (res.U - item.Iu) + up * (res.V - item.Iv);
			XYZ anchor = item.WallMid + right * (res.AnchorU - item.Iu) + up * (res.AnchorV - item.Iv);
			// A leader is drawn when the caller asked for one or when the placer chose one.
			bool withLeader = addLeader || res.Leader;
			XYZ dir = XYZ.Zero;
			if (res.Leader)
			{
				leaderTotal += res.LeaderLen;
				leaderMax = Math.Max(leaderMax, res.LeaderLen);
				leaderCount++;
				offsetted++;
				// A unit vector along the element in the view plane, used later to place elbows.
				// It stays zero when the element has no usable direction.
				XYZ along = right * item.DirU + up * item.DirV;
				double length = along.GetLength();
				if (length > 1E-09)
				{
					dir = along / length;
				}
			}
			try
			{
				IndependentTag tag = IndependentTag.Create(doc, item.TagTypeId, view.Id, new Reference(item.E), withLeader, orientation, headPoint);
				if (res.Leader)
				{
					leadered.Add((tag, anchor, dir, headPoint));
				}
				heads.Add((tag, new V2(res.U, res.V), boxHalfW[index], boxHalfH[index]));
				placed.Add((tag, item.CatName, item.E.Id.Value));
				tagPairs.Add((tag.Id.Value, item.E.Id.Value));
				tagged++;
				TagService.Bump(taggedByCategory, item.CatName);
			}
			catch (Autodesk.Revit.Exceptions.ApplicationException)
			{
				TagService.Bump(skipReasons, "untaggable");
			}
		}
		int leaderEndsPinned = 0;
		int elbowWanted = 0;
		int elbowSet = 0;
		int elbowVerified = 0;
		string? leaderError = null;
		// Leader work runs in three passes split by regenerations: pin each leader end to the
		// planned anchor, add an elbow, then measure the resulting geometry.
		if (leadered.Count > 0)
		{
			using (Regen.Time("TagService"))
			{
				doc.Regenerate();
			}
			foreach (var (tag, anchor, _, headPoint) in leadered)
			{
				try
				{
					// SetLeaderEnd needs a Free leader end condition, so it is switched first; the
					// head is then reassigned to the planned point.
					tag.LeaderEndCondition = LeaderEndCondition.Free;
					tag.TagHeadPosition = headPoint;
					IList<Reference> refs = tag.GetTaggedReferences();
					if (refs.Count == 0)
					{
						continue;
					}
					tag.SetLeaderEnd(refs[0], anchor);
					leaderEndsPinned++;
				}
				catch (Exception ex)
				{
					// Only the first leader exception is kept for the report; later ones are
					// dropped silently.
					if (leaderError == null)
					{
						leaderError = ex.GetType().Name + ": " + ex.Message;
					}
				}
			}
			using (Regen.Time("TagService"))
			{
				doc.Regenerate();
			}
			foreach (var (tag, anchor, dir, _) in leadered)
			{
				if (dir.IsZeroLength())
				{
					continue;
				}
				try
				{
					IList<Reference> refs = tag.GetTaggedReferences();
					if (refs.Count == 0)
					{
						continue;
					}
					Reference pinned = refs[0];
					XYZ toHead = tag.TagHeadPosition - anchor;
					// The part of the anchor-to-head vector that runs along the element.
					double along = dir.DotProduct(toHead);
					if (Math.Abs(along) > 0.1)
					{
						// Removing that part puts the elbow straight off the element from the
						// anchor. With dir (1,0,0), anchor at the origin and head at (3,2,0),
						// along = 3 and the elbow is (0,2,0). The first leg leaves the element at
						// right angles, and the second runs parallel to it up to the head.
						XYZ elbow = anchor + (toHead - dir * along);
						elbowWanted++;
						tag.SetLeaderElbow(pinned, elbow);
						elbowSet++;
						try
						{
							XYZ actualElbow = tag.GetLeaderElbow(pinned);
							// The elbow counts as verified only if Revit reports it within 0.05 ft
							// of the point requested.
							if (actualElbow != null && actualElbow.DistanceTo(elbow) < 0.05)
							{
								elbowVerified++;
							}
						}
						catch
						{
						}
					}
				}
				catch (Exception ex)
				{
					if (leaderError == null)
					{
						leaderError = ex.GetType().Name + ": " + ex.Message;
					}
				}
			}
			using (Regen.Time("TagService"))
			{
				doc.Regenerate();
			}
			foreach (var (tag, _, dir, _) in leadered)
			{
				if (dir.IsZeroLength())
				{
					continue;
				}
				try
				{
					IList<Reference> refs = tag.GetTaggedReferences();
					if (refs.Count == 0)
					{
						continue;
					}
					Reference reference = refs[0];
					XYZ leaderEnd = tag.GetLeaderEnd(reference);
					XYZ head = tag.TagHeadPosition;
					// Applies the same 0.1 ft rule as the elbow pass to decide whether an elbow
					// should exist before reading it.
					bool hasElbow = Math.Abs(dir.DotProduct(head - leaderEnd)) > 0.1;
					XYZ? elbow = null;
					if (hasElbow)
					{
						try
						{
							elbow = tag.GetLeaderElbow(reference);
						}
						catch
						{
							elbow = null;
						}
					}
					// The first leg runs from the leader end to the elbow, or straight to the head
					// when there is no elbow.
					XYZ firstLeg = (elbow ?? head) - leaderEnd;
					double legLength = firstLeg.GetLength();
					if (legLength > 1E-06)
					{
						XYZ legDir = firstLeg / legLength;
						// The deviation from perpendicular to the element: a leg at right angles
						// has a dot product of 0, an angle of 90° and a deviation of 0. The Min
						// clamp keeps rounding from pushing the dot product past 1.
						double wallDev = Math.Abs(90.0 - Math.Acos(Math.Min(1.0, Math.Abs(legDir.DotProduct(dir)))) * 180.0 / Math.PI);
						worstWallDev = Math.Max(worstWallDev, wallDev);
						if (wallDev <= 5.0)
						{
							perpToWall++;
						}
						double onRight = Math.Abs(legDir.DotProduct(right));
						double onUp = Math.Abs(legDir.DotProduct(up));
						// The angle of the leg away from the nearest view axis; a leg more than
						// 12° off both axes counts as slanted.
						if (Math.Atan2(Math.Min(onRight, onUp), Math.Max(onRight, onUp)) * 180.0 / Math.PI > 12.0)
						{
							screenSlanted++;
						}
					}
					if (elbow != null)
					{
						XYZ toHead = head - elbow;
						XYZ toEnd = leaderEnd - elbow;
						if (toHead.GetLength() > 1E-06 && toEnd.GetLength() > 1E-06)
						{
							// The angle between the two legs at the elbow. Within 8° of 90 counts
							// as orthogonal and below 82 counts as overshoot; angles above 98 land
							// in neither count.
							double elbowAngle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, toHead.Normalize().DotProduct(toEnd.Normalize())))) * 180.0 / Math.PI;
							worstElbowDev = Math.Max(worstElbowDev, Math.Abs(90.0 - elbowAngle));
							if (Math.Abs(90.0 - elbowAngle) <= 8.0)
							{
								elbowOrtho++;
							}
							else if (elbowAngle < 82.0)
							{
								elbowOvershoot++;
							}
						}
					}
				}
				catch
				{
				}
			}
		}
		int tagOverlaps = 0;
		int tagsShifted = 0;
		double headShiftMax = 0.0;
		double headShiftSum = 0.0;
		// After a regeneration the actual heads are read back, because Revit may move a head away
		// from the planned point.
		if (heads.Count > 0)
		{
			using (Regen.Time("TagService"))
			{
				doc.Regenerate();
			}
			List<Shape> boxes = new List<Shape>(heads.Count);
			foreach (var (tag, planned, w, h) in heads)
			{
				try
				{
					XYZ head = tag.TagHeadPosition;
					V2 actual = new V2(head.DotProduct(right), head.DotProduct(up));
					boxes.Add(Shape.Obb(actual, new V2(1.0, 0.0), w, h));
					// A head that moved more than 0.1 ft from its planned point counts as shifted.
					double shift = (actual - planned).Len;
					headShiftMax = Math.Max(headShiftMax, shift);
					headShiftSum += shift;
					if (shift > 0.1)
					{
						tagsShifted++;
					}
				}
				catch
				{
					// If the head cannot be read, the planned box stands in so that the overlap
					// count still covers this tag.
					boxes.Add(Shape.Obb(planned, new V2(1.0, 0.0), w, h));
				}
			}
			// A pairwise check over all placed heads; the cheap bounding-box test runs before the
			// exact overlap test.
			for (int first = 0; first < boxes.Count; first++)
			{
				for (int second = first + 1; second < boxes.Count; second++)
				{
					Shape firstBox = boxes[first];
					Aabb firstBounds = firstBox.Bounds();
					Shape secondBox = boxes[second];
					Aabb secondBounds = secondBox.Bounds();
					if (firstBounds.Overlaps(in secondBounds) && Collision2D.Overlap(in firstBox, in secondBox))
					{
						tagOverlaps++;
					}
				}
			}
		}
		Dictionary<string, int> emptyByCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		List<long> sampleEmpty = new List<long>();
		int emptyTags = 0;
		// Only IndependentTags are checked; a tag whose text cannot be read is left out of every
		// count. At most 25 sample host ids are kept.
		if (placed.Count > 0)
		{
			using (Regen.Time("TagService"))
			{
				doc.Regenerate();
			}
			foreach (var (tag, category, host) in placed)
			{
				string tagText;
				try
				{
					tagText = tag.TagText;
				}
				catch
				{
					continue;
				}
				if (string.IsNullOrWhiteSpace(tagText))
				{
					emptyTags++;
					emptyByCategory[category] = emptyByCategory.GetValueOrDefault(category) + 1;
					if (sampleEmpty.Count < 25)
					{
						sampleEmpty.Add(host);
					}
				}
			}
		}
		// skipped is ids.Count minus tagged, so it covers every skip reason, including missing
		// elements.
		Dictionary<string, object?> result = new Dictionary<string, object?>
		{
			["changed"] = tagged,
			["tagged"] = tagged,
			["skipped"] = ids.Count - tagged,
			["taggedByCategory"] = taggedByCategory,
			["skipReasons"] = skipReasons,
			["emptyTags"] = emptyTags,
			["emptyByCategory"] = emptyByCategory,
			["sampleEmptyElementIds"] = sampleEmpty,
			["view"] = view.Name,
			["placement"] = placementMode
		};
		TagIdsReport.AddTo(result, tagPairs);
		// Added is set only when the bundled family was newly loaded during this call.
		string? loaded = bundledTag.Added;
		if (loaded != null)
		{
			result["loadedFamilies"] = new List<string> { loaded };
		}
		if (emptyTags > 0)
		{
			result["emptyTagsNote"] = $"{emptyTags} of {tagged} placed tag(s) render an EMPTY box — the tag's displayed parameter is " + "unpopulated on those elements, so the tags are worthless. Populate the parameter, or tag by a family that shows a populated one (see the revit-tagging skill).";
		}
		if (scaled)
		{
			result["offsetted"] = offsetted;
			result["maxLeaderFt"] = Math.Round(leaderMax, 2);
			result["avgLeaderFt"] = ((leaderCount > 0) ? Math.Round(leaderTotal / leaderCount, 2) : 0.0);
			result["leaderEndsPinned"] = leaderEndsPinned;
			result["elbowWanted"] = elbowWanted;
			result["elbowSet"] = elbowSet;
			result["elbowVerified"] = elbowVerified;
			if (leaderError != null)
			{
				result["leaderError"] = leaderError;
			}
			result["perpToWall"] = perpToWall;
			result["leaderCount"] = leaderCount;
			result["screenSlanted"] = screenSlanted;
			result["worstWallDevDeg"] = Math.Round(worstWallDev, 1);
			result["elbowOrtho"] = elbowOrtho;
			result["elbowOvershoot"] = elbowOvershoot;
			result["worstElbowDevDeg"] = Math.Round(worstElbowDev, 1);
			result["viewScale"] = view.Scale;
			result["offsetFt"] = Math.Round(offset, 2);
			result["onForeignWall"] = onForeignWall;
			result["onOwnWall"] = onOwnWall;
			result["actualTagOverlaps"] = tagOverlaps;
			result["tagsShifted"] = tagsShifted;
			result["headShiftMaxFt"] = Math.Round(headShiftMax, 2);
			result["headShiftAvgFt"] = ((heads.Count > 0) ? Math.Round(headShiftSum / heads.Count, 2) : 0.0);
			// minW starts at MaxValue, so its reported value falls back to 0 when the batch is
			// empty.
			double minW = double.MaxValue;
			double maxW = 0.0;
			for (int index = 0; index < batch.Count; index++)
			{
				minW = Math.Min(minW, boxHalfW[index]);
				maxW = Math.Max(maxW, boxHalfW[index]);
			}
			result["boxHalfWMin"] = ((batch.Count > 0) ? Math.Round(minW, 2) : 0.0);
			result["boxHalfWMax"] = Math.Round(maxW, 2);
			result["boxHalfH"] = Math.Round(maxHalfH, 2);
			result["groupsTotal"] = groupsTotal;
			result["groupsProbed"] = groupsProbed;
			result["clearanceFt"] = Math.Round(clearance, 2);
		}
		// Offset placement needs both a positive scale and a plan view; the note flags any case
		// where a requested offset could not be used.
		if (placementMode == "offset" && !(scaled && isPlan))
		{
			result["placementNote"] = "Offset placement needs a scaled PLAN view (its wall-obstacle model is plan-only) — tags placed on their element point in this view.";
		}
		if (view is View3D)
		{
			result["note"] = "3D views host few tags — a plan / section / elevation view tags far more.";
		}
		return result;
	}

	/// <summary>
	/// Returns 0 when reading Scale throws; callers treat any value that is not positive as
	/// unscaled.
	/// </summary>
	private static int SafeScale(RevitView view)
	{
		try
		{
			return view.Scale;
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	/// Case-insensitive and trimmed: -1 for left, 1 for right, and 0 for anything else, including
	/// null.
	/// </summary>
	private static int ParseSide(string? side)
	{
		return (side ?? "").Trim().ToLowerInvariant() switch
		{
			"left" => -1, 
			"right" => 1, 
			_ => 0, 
		};
	}

	/// <summary>
	/// Accepts a few spellings of on-element placement; anything unrecognised, including null,
	/// becomes "auto".
	/// </summary>
	private static string ParsePlacement(string? placement)
	{
		return (placement ?? "").Trim().ToLowerInvariant() switch
		{
			"offset" => "offset", 
			"on_element" => "on_element", 
			"on-element" => "on_element", 
			"on" => "on_element", 
			_ => "auto", 
		};
	}

	/// <summary>
	/// Gives the start-to-end vector of the location curve projected onto the view axes. For a
	/// curved wall this is the chord, not the tangent.
	/// </summary>
	private static (double, double) ElementDirUV(Element e, XYZ right, XYZ up)
	{
		if (e.Location is LocationCurve locationCurve)
		{
			Curve curve = locationCurve.Curve;
			if (curve != null)
			{
				XYZ val = curve.GetEndPoint(1) - curve.GetEndPoint(0);
				return (val.DotProduct(right), val.DotProduct(up));
			}
		}
		return (0.0, 0.0);
	}

	/// <summary>
	/// Each wall enters the field as tessellated body boxes, and each obstacle-category element as
	/// its view bounding box. Every shape is registered under its element's id.
	/// </summary>
	private static void BuildObstacles(Document doc, RevitView view, XYZ right, XYZ up, CollisionField field)
	{
		foreach (Wall wall in new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType()
			.OfType<Wall>())
		{
			if (!(wall.Location is LocationCurve locationCurve))
			{
				continue;
			}
			Curve curve = locationCurve.Curve;
			if (curve != null)
			{
				TagService.AddWallBody(wall, curve, right, up, field);
			}
		}
		foreach (BuiltInCategory category in TagService.ObstacleCategories)
		{
			foreach (Element element in new FilteredElementCollector(doc, view.Id).OfCategory(category).WhereElementIsNotElementType())
			{
				Shape? obb = TagService.BBoxObb(element, view, right, up);
				if (obb.HasValue)
				{
					Shape shape = obb.Value;
					field.Add(in shape, element.Id.Value);
				}
			}
		}
	}

	/// <summary>
	/// Adds one oriented box per tessellated segment: half the segment length along it and half the
	/// wall thickness across it. A straight wall gives two points and so one box; segments that
	/// project to nearly zero length are skipped.
	/// </summary>
	private static void AddWallBody(Wall wall, Curve crv, XYZ right, XYZ up, CollisionField field)
	{
		double halfThickness;
		try
		{
			// The width is floored at 0.001 ft; if reading Width throws, a half thickness of 0.25
			// ft is used.
			halfThickness = Math.Max(wall.Width, 0.001) * 0.5;
		}
		catch
		{
			halfThickness = 0.25;
		}
		long wallId = wall.Id.Value;
		IList<XYZ> points = crv.Tessellate();
		for (int i = 0; i + 1 < points.Count; i++)
		{
			XYZ start = points[i];
			XYZ end = points[i + 1];
			double startU = start.DotProduct(right);
			double startV = start.DotProduct(up);
			double endU = end.DotProduct(right);
			double endV = end.DotProduct(up);
			double du = endU - startU;
			double dv = endV - startV;
			if (!(du * du + dv * dv < 1E-12))
			{
				Shape segment = Shape.Obb(new V2((startU + endU) * 0.5, (startV + endV) * 0.5), new V2(du, dv), Math.Sqrt(du * du + dv * dv) * 0.5, halfThickness);
				field.Add(in segment, wallId);
			}
		}
	}

	/// <summary>
	/// Projects the bottom four corners of the view bounding box onto the view axes and returns an
	/// axis-aligned box in view coordinates. It returns null when the box is missing or has almost
	/// no width or height.
	/// </summary>
	private static Shape? BBoxObb(Element e, RevitView view, XYZ right, XYZ up)
	{
		BoundingBoxXYZ boundingBoxXYZ = e.get_BoundingBox(view);
		if (boundingBoxXYZ == null)
		{
			return null;
		}
		XYZ min = boundingBoxXYZ.Min;
		XYZ max = boundingBoxXYZ.Max;
		XYZ[] corners = new XYZ[4]
		{
			new XYZ(min.X, min.Y, min.Z),
			new XYZ(max.X, min.Y, min.Z),
			new XYZ(max.X, max.Y, min.Z),
			new XYZ(min.X, max.Y, min.Z)
		};
		double minU = double.MaxValue;
		double minV = double.MaxValue;
		double maxU = double.MinValue;
		double maxV = double.MinValue;
		foreach (XYZ corner in corners)
		{
			double u = corner.DotProduct(right);
			double v = corner.DotProduct(up);
			minU = Math.Min(minU, u);
			maxU = Math.Max(maxU, u);
			minV = Math.Min(minV, v);
			maxV = Math.Max(maxV, v);
		}
		double halfU = (maxU - minU) * 0.5;
		double halfV = (maxV - minV) * 0.5;
		if (halfU < 1E-09 || halfV < 1E-09)
		{
			return null;
		}
		return Shape.Obb(new V2((minU + maxU) * 0.5, (minV + maxV) * 0.5), new V2(1.0, 0.0), halfU, halfV);
	}

	/// <summary>
	/// The tag goes at the element's location point, using only its X and Y. Area tags also need a
	/// plan view. reason gets a short code that the caller counts under skipReasons.
	/// </summary>
	private static bool TryTagSpatial(Document doc, RevitView view, SpatialElement se, out Element? tag, out string reason)
	{
		reason = "";
		tag = null;
		if (!(se.Location is LocationPoint locationPoint))
		{
			reason = "no_location";
			return false;
		}
		UV insertPoint = new UV(locationPoint.Point.X, locationPoint.Point.Y);
		try
		{
			if (se is Room room)
			{
				tag = doc.Create.NewRoomTag(new LinkElementId(room.Id), insertPoint, view.Id);
			}
			else if (se is Space space)
			{
				tag = doc.Create.NewSpaceTag(space, insertPoint, view);
			}
			else
			{
				if (!(se is Area area))
				{
					reason = "unsupported_spatial";
					return false;
				}
				if (!(view is ViewPlan plan))
				{
					reason = "area_needs_area_plan";
					return false;
				}
				tag = doc.Create.NewAreaTag(plan, area, insertPoint);
			}
			if (tag == null)
			{
				reason = "untaggable";
				return false;
			}
			return true;
		}
		catch (Autodesk.Revit.Exceptions.ApplicationException)
		{
			reason = "untaggable";
			return false;
		}
	}

	/// <summary>
	/// Tries the category's own tag type, then a preferred multi-category tag, then one load of the
	/// bundled family. The result is cached per category even when it is null, so a category with
	/// no tag is not looked up again.
	/// </summary>
	private static ElementId? ResolveTagType(Document doc, Element e, Dictionary<BuiltInCategory, ElementId> cache, BundledTagLoad bundled)
	{
		if (e.Category == null)
		{
			return null;
		}
		BuiltInCategory category = (BuiltInCategory)e.Category.Id.Value;
		if (cache.TryGetValue(category, out ElementId? cached))
		{
			return cached;
		}
		ElementId? tagTypeId = (TagService.TagCategoryOf.TryGetValue(category, out BuiltInCategory tagCat) ? TagService.FirstLoadedTag(doc, tagCat) : null);
		if (tagTypeId is null)
		{
			tagTypeId = TagService.PreferredMultiCategoryTag(doc);
		}
		if (tagTypeId is null)
		{
			tagTypeId = bundled.Load(doc);
		}
		if (tagTypeId is not null)
		{
			// The resolved symbol is activated before its first use, since an inactive symbol
			// cannot be placed.
			TagService.ActivateAndRegen(doc, tagTypeId);
		}
		cache[category] = tagTypeId!;
		return tagTypeId;
	}

	private static ElementId? PreferredMultiCategoryTag(Document doc)
	{
		List<FamilySymbol> candidates = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_MultiCategoryTags).Cast<FamilySymbol>().ToList();
		// PickMultiCategoryTag returns an index into the family-name list; a negative value means
		// none is suitable.
		int num = BundledFamilies.PickMultiCategoryTag(candidates.ConvertAll((FamilySymbol s) => s.FamilyName));
		if (num < 0)
		{
			return null;
		}
		return candidates[num].Id;
	}

	private static ElementId? FirstLoadedTag(Document doc, BuiltInCategory tagCat)
	{
		// Returns whichever symbol the collector yields first; no order is imposed.
		return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(tagCat).Cast<FamilySymbol>().FirstOrDefault()?.Id;
	}

	private static ElementId? FindTagByName(Document doc, string name)
	{
		// Matches the type name, not the family name, across annotation categories only, and
		// returns the first match.
		return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault(delegate(FamilySymbol s)
		{
			Category category = s.Category;
			return category != null && category.CategoryType == CategoryType.Annotation && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase);
		})?.Id;
	}

	private static void ActivateAndRegen(Document doc, ElementId symbolId)
	{
		// The document is regenerated only when the symbol actually had to be activated.
		if (doc.GetElement(symbolId) is FamilySymbol { IsActive: false } familySymbol)
		{
			familySymbol.Activate();
			using (Regen.Time("TagService"))
			{
				doc.Regenerate();
			}
		}
	}

	private static HashSet<long> TaggedInView(Document doc, RevitView view)
	{
		HashSet<long> taggedIds = new HashSet<long>();
		// Collects tags from the whole document and filters them by owner view, then records both
		// local element ids and reference element ids.
		foreach (IndependentTag tag in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
		{
			if (tag.OwnerViewId != view.Id)
			{
				continue;
			}
			foreach (ElementId taggedLocalElementId in tag.GetTaggedLocalElementIds())
			{
				if (taggedLocalElementId != ElementId.InvalidElementId)
				{
					taggedIds.Add(taggedLocalElementId.Value);
				}
			}
			try
			{
				foreach (Reference taggedReference in tag.GetTaggedReferences())
				{
					ElementId? elementId = taggedReference?.ElementId;
					if (elementId != null && elementId != ElementId.InvalidElementId)
					{
						taggedIds.Add(elementId.Value);
					}
				}
			}
			catch
			{
			}
		}
		// Room, space and area tags are stored separately, so their hosts are collected here from
		// each tag's own property.
		foreach (SpatialElementTag spatialTag in new FilteredElementCollector(doc).OfClass(typeof(SpatialElementTag)).Cast<SpatialElementTag>())
		{
			if (spatialTag.OwnerViewId != view.Id)
			{
				continue;
			}
			if (spatialTag is RoomTag roomTag)
			{
				Room room = roomTag.Room;
				if (room != null)
				{
					taggedIds.Add(room.Id.Value);
				}
			}
			else if (spatialTag is SpaceTag spaceTag)
			{
				Space space = spaceTag.Space;
				if (space != null)
				{
					taggedIds.Add(space.Id.Value);
				}
			}
			else if (spatialTag is AreaTag areaTag)
			{
				Area area = areaTag.Area;
				if (area != null)
				{
					taggedIds.Add(area.Id.Value);
				}
			}
		}
		return taggedIds;
	}

	/// <summary>
	/// Uses the location point, else the curve midpoint at normalised parameter 0.5, else the
	/// centre of the view bounding box or the model bounding box. It returns null when none of
	/// these exist.
	/// </summary>
	private static XYZ? TagPoint(Element e, RevitView view)
	{
		if (e.Location is LocationPoint locationPoint)
		{
			return locationPoint.Point;
		}
		if (e.Location is LocationCurve locationCurve)
		{
			// Evaluate(0.5, true) takes the normalised midpoint of the location curve.
			return locationCurve.Curve.Evaluate(0.5, true);
		}
		BoundingBoxXYZ boundingBoxXYZ = e.get_BoundingBox(view) ?? e.get_BoundingBox((RevitView?)null);
		if (boundingBoxXYZ != null)
		{
			return (boundingBoxXYZ.Min + boundingBoxXYZ.Max) * 0.5;
		}
		return null;
	}

	private static void Bump(Dictionary<string, int> d, string key)
	{
		d[key] = (d.TryGetValue(key, out var value) ? value : 0) + 1;
	}

	/// <summary>
	/// One element waiting for coordinated placement. WallMid is its model tag point, Iu and Iv are
	/// that point in view coordinates, and DirU and DirV are its projected direction vector.
	/// </summary>
	private readonly struct Batchable
	{
		public readonly Element E;

		public readonly ElementId TagTypeId;

		public readonly XYZ WallMid;

		public readonly double Iu;

		public readonly double Iv;

		public readonly double DirU;

		public readonly double DirV;

		public readonly LabelPlacer.Request Req;

		public readonly string CatName;

		public Batchable(Element e, ElementId tagTypeId, XYZ wallMid, double iu, double iv, double dirU, double dirV, LabelPlacer.Request req, string catName)
		{
			E = e;
			TagTypeId = tagTypeId;
			WallMid = wallMid;
			Iu = iu;
			Iv = iv;
			DirU = dirU;
			DirV = dirV;
			Req = req;
			CatName = catName;
		}
	}

	/// <summary>
	/// Loads the bundled multi-category tag at most once per ApplyTag call. Later calls to Load
	/// return null, even after a successful first load, so the category cache is what keeps the
	/// loaded type in use.
	/// </summary>
	private sealed class BundledTagLoad
	{
		private bool _tried;

		public string? Added { get; private set; }

		public ElementId? Load(Document doc)
		{
			if (_tried)
			{
				return null;
			}
			_tried = true;
			if (FamilyEnsurer.EnsureLoadedInOpenTransaction(doc, BundledFamilies.TagMultiCategory, out bool added) == null)
			{
				return null;
			}
			if (added)
			{
				// Added is set only when the family was newly added, not when it was already
				// present.
				Added = BundledFamilies.TagMultiCategory.FamilyName;
			}
			return TagService.PreferredMultiCategoryTag(doc);
		}
	}
}
