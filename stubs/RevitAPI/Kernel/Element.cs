// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        private readonly Dictionary<Schema, Entity> _entities = new Dictionary<Schema, Entity>();
        private ElementId _typeId = ElementId.InvalidElementId;

        protected Element() { }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = string.Empty;
        public virtual string Name { get; set; } = string.Empty;
        public Document Document { get; internal set; }
        public Category Category { get; internal set; }
        public Location Location { get; internal set; }
        public ParameterSet Parameters { get; } = new ParameterSet();
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId AssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public DesignOption DesignOption { get; internal set; }
        public bool Pinned { get; set; }
        public bool IsValidObject { get; internal set; } = true;

        public Parameter get_Parameter(BuiltInParameter parameterId) => null;
        public Parameter get_Parameter(Guid guid) => null;
        public Parameter LookupParameter(string name) => Parameters.Cast<Parameter>().FirstOrDefault(p => p.Definition?.Name == name);

        public ElementId GetTypeId() => _typeId;
        public ElementId ChangeTypeId(ElementId typeId) => _typeId = typeId;

        public BoundingBoxXYZ get_BoundingBox(View view) => null;
        public GeometryElement get_Geometry(Options options) => null;
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => null;
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();
        public bool CanBeHidden(View view) => true;
        public IList<ElementId> GetDependentElements(ElementFilter filter) => new List<ElementId>();

        public Entity GetEntity(Schema schema) => _entities.TryGetValue(schema, out var entity) ? entity : new Entity();
        public void SetEntity(Entity entity) => _entities[entity.Schema] = entity;
        public bool DeleteEntity(Schema schema) => _entities.Remove(schema);

        public static ChangeType GetChangeTypeAny() => new ChangeType();
        public static ChangeType GetChangeTypeElementDeletion() => new ChangeType();

        public void Dispose() { }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; internal set; } = string.Empty;

        public ElementType Duplicate(string name) => null;
    }

    public class ChangeType : APIObject
    {
        internal ChangeType() { }
    }
}
