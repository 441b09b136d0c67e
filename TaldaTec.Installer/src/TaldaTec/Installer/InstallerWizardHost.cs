/*
 * Builds and runs the Windows Forms setup wizard for one game. It assembles the theme, from an
 * installer manifest when one loads and otherwise from the descriptor with fixed defaults, then
 * shows either the uninstall form or the install form. For install, the form is given
 * performInstallAsync. That callback reads the form's fields, bootstraps the full profile when
 * chosen, snapshots the data folder and runs the installer engine. It then saves the install base,
 * restores and persists settings, and writes a ready marker. InitializeWinForms runs before any
 * form is created, and ApplyBrandAssets runs after the install form is built.
 */
using System.Windows.Forms;
using Foundation.Core;
using Foundation.Installer;

namespace TaldaTec.Installer;

// ---------------------------------------------------------------------
// Host wizard integration (brand + icon packaging)
// ---------------------------------------------------------------------

internal static class InstallerWizardHost
{
    /// <summary>
    /// A given secondarySuiteDir becomes the picker's default; otherwise the default suite root is
    /// derived, with the sandbox passed only when it is active.
    /// </summary>
    internal static InstallerThemeOptions CreateThemeOptions(InstallerAppDescriptor desc, InstallerRuntimeContext ctx, string? secondarySuiteDir, string? secondaryFlag)
    {
        var sandbox = ctx.IsSandboxActive ? ctx.Sandbox : null;
        var defaultGamePath = desc.ResolveCanonicalDefaultInstallDir(sandbox);
        var derivedSuiteRoot = secondarySuiteDir ?? InstallerPathResolver.DeriveCanonicalSuiteRoot(sandbox);

        var profiles = new[]
        {
            new InstallerProfileOption("lightweight", InstallerProfileKind.Lightweight, "Lightweight", "Clean-room .recomp module and clean-root launcher.", IsDefault: true),
            new InstallerProfileOption("full", InstallerProfileKind.Full, "Full (reEngine + reCart)", "Discovers or installs companion reEngine + reCart suite.", IsDefault: false),
        };

        // The flag defaults to --suite-dir; only a case-insensitive --reengine-dir switches the
        // label to the engine-folder wording.
        var secondaryPicker = new SecondaryPathPickerOptions(
            FlagName: secondaryFlag ?? "--suite-dir",
            Label: string.Equals(secondaryFlag, "--reengine-dir", StringComparison.OrdinalIgnoreCase) ? "reEngine Directory:" : "reEngine Suite Root:",
            DefaultPath: derivedSuiteRoot,
            Placeholder: "%LOCALAPPDATA%\\Programs\\IxriDor\\reEngine",
            Tooltip: "Parent IxriDor\\reEngine directory containing reEngine and side-by-side engines.");

        var manifest = InstallerManifestStore.TryLoadFromDirectoryOrAssembly(AppContext.BaseDirectory, typeof(Program).Assembly, "installer.manifest.json");
        if (manifest is not null)
        {
            // The with-expression keeps the manifest's options but forces these fields, so the
            // manifest cannot turn on auto start, the shared suite daemon or legacy migration, and
            // the profiles and picker always come from this method.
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

        // Without a manifest, each colour falls back to a fixed hex value when the descriptor
        // leaves it null, and lightweight is the default profile.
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

    /// <summary>
    /// Returns the form's exit code. The uninstall path returns after its own form; the install
    /// path hands performInstallAsync to the form rather than calling it here.
    /// </summary>
    internal static int RunInteractiveWizard(InstallerAppDescriptor descriptor, InstallerRuntimeContext ctx, HostCliOptions host, InstallerCliOptions cli, ResolvedInstallPaths initialPaths, string selectedProfile, string? effectiveOfflineBundle)
    {
        // performInstallAsync reads the form through this variable, so it is assigned below before
        // Application.Run shows the form.
        InstallerWizardForm? wizardRef = null;

        Task<FoundationInstallResult> performInstallAsync(CancellationToken ct, Action<int, string> reportProgress)
        {
            // Form values are read before Task.Run, so no control is touched from the pool thread;
            // a blank field falls back to the initially resolved path.
            var targetDir = string.IsNullOrWhiteSpace(wizardRef!.InstallDirTextBox.Text)
                ? initialPaths.GameInstallDir
                : InstallerArgsAndContainment.NormalizeWizardGameInstallDir(wizardRef.InstallDirTextBox.Text);

            var chosenProfile = wizardRef.SelectedProfileId;
            var chosenSuite = string.IsNullOrWhiteSpace(wizardRef.SecondaryInstallDir)
                ? initialPaths.SuiteRootDir
                : InstallerArgsAndContainment.NormalizeSuiteRoot(wizardRef.SecondaryInstallDir);
            var createShortcuts = wizardRef.ShortcutsCheckBox.Checked;

            // Engine messages all report at 72 percent; only this callback's own calls move the
            // bar, through the bootstrap's values to 55 and then 100.
            var msgProg = new Progress<string>(msg => reportProgress(72, msg));

            return Task.Run(async () =>
            {
                // The chosen suite fills both the suite and the engine slot, since the wizard
                // offers a single secondary folder.
                var resolvedWizardPaths = new ResolvedInstallPaths(targetDir, chosenSuite, chosenSuite);

                var boot = await InstallerBootstrapHelper.EnsureFullProfileBootstrappedAsync(host, ctx, resolvedWizardPaths, chosenProfile, chosenSuite, (pct, m) => reportProgress(pct, m), ct).ConfigureAwait(false);
                // A failed bootstrap stops before any snapshot or install and returns its message
                // with zero files.
                if (!boot.Success)
                {
                    return new FoundationInstallResult(false, targetDir, string.Empty, 0, boot.Message);
                }

                var dataDir = InstallerArgsAndContainment.ResolveEffectiveDataDir(host, ctx, targetDir);
                // Taken before InstallAsync can change the data folder; the using disposes it when
                // the lambda ends, after the restore or an early failure return.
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

                // A failed install returns before the base directory, settings or ready marker are
                // touched, so the snapshot is not restored.
                if (!result.Success)
                {
                    return new FoundationInstallResult(false, result.InstallDirectory, result.PayloadSha256, result.FileCount, result.Message);
                }

                // The bool result is discarded: not saving the last base directory does not fail
                // the install.
                InstallerPathResolver.TryRepairLastInstallBaseDir(
                    ctx.Registry,
                    result.InstallDirectory,
                    ctx.IsSandboxActive ? ctx.Sandbox : SandboxResolution.Inactive,
                    ctx.ShouldSuppressHostMutations);

                // With no data folder on the host or the context, data goes under the folder the
                // engine reports, which may differ from targetDir. Example: install to C:\Games\X
                // gives C:\Games\X\data; otherwise the earlier dataDir is reused.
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

                // Written after settings are persisted, as the last step before the 100 percent
                // report.
                Program.WriteReadyMarker(result.InstallDirectory, descriptor);
                reportProgress(100, result.Message);

                return new FoundationInstallResult(true, result.InstallDirectory, result.PayloadSha256, result.FileCount, result.Message);
            }, ct);
        }

        // Runs before either form is created, since the text-rendering default cannot be changed
        // once a window exists.
        InitializeWinForms();

        // The uninstall form gets its own engine and the purge flag; on exit code 0, the ready
        // marker is removed from the folder left in the form's text box.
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
            if (wizard.ExitCode == 0)
            {
                Program.RemoveReadyMarkerIfPresent(wizard.InstallDirTextBox.Text);
            }

            return wizard.ExitCode;
        }

        // The picker names --reengine-dir only when that flag was given without --suite-dir; with
        // both, the suite flag wins, as in ResolveInitialPaths.
        var secondaryFlag = !string.IsNullOrWhiteSpace(host.ReEngineDir) && string.IsNullOrWhiteSpace(host.SuiteDir) ? "--reengine-dir" : "--suite-dir";
        var theme = CreateThemeOptions(descriptor, ctx, initialPaths.SuiteRootDir, secondaryFlag);

        // Dry run, data folder and config path are passed as command-line style arguments to the
        // wizard's AppEnvironment, so the engine core gets the same switches as this run.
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

        // Inverted from the no-shortcuts and no-launch flags, so both boxes start checked unless
        // those flags were given.
        wizardRef.ShortcutsCheckBox.Checked = !cli.NoShortcuts;
        wizardRef.LaunchAfterCheckBox.Checked = !cli.NoLaunch;
        InstallerArgsAndContainment.WireWizardAutoSortHandlers(wizardRef);
        // Branding is applied after the handlers are wired and before automation attaches and the
        // form runs.
        ApplyBrandAssets(wizardRef);

        using var automationBinding = InstallerArgsAndContainment.TryAttachWizardAutomation(wizardRef, host.AutomationPort, host.AutomationToken, ctx);
        Application.Run(wizardRef);
        return wizardRef.ExitCode;
    }

    /// <summary>
    /// Brand art is optional: missing resources are skipped and decode errors of the caught kinds
    /// are ignored, but the profile button text and layout below are applied in every case.
    /// </summary>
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
                    // The Bitmap copy becomes the header image and the picture box is made
                    // visible, because the logo and its stream are disposed when this block ends.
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

        // Layout runs first so the lightweight button's bounds are current before the full button
        // is placed 16 pixels to its right; UpdateLayoutBounds then refreshes the form after the
        // move.
        wizard.OptionsPanel.PerformLayout();
        wizard.FullProfileRadioButton.Left = wizard.LightweightProfileRadioButton.Right + 16;

        wizard.UpdateLayoutBounds();
    }

    private static void InitializeWinForms()
    {
        try
        {
            // An InvalidOperationException from these calls, such as
            // SetCompatibleTextRenderingDefault after a window already exists, is ignored.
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
