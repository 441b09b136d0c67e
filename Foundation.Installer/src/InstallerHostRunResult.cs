/*
 * Pairs a host run's exit code with an optional log directory and operation result.
 */
namespace Foundation.Installer;

public sealed record InstallerHostRunResult(
    int ExitCode,
    string? LogDirectory = null,
    InstallerOperationResult? OperationResult = null);
