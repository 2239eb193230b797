using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.Commands;

/// <summary>
/// Keeps a button enabled with no document open; without an availability class Revit disables it.
/// </summary>
public class AlwaysAvailable : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
}
