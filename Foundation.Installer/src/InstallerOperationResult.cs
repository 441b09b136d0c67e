/*
 * Reports an install's outcome, with optional prior running state and backup archive path.
 */
namespace Foundation.Installer;

public sealed record InstallerOperationResult(
    bool Success,
    string InstallDirectory,
    string? PayloadSha256,
    int FileCount,
    string Message,
    bool WasRunningBeforeInstall = false,
    string? BackupArchivePath = null);
