/*
 * Drives the game installer's entry point in this process with argument lists, then checks its
 * exit code and the files left in per-test temp folders. Each test calls Run, which goes straight
 * to RunMain, and then inspects the install folder, the .ready marker, settings.json under the
 * data folder and the install manifest. The tests share process-wide state: an environment
 * variable named to the base class and the static bootstrap seam. Dispose clears that seam, so a
 * replaced runner never reaches a later test. The expected codes are 0 for success, 1 for a failed
 * install, 2 for argument errors and 3 for isolated runs whose folders are missing or outside the
 * test area.
 */
using System.IO.Compression;
using TaldaTec.Installer;
using Xunit;
using InstallerProgram = TaldaTec.Installer.Program;

namespace Program.Tests;

/// <summary>The game's setup (TaldaTec.Installer) through <c>Program.RunMain</c>, in temp folders.</summary>
[Collection(ProcessStateCollection.Name)]
public sealed class GameInstallerTests() : ProgramRunTests("APP_ISOLATED_TEST")
{
    /// <summary>
    /// The exe and the module are what the embedded payload puts in the install folder; a custom
    /// --payload zip can leave the module out.
    /// </summary>
    private const string Exe = "SelvoNia-OuterFortress-Cart-01.exe";
    private const string Module = "app/SelvoNia-OuterFortress-Cart-01.recomp";

    public override void Dispose()
    {
        // The seam is static, so a runner set by one test would otherwise be used by every later
        // run in the collection.
        InstallerBootstrapHelper.ExternalBootstrapRunnerForTests = null;
        base.Dispose();
    }

    /// <summary>
    /// Runs in this process, so console output goes to the base class's captured writers and the
    /// static seam applies.
    /// </summary>
    private static int Run(params string[] args) => InstallerProgram.RunMain(args);

    /// <summary>
    /// Reads the raw text, so the callers match substrings against the indented JSON. A change in
    /// the serializer's spacing would break those checks.
    /// </summary>
    private static string Settings(string dataDir) => File.ReadAllText(Path.Combine(dataDir, "config", "settings.json"));

    [Fact]
    public void AutomationPortAndArgumentErrorsExitTwo()
    {
        // Each call trips a different argument fault: the automation port flag in both value
        // forms, an unknown profile, --install-dir without its value, and an unknown flag.
        Assert.Equal(2, Run("--automation-port", "5000"));
        Assert.Equal(2, Run("--silent", "--automation-port=1"));
        Assert.Equal(2, Run("--profile", "custom"));
        Assert.Equal(2, Run("--install-dir"));
        Assert.Equal(2, Run("--silent", "--bogus", "--data-dir", _t.Sub("data")));
        // Argument errors exit before any folder is made, even when --data-dir was given.
        Assert.False(Directory.Exists(_t.Sub("data")));
    }

    [Fact]
    public void HelpAndVersionExitZero()
    {
        Assert.Equal(0, Run("--version"));
        Assert.Contains("0.1.0", _stdout.ToString());
        Assert.Equal(0, Run("--help"));
    }

    [Fact]
    public void VerifyEmbeddedPayloadAndDryRunWritesNothing()
    {
        // --verify checks only the embedded payload. --dry-run with both folders named must create
        // neither, which the two checks below confirm.
        Assert.Equal(0, Run("--silent", "--verify", "--data-dir", _t.Sub("data")));
        Assert.Equal(0, Run("--silent", "--dry-run", "--install-dir", _t.Sub("game"), "--data-dir", _t.Sub("data")));
        Assert.False(Directory.Exists(_t.Sub("game")));
        Assert.False(Directory.Exists(_t.Sub("data")));
    }

    [Fact]
    public void LightweightInstallWithInstallDirOrSuiteDir()
    {
        // --launch-after is forwarded as --launch, which Foundation's parser accepts.
        Assert.Equal(0, Run("--silent", "--launch-after", "--install-dir", _t.Sub("game"), "--data-dir", _t.Sub("data")));
        Assert.True(File.Exists(_t.Sub("game", Exe)));
        Assert.True(File.Exists(_t.Sub("game", Module)));
        // The marker holds the lowercase module id, and settings record the default profile.
        Assert.Contains("selvonia-outerfortress-cart-01", File.ReadAllText(_t.Sub("game", ".ready")));
        Assert.Contains("\"installProfile\": \"lightweight\"", Settings(_t.Sub("data")));

        var suite = _t.Sub("s", "suite");
        // With --suite-dir and no --install-dir, the game goes to <suite>/games/<name>.
        Assert.Equal(0, Run("--silent", "--suite-dir", suite, "--data-dir", _t.Sub("s", "data")));
        var game = Path.Combine(suite, "games", "SelvoNia-OuterFortress-Cart-01");
        Assert.True(File.Exists(Path.Combine(game, Exe)));
        Assert.True(File.Exists(Path.Combine(game, ".ready")));
        var settings = Settings(_t.Sub("s", "data"));
        // Serialize produces the JSON-escaped form of the path, so backslashes in Windows paths
        // match the way settings.json stores them.
        Assert.Contains(System.Text.Json.JsonSerializer.Serialize(suite), settings);
        Assert.Contains("\"reEngineInstallDir\"", settings);
        // The saved profile is read back as the default of the next run.
        Assert.True(InstallerSettingsAndRomPreserver.TryReadSavedInstallSettings(_t.Sub("s", "data"), out var profile, out var savedSuite, out _));
        Assert.Equal("lightweight", profile);
        Assert.Equal(suite, savedSuite);
    }

