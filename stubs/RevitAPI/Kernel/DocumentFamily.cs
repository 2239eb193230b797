// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using Autodesk.Revit.Creation;

namespace Autodesk.Revit.DB
{
    /// <summary>The family-document members of Document; the families area (Elements/FamilyFile.cs) does the work.</summary>
    public partial class Document
    {
        private FamilyManager _familyManager;
        private FamilyItemFactory _familyCreate;

        /// <summary>The family a family document defines (made with the document); null in a project.</summary>
        public Family OwnerFamily
        {
            get
            {
                if (!IsFamilyDocument) return null;
                if (_ownerFamily == null || !_ownerFamily.IsValidObject)
                    _ownerFamily = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<Family>(GetElements()));
                if (_ownerFamily == null)
                    using (HostEdit()) _ownerFamily = new Family { Document = this };
                return _ownerFamily;
            }
        }

        private Family _ownerFamily;

        public FamilyManager FamilyManager => IsFamilyDocument ? _familyManager ??= new FamilyManager { Owner = this } : null;
        public FamilyItemFactory FamilyCreate => IsFamilyDocument ? _familyCreate ??= new FamilyItemFactory { Owner = this } : null;

        /// <summary>Loads a family file (the stand-in's file form) into this document.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family) =>
            FamilyFile.Load(this, FamilyFile.ReadFile(filename), familyLoadOptions, out family);

        /// <summary>Loads this family document into a project (or another family) document; returns the loaded family.</summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a family document can be loaded into another document.");
            FamilyFile.Load(targetDocument, FamilyFile.FromFamilyDocument(this), familyLoadOptions, out var family);
            return family;
        }

        /// <summary>Opens a loaded family for editing as a new family document.</summary>
        public Document EditFamily(Family loadedFamily) => FamilyFile.Edit(this, loadedFamily);
    }
}
