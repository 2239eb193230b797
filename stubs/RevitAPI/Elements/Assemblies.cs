// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>An assembly of elements.</summary>
    public class AssemblyInstance : Element
    {
        internal AssemblyInstance() { }

        internal ICollection<ElementId> MemberIds { get; } = new List<ElementId>();

        public string AssemblyTypeName { get; set; } = string.Empty;
        public ElementId NamingCategoryId { get; set; } = ElementId.InvalidElementId;

        public static AssemblyInstance Create(Document document, ICollection<ElementId> assemblyMemberIds, ElementId namingCategoryId)
        {
            var assembly = new AssemblyInstance { Document = document, NamingCategoryId = namingCategoryId };
            foreach (var id in assemblyMemberIds) assembly.MemberIds.Add(id);
            return assembly;
        }

        public static bool AreElementsValidForAssembly(Document document, ICollection<ElementId> elementIds, ElementId assemblyInstanceId) =>
            elementIds != null && elementIds.Count > 0;

        public static bool IsValidNamingCategory(Document document, ElementId namingCategory, ICollection<ElementId> assemblyMemberIds) =>
            namingCategory != null && namingCategory != ElementId.InvalidElementId;

        public ICollection<ElementId> GetMemberIds() => new List<ElementId>(MemberIds);

        public bool AllowsAssemblyViewCreation() => true;
    }

    /// <summary>Creation of the views and sheet of an assembly.</summary>
    public static class AssemblyViewUtils
    {
        public static ViewSheet CreateSheet(Document document, ElementId assemblyInstanceId, ElementId titleBlockId) => new ViewSheet();

        public static ViewSchedule CreateSingleCategorySchedule(Document document, ElementId assemblyInstanceId, ElementId scheduleCategoryId) => new ViewSchedule();

        public static View3D Create3DOrthographic(Document document, ElementId assemblyInstanceId) => new View3D();

        public static ViewSection CreateDetailSection(Document document, ElementId assemblyInstanceId, AssemblyDetailViewOrientation direction) => new ViewSection();
    }

    /// <summary>Orientation of an assembly detail view.</summary>
    public enum AssemblyDetailViewOrientation
    {
        ElevationTop = 3,
        ElevationBottom = 4,
        ElevationLeft = 5,
        ElevationRight = 6,
        ElevationFront = 7,
        ElevationBack = 8,
    }
}
