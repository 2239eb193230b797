// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ModelPath : APIObject
    {
        internal ModelPath(string userVisiblePath)
        {
            UserVisiblePath = userVisiblePath;
        }

        internal string UserVisiblePath { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new ModelPath(strPath);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.UserVisiblePath ?? string.Empty;
    }

    public class BasicFileInfo : APIObject
    {
        internal BasicFileInfo() { }

        public bool IsWorkshared { get; internal set; }
        public bool IsCentral { get; internal set; }

        /// <summary>Reads the file's header (the stand-in's file form); a file in another form reads as not workshared.</summary>
        public static BasicFileInfo Extract(string file)
        {
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The file '{file}' does not exist.");
            var header = DocumentFile.ReadHeader(file);
            bool workshared = header?["isWorkshared"]?.GetValue<bool>() ?? false;
            string central = header?["centralPath"]?.GetValue<string>();
            return new BasicFileInfo
            {
                IsWorkshared = workshared,
                IsCentral = workshared && !string.IsNullOrEmpty(central)
                    && string.Equals(System.IO.Path.GetFullPath(central), System.IO.Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase),
            };
        }
    }

    public class OpenOptions : APIObject
    {
        internal WorksetConfiguration WorksetConfiguration { get; private set; }

        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public bool Audit { get; set; }

        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) => WorksetConfiguration = config;
    }

    public class WorksetConfiguration : APIObject
    {
        public WorksetConfiguration(WorksetConfigurationOption option)
        {
            Option = option;
        }

        internal WorksetConfigurationOption Option { get; }
    }

    public class WorksetId
    {
        public WorksetId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }
    }

    public class Workset : APIObject
    {
        internal Workset(WorksetId id)
        {
            Id = id;
        }

        public WorksetId Id { get; }
        public bool IsOpen { get; internal set; } = true;
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>, IDisposable
    {
        private readonly List<Workset> _worksets = new List<Workset>();

        /// <summary>A workshared document has one user workset, Workset1; other documents have none.</summary>
        public FilteredWorksetCollector(Document document)
        {
            Document = document;
            if (document != null && document.IsWorkshared) _worksets.Add(new Workset(new WorksetId(0)));
        }

        internal Document Document { get; }

        public FilteredWorksetCollector OfKind(WorksetKind worksetKind) => this;

        public IEnumerator<Workset> GetEnumerator() => _worksets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public static class WorksharingUtils
    {
        /// <summary>
        /// This is a fixed value: every element reads as owned by the current user, whatever the
        /// document or id, whereas Revit looks up the element's actual ownership in the central
        /// model.
        /// </summary>
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => CheckoutStatus.OwnedByCurrentUser;

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = string.Empty;
            // The owner is always empty here, so any check of who else holds the element never
            // fires under this stub.
            return CheckoutStatus.OwnedByCurrentUser;
        }
    }

    public enum CheckoutStatus
    {
        OwnedByCurrentUser = 0,
        OwnedByOtherUser = 1,
        NotOwned = 2,
    }

    public enum DetachFromCentralOption
    {
        DoNotDetach = 0,
        DetachAndPreserveWorksets = 1,
    }

    public enum WorksetConfigurationOption
    {
        OpenAllWorksets = 0,
        CloseAllWorksets = 1,
    }

    public enum WorksetKind
    {
        UserWorkset,
    }
}
