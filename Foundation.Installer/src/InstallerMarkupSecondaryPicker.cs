using System.Text.Json.Serialization;

namespace Foundation.Installer;

/// <summary>
/// One secondary folder-picker entry that the installer's Custom setup mode
/// injects into the Options step.
/// </summary>
public sealed record InstallerMarkupSecondaryPicker(
    string FlagName,
    string Label,
    string? DefaultPath = null,
    string? Placeholder = null,
    string? Tooltip = null)
{
    /// <summary>
    /// Flag name the installer binary consumes (e.g.
    /// <c>REDIST_LOCATION</c>).
    /// </summary>
    [JsonPropertyName("flagName")]
    public string FlagName { get; init; } = FlagName;

    /// <summary>
    /// Caption shown for the picker.
    /// </summary>
    [JsonPropertyName("label")]
    public string Label { get; init; } = Label;

    /// <summary>
    /// Initial value loaded into the picker's text input.
    /// </summary>
    [JsonPropertyName("defaultPath")]
    public string? DefaultPath { get; init; } = DefaultPath;

    /// <summary>
    /// Optional placeholder hint shown when the input is empty.
    /// </summary>
    [JsonPropertyName("placeholder")]
    public string? Placeholder { get; init; } = Placeholder;

    /// <summary>
    /// Hover tooltip body for the picker.
    /// </summary>
    [JsonPropertyName("tooltip")]
    public string? Tooltip { get; init; } = Tooltip;
}
