namespace Dralelor.RevitPlugin.Update
{
    /// <summary>Whether an announced version is an upgrade, and its severity.</summary>
    public readonly record struct UpdateDecision(bool HasUpdate, UpdateSeverity Severity);
}
