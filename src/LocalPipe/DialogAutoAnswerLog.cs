using Dralelor.RevitPlugin.Logging;

namespace Dralelor.RevitPlugin.LocalPipe
{
    /// <summary>
    /// The structured log line for the auto-answered-dialog branch: which dialog came
    /// up, what was answered, whether it was accepted, and whether the table
    /// recognised it. The <c>dialog_auto_answered</c> token is a constant.
    /// </summary>
    internal static class DialogAutoAnswerLog
    {
        internal const string EventType = "dialog_auto_answered";

        /// <summary>
        /// A null or empty id is logged as "(none)". Recognised defaults to false, so a caller that
        /// omits it logs the dialog as unrecognised.
        /// </summary>
        internal static string Describe(string? dialogId, string message, int result, bool accepted,
            bool recognised = false) =>
            StructuredLogLine.Build(EventType, new[]
            {
                ("dialogId", string.IsNullOrEmpty(dialogId) ? "(none)" : dialogId!),
                ("result", result.ToString()),
                ("accepted", accepted ? "true" : "false"),
                ("recognised", recognised ? "true" : "false"),
            }, message);
    }
}
