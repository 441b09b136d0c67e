/*
 * Drives the reCart setup's command-line entry point (RunMain) and its wizard inside temp folders,
 * then checks exit codes, console text and the files left behind. The exit codes seen here are 0
 * for success, 2 for refused arguments and 3 for an isolation breach. In-process runs go through
 * Run, which always adds the base class's Data directory as --data-dir, and every target path is
 * built under Data with InData, since an isolated run refuses paths outside it. Engine gives the
 * side-by-side engine folder inside a suite, and Settings reads the settings.json an install
 * writes there. Copies of the exe are run through CopyAlone and Mono to see how the setup acts
 * beside a manifest or under another file name.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Foundation.Installer;
using reCart.Installer;
using Xunit;
using ReCartSetup = reCart.Installer.Program;

namespace Program.Tests;

/// <summary>The cartridge runtime's setup (reCart.Installer) through Program.RunMain, installing its embedded payload (the stand-in player) side by side in a suite in temp folders.</summary>
[Collection(ProcessStateCollection.Name)]
public sealed class ReCartInstallerTests() : ProgramRunTests("APP_ISOLATED_TEST", "RECART_INSTALL_DIR")
{
    // Isolated runs must stay inside the data dir, so every suite lies below it.
    private string InData(params string[] parts) => Path.Combine([Data, .. parts]);

    /// <summary>
    /// Builds the side-by-side engine folder for a suite, e.g. suite "X" gives
    /// X/engines/reCart/v0.1.3; the version part matches what --version prints (0.1.3).
    /// </summary>
    private static string Engine(string suite) => Path.Combine(suite, "engines", "reCart", "v0.1.3");

    /// <summary>
    /// The caller's arguments come first and --data-dir Data last, so every run made through this
    /// helper is confined to Data; the isolation test calls RunMain directly to leave it out.
    /// </summary>
    private int Run(params string[] args) => ReCartSetup.RunMain([.. args, "--data-dir", Data]);

    /// <summary>
    /// The cast to JsonObject means a file whose root is not an object fails the test with an
    /// exception rather than a false assertion.
    /// </summary>
    private static JsonObject Json(string path) => (JsonObject)JsonNode.Parse(File.ReadAllText(path))!;

    /// <summary>
    /// The install keeps its settings under data/config inside the engine folder, not in the test's
    /// Data directory.
    /// </summary>
    private static JsonObject Settings(string installDir) => Json(Path.Combine(installDir, "data", "config", "settings.json"));

    [Fact]
    public void Refuses_automation_port_bad_profile_and_unknown_options_with_exit_2()
    {
        // The automation port is refused as a whole feature, whatever port is given.
        Assert.Equal(2, Run("--automation-port", "9000"));
        Assert.Contains("Automation loopback (--automation-port) is disabled", _stderr.ToString());
        // Only known profile names pass; "custom" is rejected even though a valid suite folder is
        // given.
        Assert.Equal(2, Run("--profile", "custom", "--suite-dir", InData("suite")));
        Assert.Contains("Invalid --profile 'custom'", _stderr.ToString());
        Assert.Equal(2, Run("--bogus"));
        Assert.Contains("Unknown option '--bogus'", _stderr.ToString());
        // None of the three refused runs created the suite folder, so arguments are checked before
        // anything is written.
        Assert.False(Directory.Exists(InData("suite")));
    }

    [Fact]
    public void Prints_version_and_help()
    {
        Assert.Equal(0, Run("--version"));
        // --version prints the bare version and nothing else, so the trimmed output compares
        // exactly.
        Assert.Equal("0.1.3", _stdout.ToString().Trim());
        Assert.Equal(0, Run("--help"));
        Assert.Contains("Usage: reCart-Setup.exe", _stdout.ToString());
    }

    [Fact]
    public void A_manifest_beside_a_setup_overrides_only_what_it_sets()
    {
        // reCart: a manifest without a version keeps the setup's own; reEngine: a manifest version is applied.
        string Setup(string exe, string manifest)
        {
            // The copy sits in its own folder so the manifest written next to it is the only one
            // the setup can find.
            var copy = CopyAlone(exe, exe);
            // The manifest goes in the folder named after the exe, beside the copy CopyAlone made.
            File.WriteAllText(_t.Sub(exe, "installer.manifest.json"), manifest);
            return copy;
        }

        var reCart = Setup("reCart.Installer.exe", "{\"displayName\":\"X\"}");
        Assert.Equal(0, Mono(reCart, "--version"));
        Assert.Equal("0.1.3", _stdout.ToString().Trim());
        Assert.Equal(0, Mono(reCart, "--help"));
        // The manifest's displayName replaces the product name in the help banner, while the
        // version in the same banner stays the setup's own 0.1.3.
        Assert.Contains("X Setup & Self-Contained Installer (v0.1.3)", _stdout.ToString());

        // The reCart --version and --help output is still in the buffer; clearing it lets the next
        // Trim see only the reEngine version.
        _stdout.GetStringBuilder().Clear();
        // Here the manifest sets a version, and --version prints 9.9.9 instead of the setup's own.
        Assert.Equal(0, Mono(Setup("reEngine.Installer.exe", "{\"version\":\"9.9.9\"}"), "--version"));
        Assert.Equal("9.9.9", _stdout.ToString().Trim());
    }

    [Fact]
    public void Verifies_the_embedded_payload()
    {
        Assert.Equal(0, Run("--verify", "--silent"));
        // The payload holds one file; the check stops at the open parenthesis so the rest of the
        // summary line may vary.
        Assert.Contains("Verified reCart v0.1.3 payload (1 files", _stdout.ToString());
    }

    [Fact]
    public void Dry_run_reports_the_side_by_side_target_and_writes_nothing()
    {
        var suite = InData("suite");
        Assert.Equal(0, Run("--dry-run", "--silent", "--suite-dir", suite));
        // With no --profile the install reports the lightweight profile, and the target is the
        // engine folder inside the suite, not the suite itself.
        Assert.Contains($"would install reCart v0.1.3 (profile: lightweight) into '{Engine(suite)}'", _stdout.ToString());
        // A dry run reports the target but creates not even the suite folder.
        Assert.False(Directory.Exists(suite));
    }

    [Fact]
    public void Silent_install_goes_side_by_side_in_the_suite_and_redirects_a_reEngine_install_dir()
    {
        var suite = InData("suite");
        // The profile name is matched without regard to case: "FULL" is accepted and stored as
        // "full".
        Assert.Equal(0, Run("--silent", "--suite-dir", suite, "--profile", "FULL"));
        var dir = Engine(suite);
        Assert.True(File.Exists(Path.Combine(dir, "reCart.exe")));
        Assert.Equal("reCart", (string?)Json(Path.Combine(dir, "engine.manifest.json"))["engineId"]);
        // The .ready marker is itself a JSON object carrying the installed version.
        Assert.Equal("0.1.3", (string?)Json(Path.Combine(dir, ".ready"))["version"]);
        var s = Settings(dir);
        Assert.Equal("recart", (string?)s["appId"]);
        Assert.Equal("full", (string?)s["installProfile"]);
        // The settings remember the suite folder, so later runs can find the suite from the engine
        // folder.
        Assert.Equal(suite, (string?)s["suiteInstallDir"]);

        var reEngine = InData("other", "reEngine");
        // --install-dir here names a reEngine folder, yet the engine lands in
        // engines/reCart/v0.1.3 below it and not in that folder itself.
        Assert.Equal(0, Run("--silent", "--install-dir", reEngine));
        Assert.True(File.Exists(Path.Combine(Engine(reEngine), "reCart.exe")));
        Assert.False(File.Exists(Path.Combine(reEngine, "reCart.exe")));
    }

    [Fact]
    public void Places_the_suite_from_reengine_dir_and_from_a_derived_install_dir()
    {
        var reEngine = InData("a");
        // A --reengine-dir of "a" places the engine at a/engines/reCart/v0.1.3 and records "a" as
        // the suite.
        Assert.Equal(0, Run("--silent", "--reengine-dir", reEngine));
        Assert.Equal(reEngine, (string?)Settings(Engine(reEngine))["suiteInstallDir"]);

        var suite = InData("b");
        // --target-dir is given the full engine path; the suite is derived back by dropping
        // engines/reCart/v0.1.3, so for b/engines/reCart/v0.1.3 it records b.
        Assert.Equal(0, Run("--silent", "--target-dir", Engine(suite)));
        Assert.True(File.Exists(Path.Combine(Engine(suite), ".ready")));
        Assert.Equal(suite, (string?)Settings(Engine(suite))["suiteInstallDir"]);
    }

    [Fact]
    public void Uninstall_removes_the_markers_and_purge_data_the_data()
    {
        var suite = InData("suite");
        var dir = Engine(suite);
        Assert.Equal(0, Run("--silent", "--suite-dir", suite));
        // An uninstall without --purge-data removes the installed files and markers but leaves the
        // data folder.
        Assert.Equal(0, Run("--silent", "--uninstall", "--suite-dir", suite));
        foreach (var f in new[] { "reCart.exe", ".ready", "engine.manifest.json", "install-manifest.json" })
            Assert.False(File.Exists(Path.Combine(dir, f)), f);
        // User settings survive a plain uninstall.
        Assert.True(File.Exists(Path.Combine(dir, "data", "config", "settings.json")));

        Assert.Equal(0, Run("--silent", "--suite-dir", suite));
        // After reinstalling, --purge-data also deletes the engine folder's data tree.
        Assert.Equal(0, Run("--silent", "--uninstall", "--purge-data", "--suite-dir", suite));
        Assert.False(File.Exists(Path.Combine(dir, ".ready")));
        Assert.False(Directory.Exists(Path.Combine(dir, "data")));
    }

    [Fact]
    public void Isolated_run_outside_the_data_dir_or_without_one_exits_3()
    {
        // A target outside Data is refused as a containment violation with exit 3.
        Assert.Equal(3, Run("--silent", "--install-dir", _t.Sub("outside")));
        Assert.Contains("Containment Violation", _stderr.ToString());
        // With no --data-dir at all an isolated run fails closed with exit 3 instead of choosing a
        // default.
        Assert.Equal(3, ReCartSetup.RunMain(["--silent"]));
        Assert.Contains("Fail-Closed Isolation Violation", _stderr.ToString());
        // Neither refused run created anything outside Data.
        Assert.False(Directory.Exists(_t.Sub("outside")));
    }

    [Fact]
    public void The_setup_runs_alone_and_its_uninstaller_copy_does_not_write_the_engine_files_back()
    {
        // Copied into an empty folder (as the game's setup runs it), the exe installs and copies itself
        // as reCart-Uninstall.exe, whose name alone means uninstall: .ready and the manifest stay gone.
        var setup = CopyAlone("reCart.Installer.exe", "setup", "reCart-Setup.exe");
        var suite = InData("suite");
        var dir = Engine(suite);
        // The copied exe runs outside Run, so --data-dir has to be passed by hand to keep the run
        // isolated.
        Assert.Equal(0, Mono(setup, "--silent", "--suite-dir", suite, "--data-dir", Data));
        Assert.True(File.Exists(Path.Combine(dir, ".ready")));

        var uninstaller = _t.Sub("setup", "reCart-Uninstall.exe");
        // The uninstaller that the install left in the engine folder is copied next to the setup
        // and run from there.
        File.Copy(Path.Combine(dir, "reCart-Uninstall.exe"), uninstaller);
        Assert.Equal(0, Mono(uninstaller, "--silent", "--suite-dir", suite, "--data-dir", Data));
        // Running the uninstall copy removed the engine files and did not install them again, even
        // though it is the same program as the setup.
        Assert.False(File.Exists(Path.Combine(dir, "reCart.exe")));
        Assert.False(File.Exists(Path.Combine(dir, ".ready")));
        Assert.False(File.Exists(Path.Combine(dir, "engine.manifest.json")));
    }

    [Fact]
    public void The_wizard_keeps_a_typed_engine_folder_when_the_primary_button_is_pressed()
    {
        // The user sets the suite, then types an engine folder of their own, then presses Install.
        var custom = InData("custom", "reCart", "v0.1.3");
        // Filled in on the UI thread and read after Run returns, since WinForms controls belong to
        // the thread that made them.
        string? shown = null;
        // The wizard and its handlers need a UI thread; the 30-second limit keeps a hung form from
        // stalling the test run.
        UiThread.Run(() =>
        {
            var descriptor = ReCartSetup.CreateDescriptor();
            var ctx = new InstallerRuntimeContext(Data, null, null, false, descriptor.EnvPrefix);
            // The wizard opens with the default engine folder of the suite as install folder and
            // the suite itself as the secondary folder, matched to --suite-dir.
            using var wizard = new InstallerWizardForm(new InstallerEngine(descriptor, ctx), ctx,
                Engine(InData("suite")), initialSecondaryDir: InData("suite"), secondaryFlagName: "--suite-dir");
            // These handlers react to the leave and mouse-down events raised below, and they are
            // what could rewrite the install folder.
            ReCartSuitePlacementHelper.WireWizardAutoSortHandlers(wizard);
            // Calls a control's protected On* method through reflection with the argument type of
            // the event, so the event fires as if the user acted, without showing the form.
            void Raise(Control control, string handler, EventArgs e) =>
                typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, [e.GetType()], null)!.Invoke(control, [e]);
            wizard.SecondaryDirTextBox!.Text = InData("other");
            // Leaving the suite box after changing it fires the auto-sort handler for the new
            // suite.
            Raise(wizard.SecondaryDirTextBox, "OnLeave", EventArgs.Empty);
            wizard.InstallDirTextBox!.Text = custom;
            // The engine folder is typed only after the suite change, so a later re-sort would
            // overwrite it.
            Raise(wizard.InstallDirTextBox, "OnLeave", EventArgs.Empty);
            // Pressing the primary button fires the last chance for a handler to reset the install
            // folder.
            Raise(wizard.PrimaryButton!, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            shown = wizard.InstallDirTextBox.Text;
        }, TimeSpan.FromSeconds(30));
        // The typed folder is still shown after the button press, so the handlers kept the user's
        // choice.
        Assert.Equal(custom, shown);
    }
}
