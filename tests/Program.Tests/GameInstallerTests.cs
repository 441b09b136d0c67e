using System.IO.Compression;
using TaldaTec.Installer;
using Xunit;
using InstallerProgram = TaldaTec.Installer.Program;

namespace Program.Tests;

/// <summary>The game's setup (001) through <c>Program.RunMain</c>, in temp folders.</summary>
[Collection(ProcessStateCollection.Name)]
public sealed class GameInstallerTests : IDisposable
{
    private const string Exe = "SelvoNia-OuterFortress-Cart-01.exe";
    private const string Module = "app/SelvoNia-OuterFortress-Cart-01.recomp";
    private readonly TempDir _tmp = new();
    private readonly string? _oldIsolated = Environment.GetEnvironmentVariable("APP_ISOLATED_TEST");

    public GameInstallerTests() => Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", "1");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", _oldIsolated);
        InstallerBootstrapHelper.ExternalBootstrapRunnerForTests = null;
        _tmp.Dispose();
    }

    private static int Run(params string[] args) => InstallerProgram.RunMain(args);

    private static string Settings(string dataDir) => File.ReadAllText(Path.Combine(dataDir, "config", "settings.json"));

    private static string Capture(Func<int> run, out int code)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { code = run(); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }

    [Fact]
    public void AutomationPortAndArgumentErrorsExitTwo()
    {
        Assert.Equal(2, Run("--automation-port", "5000"));
        Assert.Equal(2, Run("--silent", "--automation-port=1"));
        Assert.Equal(2, Run("--profile", "custom"));
        Assert.Equal(2, Run("--install-dir"));
        Assert.Equal(2, Run("--silent", "--bogus", "--data-dir", _tmp.Sub("data")));
        Assert.False(Directory.Exists(_tmp.Sub("data")));
    }

    [Fact]
    public void HelpAndVersionExitZero()
    {
        Assert.Equal(0, Run("--help"));
        var output = Capture(() => Run("--version"), out var code);
        Assert.Equal(0, code);
        Assert.Contains("0.1.0", output);
    }

    [Fact]
    public void VerifyEmbeddedPayloadAndDryRunWritesNothing()
    {
        Assert.Equal(0, Run("--silent", "--verify", "--data-dir", _tmp.Sub("data")));
        Assert.Equal(0, Run("--silent", "--dry-run", "--install-dir", _tmp.Sub("game"), "--data-dir", _tmp.Sub("data")));
        Assert.False(Directory.Exists(_tmp.Sub("game")));
        Assert.False(Directory.Exists(_tmp.Sub("data")));
    }

    [Fact]
    public void LightweightInstallWithInstallDirOrSuiteDir()
    {
        // --launch-after is forwarded as --launch, which Foundation's parser accepts.
        Assert.Equal(0, Run("--silent", "--launch-after", "--install-dir", _tmp.Sub("game"), "--data-dir", _tmp.Sub("data")));
        Assert.True(File.Exists(_tmp.Sub("game", Exe)));
        Assert.True(File.Exists(_tmp.Sub("game", Module)));
        Assert.Contains("selvonia-outerfortress-cart-01", File.ReadAllText(_tmp.Sub("game", ".ready")));
        Assert.Contains("\"installProfile\": \"lightweight\"", Settings(_tmp.Sub("data")));

        var suite = _tmp.Sub("s", "suite");
        Assert.Equal(0, Run("--silent", "--suite-dir", suite, "--data-dir", _tmp.Sub("s", "data")));
        var game = Path.Combine(suite, "games", "SelvoNia-OuterFortress-Cart-01");
        Assert.True(File.Exists(Path.Combine(game, Exe)));
        Assert.True(File.Exists(Path.Combine(game, ".ready")));
        var settings = Settings(_tmp.Sub("s", "data"));
        Assert.Contains(System.Text.Json.JsonSerializer.Serialize(suite), settings);
        Assert.Contains("\"reEngineInstallDir\"", settings);
        // The saved profile is read back as the default of the next run.
        Assert.True(InstallerSettingsAndRomPreserver.TryReadSavedInstallSettings(_tmp.Sub("s", "data"), out var profile, out var savedSuite, out _));
        Assert.Equal("lightweight", profile);
        Assert.Equal(suite, savedSuite);
    }

    [Fact]
    public void FullProfileBootstrapsEngineAndRuntimeOnce()
    {
        var suite = _tmp.Sub("suite");
        var args = new[] { "--silent", "--profile", "full", "--suite-dir", suite, "--data-dir", _tmp.Sub("data") };
        Assert.Equal(0, Run(args));
        Assert.True(File.Exists(Path.Combine(suite, "reEngine.exe")) || File.Exists(Path.Combine(suite, "reEngine", "reEngine.exe")));
        Assert.True(File.Exists(Path.Combine(suite, "engines", "reCart", "v0.1.3", "reCart.exe")));
        Assert.True(File.Exists(Path.Combine(suite, "engines", "reCart", "v0.1.3", ".ready")));
        Assert.True(File.Exists(Path.Combine(suite, "games", "SelvoNia-OuterFortress-Cart-01", Exe)));
        Assert.Contains("\"installProfile\": \"full\"", Settings(_tmp.Sub("data")));

        // The second run takes the saved profile (full), finds both and starts no setup.
        var started = 0;
        InstallerBootstrapHelper.ExternalBootstrapRunnerForTests = (_, _, _) => { started++; return Task.FromResult(1); };
        Assert.Equal(0, Run("--silent", "--suite-dir", suite, "--data-dir", _tmp.Sub("data")));
        Assert.Equal(0, started);
        Assert.Contains("\"installProfile\": \"full\"", Settings(_tmp.Sub("data")));
    }

    [Fact]
    public void LaunchStartsInstalledGame()
    {
        var suite = _tmp.Sub("suite");
        Assert.Equal(0, Run("--silent", "--profile", "full", "--suite-dir", suite, "--data-dir", _tmp.Sub("data")));

        // A run that keeps its data beside the game is not isolated, so it may start the game.
        Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", null);
        var game = Path.Combine(suite, "games", "SelvoNia-OuterFortress-Cart-01");
        Assert.Equal(0, Run("--silent", "--launch", "--suite-dir", suite, "--install-dir", game));

        // The launcher starts the reCart player (the stand-in), which records its arguments.
        var playerArgs = Path.Combine(game, "data", "logs", "reCart.args.txt");
        for (var i = 0; i < 150 && !File.Exists(playerArgs); i++) Thread.Sleep(200);
        Assert.True(File.Exists(playerArgs));
    }

    [Fact]
    public void FullProfileFailsWhenBundledSetupFails()
    {
        InstallerBootstrapHelper.ExternalBootstrapRunnerForTests = (_, _, _) => Task.FromResult(5);
        var suite = _tmp.Sub("suite");
        Assert.Equal(1, Run("--silent", "--profile", "full", "--suite-dir", suite, "--data-dir", _tmp.Sub("data")));
        Assert.False(Directory.Exists(Path.Combine(suite, "games")));
    }

    [Fact]
    public void UpgradeKeepsRomAndSettings()
    {
        var game = _tmp.Sub("game");
        var data = _tmp.Sub("game", "data");
        Assert.Equal(0, Run("--silent", "--install-dir", game, "--data-dir", data));
        File.WriteAllText(Path.Combine(data, "rom", "cart.nes"), "rom");
        var settingsPath = Path.Combine(data, "config", "settings.json");
        File.WriteAllText(settingsPath, Settings(data).Replace("\"installProfile\"", "\"userKey\": \"kept\",\n  \"installProfile\""));

        Assert.Equal(0, Run("--silent", "--install-dir", game, "--data-dir", data));
        Assert.Equal("rom", File.ReadAllText(Path.Combine(data, "rom", "cart.nes")));
        Assert.Contains("\"userKey\": \"kept\"", Settings(data));
        Assert.DoesNotContain(Directory.GetDirectories(Path.GetTempPath(), "mgr_preserve_*"), d => Directory.GetLastWriteTimeUtc(d) > DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public void PayloadFlagReplacesEmbeddedPayload()
    {
        var zip = _tmp.Sub("custom.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(archive.CreateEntry(Exe).Open())) w.Write("exe");
            using (var w = new StreamWriter(archive.CreateEntry("custom.txt").Open())) w.Write("custom");
        }

        Assert.Equal(0, Run("--silent", "--payload", zip, "--install-dir", _tmp.Sub("game"), "--data-dir", _tmp.Sub("data")));
        Assert.Equal("custom", File.ReadAllText(_tmp.Sub("game", "custom.txt")));
        Assert.False(File.Exists(_tmp.Sub("game", Module)));
        Assert.Equal(1, Run("--silent", "--payload", _tmp.Sub("missing.zip"), "--install-dir", _tmp.Sub("game2"), "--data-dir", _tmp.Sub("data")));
    }

    [Fact]
    public void UninstallKeepsDataUnlessPurged()
    {
        var game = _tmp.Sub("game");
        var data = _tmp.Sub("game", "data");
        Assert.Equal(0, Run("--silent", "--install-dir", game, "--data-dir", data));
        Assert.Equal(0, Run("--silent", "--uninstall", "--install-dir", game, "--data-dir", data));
        Assert.False(File.Exists(Path.Combine(game, Exe)));
        Assert.False(File.Exists(Path.Combine(game, ".ready")));
        Assert.True(File.Exists(Path.Combine(data, "config", "settings.json")));

        Assert.Equal(0, Run("--silent", "--install-dir", game, "--data-dir", data));
        Assert.Equal(0, Run("--silent", "--uninstall", "--purge-data", "--install-dir", game, "--data-dir", data));
        Assert.False(File.Exists(Path.Combine(data, "config", "settings.json")));
        Assert.False(File.Exists(Path.Combine(game, ".ready")));
    }

    [Fact]
    public void IsolatedRunWithoutDataDirExitsThree()
    {
        Assert.Equal(3, Run("--silent", "--install-dir", _tmp.Sub("game")));
        Assert.Equal(3, Run("--silent", "--install-dir", Path.Combine(Path.GetTempPath(), "elsewhere-" + Guid.NewGuid().ToString("N")), "--data-dir", _tmp.Sub("data")));
        Assert.False(Directory.Exists(_tmp.Sub("game")));
    }
}
