namespace Foundation.Installer;

/// <summary>
/// Carries the arguments the installer binary consumes:
/// install and data directories, sibling engine dirs, and the boolean toggles.
/// </summary>
public sealed record InstallerCliOptions(
    string? InstallDir,
    string? DataDir,
    string? ConfigPath,
    string? LogDir,
    string? PayloadPath,
    string? ProfileId,
    string? ReEngineDir,
    string? SuiteDir,
    bool Uninstall,
    bool PurgeData,
    bool VerifyOnly,
    bool NoShortcuts,
    bool AutoStart,
    bool LaunchAfter,
    bool NoLaunch,
    bool Silent,
    bool DryRun,
    bool MigrateLegacy,
    bool ShowHelp,
    bool ShowVersion)
{
    /// <summary>
    /// Declared outside the positional parameters, so it is set only through an object initializer
    /// or a with-expression, stays null otherwise, and is left out of Deconstruct. Record equality
    /// still compares it, so two options differing only here are unequal.
    /// </summary>
    public string? OfflineBundlePath { get; init; }

    /// <summary>
    /// Returns <see cref="ReEngineDir"/> when it is non-blank, otherwise
    /// <see cref="SuiteDir"/>.
    /// </summary>
    public string? SecondaryDir =>
        !string.IsNullOrWhiteSpace(ReEngineDir) ? ReEngineDir : SuiteDir;

    /// <summary>
    /// Returns <c>--reengine-dir</c> when <see cref="ReEngineDir"/> is
    /// non-blank, <c>--suite-dir</c> when only <see cref="SuiteDir"/> is
    /// non-blank, and <c>null</c> otherwise.
    /// </summary>
    public string? SecondaryFlagName =>
        !string.IsNullOrWhiteSpace(ReEngineDir) ? "--reengine-dir" :
        !string.IsNullOrWhiteSpace(SuiteDir) ? "--suite-dir" :
        null;
}
