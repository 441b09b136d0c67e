/*
 * These tests run the reEngine installer's RunMain in process and check its exit codes, captured
 * console text and the files it leaves in a fresh temp folder. The base class clears the listed
 * environment variables, sets APP_ISOLATED_TEST=1 and redirects the console; it restores all of
 * them on Dispose. Most calls go through Run, which adds --data-dir so data stays in the TempDir.
 * Two tests clear APP_ISOLATED_TEST so that legacy migration and launching take effect. One test
 * runs a copied exe under mono.
 */
using System.Text.Json.Nodes;
using Xunit;
using ReEngineSetup = reEngine.Installer.Program;

namespace Program.Tests;

/// <summary>The engine's setup (reEngine.Installer) through Program.RunMain, installing its embedded payload (the stand-in engine) into temp folders.</summary>
[Collection(ProcessStateCollection.Name)]
public sealed class ReEngineInstallerTests() : ProgramRunTests("APP_ISOLATED_TEST", "REENGINE_LEGACY_DIR", "REENGINE_INSTALL_DIR")
{
    /// <summary>
    /// The caller's options come first and "--data-dir Data" is always appended, so every
    /// in-process run keeps its data under the TempDir; the installer's exit code is returned as
    /// is.
    /// </summary>
    private int Run(params string[] args) => ReEngineSetup.RunMain([.. args, "--data-dir", Data]);

