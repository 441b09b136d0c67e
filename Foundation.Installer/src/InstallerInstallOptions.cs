/*
 * Holds install settings in an immutable record whose constructor parameters all have defaults, so
 * callers pass only what differs.
 */
namespace Foundation.Installer;

public sealed record InstallerInstallOptions(
    string? ExplicitInstallDir = null,
    bool CreateShortcuts = true,
    bool RegisterAutoStart = false,
    string? ExternalPayloadPath = null,
    string? InstallProfile = null,
    string? SecondaryInstallDir = null,
    string? SecondaryFlagName = null,
    bool MigrateLegacy = false)
{
    /// <summary>
    /// Not a constructor parameter, so it can be set only through an object initializer.
    /// </summary>
    public string? OfflineBundlePath { get; init; }
}
