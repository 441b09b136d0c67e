namespace Foundation.Core;

/// <summary>
/// The folders and switches of one program run, read from its arguments (<c>--data-dir</c>,
/// <c>--config</c>, <c>--log-dir</c>, <c>--dry-run</c>, as <c>--k v</c> or <c>--k=v</c>) and
/// environment. Creates nothing on disk.
/// </summary>
public sealed partial class AppEnvironment
{
    public AppEnvironment(
        string appId,
        IReadOnlyList<string>? args = null,
        string? baseDirectory = null,
        string? configRelativePath = null,
        SandboxResolution? sandbox = null)
    {
        args ??= [];
        var envPrefix = appId.Trim().ToUpperInvariant().Replace('-', '_').Replace(' ', '_');
        BaseDirectory = string.IsNullOrWhiteSpace(baseDirectory) ? AppContext.BaseDirectory : Path.GetFullPath(baseDirectory);
        DryRun = args.Any(a => string.Equals(a, "--dry-run", StringComparison.OrdinalIgnoreCase));
        Sandbox = sandbox ?? SandboxResolution.Inactive;

        // The argument wins, then {EnvPrefix}_DATA_DIR, DATA_DIR and APP_HOME, then <base>/data.
        var dataDir = ReadOption(args, "--data-dir")
            ?? new[] { envPrefix + "_DATA_DIR", "DATA_DIR", "APP_HOME" }
                .Select(Environment.GetEnvironmentVariable)
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
            ?? Path.Combine(BaseDirectory, "data");
        DataDirectory = Path.GetFullPath(dataDir);

        var config = ReadOption(args, "--config");
        ConfigFilePath = config is null
            ? Path.Combine(DataDirectory, configRelativePath ?? Path.Combine("config", "settings.json"))
            : Path.GetFullPath(config);
        var logDir = ReadOption(args, "--log-dir");
        LogDirectory = logDir is null ? Path.Combine(DataDirectory, "logs") : Path.GetFullPath(logDir);
    }

    public string BaseDirectory { get; }
    public string DataDirectory { get; }
    public string ConfigFilePath { get; }
    public string LogDirectory { get; }
    public bool DryRun { get; }
    public SandboxResolution Sandbox { get; }

    private static string? ReadOption(IReadOnlyList<string> args, string name)
    {
        string? value = null;
        for (int i = 0; i < args.Count; i++)
        {
            var a = args[i];
            if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count)
                value = args[++i];
            else if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                value = a.Substring(name.Length + 1);
        }
        return string.IsNullOrWhiteSpace(value) ? null : value!.Trim().Trim('"');
    }
}
