using System;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Binds a document-scoped Autonomous grant to a specific target document.
/// </summary>
/// <remarks>
/// <para>
/// It is a pure function of the strings passed in, so it owns no filesystem,
/// registry, Revit or clock state, and the decision can be unit-tested exhaustively.
/// </para>
///
/// <para>
/// Only <see cref="Verdict.Match"/> and <see cref="Verdict.NoBinding"/> may
/// auto-apply; every other verdict falls back to a confirmation dialog.
/// </para>
/// </remarks>
internal static class GrantDocumentBinding
{
    /// <summary>
    /// Stable reason code for a fallback caused by targeting a different model
    /// than the one the grant was minted for.
    /// </summary>
    internal const string GrantModelMismatchCode = "grant_model_mismatch";

    /// <summary>
    /// Stable reason code for a fallback caused by a grant that is bound to a
    /// document while the target resolves to none.
    /// </summary>
    internal const string GrantNoDocumentCode = "grant_no_document";

    /// <summary>
    /// Outcome of binding a grant to a write target.
    /// </summary>
    internal enum Verdict
    {
        /// <summary>Grant-bound and targeting the granted model — may auto-apply.</summary>
        Match,

        /// <summary>The grant names no model. Unverifiable, not forbidden.</summary>
        NoBinding,

        /// <summary>The grant names a different model than the write targets.</summary>
        Mismatch,

        /// <summary>
        /// A bound grant, but the write targets no document (for example a tool
        /// running with no active view). Nothing to compare, so nothing may
        /// auto-apply — <see cref="Match"/> therefore requires a non-empty target.
        /// </summary>
        NoDocument,
    }

    /// <summary>
    /// Compares the grant's model binding against the document a write targets.
    /// </summary>
    /// <param name="grantDocumentGuid"><c>grant_document_guid</c> from the Autonomous grants file.</param>
    /// <param name="writeTargetGuid">Active document guid, or <c>null</c> when none can be resolved.</param>
    /// <param name="grantDocumentKey"><c>grant_document_key</c> from the grants file, if any.</param>
    /// <param name="writeTargetKey">The active document's key, if any.</param>
    internal static Verdict Check(
        string? grantDocumentGuid,
        string? writeTargetGuid,
        string? grantDocumentKey = null,
        string? writeTargetKey = null)
    {
        // Null and empty both count as unbound. This test runs before the target test, so an
        // unbound grant yields NoBinding even when no document resolves.
        if (string.IsNullOrEmpty(grantDocumentGuid))
        {
            // No binding recorded, or no grant at all. NoBinding keeps the existing
            // gate behaviour.
            return Verdict.NoBinding;
        }

        // Reached only with a bound grant. A null or empty target cannot be compared, so the write
        // must confirm.
        if (string.IsNullOrEmpty(writeTargetGuid))
        {
            // A bound grant with nothing to bind against must not auto-apply.
            return Verdict.NoDocument;
        }

        // Ordinal comparison is exact and case-sensitive, so guids that differ only in letter case
        // are a Mismatch.
        if (!string.Equals(grantDocumentGuid, writeTargetGuid, StringComparison.Ordinal))
        {
            // The document key is not consulted once the guids differ.
            return Verdict.Mismatch;
        }

        // When the grant also records a document key, the target's key must match it exactly.
        if (!string.IsNullOrEmpty(grantDocumentKey) &&
            !string.Equals(grantDocumentKey, writeTargetKey, StringComparison.Ordinal))
        {
            // A recorded key must equal the target key, so a null target key against a recorded
            // one is a Mismatch. A target key is ignored when the grant records none.
            return Verdict.Mismatch;
        }

        // Reached only when both guids are non-empty and equal, and any recorded key matched.
        return Verdict.Match;
    }

    /// <summary>True only for a verdict that may short-circuit the dialog.</summary>
    internal static bool PermitsAutoApply(Verdict verdict)
        => verdict is Verdict.Match or Verdict.NoBinding;

    /// <summary>
    /// Stable reason code for a fallback verdict, or <c>null</c> when the verdict
    /// does not force one.
    /// </summary>
    internal static string? FallbackReasonCode(Verdict verdict) => verdict switch
    {
        Verdict.Mismatch => GrantModelMismatchCode,
        Verdict.NoDocument => GrantNoDocumentCode,
        _ => null,
    };

    /// <summary>Human-readable detail line for a fallback verdict.</summary>
    internal static string? FallbackReason(Verdict verdict) => verdict switch
    {
        Verdict.Mismatch => "this write targets a different model than the one Autonomous was armed for — confirming, because a grant names one model",
        Verdict.NoDocument => "this write targets no document, and Autonomous was armed for a specific model — confirming, because there is nothing to compare",
        _ => null,
    };
}