    [Fact]
    public void FullProfileBootstrapsEngineAndRuntimeOnce()
    {
        var suite = _t.Sub("suite");
        var args = new[] { "--silent", "--profile", "full", "--suite-dir", suite, "--data-dir", _t.Sub("data") };
        Assert.Equal(0, Run(args));
        // The engine may sit at the suite root or in a reEngine subfolder; either passes.
        Assert.True(File.Exists(Path.Combine(suite, "reEngine.exe")) || File.Exists(Path.Combine(suite, "reEngine", "reEngine.exe")));
        // The runtime goes under engines/reCart/<version> and gets its own .ready marker.
        Assert.True(File.Exists(Path.Combine(suite, "engines", "reCart", "v0.1.3", "reCart.exe")));
        Assert.True(File.Exists(Path.Combine(suite, "engines", "reCart", "v0.1.3", ".ready")));
        Assert.True(File.Exists(Path.Combine(suite, "games", "SelvoNia-OuterFortress-Cart-01", Exe)));
        Assert.Contains("\"installProfile\": \"full\"", Settings(_t.Sub("data")));

        // The second run takes the saved profile (full), finds both and starts no setup.
        var started = 0;
        // Counts any attempt to start bundled setup and would report failure. Because started
        // stays 0, the run found the engine and runtime already present.
        InstallerBootstrapHelper.ExternalBootstrapRunnerForTests = (_, _, _) => { started++; return Task.FromResult(1); };
        Assert.Equal(0, Run("--silent", "--suite-dir", suite, "--data-dir", _t.Sub("data")));
        Assert.Equal(0, started);
        Assert.Contains("\"installProfile\": \"full\"", Settings(_t.Sub("data")));
        // ...and hands it on to the install, which records it.
        Assert.Contains("\"install_profile\": \"full\"", File.ReadAllText(Path.Combine(suite, "games", "SelvoNia-OuterFortress-Cart-01", "app", "install-manifest.json")));
    }

    [Fact]
    public void LaunchStartsInstalledGame()
    {
        var suite = _t.Sub("suite");
        Assert.Equal(0, Run("--silent", "--profile", "full", "--suite-dir", suite, "--data-dir", _t.Sub("data")));

        // A run that keeps its data beside the game is not isolated, so it may start the game.
        Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", null);
        var game = Path.Combine(suite, "games", "SelvoNia-OuterFortress-Cart-01");
        // No --data-dir is given, so data lives under the game folder. That is why the args file
        // is looked for in game/data/logs.
        Assert.Equal(0, Run("--silent", "--launch", "--suite-dir", suite, "--install-dir", game));

        // The launcher starts the reCart player (the stand-in), which records its arguments.
        var playerArgs = Path.Combine(game, "data", "logs", "reCart.args.txt");
        // The player starts asynchronously. This polls up to 150 times with 200 ms waits, about 30
        // seconds, before the assert fails.
        for (var i = 0; i < 150 && !File.Exists(playerArgs); i++) Thread.Sleep(200);
        Assert.True(File.Exists(playerArgs));
    }

    [Fact]
    public void FullProfileFailsWhenBundledSetupFails()
    {
        // Every bundled setup now reports exit code 5.
        InstallerBootstrapHelper.ExternalBootstrapRunnerForTests = (_, _, _) => Task.FromResult(5);
        var suite = _t.Sub("suite");
        // Exit 1, and the games folder is never created, so the game is installed only after setup
        // succeeds.
        Assert.Equal(1, Run("--silent", "--profile", "full", "--suite-dir", suite, "--data-dir", _t.Sub("data"), "--log-dir", _t.Sub("logs")));
        Assert.False(Directory.Exists(Path.Combine(suite, "games")));
        // An explicit --log-dir gets the run's lines even though nothing else created it.
        Assert.Contains("[ERROR]", File.ReadAllText(_t.Sub("logs", "installer.log")));
    }

