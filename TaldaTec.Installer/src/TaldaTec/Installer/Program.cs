using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Foundation.Core;
using Foundation.Installer;
using reEngine.Core.Updates;

namespace TaldaTec.Installer;

// ---------------------------------------------------------------------
// Settings + rom preservation and re-persistence
// ---------------------------------------------------------------------

internal static class InstallerSettingsAndRomPreserver
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Copies the user's rom tree and settings to a fresh temp folder before the install step can
    /// replace the data dir. Returns null on a dry run, on a blank data dir, or when there is
    /// nothing to keep, so callers must accept null.
    /// </summary>
    internal static PreUpgradePreservationSnapshot? CapturePreUpgradeSnapshot(
        string effectiveDataDir,
        InstallerRuntimeContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.DryRun || string.IsNullOrWhiteSpace(effectiveDataDir))
        {
            return null;
        }

        var fullData = Path.GetFullPath(effectiveDataDir);
        var romDir = Path.Combine(fullData, "rom");
        var configDir = Path.Combine(fullData, "config");
        var legacyRootSettings = Path.Combine(fullData, "settings.json");

        // A rom folder that exists but holds no file counts as absent, so an empty tree produces
        // no snapshot.
        var hasRom = Directory.Exists(romDir) && Directory.EnumerateFiles(romDir, "*", SearchOption.AllDirectories).Any();
        var hasConfigSettings = Directory.Exists(configDir)
            && Directory.EnumerateFiles(configDir, "settings*.json", SearchOption.TopDirectoryOnly).Any();
        var hasLegacy = File.Exists(legacyRootSettings);

        if (!hasRom && !hasConfigSettings && !hasLegacy)
        {
            return null;
        }

        // A new GUID per run gives each snapshot its own folder, and "N" drops the hyphens.
        // Cleanup of this folder is left to the snapshot's disposal.
        var temp = Path.Combine(Path.GetTempPath(), "mgr_preserve_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);

        var romFiles = hasRom ? CopyDirectoryFiles(romDir, Path.Combine(temp, "rom")) : 0;
        var settingFiles = 0;
        // When config/settings*.json exists, the root settings.json is not captured, so the config
        // copy takes precedence.
        if (hasConfigSettings)
        {
            var tempConfig = Path.Combine(temp, "config");
            Directory.CreateDirectory(tempConfig);
            foreach (var src in Directory.EnumerateFiles(configDir, "settings*.json", SearchOption.TopDirectoryOnly))
            {
                File.Copy(src, Path.Combine(tempConfig, Path.GetFileName(src)), overwrite: true);
                settingFiles++;
            }
        }
        else if (hasLegacy)
        {
            File.Copy(legacyRootSettings, Path.Combine(temp, "settings.json"), overwrite: true);
            settingFiles++;
        }

        ctx.WriteLog("PRESERVE", $"Captured pre-upgrade snapshot (romFiles={romFiles}, settingsFiles={settingFiles}) from '{fullData}'.");
        return new PreUpgradePreservationSnapshot(fullData, temp, romFiles, settingFiles);
    }

    /// <summary>
    /// Restores missing files from the snapshot, seeds default settings, and then writes the module
    /// id, install profile and suite paths into the core settings. A dry run or a blank data dir
    /// returns before anything on disk is touched.
    /// </summary>
    internal static void RestoreAndPersistAfterInstall(
        PreUpgradePreservationSnapshot? snapshot,
        string effectiveDataDir,
        string installDir,
        string profileId,
        string? suiteInstallDir,
        string? reEngineInstallDir,
        InstallerRuntimeContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.DryRun || string.IsNullOrWhiteSpace(effectiveDataDir))
        {
            return;
        }

        var fullData = Path.GetFullPath(effectiveDataDir);
        var romDir = Path.Combine(fullData, "rom");
        var configDir = Path.Combine(fullData, "config");
        // Both folders are created first, so restore, the .keep marker and seeding can rely on
        // them even on a fresh install.
        Directory.CreateDirectory(romDir);
        Directory.CreateDirectory(configDir);

        var restoredRom = 0;
        var restoredSettings = 0;

        // Restore fills gaps and never overwrites: anything the new install wrote under rom or
        // config wins over the snapshot copy. A null snapshot, or a temp root that is gone, skips
        // straight to seeding.
        if (snapshot is not null && Directory.Exists(snapshot.TempRoot))
        {
            var tempRom = Path.Combine(snapshot.TempRoot, "rom");
            if (Directory.Exists(tempRom))
            {
                restoredRom = RestoreMissingFiles(tempRom, romDir);
            }

            var tempConfig = Path.Combine(snapshot.TempRoot, "config");
            if (Directory.Exists(tempConfig))
            {
                restoredSettings = RestoreMissingFiles(tempConfig, configDir);
            }

            // Legacy top-level settings.json (defensive: only when canonical config is absent).
            var tempLegacy = Path.Combine(snapshot.TempRoot, "settings.json");
            var configCanonical = Path.Combine(configDir, "settings.json");
            if (File.Exists(tempLegacy) && !File.Exists(configCanonical))
            {
                File.Copy(tempLegacy, configCanonical, overwrite: false);
                restoredSettings++;
            }
        }

        // Runs after the restore so the marker is written only when no cartridge image came back.
        // A data dir that still holds any file under rom gets no marker.
        EnsurePreloadRomKeepMarker(romDir);
        // Seeding follows the restore, so a restored config/settings.json is kept and the example
        // file is only a last resort.
        SeedDefaultSettingsIfMissing(fullData, configDir, installDir);

        // The store loads after seeding, so it finds the seeded or restored file when one exists.
        var store = new SettingsDomainStore(fullData);
        var bundle = store.LoadOrMigrate();
        var core = bundle.Core;

        // Extension keys match without regard to case, so "ModuleId" and "moduleId" name one
        // entry. A dictionary that already exists keeps its own comparer.
        core.ExtensionData ??= new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var normalized = InstallerArgsAndContainment.NormalizeProfileId(profileId);
        bundle.Core.ExtensionData["moduleId"] = JsonSerializer.SerializeToElement("selvonia-outerfortress-cart-01");
        bundle.Core.ExtensionData["installProfile"] = JsonSerializer.SerializeToElement(normalized);
        bundle.Core.ExtensionData["umbrellaSubpath"] = JsonSerializer.SerializeToElement("IxriDor\\reEngine\\games\\SelvoNia-OuterFortress-Cart-01");
        // Blank suite or reEngine paths leave any value saved earlier in place rather than
        // clearing it.
        if (!string.IsNullOrWhiteSpace(suiteInstallDir))
        {
            bundle.Core.ExtensionData["suiteInstallDir"] = JsonSerializer.SerializeToElement(InstallerArgsAndContainment.NormalizeSuiteRoot(suiteInstallDir));
        }

        if (!string.IsNullOrWhiteSpace(reEngineInstallDir))
        {
            bundle.Core.ExtensionData["reEngineInstallDir"] = JsonSerializer.SerializeToElement(InstallerArgsAndContainment.SafeFullTrim(reEngineInstallDir));
        }

        store.SaveCore(bundle.Core);
        ctx.WriteLog("CONFIG", $"Preserved data/rom (restored={restoredRom}) & settings (restored={restoredSettings}); persisted installProfile='{normalized}' via SettingsDomainStore.");
    }

    /// <summary>
    /// Uses the first source that exists: an existing config/settings.json, then the root
    /// settings.json, then settings.example.json from the install dir, then from the app base dir.
    /// With none found, nothing is written.
    /// </summary>
    private static void SeedDefaultSettingsIfMissing(string fullData, string configDir, string installDir)
    {
        var canonical = Path.Combine(configDir, "settings.json");
        var legacyRoot = Path.Combine(fullData, "settings.json");
        if (File.Exists(canonical))
        {
            return;
        }

        if (File.Exists(legacyRoot))
        {
            File.Copy(legacyRoot, canonical, overwrite: false);
            return;
        }

        var exampleCandidates = new[]
        {
            Path.Combine(installDir, "settings.example.json"),
            Path.Combine(AppContext.BaseDirectory, "settings.example.json"),
        };

        foreach (var candidate in exampleCandidates)
        {
            if (File.Exists(candidate))
            {
                File.Copy(candidate, canonical, overwrite: false);
                return;
            }
        }
    }

    /// <summary>
    /// Places a .keep hint only when the rom tree has no file at all. An existing marker is left
    /// alone.
    /// </summary>
    private static void EnsurePreloadRomKeepMarker(string romDir)
    {
        var hasAny = Directory.Exists(romDir)
            && Directory.EnumerateFiles(romDir, "*", SearchOption.AllDirectories).Any();
        if (hasAny)
        {
            return;
        }

        var marker = Path.Combine(romDir, ".keep");
        if (!File.Exists(marker))
        {
            // Written without a BOM so that tools reading the text see no leading bytes.
            File.WriteAllText(
                marker,
                "# Place legally obtained NES-ME-USA cartridge image (.nes or .prg) here.\n",
                Utf8NoBom);
        }
    }

    /// <summary>
    /// Mirrors every file under srcDir into dstDir, keeping the relative layout. Returns the number
    /// of files copied.
    /// </summary>
    private static int CopyDirectoryFiles(string srcDir, string dstDir)
    {
        Directory.CreateDirectory(dstDir);
        var count = 0;
        foreach (var file in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(srcDir, file);
            var target = Path.Combine(dstDir, rel);
            var targetParent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetParent))
            {
                Directory.CreateDirectory(targetParent);
            }

            File.Copy(file, target, overwrite: true);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Copies only files missing at the target, so existing files are never replaced. The count
    /// covers just the files copied.
    /// </summary>
    private static int RestoreMissingFiles(string srcDir, string dstDir)
    {
        var count = 0;
        foreach (var file in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(srcDir, file);
            var target = Path.Combine(dstDir, rel);
            var targetParent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetParent))
            {
                Directory.CreateDirectory(targetParent);
            }

            if (!File.Exists(target))
            {
                File.Copy(file, target, overwrite: false);
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Reads <c>installProfile</c> (only lightweight or full), <c>suiteInstallDir</c> and
    /// <c>reEngineInstallDir</c> from <c>data\config\settings.json</c>, else <c>data\settings.json</c>.
    /// </summary>
    internal static bool TryReadSavedInstallSettings(string? dataDir, out string? profileId, out string? suiteDir, out string? reEngineDir)
    {
        profileId = suiteDir = reEngineDir = null;
        if (string.IsNullOrWhiteSpace(dataDir)) return false;
        var full = Path.GetFullPath(dataDir);
        var path = Path.Combine(full, "config", "settings.json");
        if (!File.Exists(path)) path = Path.Combine(full, "settings.json");
        if (!File.Exists(path)) return false;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            string? Read(string key) => doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;
            var profile = Read("installProfile")?.ToLowerInvariant();
            profileId = profile is "lightweight" or "full" ? profile : null;
            suiteDir = Read("suiteInstallDir") is { } s ? Path.GetFullPath(s) : null;
            reEngineDir = Read("reEngineInstallDir") is { } r ? Path.GetFullPath(r) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return profileId is not null || suiteDir is not null || reEngineDir is not null;
    }
}

