using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// An operation's document regeneration as a measured phase.
/// </summary>
internal static class Regen
{
    /// <summary>
    /// A regeneration under its phase tag — <c>regen.{site}</c> — while a
    /// profile is running; otherwise an empty scope.
    /// </summary>
    public static Profile.SpanScope Time(string site)
    {
        // With no profile running, the span name is never built and the default scope is returned.
        return Profile.Current == null ? default : Profile.Span("regen." + site);
    }
}
