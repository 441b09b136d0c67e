/*
 * Immutable record describing an installer toggle; it starts checked unless DefaultChecked is
 * passed as false.
 */
namespace Foundation.Installer;

public sealed record InstallerCustomToggle(
    string Id,
    string Label,
    string TooltipSummary,
    bool DefaultChecked = true);