// ---------------------------------------------------------------------
// Host wizard integration (brand + icon packaging)
// ---------------------------------------------------------------------

internal static class InstallerWizardHost
{
    internal static InstallerThemeOptions CreateThemeOptions(InstallerAppDescriptor desc, InstallerRuntimeContext ctx, string? secondarySuiteDir, string? secondaryFlag)
    {
        // Sandbox paths apply only while the sandbox is active. Otherwise the resolvers get null
        // and use the real locations.
        var sandbox = ctx.IsSandboxActive ? ctx.Sandbox : null;
        var defaultGamePath = desc.ResolveCanonicalDefaultInstallDir(sandbox);
        // A caller's suite dir takes precedence over the derived default.
        var derivedSuiteRoot = secondarySuiteDir ?? InstallerPathResolver.DeriveCanonicalSuiteRoot(sandbox);

        var profiles = new[]
        {
            new InstallerProfileOption("lightweight", InstallerProfileKind.Lightweight, "Lightweight", "Clean-room .recomp module and clean-root launcher.", IsDefault: true),
            new InstallerProfileOption("full", InstallerProfileKind.Full, "Full (reEngine + reCart)", "Discovers or installs companion reEngine + reCart suite.", IsDefault: false),
        };

        var secondaryPicker = new SecondaryPathPickerOptions(
            FlagName: secondaryFlag ?? "--suite-dir",
            Label: string.Equals(secondaryFlag, "--reengine-dir", StringComparison.OrdinalIgnoreCase) ? "reEngine Directory:" : "reEngine Suite Root:",
            DefaultPath: derivedSuiteRoot,
            Placeholder: "%LOCALAPPDATA%\\Programs\\IxriDor\\reEngine",
            Tooltip: "Parent IxriDor\\reEngine directory containing reEngine and side-by-side engines.");

        // With a manifest, the manifest supplies the brand values, but the fields below are still
        // forced so that profiles, executable and suite behave the same whichever branch runs.
        var manifest = InstallerManifestStore.TryLoadFromDirectoryOrAssembly(AppContext.BaseDirectory, typeof(Program).Assembly, "installer.manifest.json");
        if (manifest is not null)
        {
            return InstallerManifestStore.ToThemeOptions(manifest, defaultGamePath, desc.Version) with
            {
                AllowAutoStart = false,
                BootstrapSharedSuiteDaemon = false,
                AllowLegacyMigration = false,
                SuiteName = "reEngine",
                ExecutableFileName = "SelvoNia-OuterFortress-Cart-01.exe",
                WindowIconResource = "TaldaTec.Installer.Assets.icon.ico",
                HeaderLogoResource = "TaldaTec.Installer.Assets.logo.png",
                AvailableProfiles = profiles,
                SecondaryPathPicker = secondaryPicker
            };
        }

        return new InstallerThemeOptions
        {
            AppId = "selvonia-outerfortress-cart-01",
            DisplayName = desc.DisplayName,
            Version = desc.Version,
            Subtitle = desc.EffectiveSubtitle,
            BrandAccentHex = desc.BrandAccentHex ?? "#F59E0B",
            SurfaceBackdropHex = desc.SurfaceBackdropHex ?? "#0E0E10",
            SurfaceCardHex = desc.SurfaceCardHex ?? "#18181B",
            TextPrimaryHex = desc.TextPrimaryHex ?? "#ECEFF4",
            BorderHex = desc.BorderHex ?? "#3F3F46",
            WindowIconResource = "TaldaTec.Installer.Assets.icon.ico",
            HeaderLogoResource = "TaldaTec.Installer.Assets.logo.png",
            DefaultInstallDir = defaultGamePath,
            ExecutableFileName = "SelvoNia-OuterFortress-Cart-01.exe",
            AllowAutoStart = false,
            BootstrapSharedSuiteDaemon = false,
            AllowLegacyMigration = false,
            StudioName = "IxriDor",
            SuiteName = "reEngine",
            UmbrellaSubpath = "IxriDor\\reEngine\\games\\SelvoNia-OuterFortress-Cart-01",
            AvailableProfiles = profiles,
            DefaultProfileId = "lightweight",
            SecondaryPathPicker = secondaryPicker,
            InstallerDeliveryKind = desc.InstallerDeliveryKind,
            PayloadDownloadUrl = desc.PayloadDownloadUrl,
            PayloadAssets = desc.PayloadAssets
        };
    }

