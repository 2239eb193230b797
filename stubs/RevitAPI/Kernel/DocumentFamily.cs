// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using Autodesk.Revit.Creation;

namespace Autodesk.Revit.DB
{
    /// <summary>The family-document members of Document (kept apart so that the families area can take them over).</summary>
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

        public FamilyManager FamilyManager => IsFamilyDocument ? _familyManager ??= new FamilyManager() : null;
        public FamilyItemFactory FamilyCreate => IsFamilyDocument ? _familyCreate ??= new FamilyItemFactory() : null;

        /// <summary>Loads a family file into this document; the stand-in's families area gives it its behaviour.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            RequireModifiable("load a family");
            family = null;
            return false;
        }

        /// <summary>Opens a loaded family for editing as a family document; the stand-in's families area gives it its behaviour.</summary>
        public Document EditFamily(Family loadedFamily) => null;
    }
}
