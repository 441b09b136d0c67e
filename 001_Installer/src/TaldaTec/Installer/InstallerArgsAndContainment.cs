using Foundation.Core;
using Foundation.Installer;

namespace TaldaTec.Installer;

/// <summary>
/// Parses host-only flags out of argv, applies saved install settings, and guards resolved paths
/// against escaping an active sandbox.
/// </summary>
internal static class InstallerArgsAndContainment
{
    /// <summary>
    /// Release installer host: <c>--automation-port</c> / <c>-p</c> are unsupported (no loopback automation).
    /// </summary>
    /// <param name="args">Process arguments.</param>
    /// <returns><c>true</c> when an automation port flag is present.</returns>
    internal static bool HasAutomationPortFlag(string[] args)
    {
        if (args is null)
            return false;

        foreach (var t in args)
        {
            // Matches the bare flag, the short form and the "--automation-port=value" form; a bare
            // value after "--automation-port" is not inspected because the flag alone is enough to
            // refuse.
            if (string.Equals(t, "--automation-port", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "-p", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("--automation-port=", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
    /// <summary>
    /// Splits <c>--auto-port</c> from argv for the module host (only valid in sandbox/isolated test contexts).
    /// </summary>
    internal static HostCliOptions ExtractHostArgs(string[]? args)
    {
        var forwarded = new List<string>();
        bool autoPort = false;
        bool hasExplicitDataDir = false;
        bool hasExplicitProfile = false;
        bool hasExplicitOplUrl = false;
        string? oplDownloadUrl = null;
        string? gameInstallDir = null;
        string? suiteDir = null;
        string? reEngineDir = null;
        string? romPath = null;
        string profileId = "light";
        bool suppressPinnedLocalOpl = false;
        string? offlineBundlePath = null;
        bool showHelp = false;
        bool showVersion = false;
        bool verifyOnly = false;

        // Host-only flags are consumed here; everything else, plus --data-dir, -h/--help and
        // --show-version, is forwarded to the standard installer unchanged.
        for (var i = 0; i < (args?.Length ?? 0); i++)
        {
            var arg = args![i];
            if (arg.Equals("--auto-port", StringComparison.OrdinalIgnoreCase))
            {
                autoPort = true;
                continue;
            }

            if (arg.Equals("--suppress-pinned-local-opl", StringComparison.OrdinalIgnoreCase))
            {
                suppressPinnedLocalOpl = true;
                continue;
            }
            if (arg.Equals("--data-dir", StringComparison.OrdinalIgnoreCase))
            {
                hasExplicitDataDir = true;
                forwarded.Add(arg);
                // A trailing "--data-dir" with no value is still forwarded alone and only marks
                // the data dir as explicit.
                if (i + 1 < (args?.Length ?? 0))
                    forwarded.Add(args![++i]);
                continue;
            }

            if (arg.Equals("--profile", StringComparison.OrdinalIgnoreCase))
            {
                hasExplicitProfile = true;
                if (i + 1 >= args!.Length)
                    throw new ArgumentException("--profile requires a value.");
                // Profile ids are trimmed and lower-cased, so "--profile FULL" is compared as
                // "full" everywhere after this point.
                profileId = args![++i].Trim().ToLowerInvariant();
                continue;
            }

            if (arg.Equals("--opl-url", StringComparison.OrdinalIgnoreCase))
            {
                hasExplicitOplUrl = true;
                if (i + 1 >= args!.Length)
                    throw new ArgumentException("--opl-url requires a value.");
                oplDownloadUrl = args![++i].Trim();
                continue;
            }

            // "--suite-root" is an alias for "--game-root"; its error message names only
            // "--game-root".
            if (arg.Equals("--game-root", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--suite-root", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args!.Length)
                    throw new ArgumentException("--game-root requires a value.");
                gameInstallDir = args![++i];
                continue;
            }

            if (arg.Equals("--game-root-dir", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args!.Length)
                    throw new ArgumentException("--game-root-dir requires a value.");
                suiteDir = args![++i];
                continue;
            }

            if (arg.Equals("--reengine-dir", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args!.Length)
                    throw new ArgumentException("--reengine-dir requires a value.");
                reEngineDir = args![++i];
                continue;
            }

            if (arg.Equals("--rom-path", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args!.Length)
                    throw new ArgumentException("--rom-path requires a value.");
                romPath = args![++i];
                continue;
            }

            if (arg.Equals("--offline-bundle", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args!.Length)
                    throw new ArgumentException("--offline-bundle requires a value.");
                offlineBundlePath = args![++i];
                continue;
            }

            if (arg.Equals("-h", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--help", StringComparison.OrdinalIgnoreCase))
            {
                showHelp = true;
                forwarded.Add(arg);
                continue;
            }

            if (arg.Equals("--show-version", StringComparison.OrdinalIgnoreCase))
            {
                showVersion = true;
                forwarded.Add(arg);
                continue;
            }

            if (arg.Equals("--verify-only", StringComparison.OrdinalIgnoreCase))
            {
                verifyOnly = true;
                continue;
            }

            forwarded.Add(arg);
        }

        var descriptor = Program.CreateDescriptor();
        // Without an explicit profile, saved settings from a prior install supply the profile and,
        // when no URL was given, the saved download URL.
        if (!hasExplicitProfile)
        {
            // This context is dry-run and only lets the sandbox apply its overrides before saved
            // settings are probed; nothing is written through it.
            var probe = new InstallerRuntimeContext(
                dataDirectory: null,
                configPath: null,
                logDirectory: null,
                dryRun: true,
                envPrefix: descriptor.EnvPrefix);
            probe.Sandbox.ApplyTo(probe);
            string? probeData = null;
            foreach (var a in forwarded)
            {
                if (a.Equals("--data-dir", StringComparison.OrdinalIgnoreCase))
                {
                    // IndexOf returns the first "--data-dir", the same one the loop stopped on, so
                    // the value taken is the one after the first occurrence.
                    var idx = forwarded.IndexOf(a);
                    if (idx >= 0 && idx + 1 < forwarded.Count)
                        probeData = forwarded[idx + 1];
                    break;
                }
            }

            if (InstallerSettingsAndRomPreserver.TryReadSavedInstallSettings(probeData, out var savedProfile, out var savedOpl, out _)
                && savedProfile != null)
            {
                profileId = savedProfile;
                if (string.IsNullOrWhiteSpace(oplDownloadUrl) && !string.IsNullOrWhiteSpace(savedOpl))
                    oplDownloadUrl = savedOpl;
            }
        }
        // Validation runs after the saved profile is applied, so an invalid persisted profile
        // fails parsing just like an invalid flag.
        StandardInstallerHost.ValidateProfileOrThrow(profileId);
        if (!string.IsNullOrWhiteSpace(oplDownloadUrl))
            InstallerBootstrapHelper.EnsureSupportedOplDownloadUrlOrThrow(oplDownloadUrl);

        return new HostCliOptions(
            autoPort,
            showHelp,
            showVersion,
            hasExplicitDataDir,
            hasExplicitProfile,
            hasExplicitOplUrl,
            oplDownloadUrl,
            gameInstallDir,
            suiteDir,
            reEngineDir,
            romPath,
            profileId,
            suppressPinnedLocalOpl,
            forwarded.ToArray(),
            offlineBundlePath,
            verifyOnly);
    }

    /// <summary>
    /// Verifies that every resolved output path remains within the sandbox root.
    /// </summary>
    internal static void ValidateContainment(InstallerRuntimeContext ctx, HostCliOptions host)
    {
        // Outside a sandbox no containment is enforced; every path is accepted as given.
        if (!ctx.IsSandboxActive)
            return;

        SandboxEnvironmentSeam.AssertDirectory(ctx.DataDirectory, ctx.Sandbox);
        if (!string.IsNullOrWhiteSpace(host.SuiteDir))
            SandboxEnvironmentSeam.AssertDirectory(host.SuiteDir, ctx.Sandbox);
        if (!string.IsNullOrWhiteSpace(host.ReEngineDir))
            SandboxEnvironmentSeam.AssertDirectory(host.ReEngineDir, ctx.Sandbox);
        if (!string.IsNullOrWhiteSpace(host.GameInstallDir))
            SandboxEnvironmentSeam.AssertDirectory(host.GameInstallDir, ctx.Sandbox);
    }

    internal static ResolvedInstallPaths ResolveInitialPaths(
        HostCliOptions host,
        InstallerRuntimeContext ctx,
        InstallerAppDescriptor descriptor,
        string? firstPassInstallDir)
    {
        // The hint is the sum of advertised payload sizes, for example 120 MB plus 30 MB gives 150
        // MB; it is an estimate for disk budgeting, not a download size.
        var totalBytesHint = SumPayloadAssetBytes(descriptor.PayloadAssets);
        return SuiteAutodetect.Resolve(
            host.GameInstallDir ?? firstPassInstallDir,
            host.SuiteDir,
            host.ReEngineDir,
            ctx.DataDirectory,
            totalBytesHint,
            descriptor,
            ctx);
    }

    /// <summary>Persisted settings only without <c>--data-dir</c>; otherwise the resolved or context data dir.</summary>
    internal static string ResolveEffectiveDataDir(HostCliOptions host, InstallerRuntimeContext ctx, string gameRootDir)
    {
        // An explicit data dir is resolved through the sandbox check rather than taken raw.
        if (!string.IsNullOrWhiteSpace(host.DataDir))
            return SandboxEnvironmentSeam.AssertOptionalUserPath(host.DataDir!, null, ctx.Sandbox);

        if (!string.IsNullOrWhiteSpace(ctx.DataDirectory))
            return Path.GetFullPath(ctx.DataDirectory);

        // With no data dir from either source, data lives under the game root, for example
        // "C:\Games\X" gives "C:\Games\X\data".
        return Path.GetFullPath(Path.Combine(gameRootDir, "data"));
    }

    /// <summary>
    /// Second guard against path escape when a sandbox is active.
    /// </summary>
    internal static void AssertInsideSandboxRoot(InstallerRuntimeContext ctx, string? candidatePath)
    {
        if (!ctx.IsSandboxActive || string.IsNullOrWhiteSpace(candidatePath))
            return;

        SandboxEnvironmentSeam.AssertSandboxPathIfActive(candidatePath, ctx.Sandbox);
    }

    /// <summary>Rewrites every <c>--install-dir</c> argument so it points at the given directory.</summary>
    internal static string[] ReplaceInstallDirArg(string[] forwardedArgs, string newInstallDir)
    {
        var list = new List<string>();
        int i = 0;
        while (i < forwardedArgs.Length)
        {
            var a = forwardedArgs[i];
            // The space-separated form replaces both the flag and its value; a trailing
            // "--install-dir" with no value still gets the new directory appended.
            if (string.Equals(a, "--install-dir", StringComparison.OrdinalIgnoreCase))
            {
                list.Add(a);
                list.Add(newInstallDir);
                i += 2;
                continue;
            }

            var idx = a.IndexOf('=', StringComparison.Ordinal);
            // Only the "--install-dir=value" form is rewritten here; arguments that merely start
            // with the same text but use another name are kept.
            if (idx >= 0 && a.AsSpan(0, idx).Equals("--install-dir", StringComparison.OrdinalIgnoreCase))
            {
                list.Add($"--install-dir={newInstallDir}");
                i++;
                continue;
            }

            list.Add(a);
            i++;
        }

        return list.ToArray();
    }

    internal static void AttachParentConsoleIfInteractive(string[]? args)
    {
        if (!OperatingSystem.IsWindows() || (args?.Length ?? 0) == 0)
            return;
        foreach (var a in args!)
        {
            if (string.Equals(a, "--show-version", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, "-h", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, "--help", StringComparison.OrdinalIgnoreCase)
                || (a.IndexOf("string installerauto=silent", StringComparison.OrdinalIgnoreCase) >= 0
                    && a.IndexOf("/noninteractive", StringComparison.OrdinalIgnoreCase) < 0))
            {
                S9AwrapWindowsNativeMethods.TryAttachParentConsoleForCli();
                break;
            }
        }
    }

    /// <summary>
    /// Sum of advertised payload asset bytes for disk-budget hints; unknown sizes count as zero.
    /// </summary>
    private static long SumPayloadAssetBytes(IReadOnlyList<InstallerPayloadAsset>? assets)
    {
        if (assets is null)
            return 0;
        long sum = 0;
        foreach (var a in assets)
        {
            // Sizes of zero or below mean unknown and add nothing.
            if (a.ExpectedSizeBytes <= 0)
                continue;
            try
            {
                checked
                {
                    sum += a.ExpectedSizeBytes;
                }
            }
            catch (OverflowException)
            {
                // Overflow saturates at long.MaxValue instead of wrapping to a negative total.
                return long.MaxValue;
            }
        }

        return sum;
    }
}
