/*
 * Runs a product installer either as a Windows wizard or as a console flow, and turns the outcome
 * into an exit code plus optional log directory and engine result. RunWithResult first lays an
 * optional installer.manifest.json over the caller's descriptor. It then parses and checks the
 * arguments, and answers --version or --help without building anything else. Otherwise it creates
 * one runtime context that the wizard or RunCliFlowAsync and the engine share. Exit codes are 2
 * for argument errors, 1 for failures and 3 for exceptions the sandbox seam classifies as
 * containment violations; console paths return 0 on success, while the wizard supplies its own
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Core;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using SystemFonts = System.Drawing.SystemFonts;
using System.Windows.Forms;


namespace Foundation.Installer
{
    public static class StandardInstallerHost
    {
        /// <summary>
        /// -1 is the Win32 ATTACH_PARENT_PROCESS value: attach to the console of the process that
        /// started this one.
        /// </summary>
        private const int AttachParentProcess = -1;
        /// <summary>
        /// Process-wide flag that limits InitializeWinFormsHost to a single pass.
        /// </summary>
        private static bool _winFormsInitialized;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        private static void InitializeWinFormsHost()
        {
            if (_winFormsInitialized)
            {
                return;
            }

            // Set before the try, so if configuration throws because a window already exists,
            // later wizard runs do not try again.
            _winFormsInitialized = true;
            try
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // PerMonitorV2 lets the wizard rescale when it moves between monitors with
                // different DPI.
                System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
            }
            catch (InvalidOperationException)
            {
                // WinForms can only be configured before a window is created in the current apartment.
            }
        }

        /// <summary>
        /// GetCallingAssembly here names the assembly that called Run. Passing it on explicitly
        /// stops RunWithResult from resolving its own caller, which would be this library.
        /// </summary>
        public static int Run(InstallerAppDescriptor descriptor, string[] args, Assembly? payloadAssembly = null) =>
            RunWithResult(descriptor, args, payloadAssembly ?? Assembly.GetCallingAssembly()).ExitCode;

        public static InstallerHostRunResult RunWithResult(InstallerAppDescriptor descriptor, string[] args, Assembly? payloadAssembly = null)
        {
            ArgumentNullException.ThrowIfNull(descriptor);
            // A null array is treated like an empty one. With no arguments, no console is
            // attached.
            args ??= Array.Empty<string>();

            Assembly resolvedAssembly = payloadAssembly ?? Assembly.GetCallingAssembly();
            // Looks in the application base directory and the payload assembly. When a manifest
            // loads, its values replace the compiled-in descriptor for every later step, including
            // version, help text and the wizard.
            InstallerMarkupManifest? loadedManifest =
                InstallerManifestStore.TryLoadFromDirectoryOrAssembly(AppContext.BaseDirectory, resolvedAssembly, "installer.manifest.json");
            InstallerAppDescriptor effectiveDescriptor = loadedManifest is not null
                ? InstallerManifestStore.ApplyToDescriptor(descriptor, loadedManifest)
                : descriptor;

            // Only with arguments on Windows: attaching to the parent's console lets output reach
            // the terminal that launched setup. Redirected streams already have a target and are
            // left alone.
            if (args.Length > 0 &&
                OperatingSystem.IsWindows())
            {
                try
                {
                    if (!Console.IsOutputRedirected && !Console.IsErrorRedirected)
                    {
                        AttachConsole(AttachParentProcess);
                    }
                }
                catch (Exception)
                {
                    // No parent console to attach to.
                }
            }

            InstallerCliOptions cli;
            try
            {
                // Parsing and the profile check share one catch, so any bad argument gives exit
                // code 2 before a context or log exists, and the message goes to stderr only.
                cli = InstallerEngine.ParseCliArgs(args, effectiveDescriptor);
                ValidateProfileOrThrow(cli.ProfileId);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Setup argument error: " + ex.Message);
                return new InstallerHostRunResult(2, null, null);
            }

            // Checked before help, so when both flags are given only the version is printed.
            if (cli.ShowVersion)
            {
                Console.WriteLine(effectiveDescriptor.Version);
                return new InstallerHostRunResult(0, null, null);
            }

            if (cli.ShowHelp)
            {
                PrintBanner(effectiveDescriptor);
                PrintUsage(effectiveDescriptor);
                return new InstallerHostRunResult(0, null, null);
            }

            InstallerRuntimeContext? ctx = null;
            try
            {
                // Built inside the try so that a failure here still maps to exit code 1 or 3. ctx
                // stays null in that case, which is why the catch below logs through ?.
                ctx = new InstallerRuntimeContext(cli.DataDir, cli.ConfigPath, cli.LogDir, cli.DryRun, effectiveDescriptor.EnvPrefix);
                // Both the descriptor and the flag must allow autostart. For example, --autostart
                // with AllowAutoStart false gives false plus a logged warning, echoed to the
                // console unless --silent is set.
                bool effectiveAutoStart = effectiveDescriptor.AllowAutoStart && cli.AutoStart;
                if (cli.AutoStart && !effectiveDescriptor.AllowAutoStart)
                {
                    ctx.WriteLog("WARN", $"--autostart ignored for {effectiveDescriptor.ProductName} because AllowAutoStart is false.");
                    if (!cli.Silent)
                    {
                        Console.WriteLine($"Warning: --autostart ignored because {effectiveDescriptor.DisplayName} disallows Startup registration.");
                    }
                }

                // Explicit migration comes from the flag or the config override. The effective
                // value is also true when the descriptor allows legacy migration. The wizard
                // receives both values, while the console flow receives only explicitMigrate.
                bool explicitMigrate = cli.MigrateLegacy || (ctx.ConfigOverride?.MigrateLegacy ?? false);
                bool effectiveLegacyMigration = effectiveDescriptor.AllowLegacyMigration || explicitMigrate;

                // The wizard is used only for an interactive, real run on Windows with no install
                // directory. --silent, --dry-run, --verify, --install-dir or an isolated test
                // process each force the console flow.
                bool useGui = !cli.Silent && !ctx.IsIsolatedTestProcess && !cli.DryRun && !cli.VerifyOnly &&
                              string.IsNullOrWhiteSpace(cli.InstallDir) && OperatingSystem.IsWindows();

                // When this is false, control falls to the console flow. That flow runs through
                // Task.Run when a SynchronizationContext is present, so the blocking wait cannot
                // deadlock on continuations posted back to that context.
                if (useGui)
                {
                    // Must run before the form below is constructed, because WinForms rejects
                    // these settings once a window exists.
                    InitializeWinFormsHost();
                    using var form = new InstallerWizardForm(
                        new InstallerEngine(effectiveDescriptor, ctx, resolvedAssembly),
                        ctx,
                        cli.InstallDir,
                        cli.PayloadPath,
                        cli.Uninstall,
                        !cli.NoShortcuts,
                        effectiveAutoStart,
                        !cli.NoLaunch,
                        cli.PurgeData,
                        cli.ProfileId,
                        cli.SecondaryDir,
                        cli.SecondaryFlagName,
                        explicitMigrate,
                        effectiveLegacyMigration,
                        resolvedAssembly,
                        cli.OfflineBundlePath);

                    // Blocks on the message loop until the wizard closes. The form's ExitCode then
                    // becomes the result, and no engine result is returned.
                    System.Windows.Forms.Application.Run(form);
                    return new InstallerHostRunResult(form.ExitCode, ctx.LogDirectory, null);
                }

                // CLI flow
                return SynchronizationContext.Current != null
                    ? Task.Run(() => RunCliFlowAsync(effectiveDescriptor, ctx, resolvedAssembly, cli, effectiveAutoStart, explicitMigrate)).GetAwaiter().GetResult()
                    : RunCliFlowAsync(effectiveDescriptor, ctx, resolvedAssembly, cli, effectiveAutoStart, explicitMigrate).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Exceptions the seam classifies as containment violations get exit code 3; all
                // others get 1.
                int exitCode = SandboxEnvironmentSeam.IsContainmentViolation(ex) ? 3 : 1;
                ctx?.WriteLog("ERROR", $"Installer host failed (ExitCode={exitCode}): {ex.Message}");
                Console.Error.WriteLine("Setup error: " + ex.Message);
                return new InstallerHostRunResult(exitCode, ctx?.LogDirectory, null);
            }
        }

        /// <summary>
        /// Performs one of verify, uninstall or install, checked in that order, so --verify takes
        /// precedence over --uninstall. Failures are reported on the console and in the log, and
        /// are never rethrown.
        /// </summary>
        private static async Task<InstallerHostRunResult> RunCliFlowAsync(InstallerAppDescriptor descriptor, InstallerRuntimeContext ctx,
            Assembly payloadAssembly, InstallerCliOptions cli, bool autoStart, bool migrateLegacy)
        {
            // Under --silent the banner is skipped, but the engine's result message is still
            // printed.
            if (!cli.Silent)
            {
                PrintBanner(descriptor);
            }

            try
            {
                var engine = new InstallerEngine(descriptor, ctx, payloadAssembly);

                if (cli.VerifyOnly)
                {
                    var verifyResult = await engine.VerifyPayloadAsync(cli.PayloadPath, cli.OfflineBundlePath, cli.ProfileId);
                    Console.WriteLine(verifyResult.Message);
                    // Valid carries the verification outcome and Message the text printed to the
                    // console.
                    return new InstallerHostRunResult(verifyResult.Valid ? 0 : 1, ctx.LogDirectory, null);
                }

                if (cli.Uninstall)
                {
                    // Only the install directory and the purge flag reach the engine; profile,
                    // shortcut and autostart options do not affect uninstall.
                    var uninstallResult = await engine.UninstallAsync(cli.InstallDir, cli.PurgeData);
                    Console.WriteLine(uninstallResult.Message);
                    return new InstallerHostRunResult(uninstallResult.Success ? 0 : 1, ctx.LogDirectory, uninstallResult);
                }

                // OfflineBundlePath is set in an initializer, outside the positional constructor
                // arguments.
                var installResult = await engine.InstallAsync(
                    new InstallerInstallOptions(
                        ExplicitInstallDir: cli.InstallDir,
                        CreateShortcuts: !cli.NoShortcuts,
                        RegisterAutoStart: autoStart,
                        ExternalPayloadPath: cli.PayloadPath,
                        InstallProfile: cli.ProfileId,
                        SecondaryInstallDir: cli.SecondaryDir,
                        SecondaryFlagName: cli.SecondaryFlagName,
                        MigrateLegacy: migrateLegacy)
                    {
                        OfflineBundlePath = cli.OfflineBundlePath
                    });

                Console.WriteLine(installResult.Message);
                if (!installResult.Success)
                {
                    return new InstallerHostRunResult(1, ctx.LogDirectory, installResult);
                }

                // Relaunch is considered when asked for or when the engine reports the product was
                // running before install. --no-launch, --dry-run or suppressed host mutations each
                // still block it.
                if (cli.LaunchAfter || installResult.WasRunningBeforeInstall)
                {
                    // Host mutations (including launching the installed product) are suppressed
                    // when the runtime context says so.
                    if (!cli.NoLaunch && !cli.DryRun && !ctx.ShouldSuppressHostMutations)
                    {
                        var exe = engine.ResolveInstalledExecutablePath(installResult.InstallDirectory);
                        if (ctx.IsSandboxActive)
                        {
                            // The seam may return a different path or throw. A throw lands in the
                            // catch below as exit code 1 or 3, even though the install itself
                            // succeeded.
                            exe = SandboxEnvironmentSeam.AssertSandboxPathIfActive(exe, ctx.Sandbox);
                        }

                        // A missing executable is skipped without notice, and the run still
                        // returns 0.
                        if (File.Exists(exe))
                        {
                            // Shell execution starts the product as a separate process, and setup
                            // does not wait for it.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = exe,
                                WorkingDirectory = installResult.InstallDirectory,
                                UseShellExecute = true
                            });
                        }
                    }
                }

                return new InstallerHostRunResult(0, ctx.LogDirectory, installResult);
            }
            catch (Exception ex)
            {
                int exitCode = SandboxEnvironmentSeam.IsContainmentViolation(ex) ? 3 : 1;
                ctx.WriteLog("ERROR", $"Installer failed (ExitCode={exitCode}): {ex.Message}");
                Console.Error.WriteLine("Setup error: " + ex.Message);
                return new InstallerHostRunResult(exitCode, ctx.LogDirectory, null);
            }
        }

        /// <summary>A --profile other than the usage's lightweight, full or custom is an argument error.</summary>
        private static void ValidateProfileOrThrow(string? profileId)
        {
            // The value is trimmed and compared case-insensitively, so " Full " passes and
            // "minimal" throws, which RunWithResult turns into exit code 2. Null or blank means no
            // profile and passes.
            if (!string.IsNullOrWhiteSpace(profileId) && !new[] { "lightweight", "full", "custom" }.Contains(profileId.Trim(), StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException($"Invalid --profile '{profileId}'. Expected lightweight, full or custom.");
        }

        private static void PrintBanner(InstallerAppDescriptor descriptor)
        {
            Console.WriteLine("=================================================================");
            // Shows the version from the effective descriptor, so a loaded manifest's version
            // appears here.
            Console.WriteLine($"  {descriptor.DisplayName} Setup & Self-Contained Installer (v{descriptor.Version})");
            Console.WriteLine("=================================================================");
            Console.WriteLine();
        }

        private static void PrintUsage(InstallerAppDescriptor descriptor)
        {
            // The executable name shown is the product name with "-Setup.exe" appended.
            Console.WriteLine("Usage: " + descriptor.ProductName + "-Setup.exe [--install-dir <dir>] [--profile <lightweight|full|custom>] " +
                "[--offline-bundle <zipOrDir>] [--reengine-dir <dir>] [--suite-dir <dir>] [--migrate-legacy] [--silent] [--verify] [--uninstall] [--purge-data] " +
                "[--dry-run] [--data-dir <dir>] [--log-dir <dir>] [--config <path>]");
        }
    }
}
