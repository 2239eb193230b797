namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Stable per-document key for persisting session state. It is built from the path of the
/// document Revit has open, or from the title for a document never saved.
/// </summary>
internal static class DocumentIdentity
{
  /// <summary>
  /// The path, lower-cased, when the document is saved. Otherwise the title.
  /// </summary>
  internal static string KeyOf(string? pathName, string? title) =>
    string.IsNullOrEmpty(pathName)
      ? "title:" + title
      : "path:" + pathName.ToLowerInvariant();

  /// <summary>Whether a document identity can be decided at all.</summary>
  internal static bool HasIdentity(string? pathName, string? title) =>
    !string.IsNullOrEmpty(pathName) || !string.IsNullOrEmpty(title);
}
