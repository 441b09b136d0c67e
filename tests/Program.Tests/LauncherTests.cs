/*
 * Runs the game launcher's entry point in this process against a suite built in temp folders, with
 * a reCart player installed under engines/reCart/<version>. Tests either let the launcher start
 * the player, which writes its arguments to logs/reCart.args.txt under the data folder, or set the
 * static launch seam so the launcher hands over its ProcessStartInfo and nothing is started.
 * Expected builds the exact argv order the player must receive. RunSeamed splits the seam's
 * argument line back into tokens for comparison. Dispose clears the seam because it is static and
 * shared by every test in the collection.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;
using LauncherProgram = TaldaTec.Launcher.Program;

namespace Program.Tests;

/// <summary>The game launcher (TaldaTec.Launcher) through Program.Run, against a suite holding the stand-in reCart player.</summary>
[Collection(ProcessStateCollection.Name)]
public sealed class LauncherTests() : ProgramRunTests("APP_ISOLATED_TEST", "SELVONIA_OUTERFORTRESS_CART_01_DATA_DIR", "DATA_DIR", "APP_HOME")
{
    public override void Dispose()
    {
        // Clears the static seam so a fake from one test never replaces a real launch in the next.
        LauncherProgram.LaunchSeamForTests = null;
        base.Dispose();
    }

    /// <summary>
    /// Lies in &lt;suite&gt;/games/&lt;game&gt;, so the launcher can reach &lt;suite&gt;/engines
    /// without --suite-dir.
    /// </summary>
    private string GameDir => _t.Sub("suite", "games", "selvonia");

    /// <summary>The reCart setup's layout: &lt;suite&gt;/engines/reCart/&lt;version&gt;/reCart.exe.</summary>
    private string InstallPlayer(string version = "v0.1.3", bool ready = true, string? body = null)
    {
        // The version folder name is what the launcher compares with its minimum; v0.1.2 fails
        // against v0.1.3.
        var dir = _t.Sub("suite", "engines", "reCart", version);
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "reCart.exe");
        if (body is null)
            File.Copy(Path.Combine(AppContext.BaseDirectory, "EngineStandIn.exe"), exe);
        else
        {
            File.WriteAllText(exe, body);
            // Written text is not executable on Unix-like systems, so chmod marks it before the
            // launcher tries to run it.
            Process.Start("chmod", "+x \"" + exe + "\"")!.WaitForExit();
        }
        // The .ready marker marks a finished install. With ready false, the player stays
        // unfinished and must be refused.
        if (ready) File.WriteAllText(Path.Combine(dir, ".ready"), "");
        return exe;
    }

    /// <summary>Runs from the game folder with a trailing separator, as AppContext.BaseDirectory gives it.</summary>
    private int Run(params string[] args) => LauncherProgram.Run(args, GameDir + Path.DirectorySeparatorChar, _t.Path);

    /// <summary>Runs with the launch seam and returns the player's argv.</summary>
    private (int Code, string[] Argv) RunSeamed(params string[] args)
    {
        // Stays empty if the launcher fails before reaching the seam.
        string[] argv = [];
        // The seam returns 0 as the player's exit code and starts no process.
        LauncherProgram.LaunchSeamForTests = psi => { argv = SplitArgs(psi.Arguments); return 0; };
        return (Run(args), argv);
    }

    /// <summary>
    /// Group 1 captures a quoted token and strips its backslash escapes; group 2 captures a bare
    /// token. For example, --open "a b.recomp" --wait yields --open, a b.recomp, --wait.
    /// </summary>
    private static string[] SplitArgs(string line) =>
        System.Text.RegularExpressions.Regex.Matches(line, "\"((?:\\\\.|[^\"\\\\])*)\"|(\\S+)")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Groups[1].Success ? System.Text.RegularExpressions.Regex.Replace(m.Groups[1].Value, "\\\\(.)", "$1") : m.Groups[2].Value)
            .ToArray();

    /// <summary>
    /// One argument per line, in the order the player received them.
    /// </summary>
    private string[] PlayerArgs() => File.ReadAllLines(Path.Combine(Data, "logs", "reCart.args.txt"));

    /// <summary>
    /// The fixed order is package, then the data, config, log and save folders, then any
    /// passed-through flags.
    /// </summary>
    private string[] Expected(string package, params string[] rest) =>
        ["--open", package, "--data-dir", Data, "--config", Path.Combine(Data, "config", "settings.json"),
         "--log-dir", Path.Combine(Data, "logs"), "--save-dir", Path.Combine(Data, "saves"), .. rest];

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var s = File.OpenRead(path);
        // Lowercase hex without dashes, the form written into the test manifests' expectedSha256.
        return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }

    private string WritePackage(string manifestJson)
    {
        var pkg = _t.Sub("pkg.recomp");
        // The using declarations dispose the writer before the archive, so the entry is flushed
        // and the zip is complete when the path is returned.
        using var zip = ZipFile.Open(pkg, ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry("module.recomp.json").Open());
        w.Write(manifestJson);
        return pkg;
    }

    [Fact]
    public void AutomationPortAndArgumentErrors_Exit2_HelpAndVersion_Exit0()
    {
        Assert.Equal(2, Run("--automation-port=7000"));
        // The refusal exits 2 and names the rejected flag on stderr.
        Assert.Contains("--automation-port", _stderr.ToString());
        // --scale is missing its value.
        Assert.Equal(2, Run("--data-dir", Data, "--scale"));
        Assert.Contains("Launcher argument error", _stderr.ToString());
        // Bare "help" is help too, not a package path.
        Assert.Equal(0, Run("help"));
        Assert.Contains("Usage:", _stdout.ToString());
        Assert.Equal(0, Run("--version"));
        // The version line carries the display name, version and module id together.
        Assert.Contains("SelvoNia OuterFortress (Cart) 01 v0.1.0 (selvonia-outerfortress-cart-01)", _stdout.ToString());
    }

    [Fact]
    public void Launch_DefaultPackageAndOpen_PlayerGetsPackageAndDirsInOrder()
    {
        InstallPlayer();

        // The bundle layout <suite>/games/<game> finds <suite>/engines without --suite-dir.
        Assert.Equal(0, Run("--data-dir", Data, "--wait", "--scale", "2"));
        // Passed-through flags keep their order, and --preload-media comes last.
        Assert.Equal(Expected(Path.Combine(GameDir, "app", "SelvoNia-OuterFortress-Cart-01.recomp"), "--wait", "--scale", "2", "--preload-media"), PlayerArgs());

        // A space and an apostrophe in the path test quoting through the argument line.
        var package = _t.Sub("my games", "it's.recomp");
        Assert.Equal(0, Run("--open", package, "--data-dir", Data, "--suite-dir", _t.Sub("suite"), "--wait", "--fullscreen"));
        Assert.Equal(Expected(package, "--wait", "--fullscreen", "--preload-media"), PlayerArgs());
    }

    [Theory]
    [InlineData("none")]
    [InlineData("below-minimum")]
    [InlineData("unfinished")]
    public void NoUsablePlayer_PrintsRemediation_Exit1(string suite)
    {
        // Only a player below the v0.1.3 minimum is present.
        if (suite == "below-minimum") InstallPlayer("v0.1.2");
        if (suite == "unfinished")
        {
            // The player has no .ready marker and leaves a partial file beside it.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(InstallPlayer(ready: false))!, "reCart.dll.part"), "");
        }

        // All three cases exit 1 with the same remediation text.
        Assert.Equal(1, Run("--data-dir", Data, "--suite-dir", _t.Sub("suite")));
        Assert.Contains("No compatible reCart runtime (track '0.1.x' >= v0.1.3) was found", _stderr.ToString());
    }

    [Fact]
    public void FirstRun_SeedsSettings_KeepsExisting_DryRunSeedsNothing()
    {
        InstallPlayer();
        var config = Path.Combine(Data, "config");
        Directory.CreateDirectory(config);
        // An existing domain file must be kept as it is.
        File.WriteAllText(Path.Combine(config, "settings.video.json"), "{\"kept\":true}");

        // The seam stops the player from starting while the first run seeds the missing settings
        // files.
        Assert.Equal(0, RunSeamed("--data-dir", Data).Code);
        foreach (var f in new[] { "settings.json", "settings.audio.json", "settings.controls.json" })
            Assert.True(File.Exists(Path.Combine(config, f)), f);
        Assert.Equal("{\"kept\":true}", File.ReadAllText(Path.Combine(config, "settings.video.json")));
        Assert.Contains("\"domain\": \"controls\"", File.ReadAllText(Path.Combine(config, "settings.controls.json")));

        var dryData = _t.Sub("dry", "data");
        // A dry run creates no config folder at all.
        Assert.Equal(0, RunSeamed("--data-dir", dryData, "--dry-run").Code);
        Assert.False(Directory.Exists(Path.Combine(dryData, "config")));
    }

    [Fact]
    public void RomDiscovery_PassesListedRom_ExplicitRomSkipsIt()
    {
        InstallPlayer();
        var romDir = Path.Combine(Data, "rom");
        Directory.CreateDirectory(romDir);
        // a-other sorts first, so picking b-game shows the choice is made by hash rather than by
        // order.
        File.WriteAllText(Path.Combine(romDir, "a-other.nes"), "other");
        var rom = Path.Combine(romDir, "b-game.nes");
        File.WriteAllText(rom, "game");
        // relativePath differs from the file name, so the match rests on the hash alone.
        var pkg = WritePackage("{\"moduleId\":\"selvonia-outerfortress-cart-01\",\"requiredDiscChecksums\":[{\"relativePath\":\"game.nes\",\"expectedSha256\":\"" + Sha256(rom) + "\"}]}");

        var (code, argv) = RunSeamed("--open", pkg, "--data-dir", Data);
        Assert.Equal(0, code);
        // The discovered ROM is appended as the last two arguments.
        Assert.Equal(["--rom", rom], argv.Skip(argv.Length - 2));

        // The first of --rom and --preload-media wins; the next token is not taken for the package.
        var mine = _t.Sub("mine.nes");
        (code, argv) = RunSeamed("--data-dir", Data, "--rom", mine, "--preload-media", _t.Sub("x.nes"));
        Assert.Equal(0, code);
        // An explicit --rom skips discovery. The value after --preload-media passes through and is
        // not taken as the package, so the default package is used.
        Assert.Equal(Expected(Path.Combine(GameDir, "app", "SelvoNia-OuterFortress-Cart-01.recomp"), "--rom", mine, "--preload-media", _t.Sub("x.nes")), argv);
    }

    [Fact]
    public void RomDiscovery_EmptyManifest_MeansNoChecksums()
    {
        InstallPlayer();
        var rom = Path.Combine(Data, "rom", "any.nes");
        Directory.CreateDirectory(Path.GetDirectoryName(rom)!);
        File.WriteAllText(rom, "x");

        // An empty manifest means no checksums, so any ROM in the folder is passed.
        var (code, argv) = RunSeamed("--open", WritePackage(""), "--data-dir", Data);
        Assert.Equal(0, code);
        Assert.Equal(["--rom", rom], argv.Skip(argv.Length - 2));
    }

    [Fact]
    public void RomDiscovery_SearchesSuiteGamesFromBundleLayout()
    {
        // Clearing isolation lets the launcher search outside its data folder; this ROM lives
        // under another game's data in the suite.
        Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", null);
        InstallPlayer();
        var rom = _t.Sub("suite", "games", "other", "data", "rom", "game.nes");
        Directory.CreateDirectory(Path.GetDirectoryName(rom)!);
        File.WriteAllText(rom, "game");
        var pkg = WritePackage("{\"requiredDiscChecksums\":[{\"relativePath\":\"game.nes\",\"expectedSha256\":\"" + Sha256(rom) + "\"}]}");

        var (code, argv) = RunSeamed("--open", pkg, "--data-dir", _t.Sub("elsewhere", "data"));
        Assert.Equal(0, code);
        Assert.Equal(["--rom", rom], argv.Skip(argv.Length - 2));
    }

    [Fact]
    public void WaitAndFrames_ReturnPlayerExitCode_WithoutWaitZero()
    {
        // The script exits 7.
        InstallPlayer(body: "#!/bin/sh\nexit 7\n");

        // --wait and --frames both wait and return the player's code. Without them, the launcher
        // returns 0 without waiting.
        Assert.Equal(7, Run("--data-dir", Data, "--wait"));
        Assert.Equal(7, Run("--data-dir", Data, "--frames", "5"));
        Assert.Equal(0, Run("--data-dir", Data));
    }

    [Fact]
    public void Containment_IsolatedWithoutDataDir_AndRomOutside_Exit3()
    {
        InstallPlayer();

        // An isolated run without --data-dir exits 3 and explains why.
        Assert.Equal(3, Run("--suite-dir", _t.Sub("suite")));
        Assert.Contains("APP_ISOLATED_TEST=1 requires explicit --data-dir", _stderr.ToString());
        // A ROM outside the test area also gives 3, and the data folder is never made, so the
        // check runs before any writes.
        Assert.Equal(3, Run("--data-dir", Data, "--rom", Path.Combine(Path.GetTempPath(), "outside-" + Guid.NewGuid().ToString("N"), "x.nes")));
        Assert.False(Directory.Exists(Data));
    }

    [Fact]
    public void UnexpectedLaunchFailure_WritesCrashBundle_Exit1()
    {
        InstallPlayer();
        // Starting the player throws an unexpected exception.
        LauncherProgram.LaunchSeamForTests = _ => throw new InvalidOperationException("player start broke");

        Assert.Equal(1, Run("--data-dir", Data));
        // Exactly one crash_*.json file appears under logs/crashes, and it carries the exception
        // message.
        var bundle = Assert.Single(Directory.GetFiles(Path.Combine(Data, "logs", "crashes"), "crash_*.json"));
        Assert.Contains("player start broke", File.ReadAllText(bundle));
    }
}
