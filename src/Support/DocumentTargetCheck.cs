/*
 * Gathers each valid, non-linked, non-family open document as a key and title, derives the
 * receiving document's key from its path, and returns DocumentTargetPlan.Check's verdict on the
 * expected key.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.Support;

internal static class DocumentTargetCheck
{
    /// <summary>Checks the expected document key against the receiving document and the open project documents.</summary>
    internal static DocumentTargetPlan.Mismatch Check(UIApplication app, Document? receiving, string? expectedKey)
    {
        var open = new List<DocumentTargetPlan.OpenDocument>();
        foreach (Document d in app.Application.Documents)
            if (d is not null && d.IsValidObject && !d.IsLinked && !d.IsFamilyDocument)
                open.Add(new(DocumentKey.For(d.PathName), d.Title));
        // With no receiving document, a null key and empty title are passed.
        return DocumentTargetPlan.Check(expectedKey, receiving == null ? null : DocumentKey.For(receiving.PathName), receiving?.Title ?? "", open);
    }
}
