/*
 * Groups the parsed command-line settings into one immutable value: paths, mode flags, an optional
 * automation port and token, and leftover arguments.
 */
namespace TaldaTec.Installer;

/// <summary>
/// Record equality compares ForwardedArgs by array reference, so two options with equal argument
/// contents still compare unequal.
/// </summary>
internal sealed record HostCliOptions(
    string ProfileId,
    bool HasExplicitProfile,
    string SuiteDir,
    string ReEngineDir,
    string OfflineBundlePath,
    string InstallDir,
    string DataDir,
    string ConfigPath,
    string LogDir,
    string PayloadPath,
    bool Silent,
    bool DryRun,
    bool VerifyOnly,
    bool Uninstall,
    bool PurgeData,
    bool NoShortcuts,
    bool LaunchAfter,
    bool NoLaunch,
    bool ShowHelp,
    bool ShowVersion,
    int? AutomationPort,
    string AutomationToken,
    string[] ForwardedArgs);
