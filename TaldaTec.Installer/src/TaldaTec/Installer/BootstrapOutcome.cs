/*
 * Immutable value-equality record pairing a success flag with two directories and a message.
 */
namespace TaldaTec.Installer;

internal sealed record BootstrapOutcome(
    bool Success,
    string SuiteRootDir,
    string ReEngineInstallDir,
    string Message);
