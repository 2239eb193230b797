using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// The single source of truth for how each known modal dialog is auto-answered.
    /// It pairs a dialog identifier with the <c>OverrideResult</c> that answers it.
    /// </summary>
    internal static class DialogAnswerTable
    {
        // What a dialog absent from the table means: the bare OverrideResult `1`.
        internal const int UnrecognisedAnswer = 1;

        // Ids are compared ordinally.
        private static readonly IReadOnlyDictionary<string, int> Recognised =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Every dialog id the table answers.</summary>
        internal static IReadOnlyCollection<string> Ids => Recognised.Keys.ToList();

        /// <summary>
        /// The answer for <paramref name="dialogId"/>: its <c>OverrideResult</c> and
        /// whether the table recognises it. A dialog absent from the table — or one
        /// that carries no id at all — yields
        /// (<see cref="UnrecognisedAnswer"/>, false).
        /// </summary>
        internal static (int OverrideResult, bool Recognised) For(string? dialogId) =>
            dialogId != null && Recognised.TryGetValue(dialogId, out var result)
                ? (result, true)
                : (UnrecognisedAnswer, false);
    }
}
