using System;
using System.Text.Json.Serialization;

namespace Foundation.Installer;

/// <summary>
/// Compact hover-tooltip body used by the installer's Custom setup mode.
/// A single tooltip can carry both a short title and a longer description.
/// </summary>
public sealed record InstallerMarkupTooltip(
    string? Title,
    string? Description)
{
    /// <summary>Short headline shown above the body when the tooltip renders as two lines.</summary>
    [JsonPropertyName("title")]
    public string? Title { get; init; } = Title;

    /// <summary>Longer description body shown below the title (or alone, when the title is absent).</summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; } = Description;

    /// <summary>
    /// Renders the tooltip as a two-line body string. When both title and
    /// description are present the result joins them with a newline; when
    /// only one is present that one is returned on its own.
    /// </summary>
    public string FormatTwoLine()
    {
        // Trimming first means a whitespace-only title counts as absent, so "   " never yields a
        // blank first line.
        var title = Title?.Trim() ?? string.Empty;
        var description = Description?.Trim() ?? string.Empty;

        // Both parts must be non-empty after trimming to get two lines, e.g. " Path " and "Pick a
        // folder" become "Path", newline, "Pick a folder".
        if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(description))
        {
            return title + Environment.NewLine + description;
        }

        // With both parts missing this returns the empty string, never null.
        return string.IsNullOrEmpty(title) ? description : title;
    }
}
