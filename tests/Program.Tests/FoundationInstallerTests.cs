/*
 * Runs the installer library end to end in a temporary folder, using zip payloads built by
 * MakePayload. StandardInstallerHost's command line installs, upgrades, verifies, dry-runs and
 * uninstalls them. InstallerEngine downloads one from a local HTTP listener, InstallerEngineCore
 * is called directly, and the wizard form is clicked through. Host exit codes carry the outcome: 0
 * success, 1 a refused or failed operation, 2 an argument error, 3 the isolation check.
 * APP_ISOLATED_TEST is set for every test and restored afterwards, so host runs that must succeed
 * pass --data-dir.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Foundation.Core;
using Foundation.Installer;
using Xunit;

namespace Program.Tests;

/// <summary>
/// Foundation.Installer's jobs through its own entries: StandardInstallerHost for a setup program,
/// InstallerEngine for online delivery, InstallerEngineCore for the core engine, the wizard form.
/// </summary>
[Collection(ProcessStateCollection.Name)]
public sealed class FoundationInstallerTests : IDisposable
{
    /// <summary>
    /// Product name Demo and version 1.0.0 show up below as "Demo-Setup.exe" in the help text and
    /// as the --version output.
    /// </summary>
    private static readonly InstallerAppDescriptor Descriptor = new("Demo", "Demo App", "IxriDor", "1.0.0");
    /// <summary>
    /// Value of APP_ISOLATED_TEST before the test, put back in Dispose; if it was null, setting it
    /// back removes the variable.
    /// </summary>
    private readonly string? _isolated = Environment.GetEnvironmentVariable("APP_ISOLATED_TEST");
    private readonly TempDir _t = new();

    /// <summary>
    /// xUnit creates a new instance for every test, so each test starts with APP_ISOLATED_TEST set
    /// to 1. While it is set, a host run without --data-dir exits 3.
    /// </summary>
    public FoundationInstallerTests() => Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", "1");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", _isolated);
        _t.Dispose();
    }

    /// <summary>
    /// Nothing creates this folder beforehand, so tests can assert that it does not exist after a
    /// refused run or a dry run.
    /// </summary>
    private string Inst => _t.Sub("inst");

    /// <summary>A payload as a release carries it, plus top-level entries setup must never extract.</summary>
    private string MakePayload(string name = "payload.zip")
    {
        // ZipFile.Open in Create mode refuses an existing file, so two payloads in one test need
        // different names, as with payload2.zip below.
        var path = _t.Sub(name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Five entries, of which only the two under app/ belong to the product. settings.json,
        // data/ and logs/ are user state that setup skips, so a correct install reports FileCount
        // 2.
        foreach (var entry in new[] { "app/Demo.exe", "app/readme.txt", "settings.json", "data/seed.txt", "logs/old.log" })
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open()))
                w.Write("content of " + entry);
        return path;
    }

    /// <summary>
    /// The host gets the test assembly as the place to look for an embedded payload when no
    /// --payload is given, which Install_FromEmbeddedPayloadResource depends on.
    /// </summary>
    private InstallerHostRunResult Run(params string[] args)
        => StandardInstallerHost.RunWithResult(Descriptor, args, typeof(FoundationInstallerTests).Assembly);

    /// <summary>
    /// Flags shared by every install-style run: the shared install and data folders, no prompts and
    /// no shortcuts. The extra arguments come last, so the same helper also runs --uninstall and
    /// --dry-run.
    /// </summary>
    private InstallerHostRunResult Install(params string[] extra)
        => Run(["--install-dir", Inst, "--data-dir", _t.Sub("data"), "--silent", "--no-shortcuts", .. extra]);

    [Fact]
    public void HelpAndVersion_ExitZero_VersionPrinted()
    {
        // Console.Out belongs to the whole process, so it is swapped only inside try and restored
        // in finally. The version text is taken before --help writes, so that text trimmed is
        // exactly 1.0.0.
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        string version;
        try
        {
            Assert.Equal(0, Run("--version").ExitCode);
            version = output.ToString();
            Assert.Equal(0, Run("--help").ExitCode);
        }
        finally { Console.SetOut(original); }
        Assert.Contains("Usage: Demo-Setup.exe", output.ToString());
        Assert.Equal("1.0.0", version.Trim());
    }

    [Fact]
    public void ArgumentErrors_UnknownOptionAndBadProfile_ExitTwo()
    {
        // An unknown option and an unknown profile name both fail as argument errors before any
        // file work, so the install folder is never created.
        Assert.Equal(2, Run("--bogus").ExitCode);
        Assert.Equal(2, Install("--payload", MakePayload(), "--profile", "ultra").ExitCode);
        Assert.False(Directory.Exists(Inst));
    }

    [Fact]
    public void Install_FromPayloadZip_ExtractsAppSkipsUserStateWritesManifest()
    {
        var result = Install("--payload", MakePayload());

        Assert.Equal(0, result.ExitCode);
        Assert.True(File.Exists(Path.Combine(Inst, "app", "Demo.exe")));
        Assert.True(File.Exists(Path.Combine(Inst, "app", "readme.txt")));
        Assert.False(File.Exists(Path.Combine(Inst, "settings.json")));
        Assert.False(File.Exists(Path.Combine(Inst, "data", "seed.txt")));
        Assert.False(File.Exists(Path.Combine(Inst, "logs", "old.log")));
        // 5 entries minus 3 user-state entries gives 2 extracted files.
        Assert.Equal(2, result.OperationResult!.FileCount);
        // The manifest read back records installed files as relative paths with forward slashes.
        var manifest = InstallerEngine.TryReadInstallManifest(Inst);
        Assert.Equal("Demo", manifest!.ProductName);
        Assert.Contains("app/Demo.exe", manifest.InstalledRelativeFiles);
    }

    [Fact]
    public void Install_FromEmbeddedPayloadResource()
    {
        // With no --payload, the payload comes from the test assembly's resource. Its app/Demo.exe
        // holds known text, and settings.json must still not appear.
        Assert.Equal(0, Install().ExitCode);
        Assert.Equal("Demo app stand-in", File.ReadAllText(Path.Combine(Inst, "app", "Demo.exe")).Trim());
        Assert.False(File.Exists(Path.Combine(Inst, "settings.json")));
    }

    [Fact]
    public void Upgrade_BacksUpUserState_AndForeignOwnedFolderIsRefused()
    {
        var payload = MakePayload();
        Assert.Equal(0, Install("--payload", payload).ExitCode);
        // WriteAllText does not create folders, so this depends on the first install having made a
        // data folder inside the install folder.
        File.WriteAllText(Path.Combine(Inst, "data", "save.dat"), "progress");

        // Installing again into the same product's folder is an upgrade. The message starts with
        // Upgraded, user state is zipped into the install folder's backups folder, and save.dat
        // stays in place.
        var upgrade = Install("--payload", payload);
        Assert.Equal(0, upgrade.ExitCode);
        Assert.StartsWith("Upgraded", upgrade.OperationResult!.Message);
        var backup = upgrade.OperationResult.BackupArchivePath!;
        Assert.Equal(Path.Combine(Inst, "backups"), Path.GetDirectoryName(backup));
        using (var zip = ZipFile.OpenRead(backup))
            Assert.Contains(zip.Entries, e => e.FullName == "data/save.dat");
        Assert.Equal("progress", File.ReadAllText(Path.Combine(Inst, "data", "save.dat")));

        var foreign = _t.Sub("foreign");
        Directory.CreateDirectory(foreign);
        // A folder whose install-manifest.json names another product is refused with exit 1, the
        // message names that product, and no app folder is written.
        File.WriteAllText(Path.Combine(foreign, "install-manifest.json"), "{\"product_name\":\"OtherProduct\"}");
        var refused = Run("--install-dir", foreign, "--data-dir", _t.Sub("data"), "--silent", "--payload", payload);
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("OtherProduct", refused.OperationResult!.Message);
        Assert.False(Directory.Exists(Path.Combine(foreign, "app")));
    }

    [Fact]
    public void Verify_GoodPayloadExitZero_CorruptZipExitOne()
    {
        Assert.Equal(0, Run("--verify", "--data-dir", _t.Sub("data"), "--payload", MakePayload()).ExitCode);
        var corrupt = _t.Sub("corrupt.zip");
        // These bytes begin with the zip local-file signature but hold no valid archive, so a look
        // at the leading bytes alone would pass them; verification must exit 1.
        File.WriteAllBytes(corrupt, Encoding.ASCII.GetBytes("PK\u0003\u0004 not really a zip"));
        Assert.Equal(1, Run("--verify", "--data-dir", _t.Sub("data"), "--payload", corrupt).ExitCode);
    }

    [Fact]
    public void DryRun_InstallAndUninstall_WriteNothing()
    {
        var payload = MakePayload();
        // A dry run succeeds and marks its message with [DRY-RUN], but creates neither the install
        // folder nor the data folder.
        var dry = Install("--payload", payload, "--dry-run");
        Assert.Equal(0, dry.ExitCode);
        Assert.StartsWith("[DRY-RUN]", dry.OperationResult!.Message);
        Assert.False(Directory.Exists(Inst));
        Assert.False(Directory.Exists(_t.Sub("data")));

        Assert.Equal(0, Install("--payload", payload).ExitCode);
        // Even with --purge-data, a dry-run uninstall removes nothing.
        Assert.Equal(0, Install("--uninstall", "--purge-data", "--dry-run").ExitCode);
        Assert.True(File.Exists(Path.Combine(Inst, "app", "Demo.exe")));
    }

    [Fact]
    public void Uninstall_KeepsUserData_PurgeRemovesFolder()
    {
        var payload = MakePayload();
        Assert.Equal(0, Install("--payload", payload).ExitCode);
        File.WriteAllText(Path.Combine(Inst, "data", "save.dat"), "progress");

        // A plain uninstall removes the app folder but keeps data/save.dat; with --purge-data the
        // whole install folder goes, data included.
        Assert.Equal(0, Install("--uninstall").ExitCode);
        Assert.False(Directory.Exists(Path.Combine(Inst, "app")));
        Assert.True(File.Exists(Path.Combine(Inst, "data", "save.dat")));

        Assert.Equal(0, Install("--payload", payload).ExitCode);
        Assert.Equal(0, Install("--uninstall", "--purge-data").ExitCode);
        Assert.False(Directory.Exists(Inst));
    }

    [Fact]
    public void InstallerManifest_AppliedToDescriptor()
    {
        // Fields from this file override the descriptor; the descriptor keeps anything the file
        // does not name, such as ProductName.
        File.WriteAllText(_t.Sub("installer.manifest.json"), """
            {
              "displayName": "Demo Deluxe",
              "theme": { "accent": "#FF0000", "background": "#000000" },
              "supportedProfiles": ["Full", "custom", "full"],
              "defaultProfile": "full",
              "secondaryPickers": [{ "flagName": "--suite-dir", "label": "Suite:" }],
              "installerDeliveryKind": "onlineSetup",
              "payloadDownloadUrl": "https://example.invalid/releases/",
              "payloadAssets": [{ "installProfile": "full", "fileName": "full.zip", "expectedSizeBytes": 10, "expectedSha256": "ab" }]
            }
            """);
        var manifest = InstallerManifestStore.TryLoadFromDirectoryOrAssembly(_t.Path, typeof(FoundationInstallerTests).Assembly, "installer.manifest.json");
        var applied = InstallerManifestStore.ApplyToDescriptor(Descriptor, manifest!);

        Assert.Equal("Demo Deluxe", applied.DisplayName);
        Assert.Equal("Demo", applied.ProductName);
        Assert.Equal("#FF0000", applied.BrandAccentHex);
        Assert.Equal("#000000", applied.SurfaceBackdropHex);
        // Profiles are lowercased and duplicates dropped in first-seen order: "Full", "custom",
        // "full" becomes "full", "custom".
        Assert.Equal(["full", "custom"], applied.SupportedProfiles);
        Assert.Equal("full", applied.DefaultProfile);
        Assert.Equal("--suite-dir", applied.SecondaryPickers![0].FlagName);
        Assert.True(applied.IsOnlineSetup);
        Assert.Equal("full.zip", applied.PayloadAssets!.Single().FileName);

        // A file that exists but cannot be parsed yields null rather than an exception.
        File.WriteAllText(_t.Sub("installer.manifest.json"), "{ not json");
        Assert.Null(InstallerManifestStore.TryLoadFromDirectoryOrAssembly(_t.Path, typeof(FoundationInstallerTests).Assembly, "installer.manifest.json"));
    }

    [Fact]
    public async Task OnlineSetup_DownloadsPinnedPayloadOverLoopback_WrongHashRefused()
    {
        var bytes = File.ReadAllBytes(MakePayload());
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // Binding to port 0 lets the system pick a free port; the probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Background server that answers every request with the payload bytes and their length
        // until the listener stops; its task is discarded.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });

        // Installs with a copy of Descriptor switched to online delivery. The copy has one
        // lightweight asset pinned to the payload's size and to expectedSha, fetched from the
        // local listener.
        async Task<InstallerOperationResult> InstallOnline(string expectedSha, string dir)
        {
            var online = Descriptor with
            {
                InstallerDeliveryKind = "onlineSetup",
                PayloadDownloadUrl = $"http://localhost:{port}/",
                PayloadAssets = [new InstallerPayloadAsset("lightweight", "payload.zip", bytes.Length, expectedSha)]
            };
            var ctx = new InstallerRuntimeContext(_t.Sub("data"), null, null, false, online.EnvPrefix);
            var engine = new InstallerEngine(online, ctx, typeof(FoundationInstallerTests).Assembly) { AllowLoopbackHttpForTesting = true };
            return await engine.InstallAsync(new InstallerInstallOptions(ExplicitInstallDir: dir, CreateShortcuts: false));
        }

        var ok = await InstallOnline(sha, Inst);
        Assert.True(ok.Success, ok.Message);
        Assert.True(File.Exists(Path.Combine(Inst, "app", "Demo.exe")));

        // The server sends the same bytes, but this wrong 64-digit hash must fail the install,
        // name SHA-256 in the message, and leave no app folder in inst2.
        var wrong = await InstallOnline(new string('0', 64), _t.Sub("inst2"));
        Assert.False(wrong.Success);
        Assert.Contains("SHA-256", wrong.Message);
        Assert.False(Directory.Exists(Path.Combine(_t.Sub("inst2"), "app")));
        listener.Stop();
    }

    [Fact]
    public async Task CoreEngine_InstallVerifyDryRunUninstall()
    {
        var theme = new InstallerThemeOptions { AppId = "demo", DisplayName = "Demo App", Version = "1.0.0", DefaultInstallDir = Inst };
        // Builds a fresh engine for each call. The extra arguments go to AppEnvironment, so
        // passing "--dry-run" puts that engine in dry-run mode.
        InstallerEngineCore Core(params string[] extra) => new(theme, new AppEnvironment("demo", ["--data-dir", _t.Sub("data"), .. extra]));

        using (var stream = File.OpenRead(MakePayload()))
        {
            // A dry-run install reports success yet must not create the install folder.
            var dry = await Core("--dry-run").InstallOrUpgradeFromZipAsync(stream, Inst);
            Assert.True(dry.Success);
        }
        Assert.False(Directory.Exists(Inst));

        using (var stream = File.OpenRead(MakePayload("payload2.zip")))
        {
            var result = await Core().InstallOrUpgradeFromZipAsync(stream, Inst);
            Assert.True(result.Success, result.Message);
        }
        Assert.True(File.Exists(Path.Combine(Inst, "app", "Demo.exe")));
        // VerifyInstallation is true after a real install and false after uninstall; on failure
        // the diagnostic becomes the assertion message.
        Assert.True(Core().VerifyInstallation(Inst, out var diagnostic), diagnostic);

        // A dry-run uninstall with purge still reports success but leaves app/Demo.exe in place.
        Assert.True(Core("--dry-run").Uninstall(Inst, purgeUserData: true).Success);
        Assert.True(File.Exists(Path.Combine(Inst, "app", "Demo.exe")));

        Assert.True(Core().Uninstall(Inst).Success);
        Assert.False(Directory.Exists(Path.Combine(Inst, "app")));
        Assert.False(Core().VerifyInstallation(Inst, out _));
    }

    [Fact]
    public async Task CoreEngine_MigratesLegacyUserStateThenRemovesTheLegacyFolder()
    {
        var theme = new InstallerThemeOptions { AppId = "demo", DisplayName = "Demo App", Version = "1.0.0", DefaultInstallDir = Inst };
        var core = new InstallerEngineCore(theme, new AppEnvironment("demo", ["--data-dir", _t.Sub("data")]));
        var legacy = _t.Sub("legacy");
        // Each file's content is its own relative path, so the check after migration can confirm
        // that every file landed at the same relative path under the install folder.
        string[] state = ["settings.json", "shadowlibrary.db", "data/library.txt", "saves/slot1.sav", "config_history/settings.1.json"];
        foreach (var file in state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(legacy, file))!);
            File.WriteAllText(Path.Combine(legacy, file), file);
        }

        // With opt-in confirmed, migration copies the user state into the install folder and then
        // deletes the legacy folder.
        var result = await core.MigrateLegacyInstallAsync(legacy, Inst, optInConfirmed: true);

        Assert.True(result.Success, result.Message);
        Assert.False(Directory.Exists(legacy));
        Assert.All(state, file => Assert.Equal(file, File.ReadAllText(Path.Combine(Inst, file))));
    }

    [Fact]
    public void Isolation_IsolatedTestWithoutDataDir_ExitThree()
    {
        // Even a dry run is stopped with exit 3 when the isolation variable is set and no
        // --data-dir is given.
        Assert.Equal(3, Run("--payload", MakePayload(), "--silent", "--dry-run").ExitCode);
    }

    [Fact]
    public void Wizard_InstallButtonInstallsIntoShownFolder()
    {
        var ctx = new InstallerRuntimeContext(_t.Sub("data"), null, null, false, Descriptor.EnvPrefix);
        var payload = MakePayload();
        int exitCode = -1;
        string? shownDir = null;
        // Runs the form inside UiThread.Run with a 90-second limit, longer than the 60-second
        // deadline set inside.
        UiThread.Run(() =>
        {
            using var form = new InstallerWizardForm(new InstallerEngine(Descriptor, ctx, typeof(FoundationInstallerTests).Assembly), ctx,
                initialInstallDir: Inst, externalPayloadPath: payload, isUninstallMode: false, initialCreateShortcuts: false);
            // Polls every 100 ms. Once ExitCode is 0 and the primary button is enabled again, a
            // second click (Finish) ends the wizard. Past the deadline the form is closed, so the
            // test cannot hang.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            var deadline = DateTime.UtcNow.AddSeconds(60);
            timer.Tick += (_, _) =>
            {
                // Finish once the install succeeded (the primary button turns into "Finish").
                if (form.ExitCode == 0 && form.PrimaryButton!.Enabled) form.PrimaryButton.PerformClick();
                else if (DateTime.UtcNow > deadline) form.Close();
            };
            // On first show, the test records the folder the wizard offers and clicks the primary
            // button to start the install; polling starts only after that.
            form.Shown += (_, _) =>
            {
                shownDir = form.InstallDirTextBox!.Text;
                form.PrimaryButton!.PerformClick();
                timer.Start();
            };
            // Blocks until the form closes; ExitCode is read afterwards and is 0 only when the
            // install finished.
            System.Windows.Forms.Application.Run(form);
            timer.Dispose();
            exitCode = form.ExitCode;
        }, TimeSpan.FromSeconds(90));

        Assert.Equal(Inst, shownDir);
        Assert.Equal(0, exitCode);
        Assert.True(File.Exists(Path.Combine(Inst, "app", "Demo.exe")));
    }
}
