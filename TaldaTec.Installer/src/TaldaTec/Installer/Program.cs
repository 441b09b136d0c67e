/*
 * Entry point for a setup executable that either shows version or help, runs an interactive
 * wizard, or runs a command-line verify, uninstall or install flow, and returns a process exit
 * code. RunMain splits host options from forwarded arguments, builds the descriptor and runtime
 * context, and resolves paths, the data directory, the install profile and an optional offline
 * bundle before choosing a route. When any test seam static is set, RunCliFlow drives an
 * InstallerEngine in-process. Otherwise it rewrites the forwarded arguments and hands them to
 * StandardInstallerHost. After a successful install that is not a dry run, it restores a
 * pre-upgrade settings snapshot, writes an atomic .ready marker and may relaunch the app. The
 * static seams are shared state read on many paths, so they must be set before RunMain is called.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using Foundation.Core;
using Foundation.Installer;

namespace TaldaTec.Installer;

internal static class Program
{
    /// <summary>
    /// Icon and logo resource names are the fallbacks when a loaded manifest leaves IconPath or
    /// LogoPath null.
    /// </summary>
    internal const string IconResourceName = "TaldaTec.Installer.Assets.icon.ico";
    internal const string LogoResourceName = "TaldaTec.Installer.Assets.logo.png";
    /// <summary>
    /// Both descriptor branches end with this payload resource name, because the manifest branch
    /// reassigns it after applying the manifest.
    /// </summary>
    private const string PayloadResourceName = "TaldaTec.Installer.Embedded.payload.zip";

    /// <summary>Allows loopback HTTP downloads for tests.</summary>
    internal static bool AllowLoopbackHttpForTesting { get; set; }

    /// <summary>Optional engine factory seam for deterministic CLI-flow smoke tests.</summary>
    internal static Func<InstallerAppDescriptor, InstallerRuntimeContext, Assembly, InstallerEngine>? InstallerEngineFactoryForTests { get; set; }

    /// <summary>Optional descriptor override seam for local offline verification smoke tests.</summary>
    internal static Func<InstallerAppDescriptor>? DescriptorFactoryForTests { get; set; }

    [STAThread]
    private static int Main(string[] args)
    {
        // All logic lives in RunMain; Main only substitutes an empty array for a null one.
        return RunMain(args ?? Array.Empty<string>());
    }

    /// <summary>
    /// Exit codes are 2 for the automation flag or argument errors and 3 for exceptions classified
    /// as containment violations; otherwise the chosen flow decides. Any other exception propagates
    /// to the caller.
    /// </summary>
    internal static int RunMain(string[] args)
    {
        // RunMain is internal and can be called directly, so it repeats the null guard that Main
        // already applies.
        args ??= Array.Empty<string>();
        // This check runs before any parsing, so a command line containing the automation flag
        // returns 2 even if its other arguments are invalid.
        if (InstallerArgsAndContainment.HasAutomationPortFlag(args))
        {
            InstallerArgsAndContainment.AttachParentConsoleIfInteractive(args);
            Console.Error.WriteLine(
                "Automation loopback (--automation-port) is disabled in Release installer builds (ExitCode = 2).");
            return 2;
        }

        HostCliOptions hostCli;
        try
        {
            // From here on, only ForwardedArgs reach the engine parser and the standard host;
            // host-only options stay in hostCli.
            hostCli = InstallerArgsAndContainment.ExtractHostArgs(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine("Setup argument error: " + ex.Message);
            return 2;
        }

        var descriptor = CreateDescriptor();
        // Version and help exit before a context or any paths are built, so they work without a
        // valid data directory.
        if (hostCli.ShowVersion || hostCli.ShowHelp)
            return StandardInstallerHost.Run(descriptor, hostCli.ForwardedArgs, typeof(Program).Assembly);

        try
        {
            // The first-pass parse feeds the runtime context and supplies the install directory,
            // dry-run flag and offline bundle used below.
            var firstPassCli = InstallerEngine.ParseCliArgs(hostCli.ForwardedArgs, descriptor);
            var ctx = new InstallerRuntimeContext(
                firstPassCli.DataDir,
                firstPassCli.ConfigPath,
                firstPassCli.LogDir,
                firstPassCli.DryRun,
                descriptor.EnvPrefix);
            // Any exception in this try block that SandboxEnvironmentSeam classifies as a
            // containment violation prints its message and returns 3.
            InstallerArgsAndContainment.ValidateContainment(ctx, hostCli);
            var paths = InstallerArgsAndContainment.ResolveInitialPaths(hostCli, ctx, descriptor, firstPassCli.InstallDir);
            var effectiveDataDir = InstallerArgsAndContainment.ResolveEffectiveDataDir(hostCli, ctx, paths.GameInstallDir);
            var profileId = ResolveEffectiveProfile(hostCli, effectiveDataDir);
            // An offline bundle from the forwarded arguments wins over the host one, and the
            // adjacent-ZIP probe only runs when both are blank. Example: no bundle flags, an
            // online descriptor with one payload asset, and a matching ZIP beside the executable
            // give useOffline that ZIP's full path.
            var effectiveOffline = firstPassCli.OfflineBundlePath ?? hostCli.OfflineBundlePath;
            var autoPortable = TryResolveAdjacentVerifiedPortableZip(descriptor, effectiveOffline);
            var useOffline = effectiveOffline ?? autoPortable;
            if (autoPortable != null)
                ctx.WriteLog("INFO", "Auto-detected verified adjacent portable bundle '" + autoPortable + "'.");

            // The wizard is used only when none of silent, dry-run or verify-only is set, the
            // process is not an isolated test, no install directory was forwarded, and the OS is
            // Windows; every other case goes to RunCliFlow.
            var wantsInteractiveWizard = !hostCli.Silent
                                         && !hostCli.DryRun
                                         && !hostCli.VerifyOnly
                                         && !ctx.IsIsolatedTestProcess
                                         && string.IsNullOrWhiteSpace(firstPassCli.InstallDir)
                                         && OperatingSystem.IsWindows();
            if (wantsInteractiveWizard)
            {
                return InstallerWizardHost.RunInteractiveWizard(
                    descriptor,
                    ctx,
                    hostCli,
                    firstPassCli,
                    paths,
                    profileId,
                    useOffline);
            }

            return RunCliFlow(descriptor, ctx, hostCli, firstPassCli, paths, effectiveDataDir, profileId, useOffline);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine("Setup argument error: " + ex.Message);
            return 2;
        }
        catch (Exception ex) when (SandboxEnvironmentSeam.IsContainmentViolation(ex))
        {
            Console.Error.WriteLine(ex.Message);
            return 3;
        }
    }

    /// <summary>
    /// A test descriptor factory wins outright; otherwise compiled defaults are used, optionally
    /// overlaid by a manifest found next to the executable or in the assembly.
    /// </summary>
    internal static InstallerAppDescriptor CreateDescriptor()
    {
        if (DescriptorFactoryForTests is not null)
            return DescriptorFactoryForTests();

        var informationalVersion = ResolveAssemblyVersion();
        var compiled = new InstallerAppDescriptor(
            ProductName: "SelvoNia-OuterFortress-Cart-01",
            DisplayName: "SelvoNia OuterFortress (Cart) 01",
            Publisher: "IxriDor",
            Version: informationalVersion,
            MainExecutableRelativePath: "SelvoNia-OuterFortress-Cart-01.exe",
            Subtitle: "Clean-Room Static Recompilation Module (Cart 01) for reCart & reEngine",
            EmbeddedPayloadResourceName: PayloadResourceName,
            BrandAccentHex: "#F59E0B",
            StudioName: "IxriDor",
            SuiteName: "reEngine",
            UmbrellaSubpath: "IxriDor\\reEngine\\games\\SelvoNia-OuterFortress-Cart-01",
            DefaultProfile: "lightweight") with {
                IconPath = IconResourceName,
                LogoPath = LogoResourceName,
                SurfaceBackdropHex = "#0E0E10",
                SurfaceCardHex = "#18181B",
                TextPrimaryHex = "#ECEFF4",
                BorderHex = "#3F3F46"
            };
        // After the manifest is applied, auto-start and legacy migration are forced off and the
        // suite name and payload resource are pinned. Icon and logo keep the manifest's values
        // only when they are non-null.
        if (InstallerManifestStore.TryLoadFromDirectoryOrAssembly(AppContext.BaseDirectory, typeof(Program).Assembly, "installer.manifest.json") is { } embedded)
        {
            return InstallerManifestStore.ApplyToDescriptor(compiled, embedded) with
            {
                AllowAutoStart = false,
                AllowLegacyMigration = false,
                SuiteName = "reEngine",
                EmbeddedPayloadResourceName = PayloadResourceName,
                IconPath = embedded.IconPath ?? IconResourceName,
                LogoPath = embedded.LogoPath ?? LogoResourceName
            };
        }

        return compiled;
    }

    internal static InstallerThemeOptions CreateThemeOptions(
        InstallerAppDescriptor desc,
        InstallerRuntimeContext ctx,
        string? secondarySuiteDir,
        string? secondaryFlag)
    {
        // Thin pass-through; all theme construction happens in InstallerWizardHost.
        return InstallerWizardHost.CreateThemeOptions(desc, ctx, secondarySuiteDir, secondaryFlag);
    }

    /// <summary>
    /// When an installer's online manifest contains one verified portable payload, prefer an adjacent ZIP
    /// only if it already matches that exact manifest size and SHA-256. This keeps no-network sideloading
    /// offline without introducing caller-supplied digests or a separate cache contract.
    /// </summary>
    internal static string? TryResolveAdjacentVerifiedPortableZip(
        InstallerAppDescriptor descriptor,
        string? explicitOfflineBundle,
        string? searchDirOverride = null)
    {
        // Only online setups without an explicit bundle probe for an adjacent ZIP.
        if (!descriptor.IsOnlineSetup || !string.IsNullOrWhiteSpace(explicitOfflineBundle))
            return null;
        // Production executable directory is the only ambient location. Tests may provide an explicit
        // sibling acquisition directory; never fall back to the machine working directory.
        if (searchDirOverride == null)
        {
            // With no override directory, having either seam set returns null, so under test only
            // a caller-supplied directory is ever searched.
            if (AllowLoopbackHttpForTesting || DescriptorFactoryForTests != null)
                return null;
        }

        // Exactly one payload asset is required; a null list or any other count gives no single
        // size and hash to match, so it returns null.
        if (descriptor.PayloadAssets is not { Count: 1 })
            return null;

        var expected = descriptor.PayloadAssets[0];
        // A non-positive size or a blank hash leaves nothing to verify against, so auto-detection
        // is skipped.
        if (expected.ExpectedSizeBytes <= 0 || string.IsNullOrWhiteSpace(expected.ExpectedSha256))
            return null;

        // Search directory precedence: the override, then the running executable's directory, then
        // AppContext.BaseDirectory.
        var searchDir = !string.IsNullOrWhiteSpace(searchDirOverride)
            ? searchDirOverride!
            : !string.IsNullOrWhiteSpace(Environment.ProcessPath)
                ? Path.GetDirectoryName(Environment.ProcessPath)!
                : AppContext.BaseDirectory;
        if (string.IsNullOrWhiteSpace(searchDir) || !Directory.Exists(searchDir))
            return null;

        // GetFileName drops any directory part of the manifest file name, so "assets/pack.zip" is
        // looked up as pack.zip inside searchDir only.
        var zipPath = Path.Combine(searchDir, Path.GetFileName(expected.FileName));
        if (!File.Exists(zipPath))
            return null;

        var info = new FileInfo(zipPath);
        // The length check runs before hashing, so a file of the wrong size is rejected without
        // being read.
        if (info.Length != expected.ExpectedSizeBytes)
            return null;

        using var fs = File.OpenRead(zipPath);
        // The computed hash is compared to the trimmed manifest value ignoring case. A match
        // returns the full path, so later steps do not depend on the working directory.
        var hex = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
        return string.Equals(hex, expected.ExpectedSha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? Path.GetFullPath(zipPath)
            : null;
    }

    internal static InstallerEngine CreateInstallerEngine(
        InstallerAppDescriptor descriptor,
        InstallerRuntimeContext ctx,
        Assembly payloadAssembly)
    {
        // A test factory may supply the engine. The loopback flag is then copied onto whichever
        // engine is returned, and it is only ever set to true, never cleared.
        var engine = InstallerEngineFactoryForTests?.Invoke(descriptor, ctx, payloadAssembly)
                     ?? new InstallerEngine(descriptor, ctx, payloadAssembly);
        if (AllowLoopbackHttpForTesting)
            engine.AllowLoopbackHttpForTesting = true;

        return engine;
    }

    /// <summary>
    /// Verify, uninstall and install are handled in that order. Each returns 0 on success, 1 on
    /// failure, or the standard host's exit code.
    /// </summary>
    private static int RunCliFlow(
        InstallerAppDescriptor descriptor,
        InstallerRuntimeContext ctx,
        HostCliOptions host,
        InstallerCliOptions cli,
        ResolvedInstallPaths paths,
        string effectiveDataDir,
        string profileId,
        string? effectiveOfflineBundle)
    {
        if (host.VerifyOnly)
        {
            // When any seam is set, verification runs in-process and prints the engine's message;
            // the exit code is 0 when valid and 1 otherwise.
            if (AllowLoopbackHttpForTesting
                || InstallerEngineFactoryForTests is not null
                || DescriptorFactoryForTests is not null)
            {
                var engine = CreateInstallerEngine(descriptor, ctx, typeof(Program).Assembly);
                var v = engine.VerifyPayloadAsync(
                        cli.PayloadPath,
                        effectiveOfflineBundle,
                        profileId,
                        CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
                Console.WriteLine(v.Message);
                return v.Valid ? 0 : 1;
            }

            // Otherwise the standard host verifies, with --offline-bundle added only when a bundle
            // was resolved and the flag is not already present.
            var verifyForwarded = AppendFlagIfMissing(host.ForwardedArgs, "--offline-bundle", effectiveOfflineBundle);
            return StandardInstallerHost.Run(descriptor, verifyForwarded, typeof(Program).Assembly);
        }

        if (cli.Uninstall)
        {
            // Uninstall forwards the arguments with the install directory replaced by the resolved
            // one. The marker cleanup runs only after exit code 0 and outside a dry run.
            var updatedUninstallArgs = InstallerArgsAndContainment.ReplaceInstallDirArg(
                host.ForwardedArgs,
                paths.GameInstallDir);
            var uninstallCode = StandardInstallerHost.Run(descriptor, updatedUninstallArgs, typeof(Program).Assembly);
            if (uninstallCode == 0 && !host.DryRun)
                RemoveReadyMarkerIfPresent(paths.GameInstallDir);
            return uninstallCode;
        }

        var suiteRootDir = paths.SuiteRootDir;
        var reEngineInstallDir = paths.ReEngineInstallDir;
        // A full profile (any case) bootstraps the suite first and adopts the suite root and
        // secondary directory it returns. Dry runs skip this and keep the pre-resolved paths. A
        // bootstrap failure logs the error and returns 1 before anything is installed.
        if (!host.DryRun && string.Equals(profileId, "full", StringComparison.OrdinalIgnoreCase))
        {
            var bootstrap = InstallerBootstrapHelper
                .EnsureFullProfileBootstrappedAsync(host, ctx, paths, profileId, host.ReEngineDir ?? host.SuiteDir, null, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            if (!bootstrap.Success)
            {
                ctx.WriteLog("ERROR", bootstrap.Message);
                Console.Error.WriteLine(bootstrap.Message);
                return 1;
            }

            suiteRootDir = bootstrap.SuiteRootDir;
            reEngineInstallDir = bootstrap.ReEngineInstallDir;
        }

        // The snapshot is captured before any install step so it can be restored afterwards. It
        // may be null, and the finally block disposes it on every exit, including exceptions.
        var preSnap = InstallerSettingsAndRomPreserver.CapturePreUpgradeSnapshot(effectiveDataDir, ctx);
        try
        {
            // This uses the same seam test as verification, so tests never go through the
            // forwarded-argument host path.
            var useEngineDirectly = AllowLoopbackHttpForTesting
                || InstallerEngineFactoryForTests is not null
                || DescriptorFactoryForTests is not null;

            int code;
            var relaunchRunning = false;
            var actualInstallDir = paths.GameInstallDir;
            if (useEngineDirectly)
            {
                var engine = CreateInstallerEngine(descriptor, ctx, typeof(Program).Assembly);
                // The in-process install always disables auto-start and legacy migration, and
                // passes the secondary directory under the "--reengine-dir" flag name.
                var opts = new InstallerInstallOptions(
                    ExplicitInstallDir: paths.GameInstallDir,
                    CreateShortcuts: !cli.NoShortcuts,
                    RegisterAutoStart: false,
                    ExternalPayloadPath: cli.PayloadPath,
                    InstallProfile: profileId,
                    SecondaryInstallDir: reEngineInstallDir,
                    SecondaryFlagName: "--reengine-dir",
                    MigrateLegacy: false) with { OfflineBundlePath = effectiveOfflineBundle };
                var r = engine.InstallAsync(opts, CancellationToken.None, progress: null).GetAwaiter().GetResult();
                Console.WriteLine(r.Message);
                code = r.Success ? 0 : 1;
                // The engine's WasRunningBeforeInstall drives the relaunch below, and a non-blank
                // reported install directory replaces the planned one.
                relaunchRunning = r.WasRunningBeforeInstall;
                if (!string.IsNullOrWhiteSpace(r.InstallDirectory)) actualInstallDir = r.InstallDirectory!;
            }
            else
            {
                // The install directory is replaced first, then flags are appended only when
                // absent. Example: a rewritten array A with profile "lightweight", no bundle and
                // neither directory flag becomes A plus "--profile", "lightweight",
                // "--reengine-dir", the secondary directory, and "--no-launch".
                var updatedInstallArgs = InstallerArgsAndContainment.ReplaceInstallDirArg(host.ForwardedArgs, paths.GameInstallDir);
                updatedInstallArgs = AppendFlagIfMissing(updatedInstallArgs, "--offline-bundle", effectiveOfflineBundle);
                updatedInstallArgs = AppendFlagIfMissing(updatedInstallArgs, "--profile", profileId);
                if (!HasAnyFlag(updatedInstallArgs, "--reengine-dir", "--suite-dir"))
                    updatedInstallArgs = AppendFlagIfMissing(updatedInstallArgs, "--reengine-dir", reEngineInstallDir);
                // --no-launch is always added to the host's arguments, and this method decides
                // separately whether to launch.
                if (!updatedInstallArgs.Any(a => a.Equals("--no-launch", StringComparison.OrdinalIgnoreCase)))
                    updatedInstallArgs = updatedInstallArgs.Append("--no-launch").ToArray();

                var hostRun = StandardInstallerHost.RunWithResult(descriptor, updatedInstallArgs, typeof(Program).Assembly);
                code = hostRun.ExitCode;
                // A null OperationResult means no relaunch and keeps the planned install
                // directory.
                relaunchRunning = hostRun.OperationResult?.WasRunningBeforeInstall ?? false;
                if (!string.IsNullOrWhiteSpace(hostRun.OperationResult?.InstallDirectory))
                    actualInstallDir = hostRun.OperationResult!.InstallDirectory!;
            }

            if (code == 0 && !host.DryRun)
            {
                // These post-install steps require exit code 0 and no dry run. The sandbox
                // argument is the active sandbox or SandboxResolution.Inactive.
                InstallerPathResolver.TryRepairLastInstallBaseDir(
                    ctx.Registry,
                    actualInstallDir,
                    ctx.IsSandboxActive ? ctx.Sandbox : SandboxResolution.Inactive,
                    ctx.ShouldSuppressHostMutations);
                // When neither the host nor the context supplied a data directory, restore targets
                // the "data" folder under the actual install directory, which can differ from
                // effectiveDataDir. Example: an install that landed in D:\Games\X restores into
                // D:\Games\X\data.
                var dataDirForRestore = (string.IsNullOrWhiteSpace(host.DataDir))
                                        && string.IsNullOrWhiteSpace(ctx.DataDirectory)
                    ? Path.Combine(actualInstallDir, "data")
                    : effectiveDataDir;
                InstallerSettingsAndRomPreserver.RestoreAndPersistAfterInstall(
                    preSnap,
                    dataDirForRestore,
                    actualInstallDir,
                    profileId,
                    suiteRootDir,
                    reEngineInstallDir,
                    ctx);
                // The marker is written only after settings are restored, and it is the last step
                // before any launch.
                WriteReadyMarker(actualInstallDir, descriptor);

                // cli.NoLaunch comes from the first-pass parse of the caller's arguments, so the
                // --no-launch appended for the host above does not block this launch.
                if ((cli.LaunchAfter || relaunchRunning)
                    && !cli.NoLaunch
                    && !ctx.ShouldSuppressHostMutations)
                    TryLaunchInstalledApp(actualInstallDir, ctx);
            }

            return code;
        }
        finally
        {
            preSnap?.Dispose();
        }
    }

    /// <summary>Atomic temp + move so a partial <c>.ready</c> never confuses health checks.</summary>
    internal static void WriteReadyMarker(string installDir, InstallerAppDescriptor descriptor)
    {
        // A blank directory is a silent no-op; the root is created if absent so the temp write
        // cannot fail on a missing folder.
        if (string.IsNullOrWhiteSpace(installDir))
            return;
        var root = Path.GetFullPath(installDir);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, ".ready");
        var tmp = path + ".tmp";
        // completedUtc uses UTC, millisecond precision and a literal Z with invariant culture, so
        // it does not vary with the machine's locale.
        var dto = new
        {
            schemaVersion = "selvonia-outerfortress-cart-01",
            module = "selvonia-outerfortress-cart-01",
            displayName = descriptor.DisplayName,
            version = descriptor.Version,
            completedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
        };
        var json = System.Text.Json.JsonSerializer.Serialize(
            dto,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // Written as UTF-8 without a BOM and with a trailing newline; a leftover .ready.tmp from
        // an earlier failed write is simply overwritten.
        File.WriteAllText(tmp, json + Environment.NewLine, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Removes outerfortress-cart-01 <c>.ready</c> on uninstall.</summary>
    internal static void RemoveReadyMarkerIfPresent(string installDir)
    {
        // A blank directory is ignored. After the marker is deleted, the install folder is removed
        // only if it is empty, and never recursively.
        if (string.IsNullOrWhiteSpace(installDir))
            return;
        var root = Path.GetFullPath(installDir);
        var path = Path.Combine(root, ".ready");
        try
        {
            if (File.Exists(path))
                File.Delete(path);

            if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any())
                Directory.Delete(root, recursive: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ignore: folder may be partially filled or elevated; uninstall already removed our tree when possible.
        }
    }

    /// <summary>
    /// Precedence: an explicit profile, then a non-null profile read from saved settings in the
    /// data directory, then the host's default ProfileId.
    /// </summary>
    private static string ResolveEffectiveProfile(HostCliOptions host, string effectiveDataDir)
    {
        if (host.HasExplicitProfile)
            return host.ProfileId;

        return InstallerSettingsAndRomPreserver.TryReadSavedInstallSettings(effectiveDataDir, out var savedProfile, out _, out _)
               && savedProfile != null
            ? savedProfile
            : host.ProfileId;
    }

    /// <summary>
    /// The informational version is cut at '+', so "1.4.2+abc123" becomes "1.4.2". Otherwise the
    /// method uses Major.Minor.Build of the assembly version, or "0.1.0" if there is none.
    /// </summary>
    private static string ResolveAssemblyVersion()
    {
        var informational = typeof(Program).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0].Trim();

        var version = typeof(Program).Assembly.GetName().Version;
        return version is null ? "0.1.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static void TryLaunchInstalledApp(string installDir, InstallerRuntimeContext ctx)
    {
        // A missing executable returns silently. Under an active sandbox, the path started is the
        // one returned by AssertSandboxPathIfActive.
        var exePath = Path.Combine(installDir, "SelvoNia-OuterFortress-Cart-01.exe");
        if (!File.Exists(exePath))
            return;
        if (ctx.IsSandboxActive)
            exePath = SandboxEnvironmentSeam.AssertSandboxPathIfActive(exePath, ctx.Sandbox);
        // The process is started through the shell and is neither awaited nor tracked.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = installDir,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Appends the flag and value only when the value is non-blank and the flag is absent. Matching
    /// is case-insensitive on whole tokens, so a "--flag=value" token does not count as present.
    /// </summary>
    private static string[] AppendFlagIfMissing(string[] args, string flag, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || HasAnyFlag(args, flag))
            return args;

        return [.. args, flag, value];
    }

    /// <summary>
    /// Returns true when any argument equals any of the given flags, ignoring case; an empty flags
    /// array always gives false.
    /// </summary>
    private static bool HasAnyFlag(IReadOnlyList<string> args, params string[] flags)
        => args.Any(a => flags.Any(f => a.Equals(f, StringComparison.OrdinalIgnoreCase)));
}
