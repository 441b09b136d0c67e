/*
 * Immutable record for a selectable installer profile with a kind; IsDefault stays false unless
 * set.
 */
namespace Foundation.Installer;

public sealed record InstallerProfileOption(
    string Id,
    InstallerProfileKind Kind,
    string Label,
    string Description,
    bool IsDefault = false);