    /// <summary>
    /// Reads data/config/settings.json under the install dir and casts the root to JsonObject; a
    /// missing file or a non-object root throws, which fails the test.
    /// </summary>
    private static JsonObject Settings(string installDir) =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(installDir, "data", "config", "settings.json")))!;

    [Fact]
    public void Refuses_automation_port_unknown_options_and_bad_profile_with_exit_2()
    {
        // _stderr is never cleared, so each Contains checks text gathered from all earlier runs in
        // this test, not only the latest one.
        Assert.Equal(2, Run("--automation-port", "9000"));
        Assert.Contains("Automation loopback is disabled", _stderr.ToString());
        Assert.Equal(2, Run("--bogus"));
        Assert.Contains("Unknown option", _stderr.ToString());
        Assert.Equal(2, Run("--profile", "custom", "--install-dir", _t.Sub("x")));
        Assert.Contains("Invalid --profile 'custom'", _stderr.ToString());
        // The invalid profile must be refused before anything is created, so the install dir must
        // not exist afterwards.
        Assert.False(Directory.Exists(_t.Sub("x")));
    }

    [Fact]
    public void Prints_version_and_help()
    {
        Assert.Equal(0, Run("--version"));
        Assert.Equal("0.6.1", _stdout.ToString().Trim());
        Assert.Equal(0, Run("--help"));
        Assert.Contains("Usage: reEngine-Setup.exe", _stdout.ToString());
        // Neither option may create anything, not even the --data-dir folder, so the temp root
        // stays empty.
        Assert.Empty(Directory.GetFileSystemEntries(_t.Path));
    }

    [Fact]
    public void Verifies_the_embedded_payload()
    {
        Assert.Equal(0, Run("--verify", "--silent"));
        Assert.Contains("Verified reEngine v0.6.1 payload", _stdout.ToString());
    }

    [Fact]
    public void Dry_run_reports_and_writes_nothing()
    {
        var dir = _t.Sub("suite", "reEngine");
        Assert.Equal(0, Run("--dry-run", "--silent", "--install-dir", dir));
        Assert.Contains("[DRY-RUN]", _stdout.ToString());
        // Checking the parent "suite" shows that the dry run created no ancestor folder either.
        Assert.False(Directory.Exists(_t.Sub("suite")));
    }

    [Fact]
    public void Silent_install_places_the_engine_and_writes_settings_for_each_dir_form()
    {
        // --install-dir as given; --suite-dir S derives S/reEngine; --reengine-dir R installs into R.
        var forms = new (string[] Args, string Install, string Suite)[]
        {
            (["--install-dir", _t.Sub("a", "reEngine"), "--profile", "Full"], _t.Sub("a", "reEngine"), _t.Sub("a", "reEngine")),
            (["--suite-dir", _t.Sub("b")], _t.Sub("b", "reEngine"), _t.Sub("b")),
            (["--reengine-dir", _t.Sub("c", "engine")], _t.Sub("c", "engine"), _t.Sub("c", "engine")),
        };
        // Each form gives its expected install and suite dirs. For example, "--suite-dir b"
        // installs into b/reEngine, puts engines under b and records b as suiteInstallDir.
        foreach (var (args, install, suite) in forms)
        {
            Assert.Equal(0, Run(["--silent", .. args]));
            Assert.True(File.Exists(Path.Combine(install, "reEngine.exe")), install);
            Assert.True(Directory.Exists(Path.Combine(suite, "engines")), suite);
            var s = Settings(install);
            Assert.Equal("reengine", (string?)s["appId"]);
            // Without --profile the setting is "lightweight"; "Full" is stored in lower case.
            Assert.Equal(args.Contains("Full") ? "full" : "lightweight", (string?)s["installProfile"]);
            Assert.Equal(suite, (string?)s["suiteInstallDir"]);
            Assert.Equal(install, (string?)s["reEngineInstallDir"]);
        }
    }

    [Fact]
    public void Migrates_legacy_settings_and_roms_and_cleans_up_only_when_confirmed()
    {
        // REENGINE_LEGACY_DIR is read only outside isolated test runs; --data-dir keeps the run isolated from the host.
        Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", null);
        var legacy = _t.Sub("legacy");
        Directory.CreateDirectory(Path.Combine(legacy, "data", "rom", "snes"));
        File.WriteAllText(Path.Combine(legacy, "data", "settings.json"), "{\"volume\":7}");
        File.WriteAllText(Path.Combine(legacy, "data", "rom", "snes", "a.sfc"), "rom");
        Directory.CreateDirectory(Path.Combine(legacy, "engines", "reStation", "v0.1.1", "app"));
        Directory.CreateDirectory(Path.Combine(legacy, "logs", "crashes"));
        File.WriteAllText(Path.Combine(legacy, "logs", "crashes", "crash_1.json"), "{}");
        Environment.SetEnvironmentVariable("REENGINE_LEGACY_DIR", legacy);

        var dir = _t.Sub("one", "reEngine");
        Assert.Equal(0, Run("--silent", "--migrate-legacy", "--install-dir", dir));
        // The first run copies settings and the single ROM but leaves both stranded items, the
        // engines app folder and the crash log, in place because cleanup was not confirmed.
        Assert.Contains("settings=migrated, romsPreserved=1, strandedFound=2, strandedCleaned=False.", _stdout.ToString());
        Assert.Equal(7, (int?)Settings(dir)["volume"]);
        Assert.Equal("lightweight", (string?)Settings(dir)["installProfile"]);
        Assert.Equal("rom", File.ReadAllText(Path.Combine(dir, "data", "rom", "snes", "a.sfc")));
        Assert.True(Directory.Exists(Path.Combine(legacy, "engines", "reStation", "v0.1.1", "app")));

        // A fresh install dir is used and the legacy folder is still intact. With confirmation the
        // stranded items are deleted, while the legacy ROM is kept.
        Assert.Equal(0, Run("--silent", "--migrate-legacy", "--confirm-legacy-cleanup", "--install-dir", _t.Sub("two", "reEngine")));
        Assert.Contains("strandedFound=2, strandedCleaned=True.", _stdout.ToString());
        Assert.False(Directory.Exists(Path.Combine(legacy, "engines", "reStation", "v0.1.1", "app")));
        Assert.False(File.Exists(Path.Combine(legacy, "logs", "crashes", "crash_1.json")));
        Assert.True(File.Exists(Path.Combine(legacy, "data", "rom", "snes", "a.sfc")));
    }

    [Fact]
    public void Uninstall_keeps_data_unless_purged_and_refuses_a_missing_folder()
    {
        // A mistyped folder gives exit code 1, and the message goes to stdout, not stderr. No
        // folder is created for it.
        Assert.Equal(1, Run("--silent", "--uninstall", "--install-dir", _t.Sub("typo", "reEngine")));
        Assert.Contains("Install directory does not exist", _stdout.ToString());
        Assert.False(Directory.Exists(_t.Sub("typo")));

        var dir = _t.Sub("suite", "reEngine");
        Assert.Equal(0, Run("--silent", "--install-dir", dir));
        // Uninstalling without --purge-data removes the engine but keeps
        // data/config/settings.json.
        Assert.Equal(0, Run("--silent", "--uninstall", "--install-dir", dir));
        Assert.False(File.Exists(Path.Combine(dir, "reEngine.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "data", "config", "settings.json")));

        Assert.Equal(0, Run("--silent", "--install-dir", dir));
        Assert.Equal(0, Run("--silent", "--uninstall", "--purge-data", "--install-dir", dir));
        Assert.False(File.Exists(Path.Combine(dir, "reEngine.exe")));
        Assert.False(Directory.Exists(Path.Combine(dir, "data")));
    }

    [Fact]
    public void The_setup_runs_alone_and_its_uninstaller_copy_purges_without_writing_settings_back()
    {
        // The exe copied into an empty folder (as the game's setup runs it) installs into the isolated
        // default dir and copies itself as reEngine-Uninstall.exe; that name alone means uninstall, after
        // which no settings.json is written back into the same default dir.
        var setup = CopyAlone("reEngine.Installer.exe", "setup", "reEngine-Setup.exe");
        // With no install-dir option, an isolated run installs into installed-app under the data
        // dir.
        var dir = Path.Combine(Data, "installed-app");
        Assert.Equal(0, Mono(setup, "--silent", "--data-dir", Data));
        Assert.True(File.Exists(Path.Combine(dir, "data", "config", "settings.json")));

        // Only the file name reEngine-Uninstall.exe selects uninstalling here; --uninstall is not
        // passed.
        Assert.Equal(0, Mono(Path.Combine(dir, "reEngine-Uninstall.exe"), "--silent", "--purge-data", "--data-dir", Data));
        Assert.False(File.Exists(Path.Combine(dir, "reEngine.exe")));
        Assert.False(Directory.Exists(Path.Combine(dir, "data")));
    }

    [Fact]
    public void Install_with_launch_starts_the_installed_engine()
    {
        // Launching is a host mutation, which isolated runs (APP_ISOLATED_TEST or a --data-dir away from
        // the program) suppress; this run writes only into its install dir.
        Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", null);
        var dir = _t.Sub("suite", "reEngine");
        // RunMain is called directly instead of through Run, because a --data-dir away from the
        // program would mark the run isolated and suppress the launch.
        Assert.Equal(0, ReEngineSetup.RunMain(["--silent", "--launch", "--install-dir", dir]));
        var log = Path.Combine(dir, "reEngine.args.txt");
        // The launched engine runs on its own, so this polls for its args file up to 300 times at
        // 100 ms, about 30 seconds, before asserting.
        for (int i = 0; i < 300 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.True(File.Exists(log));
    }
}
