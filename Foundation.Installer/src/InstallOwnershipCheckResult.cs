/*
 * Holds an install directory's ownership status with its manifest details; Manifest may be null.
 */
namespace Foundation.Installer;

public sealed record InstallOwnershipCheckResult(
    InstallDirectoryOwnership Status,
    string ExistingProductName,
    InstallManifest? Manifest,
    string ManifestPath);
