using System;
using System.Collections.Generic;
using System.Linq;
using Dralelor.RevitPlugin.Support;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// Multi-document routing. Commands that read or write accept a RESOLVED identity
    /// — targetDocPath, or targetDocKey (<see cref="DocumentKey"/>), or targetDocTitle (last resort);
    /// without one they answer on the active document.
    ///
    /// Linked projects are excluded from the candidate set; a family is only reachable with
    /// allowFamily, and otherwise a project-only verb refuses on IsFamilyDocument.
    /// </summary>
    internal static class DocTargeting
    {
        /// <summary>The document a read or write should answer on.</summary>
        public static Document ResolveDoc(UIApplication app, JsonNode node, bool allowFamily = false)
        {
            var doc = ResolveDocCore(app, node, allowFamily);
            // Recorded only after resolution succeeds, so a refused or unresolved target never
            // becomes the answering document.
            AnsweringDocument.Record(doc);
            return doc;
        }

        private static Document ResolveDocCore(UIApplication app, JsonNode node, bool allowFamily)
        {
            var pin = TargetIdentity(node);
            if (!pin.IsPinned)
            {
                var active = app.ActiveUIDocument?.Document
                    ?? throw new InvalidOperationException("No active document.");
                if (active.IsFamilyDocument && !allowFamily)
                    throw new InvalidOperationException(
                        "The active document is a family, not a project. Open or activate a project document, "
                        + "or pin one with select_revit_document.");
                return active;
            }

            // Families are included even when they are not allowed, so a pinned family resolves to
            // itself and gets the family refusal below rather than a "not open" refusal.
            var docs = OpenDocs(app, includeFamilies: true).ToList();
            var doc = docs[ResolvePinned(pin, docs)];
            if (doc.IsFamilyDocument && !allowFamily)
                throw new InvalidOperationException(
                    $"The target document ('{doc.Title}') is a FAMILY — this operation requires a project "
                    + "document. Use the family verbs (inspect_family / flex_family_param / edit_family) on it, "
                    + "or clear_revit_document and select a project.");
            return doc;
        }

        /// <summary>The UIDocument that must be the ACTIVE one before a window op runs.</summary>
        public static UIDocument ResolveActiveUiDoc(UIApplication app, JsonNode node)
        {
            var uiDoc = ResolveActiveUiDocCore(app, node);
            AnsweringDocument.Record(uiDoc.Document);
            return uiDoc;
        }

        /// <summary>
        /// The window THIS query actually inspects. Discipline readbacks keep their documented
        /// "read whatever is on screen" default; only an explicitly pinned query is aimed by pin.
        /// </summary>
        public static UIDocument ResolveOnScreenUiDoc(UIApplication app, JsonNode node)
        {
            // Only targetDocKey counts here. A path or title alone leaves the query on
            // ActiveUIDocument, passed through unchecked, so it is null when nothing is active.
            var pinned = DocumentPinPlan.KeyPinned(node?["targetDocKey"]?.GetValue<string>());
            return pinned ? ResolveActiveUiDoc(app, node) : app.ActiveUIDocument;
        }

        private static UIDocument ResolveActiveUiDocCore(UIApplication app, JsonNode node)
        {
            var uiDoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active document.");
            var pin = TargetIdentity(node);
            if (pin.IsPinned)
            {
                var docs = OpenDocs(app, includeFamilies: true).ToList();
                var doc = docs[ResolvePinned(pin, docs)];
                // A pin never switches windows. It must name the document that is already active,
                // or the window op is refused.
                if (!SameDoc(doc, uiDoc.Document))
                    throw PredicateRefusal.TargetDocumentNotActive(
                        (doc.Title, DocumentKey.For(doc.PathName)),
                        (uiDoc.Document.Title, DocumentKey.For(uiDoc.Document.PathName)));
            }
            // There is no allowFamily escape here. Window ops always need a project, pinned or
            // not.
            if (uiDoc.Document.IsFamilyDocument)
                throw new InvalidOperationException(
                    "The active document is a family, not a project. Open or activate a project document.");
            return uiDoc;
        }

        /// <summary>
        /// The resolution core, run over live Revit data. Everything that decides the OUTCOME lives
        /// in <see cref="DocumentPinPlan"/>; here only the throw mapping and the real document
        /// enumeration remain.
        /// </summary>
        private static int ResolvePinned(DocumentPinPlan.Pin pin, List<Document> docs)
        {
            // Select keeps list order, so the Index returned here points straight back into docs.
            // NotOpen and Ambiguous always throw, so callers only ever get a matched index.
            var result = DocumentPinPlan.Resolve(pin, docs.Select(Describe).ToList());
            switch (result.Outcome)
            {
                case DocumentPinPlan.Outcome.NotOpen:
                    throw PredicateRefusal.TargetDocumentNotOpen(result.UnmatchedPins, result.Candidates);
                case DocumentPinPlan.Outcome.Ambiguous:
                    throw PredicateRefusal.TargetDocumentAmbiguous(result.Candidates);
                default:
                    return result.Index;
            }
        }

        // Every open, non-linked document; families are included and flagged by isFamily.
        public static List<Dictionary<string, object>> ListDocuments(UIApplication app)
        {
            // With no active document, no row reports isActive.
            var active = app.ActiveUIDocument?.Document;
            var rows = new List<Dictionary<string, object>>();
            foreach (var d in OpenDocs(app, includeFamilies: true))
                rows.Add(new Dictionary<string, object>
                {
                    ["title"] = d.Title,
                    ["path"] = d.PathName,
                    ["isActive"] = active != null && SameDoc(d, active),
                    ["isWorkshared"] = !d.IsFamilyDocument && d.IsWorkshared,
                    ["isFamily"] = d.IsFamilyDocument,
                    ["documentKey"] = DocumentKey.For(d.PathName),
                });
            return rows;
        }

        public static string? BackgroundDocLabel(UIApplication app, Document doc)
        {
            var active = app.ActiveUIDocument?.Document;
            // The active document needs no background label.
            if (active != null && SameDoc(doc, active)) return null;
            var disc = string.IsNullOrEmpty(doc.PathName) ? "(unsaved)" : doc.PathName;
            var text = $"{doc.Title}  —  {disc}";
            // Long labels are cut to 220 characters plus an ellipsis, so a 300-character text
            // becomes 221.
            return text.Length > 220 ? text[..220] + "…" : text;
        }

        private static IEnumerable<Document> OpenDocs(UIApplication app, bool includeFamilies)
        {
            foreach (Document? d in app.Application.Documents)
            {
                // Invalid and linked documents are never candidates, for listing or for pinning.
                if (d == null || !d.IsValidObject || d.IsLinked) continue;
                if (includeFamilies || !d.IsFamilyDocument) yield return d;
            }
        }

        /// <summary>
        /// <see cref="ResolveDoc"/>, whose refusal says that the active document was adopted when the
        /// request named no target.
        /// </summary>
        public static Document ResolveDocExplainingActiveAdoption(UIApplication app, JsonNode node)
        {
            try
            {
                return ResolveDoc(app, node);
            }
            catch (InvalidOperationException ex) when (!IsPinned(node))
            {
                throw new InvalidOperationException(ex.Message + " No target document was named, so the active "
                    + "document was adopted; name one with targetDocPath, targetDocKey or targetDocTitle.", ex);
            }
        }

        // ---- identity vocabulary ----
        internal static bool IsPinned(JsonNode? node) => TargetIdentity(node).IsPinned;

        private static DocumentPinPlan.Pin TargetIdentity(JsonNode? node) => DocumentPinPlan.Normalize(
            node?["targetDocPath"]?.GetValue<string>(),
            node?["targetDocTitle"]?.GetValue<string>(),
            node?["targetDocKey"]?.GetValue<string>());

        private static DocumentPinPlan.OpenDocument Describe(Document d) =>
            new(d.PathName, d.Title, DocumentKey.For(d.PathName));

        /// <summary>
        /// Path is compared case-insensitively and title exactly. Unsaved documents share an empty
        /// PathName, so only the title tells them apart.
        /// </summary>
        private static bool SameDoc(Document a, Document b) =>
            string.Equals(a.PathName, b.PathName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Title, b.Title, StringComparison.Ordinal);
    }
}
