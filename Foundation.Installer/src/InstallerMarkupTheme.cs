/*
 * Defines theme colors and button captions read from JSON, each property bound to a lowercase JSON
 * name and left null when that key is absent.
 */
using System.Text.Json.Serialization;

namespace Foundation.Installer;

/// <summary>
/// The property-targeted attributes place each JSON name on the generated property, where
/// System.Text.Json looks for it.
/// </summary>
public sealed record InstallerMarkupTheme(
    [property: JsonPropertyName("background")] string? Background = null,
    [property: JsonPropertyName("surface")] string? Surface = null,
    [property: JsonPropertyName("accent")] string? Accent = null,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("border")] string? Border = null);

/// <summary>
/// Each caption defaults to null when its key is missing.
/// </summary>
public sealed record InstallerMarkupButtons(
    [property: JsonPropertyName("installText")] string? InstallText = null,
    [property: JsonPropertyName("upgradeText")] string? UpgradeText = null,
    [property: JsonPropertyName("uninstallText")] string? UninstallText = null,
    [property: JsonPropertyName("cancelText")] string? CancelText = null);
