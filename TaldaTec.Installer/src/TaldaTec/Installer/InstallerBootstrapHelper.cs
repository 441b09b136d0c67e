/*
 * Decides whether the full install profile must install the bundled reEngine and reCart setups,
 * and runs them when it must. InspectSuite only reads: it probes candidate folders, registry
 * entries and default locations for installed copies, compares their versions with the required
 * minimums and returns a plan. EnsureFullProfileBootstrappedAsync acts on that plan. It returns
 * early for other profiles, when nothing is needed, or on a dry run. Otherwise it decompresses
 * each gzipped embedded setup into a throwaway folder, runs it silently with suite and install
 * paths, and deletes the folder afterwards. The two static test hooks are shared state that, once
 * set, change resource lookup and process launch for every caller.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Foundation.Core;
using Foundation.Installer;
using reEngine.Core.Bootstrap;
using reEngine.Core.Resolution;
using static reEngine.Core.Resolution.CartEngineDiscovery;

namespace TaldaTec.Installer;

/// <summary>
/// Offline bundled reEngine + reCart for <c>--profile full</c> (<c>Online-Setup</c> MUST NOT download external installers).
/// Surfaces in-tool progress for <c>reEngine</c> ≥ <c>0.6.1</c> and <c>reCart</c> ≥ <c>0.1.3</c>.
/// </summary>
internal static class InstallerBootstrapHelper
{
    /// <summary>
    /// Manifest resource names read by HasResource and TryExtractGzipResourceAsync; each resource
    /// holds a gzip-compressed setup executable that is written out as an .exe before it runs.
    /// </summary>
    internal const string ReEngineResourceName = "TaldaTec.Installer.Embedded.reEngine-Setup.gz";
    internal const string ReCartResourceName = "TaldaTec.Installer.Embedded.reCart-Setup.gz";

    /// <summary>
    /// Current-user uninstall keys whose "InstallLocation" value adds one more discovery candidate;
    /// they are read only outside isolated tests and when host mutations are not suppressed.
    /// </summary>
    private const string ReEngineUninstallSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\reEngine";
    private const string ReCartUninstallSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\reCart";

    /// <summary>
    /// Minimum versions, parsed into SemVer in InspectSuite; an installed version below them marks
    /// the component as needed. The reCart value also names the reCart install folder and the
    /// engines folder derived in DiscoverInstalledReCart.
    /// </summary>
    private const string RequiredReEngineVersion = "0.6.1";
    private const string RequiredReCartVersion = "0.1.3";

    /// <summary>
    /// When set, its stream replaces the embedded resource, and a null return falls back to the
    /// manifest resource through ??; it also makes HasResource report true for every name.
    /// </summary>
    internal static Func<string, Stream?>? ResourceStreamOpenerForTests { get; set; }

    /// <summary>
    /// When set, it replaces process launch in RunBootstrapExeAsync and makes InstallReEngineAsync
    /// skip EnsureReEngineInstalledAsync; its int result is treated as the setup's exit code.
    /// </summary>
    internal static Func<string, string[], CancellationToken, Task<int>>? ExternalBootstrapRunnerForTests { get; set; }

    internal static bool HasBundledResources(Assembly? assembly = null)
    {
        var asm = assembly ?? typeof(InstallerBootstrapHelper).Assembly;
        // True when at least one of the two setups is embedded, not necessarily both.
        return HasResource(asm, ReEngineResourceName) || HasResource(asm, ReCartResourceName);
    }

    internal static SuiteBootstrapPlan InspectSuite(
        HostCliOptions host,
        InstallerRuntimeContext ctx,
        ResolvedInstallPaths resolved,
        string? overrideSecondaryDir = null)
    {
        // The isolated boundary is set only for isolated test processes with a data directory, and
        // the sandbox only outside isolated tests, so at most one of the two is non-null.
        var isoBoundary = ctx.IsIsolatedTestProcess && !string.IsNullOrWhiteSpace(ctx.DataDirectory)
            ? InstallerArgsAndContainment.ResolveIsolatedBoundary(ctx.DataDirectory)
            : null;
        var sandbox = !ctx.IsIsolatedTestProcess && ctx.IsSandboxActive ? ctx.Sandbox : null;

        // An explicit override takes precedence over the resolved suite root and is normalized the
        // same way.
        var requestedSuite = !string.IsNullOrWhiteSpace(overrideSecondaryDir)
            ? InstallerArgsAndContainment.NormalizeSuiteRoot(overrideSecondaryDir!)
            : resolved.SuiteRootDir;

        var (existingReDir, installedReVersion) = DiscoverInstalledReEngine(
            requestedSuite, host, ctx, isoBoundary, sandbox);

        // A reEngine found elsewhere moves the suite root there, so the reCart search and the
        // engines folder follow the existing install rather than the requested one.
        var suiteRoot = existingReDir is not null
            ? InstallerArgsAndContainment.NormalizeSuiteRoot(existingReDir)
            : requestedSuite;

        var targetReDir = existingReDir ?? ResolveTargetReEngineInstallDir(suiteRoot);
        var enginesDir = Path.Combine(suiteRoot, "engines");
        var (existingCartDir, installedCartVersion) = DiscoverInstalledReCart(
            suiteRoot, enginesDir, ctx, isoBoundary, sandbox);

        // The parse results are ignored; the comparisons below rely on both constants being valid
        // versions.
        SemVer.TryParse(RequiredReEngineVersion, out var requiredRe);
        SemVer.TryParse(RequiredReCartVersion, out var requiredCart);
        // Example: an installed reEngine 0.6.0 compares below 0.6.1, so needsRe is true, while
        // 0.6.1 or later leaves it false. reCart is also needed when no folder was found, even if
        // a version was somehow reported.
        var needsRe = installedReVersion is null || installedReVersion.Value.CompareTo(requiredRe) < 0;
        var needsCart = existingCartDir is null || installedCartVersion is null
            || installedCartVersion.Value.CompareTo(requiredCart) < 0;

        // Example: "reEngine=missing (need >= 0.6.1), reCart=0.1.3 (need >= 0.1.3)"; the same text
        // appears in progress, dry-run and success messages.
        var summary = $"reEngine={(installedReVersion?.ToString() ?? "missing")} (need >= {RequiredReEngineVersion}), "
                    + $"reCart={(installedCartVersion?.ToString() ?? "missing")} (need >= {RequiredReCartVersion})";

        return new SuiteBootstrapPlan(
            suiteRoot,
            targetReDir,
            enginesDir,
            installedReVersion?.ToString(),
            installedCartVersion?.ToString(),
            existingCartDir,
            needsRe,
            needsCart,
            summary);
    }

    /// <summary>
    /// Progress values stay within 18 to 50. Every failure is returned as an unsuccessful outcome
    /// rather than thrown, apart from exceptions raised by the path checks, extraction or process
    /// launch.
    /// </summary>
    internal static async Task<BootstrapOutcome> EnsureFullProfileBootstrappedAsync(
        HostCliOptions host,
        InstallerRuntimeContext ctx,
        ResolvedInstallPaths resolved,
        string profileId,
        string? overrideSecondaryDir,
        Action<int, string>? reportProgress,
        CancellationToken ct = default)
    {
        // The profile is compared after normalization and without regard to case. Any profile
        // other than "full" succeeds at once with the resolved paths, not the plan's, and writes
        // nothing.
        if (!string.Equals(InstallerArgsAndContainment.NormalizeProfileId(profileId), "full", StringComparison.OrdinalIgnoreCase))
        {
            reportProgress?.Invoke(20, "Lightweight profile: skipping suite runtime bootstrap.");
            return new BootstrapOutcome(true, resolved.SuiteRootDir, resolved.ReEngineInstallDir, "Lightweight profile selected.");
        }

        var plan = InspectSuite(host, ctx, resolved, overrideSecondaryDir);
        // Both paths pass the containment checks before any early return, so the dry-run and
        // already-installed results report checked full paths too.
        var suiteRoot = EnforceWritablePath(plan.SuiteRootDir, ctx);
        var targetReDir = EnforceWritablePath(plan.TargetReEngineDir, ctx);

        if (!plan.NeedsReEngine && !plan.NeedsReCart)
        {
            reportProgress?.Invoke(48, $"Verified existing suite ({plan.Summary}).");
            return new BootstrapOutcome(true, suiteRoot, targetReDir, $"Suite ready: {plan.Summary}");
        }

        // A dry run reports success and the planned work without extracting or running anything.
        if (ctx.DryRun)
        {
            return new BootstrapOutcome(
                true,
                suiteRoot,
                targetReDir,
                $"[DRY-RUN] Would bootstrap {plan.Summary} into '{suiteRoot}'.");
        }

        // Recomputed with the same rule as in InspectSuite because the plan does not carry the
        // boundary.
        var isoBoundary = ctx.IsIsolatedTestProcess && !string.IsNullOrWhiteSpace(ctx.DataDirectory)
            ? InstallerArgsAndContainment.ResolveIsolatedBoundary(ctx.DataDirectory)
            : null;

        // Created before the try so that the finally block removes it on every exit: success,
        // failed extraction, failed install or exception.
        var extractRoot = CreateTempExtractRoot(ctx, isoBoundary);
        try
        {
            var asm = typeof(InstallerBootstrapHelper).Assembly;

            // reEngine goes first because the reCart arguments and the reCart install folder are
            // built from targetReDir.
            if (plan.NeedsReEngine)
            {
                reportProgress?.Invoke(18, $"Extracting bundled reEngine v{RequiredReEngineVersion} setup...");
                var reSetup = Path.Combine(extractRoot, "reEngine-Setup.exe");
                // A missing embedded resource ends the run with a remedy message, and reCart is
                // then not attempted.
                if (!await TryExtractGzipResourceAsync(asm, ReEngineResourceName, reSetup, ct).ConfigureAwait(false))
                {
                    return new BootstrapOutcome(
                        false,
                        suiteRoot,
                        targetReDir,
                        BuildMissingBootstrapMessage("reEngine", RequiredReEngineVersion, plan.InstalledReEngineVersion));
                }

                reportProgress?.Invoke(28, $"Installing reEngine v{RequiredReEngineVersion} into '{targetReDir}'...");
                var reOutcome = await InstallReEngineAsync(reSetup, targetReDir, suiteRoot, ctx, isoBoundary, ct).ConfigureAwait(false);
                // A failed reEngine install is returned unchanged, so reCart is skipped.
                if (!reOutcome.Success)
                {
                    return reOutcome;
                }

                ctx.WriteLog("BOOTSTRAP", reOutcome.Message);
            }

            if (plan.NeedsReCart)
            {
                reportProgress?.Invoke(36, $"Extracting bundled reCart v{RequiredReCartVersion} setup...");
                var cartSetup = Path.Combine(extractRoot, "reCart-Setup.exe");
                if (!await TryExtractGzipResourceAsync(asm, ReCartResourceName, cartSetup, ct).ConfigureAwait(false))
                {
                    return new BootstrapOutcome(
                        false,
                        suiteRoot,
                        targetReDir,
                        BuildMissingBootstrapMessage("reCart", RequiredReCartVersion, plan.InstalledReCartVersion));
                }

                // The shared engines folder is created under the suite root, while reCart itself
                // goes into a version folder built from targetReDir.
                Directory.CreateDirectory(EnforceWritablePath(Path.Combine(suiteRoot, "engines"), ctx));
                var targetCartDir = ReEngineBootstrapHelper.BuildEngineVersionInstallDir(
                    targetReDir,
                    "reCart",
                    RequiredReCartVersion);
                targetCartDir = EnforceWritablePath(targetCartDir, ctx);

                var cartArgs = new List<string>
                {
                    "--silent", "--no-launch", "--no-shortcuts",
                    "--reengine-dir", targetReDir,
                    "--suite-dir", suiteRoot,
                    "--install-dir", targetCartDir,
                };
                // The data directory is forwarded only in isolated tests, so the child setup stays
                // inside the same boundary.
                if (ctx.IsIsolatedTestProcess && !string.IsNullOrWhiteSpace(isoBoundary))
                {
                    cartArgs.Add("--data-dir");
                    cartArgs.Add(isoBoundary);
                }

                reportProgress?.Invoke(44, $"Installing reCart v{RequiredReCartVersion} into '{targetCartDir}'...");
                var exit = await RunBootstrapExeAsync(cartSetup, cartArgs.ToArray(), ctx.IsIsolatedTestProcess, ct).ConfigureAwait(false);
                // Any non-zero code fails the run, including the 1 that RunBootstrapExeAsync
                // returns when the process could not start.
                if (exit != 0)
                {
                    return new BootstrapOutcome(false, suiteRoot, targetReDir, $"Bundled reCart v{RequiredReCartVersion} installer exited with code {exit}.");
                }

                ctx.WriteLog("BOOTSTRAP", $"Installed reCart v{RequiredReCartVersion} at '{targetCartDir}'.");
            }

            reportProgress?.Invoke(50, $"Suite bootstrap complete (reEngine v{RequiredReEngineVersion} + reCart v{RequiredReCartVersion}).");
            return new BootstrapOutcome(true, suiteRoot, targetReDir, $"Full profile bootstrapped suite under '{suiteRoot}'.");
        }
        finally
        {
            TryDeleteDir(extractRoot);
        }
    }

    /// <summary>
    /// Candidate order sets precedence: explicit suite, host reEngine dir, host suite dir, registry
    /// location, then default suite. The first folder whose version can be read wins, even if a
    /// later one holds a newer version.
    /// </summary>
    private static (string? ReDir, SemVer? Version) DiscoverInstalledReEngine(
        string explicitSuite,
        HostCliOptions host,
        InstallerRuntimeContext ctx,
        string? isoBoundary,
        SandboxResolution? sandbox)
    {
        var candidates = new List<string>();
        AddReEngineCandidate(explicitSuite, candidates);

        if (!string.IsNullOrWhiteSpace(host.ReEngineDir))
        {
            AddReEngineCandidate(host.ReEngineDir, candidates);
        }

        if (!string.IsNullOrWhiteSpace(host.SuiteDir))
        {
            AddReEngineCandidate(host.SuiteDir, candidates);
        }

        if (!ctx.IsIsolatedTestProcess && !ctx.ShouldSuppressHostMutations)
        {
            var regLoc = ctx.Registry.GetValue(PlatformRegistryHive.CurrentUser, ReEngineUninstallSubKey, "InstallLocation")?.AsString();
            // The registry value is used only if it is fully qualified once trimmed, and, with an
            // active sandbox, only if it lies inside the sandbox.
            if (!string.IsNullOrWhiteSpace(regLoc) && Path.IsPathFullyQualified(regLoc.Trim()))
            {
                var trimmed = InstallerArgsAndContainment.SafeFullTrim(regLoc);
                if (sandbox is null || !sandbox.IsSandboxActive || SandboxEnvironmentSeam.IsPathWithinSandbox(trimmed, sandbox))
                {
                    AddReEngineCandidate(trimmed, candidates);
                }
            }
        }

        // Isolated tests resolve the default suite under the boundary. With an active sandbox, the
        // host default is mapped into the sandbox before it is probed.
        var defaultSuite = ctx.IsIsolatedTestProcess
            ? ReEngineBootstrapHelper.ResolveDefaultSuiteInstallDir(appFolderName: null, dataDir: isoBoundary, isIsolatedTest: true)
            : ReEngineBootstrapHelper.ResolveDefaultSuiteInstallDir();
        if (sandbox is not null && sandbox.IsSandboxActive)
        {
            defaultSuite = KnownFolderPaths.MapHostPathToSandbox(defaultSuite, sandbox);
        }

        AddReEngineCandidate(defaultSuite, candidates);

        // Each AddReEngineCandidate call can add overlapping variants; Distinct, ignoring case,
        // probes each folder once in first-seen order.
        foreach (var dir in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (TryReadInstalledReEngineVersion(dir, out var v))
            {
                return (dir, v);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Collects engine roots and leaves the choice among them to FindBestReCart. Outside isolated
    /// tests these are the suite's engines folder, the local-programs engines folder and a
    /// registry-derived folder; in isolated tests, the boundary's engines folder replaces the last
    /// two.
    /// </summary>
    private static (string? CartDir, SemVer? Version) DiscoverInstalledReCart(
        string suiteRoot,
        string enginesRoot,
        InstallerRuntimeContext ctx,
        string? isoBoundary,
        SandboxResolution? sandbox)
    {
        var roots = new List<string> { enginesRoot };
        if (!ctx.IsIsolatedTestProcess)
        {
            var localBase = KnownFolderPaths.ResolveLocalProgramsDirectory(sandbox);
            // The version segment is only a way to derive the shared engines folder. Two parents
            // up from <local>\IxriDor\reEngine\engines\reCart\v0.1.3 gives
            // <local>\IxriDor\reEngine\engines.
            var legacyRoot = Path.GetFullPath(Path.Combine(localBase, "IxriDor", "reEngine", "engines", "reCart", $"v{RequiredReCartVersion}"));
            var up = Directory.GetParent(legacyRoot)?.Parent;
            if (up is not null)
            {
                roots.Add(up.FullName);
            }

            if (!ctx.ShouldSuppressHostMutations)
            {
                var regLoc = ctx.Registry.GetValue(PlatformRegistryHive.CurrentUser, ReCartUninstallSubKey, "InstallLocation")?.AsString();
                if (!string.IsNullOrWhiteSpace(regLoc) && Path.IsPathFullyQualified(regLoc.Trim()))
                {
                    var trimmed = InstallerArgsAndContainment.SafeFullTrim(regLoc);
                    if (sandbox is null || !sandbox.IsSandboxActive || SandboxEnvironmentSeam.IsPathWithinSandbox(trimmed, sandbox))
                    {
                        // The registry location is treated as a version folder, so two parents up
                        // gives the engines root, as in the local-programs derivation above.
                        var parent = Directory.GetParent(trimmed)?.Parent;
                        if (parent is not null)
                        {
                            roots.Add(parent.FullName);
                        }
                    }
                }
            }
        }
        else if (!string.IsNullOrWhiteSpace(isoBoundary))
        {
            // Isolated tests never read the registry or the local-programs folder; only the
            // boundary's reEngine\engines folder is added.
            roots.Add(Path.Combine(isoBoundary, "reEngine", "engines"));
        }

        return FindBestReCart(roots);
    }

    private static async Task<BootstrapOutcome> InstallReEngineAsync(
        string reEngineExe,
        string targetReDir,
        string suiteRoot,
        InstallerRuntimeContext ctx,
        string? isoBoundary,
        CancellationToken ct)
    {
        // The engines folder is created, after the containment check, before either install path
        // runs.
        Directory.CreateDirectory(EnforceWritablePath(Path.Combine(suiteRoot, "engines"), ctx));

        if (ExternalBootstrapRunnerForTests is not null)
        {
            var args = new List<string>
            {
                "--silent", "--no-launch", "--no-shortcuts",
                "--suite-dir", suiteRoot,
                "--install-dir", targetReDir,
            };
            if (ctx.IsIsolatedTestProcess && !string.IsNullOrWhiteSpace(isoBoundary))
            {
                args.Add("--data-dir");
                args.Add(isoBoundary);
            }

            var exit = await ExternalBootstrapRunnerForTests(reEngineExe, args.ToArray(), ct).ConfigureAwait(false);
            return exit == 0
                ? new BootstrapOutcome(true, suiteRoot, targetReDir, $"Installed reEngine into '{targetReDir}'.")
                : new BootstrapOutcome(false, suiteRoot, targetReDir, $"Bundled reEngine setup exited with code {exit}.");
        }

        // The real path allows host changes only when they are not suppressed. The returned
        // install folder comes from the helper and can differ from targetReDir.
        var outcome = await ReEngineBootstrapHelper.EnsureReEngineInstalledAsync(
            reEngineExe,
            targetReDir,
            !ctx.ShouldSuppressHostMutations,
            ctx.IsIsolatedTestProcess,
            isoBoundary,
            ct).ConfigureAwait(false);

        return new BootstrapOutcome(outcome.Success, suiteRoot, outcome.ReEngineInstallDir, outcome.DiagnosticMessage);
    }

    /// <summary>
    /// The reEngine target is the normalized suite root itself, not a subfolder of it.
    /// </summary>
    private static string ResolveTargetReEngineInstallDir(string suiteRoot) =>
        InstallerPathResolver.NormalizeSuiteRoot(suiteRoot);

    /// <summary>
    /// A folder counts only if reEngine.exe sits in it or in its app subfolder. The version comes
    /// from the first source that parses: version.txt (app first), then install-manifest.json (app
    /// first), then the exe's product or file version.
    /// </summary>
    private static bool TryReadInstalledReEngineVersion(string dir, out SemVer version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return false;
        }

        var exe = new[] { Path.Combine(dir, "reEngine.exe"), Path.Combine(dir, "app", "reEngine.exe") }
            .FirstOrDefault(File.Exists);
        if (exe is null)
        {
            return false;
        }

        foreach (var vf in new[] { Path.Combine(dir, "app", "version.txt"), Path.Combine(dir, "version.txt") })
        {
            if (File.Exists(vf) && SemVer.TryParse(File.ReadAllText(vf).Trim(), out version))
            {
                return true;
            }
        }

        foreach (var mf in new[] { Path.Combine(dir, "app", "install-manifest.json"), Path.Combine(dir, "install-manifest.json") })
        {
            if (TryReadVersionFromManifest(mf, out version))
            {
                return true;
            }
        }

        // Reached only when no text or manifest version parsed; a null ProductVersion falls back
        // to FileVersion.
        var fvi = FileVersionInfo.GetVersionInfo(exe);
        return SemVer.TryParse(fvi.ProductVersion ?? fvi.FileVersion, out version);
    }

    private static async Task<bool> TryExtractGzipResourceAsync(
        Assembly asm,
        string resourceName,
        string destExePath,
        CancellationToken ct)
    {
        // The test opener is tried first; if it returns null, the manifest resource is used. A
        // missing resource yields false rather than an exception.
        using var rs = ResourceStreamOpenerForTests?.Invoke(resourceName) ?? asm.GetManifestResourceStream(resourceName);
        if (rs is null)
        {
            return false;
        }

        using var gzip = new GZipStream(rs, CompressionMode.Decompress);
        // File.Create overwrites an existing file, and the flush completes before the existence
        // check.
        using var fs = File.Create(destExePath);
        await gzip.CopyToAsync(fs, ct).ConfigureAwait(false);
        await fs.FlushAsync(ct).ConfigureAwait(false);
        return File.Exists(destExePath);
    }

    private static async Task<int> RunBootstrapExeAsync(
        string exePath,
        string[] args,
        bool isolatedTest,
        CancellationToken ct)
    {
        // The test hook bypasses process creation, the environment variable and the job object
        // guard entirely.
        if (ExternalBootstrapRunnerForTests is not null)
        {
            return await ExternalBootstrapRunnerForTests(exePath, args, ct).ConfigureAwait(false);
        }

        var psi = new ProcessStartInfo(exePath) { UseShellExecute = false, CreateNoWindow = true };
        if (isolatedTest)
        {
            // Marks the child setup as running in an isolated test, in addition to any --data-dir
            // argument.
            psi.Environment["APP_ISOLATED_TEST"] = "1";
        }

        // ArgumentList passes each argument separately, so paths with spaces reach the setup
        // intact without manual quoting.
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        // The guard is created before the process starts and disposed only after the wait ends;
        // the result of TryAttachProcess is not checked.
        using var guard = new JobObjectGuard();
        using var proc = Process.Start(psi);
        if (proc is null)
        {
            // A process that fails to start is reported as exit code 1 so that callers treat it as
            // failure.
            return 1;
        }

        guard.TryAttachProcess(proc);
        // Cancelling ct ends the wait by throwing; ExitCode is read only after a normal exit.
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        return proc.ExitCode;
    }

    private static bool HasResource(Assembly asm, string name) =>
        ResourceStreamOpenerForTests is not null || asm.GetManifestResourceInfo(name) is not null;

    /// <summary>
    /// The path is made absolute first. Isolated-boundary containment is checked before the
    /// sandbox, and with neither active the full path is returned unchanged.
    /// </summary>
    private static string EnforceWritablePath(string candidate, InstallerRuntimeContext ctx)
    {
        var full = Path.GetFullPath(candidate);
        if (ctx.IsIsolatedTestProcess && !string.IsNullOrWhiteSpace(ctx.DataDirectory))
        {
            var boundary = InstallerArgsAndContainment.ResolveIsolatedBoundary(ctx.DataDirectory);
            return AppEnvironment.AssertPathContained(full, boundary);
        }

        if (ctx.IsSandboxActive)
        {
            return SandboxEnvironmentSeam.AssertSandboxPathIfActive(full, ctx.Sandbox);
        }

        return full;
    }

    private static string CreateTempExtractRoot(InstallerRuntimeContext ctx, string? isolatedBoundary)
    {
        // The extraction folder is placed under the isolated boundary if there is one, otherwise
        // the sandbox root when a sandbox is active and has a root, otherwise the system temp
        // folder.
        var tempRoot = isolatedBoundary ?? (ctx.IsSandboxActive && !string.IsNullOrWhiteSpace(ctx.Sandbox.SandboxRoot)
            ? ctx.Sandbox.SandboxRoot!
            : Path.GetTempPath());

        // Eight hex characters of a new GUID keep concurrent runs from sharing a folder.
        var dir = Path.Combine(tempRoot, "_mgr_boot_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The message states the requirement, what was found ("none" when nothing was) and three ways
    /// forward: an offline setup, a manual install under --suite-dir, or the lightweight profile.
    /// </summary>
    private static string BuildMissingBootstrapMessage(string component, string requiredVersion, string? installedVersion) =>
        $"Full profile requires {component} >= {requiredVersion} (found: {installedVersion ?? "none"}). "
        + $"Online Setup does not download external engine installers at runtime. "
        + $"Remedy: Run SelvoNia-OuterFortress-Cart-01-Offline-Setup.exe (bundles {component}), "
        + $"install {component} >= {requiredVersion} under --suite-dir, or choose --profile lightweight.";
    /// <summary>
    /// Deletes recursively and ignores only IO and permission errors; any other exception escapes,
    /// including from the finally block that calls it.
    /// </summary>
    private static void TryDeleteDir(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort cleanup.
        }
    }

    /// <summary>
    /// Each call adds up to three variants: the trimmed full path, its normalized suite root and a
    /// reEngine subfolder. Example: "D:\Suite" also yields "D:\Suite\reEngine", while a path whose
    /// last segment is already reEngine gets no extra subfolder.
    /// </summary>
    private static void AddReEngineCandidate(string suiteOrEngine, List<string> candidates)
    {
        if (string.IsNullOrWhiteSpace(suiteOrEngine))
        {
            return;
        }

        var full = InstallerArgsAndContainment.SafeFullTrim(suiteOrEngine);
        candidates.Add(full);
        candidates.Add(InstallerPathResolver.NormalizeSuiteRoot(full));
        if (!string.Equals(Path.GetFileName(full), "reEngine", StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add(Path.Combine(full, "reEngine"));
        }
    }
}
