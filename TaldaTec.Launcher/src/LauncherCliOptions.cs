/*
 * Carries the launcher's parsed command-line settings as one immutable record: argument arrays at
 * each stage, directories, file paths, an optional automation port and mode flags.
 */
namespace TaldaTec.Launcher;

/// <summary>
/// Record equality compares the string arrays by reference, so two instances with identical
/// argument contents but separate arrays are not equal.
/// </summary>
internal sealed record LauncherCliOptions(
    string[] RawArgs,
    string[] SanitizedArgs,
    string[] ForwardedArgs,
    string ReEngineDir,
    string SuiteDir,
    string DataDir,
    string ConfigPath,
    string LogDir,
    string SaveDir,
    string OpenPath,
    bool HasExplicitOpenOrModule,
    bool UsedLegacyModuleFlag,
    string RomPath,
    string DumpScreenshotPath,
    string DumpAudioPath,
    string FixturePath,
    int? AutomationPort,
    bool ShowHelp,
    bool ShowVersion,
    bool DryRun,
    bool Verify,
    bool WaitRequested,
    bool StrippedAutoStart)
{
}
