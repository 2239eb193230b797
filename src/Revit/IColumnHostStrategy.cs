using System.Collections.Generic;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// The create_cxr_column_host strategy seam. A strategy creates its host.
    /// </summary>
    public interface IColumnHostStrategy
    {
        /// <summary>
        /// warnings is a caller-owned list passed in, so anything reported through it must be
        /// appended.
        /// </summary>
        ColumnHostResult Create(
            Document doc,
            CreateCxrColumnHostCommand cmd,
            GeneratedConcreteSolidDto solid,
            List<string> warnings);
    }
}