    internal static int RunInteractiveWizard(InstallerAppDescriptor descriptor, InstallerRuntimeContext ctx, HostCliOptions host, InstallerCliOptions cli, ResolvedInstallPaths initialPaths, string selectedProfile, string? effectiveOfflineBundle)
    {
        InstallerWizardForm? wizardRef = null;

        // Reads the wizard controls when Install runs, not when the form is built. wizardRef is
        // set below, before Application.Run, so the null-forgiving access holds.
        Task<FoundationInstallResult> performInstallAsync(CancellationToken ct, Action<int, string> reportProgress)
        {
            var targetDir = string.IsNullOrWhiteSpace(wizardRef!.InstallDirTextBox.Text)
                ? initialPaths.GameInstallDir
                : InstallerArgsAndContainment.NormalizeWizardGameInstallDir(wizardRef.InstallDirTextBox.Text);

            var chosenProfile = wizardRef.SelectedProfileId;
            var chosenSuite = string.IsNullOrWhiteSpace(wizardRef.SecondaryInstallDir)
                ? initialPaths.SuiteRootDir
                : InstallerArgsAndContainment.NormalizeSuiteRoot(wizardRef.SecondaryInstallDir);
            var createShortcuts = wizardRef.ShortcutsCheckBox.Checked;

            // Messages from the install engine are reported at a fixed 72 percent.
            var msgProg = new Progress<string>(msg => reportProgress(72, msg));

            return Task.Run(async () =>
            {
                // The chosen suite path is passed for both suite-related slots.
                var resolvedWizardPaths = new ResolvedInstallPaths(targetDir, chosenSuite, chosenSuite);

                var boot = await InstallerBootstrapHelper.EnsureFullProfileBootstrappedAsync(host, ctx, resolvedWizardPaths, chosenProfile, chosenSuite, (pct, m) => reportProgress(pct, m), ct).ConfigureAwait(false);
                if (!boot.Success)
                {
                    return new FoundationInstallResult(false, targetDir, string.Empty, 0, boot.Message);
                }

                var dataDir = InstallerArgsAndContainment.ResolveEffectiveDataDir(host, ctx, targetDir);
                // The snapshot is taken before the engine installs, so the user's files are copied
                // out before any overwrite. Disposing it at the end of this block happens after
                // the restore below.
                using var snapshot = InstallerSettingsAndRomPreserver.CapturePreUpgradeSnapshot(dataDir, ctx);

                reportProgress(55, $"Installing {descriptor.DisplayName} v{descriptor.Version}...");
                var engine = Program.CreateInstallerEngine(descriptor, ctx, typeof(Program).Assembly);
                var result = await engine.InstallAsync(
                    new InstallerInstallOptions(targetDir, createShortcuts, false, cli.PayloadPath, chosenProfile, boot.ReEngineInstallDir, "--reengine-dir", false)
                    {
                        OfflineBundlePath = effectiveOfflineBundle
                    },
                    ct,
                    msgProg).ConfigureAwait(false);

                if (!result.Success)
                {
                    return new FoundationInstallResult(false, result.InstallDirectory, result.PayloadSha256, result.FileCount, result.Message);
                }

                InstallerPathResolver.TryRepairLastInstallBaseDir(
                    ctx.Registry,
                    result.InstallDirectory,
                    ctx.IsSandboxActive ? ctx.Sandbox : SandboxResolution.Inactive,
                    ctx.ShouldSuppressHostMutations);

                // With no data dir from the host or the context, data goes under the actual
                // install directory, which may differ from targetDir.
                var effectiveDataAfter = string.IsNullOrWhiteSpace(host.DataDir) && string.IsNullOrWhiteSpace(ctx.DataDirectory)
                    ? Path.Combine(result.InstallDirectory, "data")
                    : dataDir;

                InstallerSettingsAndRomPreserver.RestoreAndPersistAfterInstall(
                    snapshot,
                    effectiveDataAfter,
                    result.InstallDirectory,
                    chosenProfile,
                    boot.SuiteRootDir,
                    boot.ReEngineInstallDir,
                    ctx);

                // The ready marker is written only after settings are saved, so it appears only
                // once an install has fully finished.
                Program.WriteReadyMarker(result.InstallDirectory, descriptor);
                reportProgress(100, result.Message);

                return new FoundationInstallResult(true, result.InstallDirectory, result.PayloadSha256, result.FileCount, result.Message);
            }, ct);
        }

        InitializeWinForms();

        // The uninstall path builds its own wizard and never uses performInstallAsync.
        if (cli.Uninstall)
        {
            using var wizard = new InstallerWizardForm(
                Program.CreateInstallerEngine(descriptor, ctx, typeof(Program).Assembly),
                ctx,
                initialPaths.GameInstallDir,
                cli.PayloadPath,
                true,
                false,
                false,
                false,
                cli.PurgeData,
                selectedProfile,
                initialPaths.SuiteRootDir,
                "--suite-dir",
                false,
                false,
                typeof(Program).Assembly,
                effectiveOfflineBundle);

            using var uninstallAutomation = InstallerArgsAndContainment.TryAttachWizardAutomation(wizard, host.AutomationPort, host.AutomationToken, ctx);
            Application.Run(wizard);
            // The ready marker is removed only when the uninstall wizard exits with 0.
            if (wizard.ExitCode == 0)
            {
                Program.RemoveReadyMarkerIfPresent(wizard.InstallDirTextBox.Text);
            }

            return wizard.ExitCode;
        }

        // "--reengine-dir" is used only when a reEngine dir was given and no suite dir was.
        var secondaryFlag = !string.IsNullOrWhiteSpace(host.ReEngineDir) && string.IsNullOrWhiteSpace(host.SuiteDir) ? "--reengine-dir" : "--suite-dir";
        var theme = CreateThemeOptions(descriptor, ctx, initialPaths.SuiteRootDir, secondaryFlag);

        var engineCliArgs = new List<string>();
        if (ctx.DryRun)
        {
            engineCliArgs.Add("--dry-run");
        }

        if (!string.IsNullOrWhiteSpace(ctx.DataDirectory))
        {
            engineCliArgs.Add("--data-dir");
            engineCliArgs.Add(ctx.DataDirectory!);
        }

        if (!string.IsNullOrWhiteSpace(ctx.ConfigFilePath))
        {
            engineCliArgs.Add("--config");
            engineCliArgs.Add(ctx.ConfigFilePath!);
        }

        var wizardAppEnv = new AppEnvironment(
            "selvonia-outerfortress-cart-01",
            engineCliArgs,
            null,
            null,
            ctx.IsSandboxActive ? ctx.Sandbox : null);
        var wizardEngine = new InstallerEngineCore(theme, wizardAppEnv, ctx.Registry);

        wizardRef = new InstallerWizardForm(
            wizardEngine,
            false,
            initialPaths.GameInstallDir,
            performInstallAsync,
            selectedProfile,
            initialPaths.SuiteRootDir,
            false,
            false,
            typeof(Program).Assembly);

        wizardRef.ShortcutsCheckBox.Checked = !cli.NoShortcuts;
        wizardRef.LaunchAfterCheckBox.Checked = !cli.NoLaunch;
        // Layout and branding are applied after the checkbox values are set and before the form
        // runs.
        InstallerArgsAndContainment.WireWizardAutoSortHandlers(wizardRef);
        ApplyBrandAssets(wizardRef);

        using var automationBinding = InstallerArgsAndContainment.TryAttachWizardAutomation(wizardRef, host.AutomationPort, host.AutomationToken, ctx);
        Application.Run(wizardRef);
        return wizardRef.ExitCode;
    }

