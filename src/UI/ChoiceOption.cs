/*
 * Immutable data for one selectable choice, with an id, a title and an optional subtitle, which a
 * binding can read directly.
 */
using System.Windows;

namespace Dralelor.RevitPlugin.UI;

/// <summary>One selectable choice: id, title and an optional subtitle.</summary>
public sealed class ChoiceOption
{
    public ChoiceOption(string id, string title, string? subtitle = null)
    {
        Id = id;
        Title = title;
        Subtitle = subtitle;
    }

    public string Id { get; }
    public string Title { get; }
    public string? Subtitle { get; }

    /// <summary>
    /// A null, empty or whitespace-only subtitle collapses, so "  " hides the line instead of
    /// leaving a blank row.
    /// </summary>
    public Visibility SubtitleVisibility =>
        !string.IsNullOrWhiteSpace(Subtitle) ? Visibility.Visible : Visibility.Collapsed;
}
