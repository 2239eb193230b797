// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An assembly of elements, named after its naming category ("&lt;Category&gt; Assembly N").</summary>
    public class AssemblyInstance : Element
    {
        internal AssemblyInstance() { }

        internal ICollection<ElementId> MemberIds { get; } = new List<ElementId>();

        public string AssemblyTypeName { get; set; } = string.Empty;
        public ElementId NamingCategoryId { get; set; } = ElementId.InvalidElementId;

        public static AssemblyInstance Create(Document document, ICollection<ElementId> assemblyMemberIds, ElementId namingCategoryId)
        {
            if (!AreElementsValidForAssembly(document, assemblyMemberIds, ElementId.InvalidElementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be assembled.");
            if (!IsValidNamingCategory(document, namingCategoryId, assemblyMemberIds))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The naming category is not the category of a member.");
            var assembly = new AssemblyInstance { Document = document, NamingCategoryId = namingCategoryId };
            var category = Category.GetCategory(document, namingCategoryId);
            int number = document.GetElements().OfType<AssemblyInstance>().Count();
            assembly.AssemblyTypeName = (category?.Name ?? "Assembly") + " Assembly " + number;
            assembly.SetNameUnchecked(assembly.AssemblyTypeName);
            assembly.Category = Category.GetCategory(document, BuiltInCategory.OST_Assemblies) ?? category;
            foreach (var id in assemblyMemberIds)
            {
                assembly.MemberIds.Add(id);
                document.GetElement(id).AssemblyInstanceId = assembly.Id;
            }
            return assembly;
        }

        /// <summary>Model elements that exist, are not types or views, and belong to no other assembly (or to this one).</summary>
        public static bool AreElementsValidForAssembly(Document document, ICollection<ElementId> elementIds, ElementId assemblyInstanceId) =>
            elementIds != null && elementIds.Count > 0 && elementIds.All(id =>
                document.GetElement(id) is Element e && e is not ElementType && e is not View && e is not AssemblyInstance && e.Category != null
                && (e.AssemblyInstanceId == ElementId.InvalidElementId || e.AssemblyInstanceId == assemblyInstanceId));

        public static bool IsValidNamingCategory(Document document, ElementId namingCategory, ICollection<ElementId> assemblyMemberIds) =>
            namingCategory != null && namingCategory != ElementId.InvalidElementId && assemblyMemberIds != null
            && assemblyMemberIds.Any(id => document.GetElement(id)?.Category?.Id == namingCategory);

        public ICollection<ElementId> GetMemberIds() => MemberIds.Where(id => Document?.GetElement(id) != null).ToList();

        public bool AllowsAssemblyViewCreation() => GetMemberIds().Count > 0;

        internal override BoundingBoxXYZ GetBoundingBox(View view)
        {
            var boxes = GetMemberIds().Select(id => Document.GetElement(id).GetBoundingBox(view)).Where(b => b != null).ToList();
            if (boxes.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)),
            };
        }
    }

    /// <summary>Creation of the views and sheet of an assembly: each is tied to the assembly and goes with it.</summary>
    public static class AssemblyViewUtils
    {
        public static ViewSheet CreateSheet(Document document, ElementId assemblyInstanceId, ElementId titleBlockId)
        {
            var assembly = Assembly(document, assemblyInstanceId);
            var sheet = ViewSheet.Create(document, titleBlockId);
            return Tie(sheet, assembly, assembly.AssemblyTypeName);
        }

        public static ViewSchedule CreateSingleCategorySchedule(Document document, ElementId assemblyInstanceId, ElementId scheduleCategoryId)
        {
            var assembly = Assembly(document, assemblyInstanceId);
            var schedule = ViewSchedule.CreateSchedule(document, scheduleCategoryId);
            return Tie(schedule, assembly, View.UniqueName(document, ViewType.Schedule, assembly.AssemblyTypeName + " Schedule"));
        }

        public static View3D Create3DOrthographic(Document document, ElementId assemblyInstanceId)
        {
            var assembly = Assembly(document, assemblyInstanceId);
            var type = document.GetElements().OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            var view = View3D.CreateIsometric(document, type?.Id ?? ElementId.InvalidElementId);
            if (assembly.GetBoundingBox(null) is BoundingBoxXYZ box) view.SetSectionBox(box);
            return Tie(view, assembly, View.UniqueName(document, ViewType.ThreeD, assembly.AssemblyTypeName + " 3D"));
        }

        /// <summary>An elevation of the assembly, looking at it from the side the orientation names.</summary>
        public static ViewSection CreateDetailSection(Document document, ElementId assemblyInstanceId, AssemblyDetailViewOrientation direction)
        {
            var assembly = Assembly(document, assemblyInstanceId);
            var look = direction switch
            {
                AssemblyDetailViewOrientation.ElevationTop => new XYZ(0, 0, -1),
                AssemblyDetailViewOrientation.ElevationBottom => new XYZ(0, 0, 1),
                AssemblyDetailViewOrientation.ElevationLeft => new XYZ(1, 0, 0),
                AssemblyDetailViewOrientation.ElevationRight => new XYZ(-1, 0, 0),
                AssemblyDetailViewOrientation.ElevationBack => new XYZ(0, -1, 0),
                _ => new XYZ(0, 1, 0),
            };
            var up = Math.Abs(look.Z) > 0.5 ? XYZ.BasisY : XYZ.BasisZ;
            var box = assembly.GetBoundingBox(null);
            var view = new ViewSection
            {
                Document = document,
                ViewType = ViewType.Detail,
                Scale = 10,
                Origin = box == null ? XYZ.Zero : (box.Min + box.Max) / 2,
                ViewDirection = -look,
                UpDirection = up,
                RightDirection = up.CrossProduct(-look),
            };
            return Tie(view, assembly, View.UniqueName(document, ViewType.Detail, assembly.AssemblyTypeName + " " + direction));
        }

        private static AssemblyInstance Assembly(Document document, ElementId assemblyInstanceId) =>
            document.GetElement(assemblyInstanceId) as AssemblyInstance is { } assembly && assembly.AllowsAssemblyViewCreation()
                ? assembly
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not an assembly that can have views.");

        private static T Tie<T>(T view, AssemblyInstance assembly, string name) where T : View
        {
            view.AssociatedAssemblyInstanceId = assembly.Id;
            view.SetNameUnchecked(name);
            assembly.Document.AddDependant(assembly.Id, view.Id);
            return view;
        }
    }

    /// <summary>Orientation of an assembly detail view.</summary>
    public enum AssemblyDetailViewOrientation
    {
        /// <summary>
        /// Revit's AssemblyDetailViewOrientation also has DetailSectionA, DetailSectionB and
        /// HorizontalDetail. This stub lacks them, so only the six elevations can be asked for.
        /// </summary>
        ElevationTop = 3,
        ElevationBottom = 4,
        ElevationLeft = 5,
        ElevationRight = 6,
        ElevationFront = 7,
        ElevationBack = 8,
    }
}