    [Fact]
    public void UpgradeKeepsSettings()
    {
        var game = _t.Sub("game");
        var data = _t.Sub("game", "data");
        Assert.Equal(0, Run("--silent", "--install-dir", game, "--data-dir", data));
        var settingsPath = Path.Combine(data, "config", "settings.json");
        // Inserts a user key before installProfile by text replacement, which relies on the
        // indented layout. The upgrade below must carry the key over.
        File.WriteAllText(settingsPath, Settings(data).Replace("\"installProfile\"", "\"userKey\": \"kept\",\n  \"installProfile\""));

        Assert.Equal(0, Run("--silent", "--install-dir", game, "--data-dir", data));
        Assert.Contains("\"userKey\": \"kept\"", Settings(data));
        // No mgr_preserve_* folder written in the last minute may remain in system temp after the
        // upgrade.
        Assert.DoesNotContain(Directory.GetDirectories(Path.GetTempPath(), "mgr_preserve_*"), d => Directory.GetLastWriteTimeUtc(d) > DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public void PayloadFlagReplacesEmbeddedPayload()
    {
        var zip = _t.Sub("custom.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // The zip holds the exe name and one extra file, but no module.
            using (var w = new StreamWriter(archive.CreateEntry(Exe).Open())) w.Write("exe");
            using (var w = new StreamWriter(archive.CreateEntry("custom.txt").Open())) w.Write("custom");
        }

        Assert.Equal(0, Run("--silent", "--payload", zip, "--install-dir", _t.Sub("game"), "--data-dir", _t.Sub("data")));
        Assert.Equal("custom", File.ReadAllText(_t.Sub("game", "custom.txt")));
        // The custom payload replaces the embedded one entirely, so the module is absent.
        Assert.False(File.Exists(_t.Sub("game", Module)));
        // A missing payload file gives 1 rather than 2, so it counts as an install failure, not an
        // argument error.
        Assert.Equal(1, Run("--silent", "--payload", _t.Sub("missing.zip"), "--install-dir", _t.Sub("game2"), "--data-dir", _t.Sub("data")));
    }

    [Fact]
    public void UninstallKeepsDataUnlessPurged()
    {
        var game = _t.Sub("game");
        var data = _t.Sub("game", "data");
        Assert.Equal(0, Run("--silent", "--install-dir", game, "--data-dir", data));
        Assert.Equal(0, Run("--silent", "--uninstall", "--install-dir", game, "--data-dir", data));
        Assert.False(File.Exists(Path.Combine(game, Exe)));
        Assert.False(File.Exists(Path.Combine(game, ".ready")));
        // A plain uninstall removes the game files but keeps the data folder's settings.
        Assert.True(File.Exists(Path.Combine(data, "config", "settings.json")));

        Assert.Equal(0, Run("--silent", "--install-dir", game, "--data-dir", data));
        Assert.Equal(0, Run("--silent", "--uninstall", "--purge-data", "--install-dir", game, "--data-dir", data));
        // --purge-data also removes the settings.
        Assert.False(File.Exists(Path.Combine(data, "config", "settings.json")));
        Assert.False(File.Exists(Path.Combine(game, ".ready")));
    }

    [Fact]
    public void SetupAndItsUninstallerCopyRunAlone()
    {
        // The setup copied into an empty folder installs; the uninstaller copy it leaves in app/
        // runs from there and removes the game.
        var setup = CopyAlone("TaldaTec.Installer.exe", "setup");
        var game = _t.Sub("game");
        Assert.Equal(0, Mono(setup, "--silent", "--install-dir", game, "--data-dir", _t.Sub("data")));
        Assert.True(File.Exists(Path.Combine(game, Exe)));

        // The uninstaller copy that the install placed in app/ runs from there and removes both
        // the exe and the module.
        Assert.Equal(0, Mono(Path.Combine(game, "app", "SelvoNia-OuterFortress-Cart-01-Uninstall.exe"), "--silent", "--install-dir", game, "--data-dir", _t.Sub("data")));
        Assert.False(File.Exists(Path.Combine(game, Exe)));
        Assert.False(File.Exists(Path.Combine(game, Module)));
    }

    [Fact]
    public void IsolatedRunWithoutDataDirExitsThree()
    {
        // An isolated run without --data-dir gives 3. So does an install folder under system temp
        // but outside this test's folder, even with --data-dir given.
        Assert.Equal(3, Run("--silent", "--install-dir", _t.Sub("game")));
        Assert.Equal(3, Run("--silent", "--install-dir", Path.Combine(Path.GetTempPath(), "elsewhere-" + Guid.NewGuid().ToString("N")), "--data-dir", _t.Sub("data")));
        // Nothing is created before the refusal.
        Assert.False(Directory.Exists(_t.Sub("game")));
    }
}
