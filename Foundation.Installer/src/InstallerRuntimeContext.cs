namespace Foundation.Installer;

using System.Text;
using System.Text.Json;
using Foundation.Core;

/// <summary>
/// The folders, switches, sandbox and registry of one setup run (<c>--data-dir</c>,
/// <c>--config</c>, <c>--log-dir</c>, <c>--dry-run</c>), with the same isolation rules as
/// <see cref="InstallerEngineCore"/>.
/// </summary>
public sealed class InstallerRuntimeContext
{
    private bool _createLogDirectoryOnWrite;

    public InstallerRuntimeContext(string? dataDirectory, string? configPath, string? logDirectory, bool dryRun, string envPrefix)
    {
        DataDirectory = string.IsNullOrWhiteSpace(dataDirectory) ? null : Path.GetFullPath(dataDirectory);
        ConfigFilePath = string.IsNullOrWhiteSpace(configPath) ? null : Path.GetFullPath(configPath);
        LogDirectory = string.IsNullOrWhiteSpace(logDirectory) ? null : Path.GetFullPath(logDirectory);
        _createLogDirectoryOnWrite = LogDirectory is not null;
        DryRun = dryRun;
        if (ConfigFilePath is not null && File.Exists(ConfigFilePath))
            ConfigOverride = JsonSerializer.Deserialize<InstallerConfigOverride>(File.ReadAllText(ConfigFilePath, Encoding.UTF8));
        Registry = PlatformRegistryFactory.CreateDefault(EffectiveSandbox, ShouldSuppressHostMutations);
    }

    public string? DataDirectory { get; }
    public string? ConfigFilePath { get; }
    public string? LogDirectory { get; private set; }
    public bool DryRun { get; }
    public InstallerConfigOverride? ConfigOverride { get; }
    public SandboxResolution Sandbox { get; } = SandboxResolution.Inactive;
    public IPlatformRegistry Registry { get; }

    public bool IsIsolatedTestProcess =>
        Environment.GetEnvironmentVariable("APP_ISOLATED_TEST")?.Trim() is { } v
        && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase));

    /// <summary>A process marked as an isolated test ignores any active sandbox.</summary>
    public bool IsSandboxActive => Sandbox.IsSandboxActive && !IsIsolatedTestProcess;
    public SandboxResolution EffectiveSandbox => IsSandboxActive ? Sandbox : SandboxResolution.Inactive;

    /// <summary>Isolated tests, and runs whose data folder is not the "data" folder beside the program.</summary>
    public bool IsStage1Isolated =>
        IsIsolatedTestProcess ||
        (!IsSandboxActive && DataDirectory is not null && !string.Equals(
            DataDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "data")),
            StringComparison.OrdinalIgnoreCase));
    public bool ShouldSuppressHostMutations => IsStage1Isolated;
    public bool ShouldSuppressLiveHostMutations => IsStage1Isolated || IsSandboxActive;

    public static bool IsSafeIsolatedInstallDirectory(string candidateDir) => FileLockRetryHelper.IsSafeIsolatedInstallDirectory(candidateDir);

    /// <summary>
    /// Without <c>--log-dir</c>, logs go to <c>&lt;installDir&gt;/logs</c>; a dry run creates nothing,
    /// and for an install folder that is not there yet the log folder waits for the first line.
    /// </summary>
    public void EnsureDefaultLogDirectory(string installDir)
    {
        LogDirectory ??= Path.Combine(installDir, "logs");
        if (DryRun || !Directory.Exists(installDir))
            _createLogDirectoryOnWrite = true;
        else
            Directory.CreateDirectory(LogDirectory);
    }

    /// <summary>
    /// Appends one line to <c>installer.log</c>, opening and closing the file each time; the log
    /// folder is created once, by the first line when none was made before, and not again once
    /// removed (an uninstall may purge it mid-run); a dry run writes nothing.
    /// </summary>
    public void WriteLog(string level, string message)
    {
        if (LogDirectory is null || DryRun || (!_createLogDirectoryOnWrite && !Directory.Exists(LogDirectory)))
            return;
        try
        {
            if (_createLogDirectoryOnWrite)
                Directory.CreateDirectory(LogDirectory);
            _createLogDirectoryOnWrite = false;
            File.AppendAllText(Path.Combine(LogDirectory, "installer.log"), $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z] [{level}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
