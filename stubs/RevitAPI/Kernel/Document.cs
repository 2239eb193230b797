// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document : APIObject
    {
        internal Document() { }

        public Application Application { get; internal set; }
        public Autodesk.Revit.Creation.Document Create { get; } = new Autodesk.Revit.Creation.Document();
        public Settings Settings { get; } = new Settings();
        public string Title { get; internal set; } = string.Empty;
        public string PathName { get; internal set; } = string.Empty;
        public Guid CreationGUID { get; internal set; } = Guid.NewGuid();
        public bool IsFamilyDocument { get; internal set; }
        public bool IsWorkshared { get; internal set; }
        public bool IsLinked { get; internal set; }
        public bool IsModelInCloud { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsModifiable { get; internal set; }
        public bool IsValidObject { get; internal set; } = true;
        public View ActiveView { get; internal set; }
        public ProjectInfo ProjectInformation { get; internal set; }
        public BindingMap ParameterBindings { get; internal set; }
        public DisplayUnit DisplayUnitSystem { get; internal set; } = DisplayUnit.IMPERIAL;

        public Element GetElement(ElementId id) => null;
        public Element GetElement(string uniqueId) => null;

        public ICollection<ElementId> Delete(ElementId elementId) => new List<ElementId>();
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) => new List<ElementId>();

        public void Regenerate() { }

        public Units GetUnits() => null;
        public IList<FailureMessage> GetWarnings() => new List<FailureMessage>();
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) => ElementId.InvalidElementId;
        public ModelPath GetWorksharingCentralModelPath() => null;
        public void ExportImage(ImageExportOptions options) { }

        public bool Close(bool saveModified) => true;
    }
}
