/*
 * Immutable record configuring a secondary path picker; only FlagName and Label are required,
 * other values default to null.
 */
namespace Foundation.Installer;

public sealed record SecondaryPathPickerOptions(
    string FlagName,
    string Label,
    string? DefaultPath = null,
    string? Placeholder = null,
    string? Tooltip = null);
