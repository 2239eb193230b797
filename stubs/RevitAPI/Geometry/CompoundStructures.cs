// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The layers of a wall, floor, roof or ceiling type, ordered from the exterior (index 0) to the interior.</summary>
    public class CompoundStructure : APIObject
    {
        private List<CompoundStructureLayer> _layers = new List<CompoundStructureLayer>();
        private int _exteriorShellLayers;
        private int _interiorShellLayers;

        internal CompoundStructure() { }

        public int LayerCount => _layers.Count;
        public int StructuralMaterialIndex { get; set; } = -1;
        public int VariableLayerIndex { get; set; } = -1;
        public EndCapCondition EndCap { get; set; }
        public OpeningWrappingCondition OpeningWrapping { get; set; }
        /// <summary>
        /// This stub fixes the value at false, while Revit reports true for a structure that has
        /// been split into vertical regions.
        /// </summary>
        public bool IsVerticallyCompound => false;

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            var structure = new CompoundStructure();
            structure._layers.Add(new CompoundStructureLayer(width, layerFunction, materialId));
            return structure;
        }

        /// <summary>An independent copy, as Revit hands out and takes in.</summary>
        internal CompoundStructure Copy()
        {
            var copy = (CompoundStructure)MemberwiseClone();
            copy.SetLayers(_layers);
            return copy;
        }

        /// <summary>Copies of the layers; change them through <see cref="SetLayers"/>.</summary>
        public IList<CompoundStructureLayer> GetLayers() =>
            _layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();

        /// <summary>Replaces the layers; shell counts and indices that no longer fit the new layers are reset.</summary>
        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            if (layers == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The layers are null.");
            _layers = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
            if (_exteriorShellLayers + _interiorShellLayers >= _layers.Count)
                _exteriorShellLayers = _interiorShellLayers = 0;
            if (StructuralMaterialIndex >= _layers.Count) StructuralMaterialIndex = -1;
            if (VariableLayerIndex >= _layers.Count) VariableLayerIndex = -1;
        }

        /// <summary>What Revit checks before it takes a structure: layers, widths, membranes, a core, indices in range.</summary>
        internal bool IsValidStructure(out string why)
        {
            why = null;
            if (_layers.Count == 0) why = "it has no layers";
            else if (_layers.Any(l => l.Function == MaterialFunctionAssignment.Membrane ? l.Width != 0 : !(l.Width > 0)))
                why = "a membrane layer must have zero width and every other layer a positive width";
            else if (_exteriorShellLayers < 0 || _interiorShellLayers < 0 || _exteriorShellLayers + _interiorShellLayers >= _layers.Count)
                why = "the shell layers leave no core";
            else if (StructuralMaterialIndex >= _layers.Count || VariableLayerIndex >= _layers.Count)
                why = "a layer index is out of range";
            return why == null;
        }

        public double GetWidth() => _layers.Sum(l => l.Width);

        public int GetNumberOfShellLayers(ShellLayerType shellLayerType) =>
            shellLayerType == ShellLayerType.Exterior ? _exteriorShellLayers : _interiorShellLayers;

        public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers)
        {
            int other = shellLayerType == ShellLayerType.Exterior ? _interiorShellLayers : _exteriorShellLayers;
            if (numLayers < 0 || numLayers + other >= _layers.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The number of shell layers leaves no core layer.");
            if (shellLayerType == ShellLayerType.Exterior)
                _exteriorShellLayers = numLayers;
            else
                _interiorShellLayers = numLayers;
        }

        public int GetFirstCoreLayerIndex() => _exteriorShellLayers;

        public int GetLastCoreLayerIndex() => _layers.Count - _interiorShellLayers - 1;

        public int GetCoreBoundaryLayerIndex(ShellLayerType shellLayerType) =>
            shellLayerType == ShellLayerType.Exterior ? GetFirstCoreLayerIndex() : GetLastCoreLayerIndex();

        public bool CanLayerBeStructuralMaterial(int layerIdx) => _layers[layerIdx].Function != MaterialFunctionAssignment.Membrane;

        /// <summary>
        /// Every layer counts as wrapping in this stub, whatever its index; Revit keeps a per-layer
        /// setting here that SetParticipatesInWrapping can change.
        /// </summary>
        public bool ParticipatesInWrapping(int layerIdx) => true;

        /// <summary>
        /// Fixed at true in this stub; Revit answers false for a structure whose regions differ
        /// vertically.
        /// </summary>
        public bool IsVerticallyHomogeneous() => true;

        /// <summary>One region per layer: the structure is never vertically compound here.</summary>
        public IList<int> GetRegionIds() => Enumerable.Range(0, _layers.Count).ToList();

        /// <summary>
        /// This stub always gives an empty list, for either sweep type; Revit lists the sweeps or
        /// reveals that the structure defines.
        /// </summary>
        public IList<WallSweepInfo> GetWallSweepsInfo(WallSweepType wallSweepType) => new List<WallSweepInfo>();

        public void SetLayerFunction(int layerIdx, MaterialFunctionAssignment function) => _layers[layerIdx].Function = function;

        public void SetLayerWidth(int layerIdx, double width) => _layers[layerIdx].Width = width;

        public void SetMaterialId(int layerIdx, ElementId materialId) => _layers[layerIdx].MaterialId = materialId;

        /// <summary>Offset from the centre of the structure to the location line, positive toward the exterior.</summary>
        public double GetOffsetForLocationLine(WallLocationLine wallLocationLine)
        {
            double total = GetWidth();
            int first = GetFirstCoreLayerIndex(), last = GetLastCoreLayerIndex();
            double coreExterior = _layers.Take(first).Sum(l => l.Width);
            double coreInterior = _layers.Take(last + 1).Sum(l => l.Width);
            double fromExterior = wallLocationLine switch
            {
                WallLocationLine.WallCenterline => total / 2,
                WallLocationLine.CoreCenterline => (coreExterior + coreInterior) / 2,
                WallLocationLine.FinishFaceExterior => 0,
                WallLocationLine.FinishFaceInterior => total,
                WallLocationLine.CoreExterior => coreExterior,
                WallLocationLine.CoreInterior => coreInterior,
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException(
                    "A value passed for an enumeration argument is not a member of that enumeration"),
            };
            return total / 2 - fromExterior;
        }
    }

    public class CompoundStructureLayer : APIObject
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId;
        }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public enum ShellLayerType
    {
        Interior = 0,
        Exterior = 1,
    }

    public enum MaterialFunctionAssignment
    {
        None = 0,
        Structure = 1,
        Substrate = 2,
        Insulation = 3,
        Finish1 = 4,
        Finish2 = 5,
        Membrane = 100,
        StructuralDeck = 200,
    }

    public enum EndCapCondition
    {
        None = 0,
        Exterior = 1,
        Interior = 2,
        NoEndCap = 3,
    }

    public enum OpeningWrappingCondition
    {
        None = 0,
        Exterior = 1,
        Interior = 2,
        ExteriorAndInterior = 3,
    }
}
