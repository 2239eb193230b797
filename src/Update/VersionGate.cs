namespace Dralelor.RevitPlugin.Update
{
    /// <summary>Whether commands may run while an update is pending.</summary>
    public static class VersionGate
    {
        /// <summary>False only while a mandatory update is pending.</summary>
        public static bool ShouldExecuteCommands(UpdateSeverity? severity) =>
            severity != UpdateSeverity.Mandatory;
    }
}