    private static void ApplyBrandAssets(InstallerWizardForm wizard)
    {
        var asm = typeof(Program).Assembly;
        try
        {
            using var icoStream = asm.GetManifestResourceStream("TaldaTec.Installer.Assets.icon.ico");
            if (icoStream is not null)
            {
                wizard.Icon = new System.Drawing.Icon(icoStream);
            }

            using var logoStream = asm.GetManifestResourceStream("TaldaTec.Installer.Assets.logo.png");
            if (logoStream is not null)
            {
                var headerPicture = wizard.HeaderPanel.Controls.OfType<PictureBox>().FirstOrDefault();
                if (headerPicture is not null)
                {
                    // Copied into a new Bitmap, so the image outlives the resource stream.
                    using var logo = System.Drawing.Image.FromStream(logoStream);
                    headerPicture.Image = new System.Drawing.Bitmap(logo);
                    headerPicture.Visible = true;
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidOperationException)
        {
            // Optional embedded brand art; install should continue without it.
        }

        wizard.LightweightProfileRadioButton.Text = "Lightweight (Module Only)";
        wizard.FullProfileRadioButton.Text = "Full (Bundle reEngine + reCart)";

        wizard.OptionsPanel.PerformLayout();
        // Layout runs first so Right reflects the new label width. The full option then sits 16
        // pixels to its right.
        wizard.FullProfileRadioButton.Left = wizard.LightweightProfileRadioButton.Right + 16;

        wizard.UpdateLayoutBounds();
    }

    private static void InitializeWinForms()
    {
        try
        {
            // These calls have to come before any form is created, so they run ahead of both
            // wizard paths.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        }
        catch (InvalidOperationException)
        {
            // WinForms style configuration is best effort for headless and test hosts.
        }
    }
}
