using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>Names of the document a verb is aimed at, as the replies print them.</summary>
internal static class DralelorTarget
{
    /// <summary>The active model's leaf name: its file name, or its title when never saved.</summary>
    internal static string ActiveModelLeaf(Document doc) =>
        string.IsNullOrEmpty(doc.PathName) ? doc.Title : Path.GetFileName(doc.PathName);
}
