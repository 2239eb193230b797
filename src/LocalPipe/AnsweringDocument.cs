using System;
using System.Threading;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Which document a read answered from, captured on the API thread.
/// </summary>
/// <remarks>
/// A <see cref="Document"/> is an API-thread object, so <see cref="Record"/> and <see cref="RecordOperand"/> run on
/// the API thread and write into the recorder bound there.
/// </remarks>
internal static class AnsweringDocument
{
    /// <summary>The recorder of the answering document's identity that flows with the current command.</summary>
    internal static readonly AsyncLocal<AnsweringDocumentRecorder?> Current = new();

    /// <summary>The recorder bound on this API thread, or null when none is bound.</summary>
    [ThreadStatic]
    private static AnsweringDocumentRecorder? _onApiThread;

    /// <summary>Points this API thread's captures at the recorder the command observes.</summary>
    internal static void BindOnApiThread(AnsweringDocumentRecorder recorder)
        => _onApiThread = recorder;

    /// <summary>
    /// Records the document a command answered from. Inert when no recorder is bound.
    /// </summary>
    /// <remarks>
    /// Call this once the command's writes have settled, so the recorded identity is the document's final one.
    /// </remarks>
    internal static void Record(Document doc)
    {
        // Reads this thread's binding from BindOnApiThread; the AsyncLocal Current is not
        // consulted here.
        var recorder = _onApiThread;
        // Overwrites whatever was recorded, including an operand attached earlier, since Identify
        // always sets Operand to null.
        if (recorder is not null) recorder.Set(Identify(doc));
    }

    /// <summary>
    /// Attaches a family document as the operand of the recorded identity, or records the family itself when nothing
    /// has been recorded yet. Inert when no recorder is bound.
    /// </summary>
    internal static void RecordOperand(Document familyDoc, string source)
    {
        var recorder = _onApiThread;
        if (recorder is null)
            return;
        // The current identity is read first so the operand attaches to it instead of replacing
        // it.
        var existing = recorder.Identity;
        if (existing is null)
        {
            // With nothing recorded yet, the family document becomes the identity itself, with its
            // own link count and no operand.
            recorder.Set(Identify(familyDoc));
            return;
        }
        // The with copy keeps the document ID, path key and link count and swaps only Operand; a
        // later call replaces this operand.
        recorder.Set(existing with { Operand = Operand(familyDoc, source) });
    }

    /// <summary>Names a family-kind operand document, with its path key.</summary>
    internal static AnsweredOperand Operand(Document familyDoc, string source)
        => new(
            Kind: "family",
            DocumentGuid: familyDoc.CreationGUID.ToString(),
            DocumentKey: DocumentKey.For(familyDoc.PathName),
            Source: source);

    /// <summary>The full identity of a document, for an attestation: GUID plus path key plus link count.</summary>
    /// <remarks>
    /// The path key is the canonical form <see cref="DocumentKey.For"/> gives, so every side compares the same form.
    /// </remarks>
    internal static AnsweredFrom Identify(Document doc)
        => new(
            DocumentGuid: doc.CreationGUID.ToString(),
            DocumentKey: DocumentKey.For(doc.PathName),
            LinkCount: LinkCount(doc),
            Operand: null);

    /// <summary>A document's loaded-link count.</summary>
    internal static int LinkCount(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount();
}
