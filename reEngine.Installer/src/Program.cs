/*
 * Entry point of the reEngine installer. It loads bundled dependencies from gzip-compressed
 * embedded resources, parses the command line, and runs either the interactive wizard or the
 * shared installer host. A static constructor registers an AssemblyResolve handler before Main
 * runs, so Foundation and System.Text.Json types load on demand. After a successful install on
 * either path, the profile and the install, suite and reEngine directories are worked out from
 * command-line values, existing settings and defaults, then passed to
 * InstallerCliAndAutomation.ApplyPostInstallActions. The Create* methods build the theme,
 * descriptor, profile and path-picker options the rest of the flow reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Foundation.Installer;

namespace reEngine.Installer;

internal static class Program
{
    /// <summary>
    /// Simple names the resolver serves. Each one must be embedded as a resource named
    /// &lt;name&gt;.dll.gz.
    /// </summary>
    private static readonly string[] EmbeddedAssemblies = ["Foundation.Core", "Foundation.Installer", "Foundation.Retro", "reEngine.Core",
        // On .NET Framework and Mono, System.Text.Json and its dependencies are packages, not
        // part of the runtime, so they ship the same way.
        "System.Text.Json", "System.Text.Encodings.Web", "System.Memory", "System.Buffers", "System.Runtime.CompilerServices.Unsafe",
        "System.Numerics.Vectors", "System.Threading.Tasks.Extensions", "Microsoft.Bcl.AsyncInterfaces", "System.ValueTuple"];
    /// <summary>
    /// Caches loaded assemblies by name, ignoring case, so repeated resolve requests return the
    /// same Assembly instance instead of loading its bytes again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Assembly> ResolvedAssemblies =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs before Main, so the resolver is in place before any embedded assembly is needed.
    /// </summary>
    static Program()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            string name = new AssemblyName(e.Name).Name ?? string.Empty;
            // Names outside the list return null, which leaves the request to normal runtime
            // loading or to other handlers.
            if (string.IsNullOrWhiteSpace(name) || !EmbeddedAssemblies.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            if (ResolvedAssemblies.TryGetValue(name, out Assembly? cached))
            {
                return cached;
            }

            using Stream? resource = typeof(Program).Assembly.GetManifestResourceStream(name + ".dll.gz");
            // A missing resource also yields null instead of throwing inside the resolve event.
            if (resource is null)
            {
                return null;
            }

            using var gzip = new GZipStream(resource, CompressionMode.Decompress);
            using var memory = new MemoryStream();
            gzip.CopyTo(memory);
            // Assembly.Load runs before GetOrAdd, so two racing threads may both load the bytes.
            // GetOrAdd still hands each of them the instance stored first.
            return ResolvedAssemblies.GetOrAdd(name, Assembly.Load(memory.ToArray()));
        };
    }

        [STAThread]
        private static int Main(string[] args)
        {
            // A null args array is replaced with an empty one.
            return RunMain(args ?? Array.Empty<string>());
        }

    /// <summary>
    /// NoInlining keeps RunMain a separate method, so the assemblies its body references are loaded
    /// when RunMain is compiled, after the resolver is registered.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static int RunMain(string[] args)
    {
        // Any automation-port flag ends the run with exit code 2 before other parsing. It first
        // attaches to the parent console so the message is visible.
        if (InstallerCliAndAutomation.HasAutomationPortFlag(args))
        {
            InstallerCliAndAutomation.AttachParentConsoleIfInteractive(args);
            Console.Error.WriteLine("Automation loopback is disabled in Release builds (ExitCode = 2).");
            return 2;
        }

        InstallerThemeOptions themeOptions = CreateThemeOptions();
        InstallerAppDescriptor descriptor  = CreateDescriptor(themeOptions);

        string[] sanitizedArgs = SanitizeArgs(args);
        int? automationPortCli = null;
        string automationToken = string.Empty;
        string[] hostArgs;
        string profileIdCli;
        string suiteDirCli;
        string reEngineDirCli;
        string installDirCli;
        string dataDirCli;
        bool migrateLegacyCli;
        bool confirmLegacyCleanupCli;
        bool silentCli;
        bool dryRunCli;
        bool verifyOnlyCli;
        bool uninstallCli;
        try
        {
            // Installer-specific options are removed in two passes, automation port and token
            // first, then profile, directory and migration flags. What remains goes to the shared
            // parser and host. A malformed value surfaces as ArgumentException and exit code 2.
            hostArgs = ExtractHostArgs(
                InstallerCliAndAutomation.ExtractAutomationArgs(sanitizedArgs, out automationPortCli, out automationToken),
                out profileIdCli,
                out suiteDirCli,
                out reEngineDirCli,
                out migrateLegacyCli,
                out confirmLegacyCleanupCli,
                out silentCli,
                out dryRunCli,
                out verifyOnlyCli,
                out uninstallCli,
                out installDirCli,
                out dataDirCli);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine("Setup argument error: " + ex.Message);
            return 2;
        }

        InstallerCliOptions cli;
        try
        {
            // When the shared parser rejects the remaining args, the host runs directly and its
            // exit code is returned without any post-install actions.
            cli = InstallerEngine.ParseCliArgs(hostArgs, descriptor);
        }
        catch (ArgumentException)
        {
            return StandardInstallerHost.Run(descriptor, hostArgs, typeof(Program).Assembly);
        }

        bool isolatedTest = InstallerCliAndAutomation.IsIsolatedTestEnv();

        // The wizard opens only for a plain interactive run on Windows. Any version, help, silent,
        // dry-run or verify flag, an isolated test environment, or an explicit install directory
        // sends the run to the host instead.
        bool launchWizard = !cli.ShowVersion
                            && !cli.ShowHelp
                            && !cli.Silent
                            && !cli.DryRun
                            && !cli.VerifyOnly
                            && !isolatedTest && string.IsNullOrWhiteSpace(cli.InstallDir)
                            && OperatingSystem.IsWindows();

        if (launchWizard)
        {
            try
            {
                return RunInteractiveWizard(
                    descriptor,
                    themeOptions,
                    cli,
                    suiteDirCli,
                    reEngineDirCli,
                    migrateLegacyCli,
                    confirmLegacyCleanupCli,
                    automationPortCli,
                    automationToken);
            }
            catch (Exception ex) when (Foundation.Core.SandboxEnvironmentSeam.IsContainmentViolation(ex))
            {
                // Only exceptions that SandboxEnvironmentSeam classifies as containment violations
                // become exit code 3. All others propagate.
                Console.Error.WriteLine(ex.Message);
                return 3;
            }
        }
        else
        {
            int exitCode = StandardInstallerHost.Run(descriptor, hostArgs, typeof(Program).Assembly);
            // Post-install actions follow only a successful real install, so version, help,
            // verify, uninstall and dry-run runs return the host's code untouched. Some of these
            // checks read the locally extracted flags and others the parsed options.
            if (exitCode == 0
                && !cli.ShowVersion
                && !cli.ShowHelp
                && !verifyOnlyCli
                && !cli.Uninstall
                && !dryRunCli)
            {
                string installDirForActions =
                    ResolveEffectiveInstallDir(descriptor, cli, installDirCli, dataDirCli, isolatedTest);

                LegacyMigrationHelper.TryReadExistingInstallSettings(
                    installDirForActions,
                    out string? profileFromInstall,
                    out string? suiteFromInstall,
                    out string? reEngineFromInstall);

                // Each value takes the command line first, then the installed settings.json, then
                // a default. For the suite the default is derived from the install directory, and
                // for reEngine it is the install directory itself.
                string resolvedProfileIdForActions = !string.IsNullOrWhiteSpace(cli.ProfileId)
                    ? LegacyMigrationHelper.NormalizeProfileId(cli.ProfileId)
                    : profileFromInstall!;

                string resolvedSuiteDirForActions = !string.IsNullOrWhiteSpace(suiteDirCli)
                    ? Path.GetFullPath(suiteDirCli.Trim())
                    : !string.IsNullOrWhiteSpace(suiteFromInstall)
                        ? suiteFromInstall!
                        : ResolveEffectiveSuiteDir(null, installDirForActions);

                string resolvedReEngineDirForActions = !string.IsNullOrWhiteSpace(reEngineDirCli)
                    ? Path.GetFullPath(reEngineDirCli.Trim())
                    : !string.IsNullOrWhiteSpace(reEngineFromInstall)
                        ? reEngineFromInstall!
                        : installDirForActions;

                InstallerCliAndAutomation.ApplyPostInstallActions(
                    installDirForActions,
                    resolvedProfileIdForActions,
                    resolvedSuiteDirForActions,
                    resolvedReEngineDirForActions,
                    migrateLegacyCli,
                    confirmLegacyCleanupCli,
                    isolatedTest,
                    dataDirCli,
                    silentCli);
            }

            return exitCode;
        }
    }

    /// <summary>
    /// Builds a runtime context and engine from the parsed options and seeds the wizard form from
    /// the command line, existing settings and theme defaults. It then runs the form modally and
    /// applies post-install actions when the form closes with exit code 0 and the run wasn't an
    /// uninstall.
    /// </summary>
    private static int RunInteractiveWizard(
        InstallerAppDescriptor descriptor,
        InstallerThemeOptions theme,
        InstallerCliOptions cli,
        string? suiteDir,
        string? reEngineDir,
        bool migrateLegacy,
        bool confirmLegacyCleanup,
        int? automationPort,
        string automationToken)
    {
        InstallerRuntimeContext context = new InstallerRuntimeContext(
            cli.DataDir,
            cli.ConfigPath,
            cli.LogDir,
            cli.DryRun,
            descriptor.EnvPrefix);

        var engine = new InstallerEngine(descriptor, context, typeof(Program).Assembly);

        // Visual style, text rendering and DPI mode are set before the form is created and
        // Application.Run starts.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

        string defaultInstallDir =
            !string.IsNullOrWhiteSpace(cli.InstallDir)
                ? Path.GetFullPath(cli.InstallDir)
                : engine.ResolveDefaultInstallDirectory();

        // Settings are read from the default install directory, so a reinstall starts from the
        // previous profile and directories.
        LegacyMigrationHelper.TryReadExistingInstallSettings(
            defaultInstallDir,
            out string? profileFromInstall,
            out string? suiteFromInstall,
            out string? reEngineFromInstall);

        string initialProfileId =
            !string.IsNullOrWhiteSpace(cli.ProfileId)
                ? LegacyMigrationHelper.NormalizeProfileId(cli.ProfileId)
                : !string.IsNullOrWhiteSpace(profileFromInstall)
                    ? profileFromInstall!
                    : theme.DefaultProfileId;

        SecondaryPathPickerOptions pathPickerConfig = theme.SecondaryPathPicker;
        // Sibling suite detection is tried only when the install directory already exists.
        string? effectiveSiblingSuiteDir = Directory.Exists(defaultInstallDir)
            ? ReEngineWizardPathNormalizer.ResolvePreferredSuiteInstallDir(defaultInstallDir, suiteFromInstall)
            : null;

        // The secondary picker's initial value takes the --suite-dir argument first, then the
        // --reengine-dir argument, then the detected sibling suite, then reEngineInstallDir from
        // settings, and last the picker default.
        string? initialSecondaryDir = string.IsNullOrWhiteSpace(suiteDir)
            ? string.IsNullOrWhiteSpace(reEngineDir)
                ? string.IsNullOrWhiteSpace(effectiveSiblingSuiteDir)
                    ? string.IsNullOrWhiteSpace(reEngineFromInstall)
                        ? pathPickerConfig?.DefaultPath
                        : reEngineFromInstall
                    : effectiveSiblingSuiteDir
                : reEngineDir
            : suiteDir;

        // The picker switches to --reengine-dir mode only when --reengine-dir was given without
        // --suite-dir. Otherwise it keeps the configured flag name.
        string? initialSecondaryFlag = string.IsNullOrWhiteSpace(reEngineDir) || !string.IsNullOrWhiteSpace(suiteDir)
            ? pathPickerConfig?.FlagName
            : "--reengine-dir";

        using var form = new InstallerWizardForm(
            engine,
            context,
            defaultInstallDir,
            cli.PayloadPath,
            cli.Uninstall,
            !cli.NoShortcuts,
            theme.AllowAutoStart && cli.AutoStart,
            !cli.NoLaunch,
            cli.PurgeData,
            initialProfileId,
            initialSecondaryDir,
            initialSecondaryFlag,
            theme.AllowLegacyMigration);

        if (theme.AllowLegacyMigration && !cli.Uninstall)
        {
            // The migration checkbox is preset from the command-line flag or the config override,
            // and is left alone during an uninstall.
            form.MigrateLegacyCheckBox.Checked = migrateLegacy || context.ConfigOverride?.MigrateLegacy == true;
        }

        ReEngineWizardPathNormalizer.WireWizardAutoSortHandlers(form);

        using IDisposable? automationLoopback = InstallerCliAndAutomation.TryAttachWizardAutomation(
            form,
            automationPort,
            automationToken,
            context);

        // Blocks until the form closes. Its ExitCode and field values are read afterwards.
        Application.Run(form);

        if (form.ExitCode == 0 && !cli.Uninstall)
        {
            // An empty install box falls back to the theme's default install directory.
            string normalizedEngineDir = string.IsNullOrWhiteSpace(form.InstallDirTextBox.Text)
                ? theme.DefaultInstallDir
                : ReEngineWizardPathNormalizer.NormalizeWizardReEngineDir(form.InstallDirTextBox.Text);

            string resolvedProfileId = LegacyMigrationHelper.NormalizeProfileId(form.SelectedProfileId);

            string resolvedSecondaryInput = form.SecondaryInstallDir.Trim();
            string resolvedSuiteDir;
            string resolvedReEngineDir;

            // In --reengine-dir mode a typed secondary path becomes the reEngine directory, and
            // the suite is derived from it. In suite mode the typed path is the suite directory. A
            // blank entry in either mode derives the suite from the engine directory.
            if (string.Equals(initialSecondaryFlag, "--reengine-dir", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(resolvedSecondaryInput))
            {
                resolvedReEngineDir = ReEngineWizardPathNormalizer.NormalizeWizardReEngineDir(resolvedSecondaryInput);
                resolvedSuiteDir = ResolveEffectiveSuiteDir(suiteDir, resolvedReEngineDir);
            }
            else
            {
                resolvedReEngineDir = normalizedEngineDir;
                resolvedSuiteDir = string.Equals(initialSecondaryFlag, "--reengine-dir", StringComparison.OrdinalIgnoreCase)
                    ? ResolveEffectiveSuiteDir(suiteDir, normalizedEngineDir)
                    : !string.IsNullOrWhiteSpace(resolvedSecondaryInput)
                        ? Path.GetFullPath(resolvedSecondaryInput)
                        : ResolveEffectiveSuiteDir(suiteDir, normalizedEngineDir);
            }

            // Wizard runs always pass silent as false, while cleanup confirmation still comes from
            // the command-line flag.
            InstallerCliAndAutomation.ApplyPostInstallActions(
                normalizedEngineDir,
                resolvedProfileId,
                resolvedSuiteDir,
                resolvedReEngineDir,
                form.MigrateLegacyChecked,
                confirmLegacyCleanup,
                context.IsIsolatedTestProcess,
                cli.DataDir,
                false);
        }

        return form.ExitCode;
    }

    /// <summary>
    /// Builds fresh theme options on every call and then the descriptor from them.
    /// </summary>
    internal static InstallerAppDescriptor CreateDescriptor() => CreateDescriptor(CreateThemeOptions());

    private static InstallerAppDescriptor CreateDescriptor(InstallerThemeOptions theme) =>
        new InstallerAppDescriptor(
            "reEngine",
            theme.DisplayName,
            theme.StudioName,
            theme.Version,
            "reEngine.exe",
            theme.Subtitle,
            "reEngine.Installer.Embedded.payload.zip",
            theme.BrandAccentHex,
            theme.AllowAutoStart,
            theme.StudioName,
            theme.SuiteName,
            theme.UmbrellaSubpath,
            theme.DefaultProfileId);

    /// <summary>
    /// Two profiles, with lightweight marked default. Their ids are the two that NormalizeProfileId
    /// accepts.
    /// </summary>
    internal static IReadOnlyList<InstallerProfileOption> CreateAvailableProfiles() =>
        new InstallerProfileOption[]
        {
            new InstallerProfileOption(
                "lightweight",
                InstallerProfileKind.Lightweight,
                "Lightweight",
                "Core .decomp / .recomp router & engine manager (< 5 MB).",
                IsDefault: true),
            new InstallerProfileOption(
                "full",
                InstallerProfileKind.Full,
                "Full (Offline Toolchain)",
                "Includes offline Apache-2.0 headless Ghidra + OpenJDK toolchain (<= 160 MB).",
                IsDefault: false)
        };

    /// <summary>
    /// The default path comes from ReEngineBootstrapHelper with no explicit directories and
    /// shared-suite bootstrap off.
    /// </summary>
    internal static SecondaryPathPickerOptions CreateSecondaryPathPicker() =>
        new SecondaryPathPickerOptions(
            FlagName: "--suite-dir",
            Label: "Suite Root Directory:",
            DefaultPath: reEngine.Core.Bootstrap.ReEngineBootstrapHelper.ResolveDefaultSuiteInstallDir(
                explicitSuiteDir: null,
                reEngineDir: null,
                allowSharedSuiteBootstrap: false),
            Placeholder: @"%LOCALAPPDATA%\Programs\IxriDor\reEngine",
            Tooltip: "Optional companion suite directory for shared engines and games (--suite-dir / --reengine-dir).");

    /// <summary>
    /// Auto-start and shared suite daemon bootstrap stay off and legacy migration is on.
    /// DefaultProfileId matches the lightweight profile marked default.
    /// </summary>
    internal static InstallerThemeOptions CreateThemeOptions()
    {
        return new InstallerThemeOptions
        {
            AppId = "reengine",
            DisplayName = "reEngine",
            Version = "0.6.1",
            Subtitle = "Zero-Daemon .decomp / .recomp Router and Side-by-Side Engine Manager",
            BrandAccentHex = "#38BDF8",
            DefaultInstallDir = reEngine.Core.Bootstrap.ReEngineBootstrapHelper.ResolveDefaultReEngineInstallDir(
                explicitReEngineDir: null,
                explicitSuiteDir: null,
                allowSharedSuiteBootstrap: false),
            AllowAutoStart = false,
            BootstrapSharedSuiteDaemon = false,
            StudioName = "IxriDor",
            SuiteName = "reEngine",
            UmbrellaSubpath = @"IxriDor\reEngine\reEngine",
            AvailableProfiles = CreateAvailableProfiles(),
            DefaultProfileId = "lightweight",
            SecondaryPathPicker = CreateSecondaryPathPicker(),
            AllowLegacyMigration = true
        };
    }
    internal static string[] SanitizeArgs(string[] args) => InstallerCliAndAutomation.SanitizeArgs(args);

    internal static string[] ExtractHostArgs(
        string[] args,
        out string profileId,
        out string suiteDir,
        out string reEngineDir,
        out bool migrateLegacy,
        out bool confirmLegacyCleanup,
        out bool silent,
        out bool dryRun,
        out bool verifyOnly,
        out bool uninstall,
        out string installDir,
        out string dataDir) =>
        InstallerCliAndAutomation.ExtractHostArgs(
            args, out profileId, out suiteDir, out reEngineDir, out migrateLegacy, out confirmLegacyCleanup,
            out silent, out dryRun, out verifyOnly, out uninstall, out installDir, out dataDir);

    /// <summary>
    /// Install directory precedence runs in order: an explicit install-dir value, then
    /// installed-app under the data directory in isolated tests, then the engine's default resolved
    /// from a fresh runtime context built as the wizard builds it.
    /// </summary>
    private static string ResolveEffectiveInstallDir(
        InstallerAppDescriptor descriptor,
        InstallerCliOptions cli,
        string installDir,
        string dataDir,
        bool isolatedTest)
    {
        if (!string.IsNullOrWhiteSpace(installDir))
        {
            return Path.GetFullPath(installDir);
        }

        if (isolatedTest && !string.IsNullOrWhiteSpace(dataDir))
        {
            return Path.GetFullPath(Path.Combine(dataDir, "installed-app"));
        }

        InstallerRuntimeContext context = new InstallerRuntimeContext(
            cli.DataDir,
            cli.ConfigPath,
            cli.LogDir,
            cli.DryRun,
            descriptor.EnvPrefix);

        var engine = new InstallerEngine(descriptor, context, typeof(Program).Assembly);
        return engine.ResolveDefaultInstallDirectory();
    }

    /// <summary>
    /// Swaps the argument order to match ResolvePreferredSuiteInstallDir, which takes the install
    /// directory first.
    /// </summary>
    private static string ResolveEffectiveSuiteDir(string? explicitSuiteDir, string installDir)
    {
        return ReEngineWizardPathNormalizer.ResolvePreferredSuiteInstallDir(installDir, explicitSuiteDir);
    }
}
