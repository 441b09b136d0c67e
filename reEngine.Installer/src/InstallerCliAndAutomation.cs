/*
 * Turns the installer's command line into host settings and runs the steps that follow an install.
 * SanitizeArgs removes empty and autostart entries. ExtractHostArgs calls it, then reads host
 * options and returns the entries to forward. ExtractAutomationArgs takes an already cleaned array
 * and strips the automation port and token options. ApplyPostInstallActions resolves and creates
 * the engines root, optionally runs legacy migration, then saves the profile settings.
 * TryAttachWizardAutomation attaches nothing and returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Foundation.Core;
using Foundation.Installer;

namespace reEngine.Installer;

internal static class InstallerCliAndAutomation
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Win32 treats -1 as "the parent process of the caller" when attaching a console.
    /// </summary>
    private const int AttachParentProcess = -1;

    /// <summary>
    /// Attaches only when there are arguments, the OS is Windows, and neither stdout nor stderr is
    /// redirected, so that Console output reaches the terminal that launched the process.
    /// </summary>
    public static void AttachParentConsoleIfInteractive(string[] args)
    {
        if (args is null or { Length: 0 })
            return;
        if (!OperatingSystem.IsWindows())
            return;
        if (Console.IsOutputRedirected || Console.IsErrorRedirected)
            return;
        // The result is discarded; if there is no parent console to attach to, the installer just
        // carries on without one.
        _ = AttachConsole(AttachParentProcess);
    }

    public static bool IsIsolatedTestEnv()
    {
        // An unset variable or any value other than 1, true, yes or on (in any case) gives false.
        string? v = Environment.GetEnvironmentVariable("APP_ISOLATED_TEST");
        return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
               || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase)
               || string.Equals(v, "on", StringComparison.OrdinalIgnoreCase);
    }

    public static void ApplyPostInstallActions(
        string installDir,
        string profileId,
        string? suiteDir,
        string? reEngineDir,
        bool migrateLegacy,
        bool confirmLegacyCleanup,
        bool isolatedTest,
        string? dataDir,
        bool silent)
    {
        // A missing install directory skips everything, including profile persistence, with no
        // error.
        if (!Directory.Exists(installDir))
            return;

        // An explicit reEngineDir takes precedence over installDir as the base the engines root is
        // resolved from.
        string? enginesRoot = ReEngineWizardPathNormalizer.ResolvePreferredEnginesRootDir(
            !string.IsNullOrWhiteSpace(reEngineDir) ? reEngineDir! : installDir,
            suiteDir);
        // CreateDirectory also succeeds when the folder already exists.
        _ = Directory.CreateDirectory(enginesRoot);
        if (migrateLegacy)
        {
            // Migration always runs for real here (dryRun is false); whether stranded artifacts
            // are removed depends on the confirm-cleanup flag.
            var result = LegacyMigrationHelper.TryMigrateLegacyInstall(
                installDir,
                isolatedTest,
                dataDir,
                silent: silent,
                dryRun: false,
                confirmCleanupFlag: confirmLegacyCleanup);
            Console.WriteLine(result.Summary);
        }

        // Runs whether or not migration was requested.
        LegacyMigrationHelper.PersistInstallProfileSettings(installDir, profileId, suiteDir, reEngineDir);
    }

    public static bool HasAutomationPortFlag(string[] args)
    {
        // Matches both the space-separated form and the "=" form; null entries count as empty
        // strings.
        return args is not null && args.Any(raw =>
        {
            string t = (raw ?? string.Empty).Trim();
            return t.Equals("--automation-port", StringComparison.OrdinalIgnoreCase)
                   || t.StartsWith("--automation-port=", StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// A null array gives an empty array. Any entry starting with --autostart or --auto-start is
    /// dropped, so "--autostart=1" goes too.
    /// </summary>
    public static string[] SanitizeArgs(string[] args)
    {
        // Installer wizard does not support persistent autostart.
        return args is null
            ? []
            : args.Where(a =>
            {
                string t = (a ?? string.Empty).Trim();
                return !string.IsNullOrWhiteSpace(a)
                       && !t.StartsWith("--autostart", StringComparison.OrdinalIgnoreCase)
                       && !t.StartsWith("--auto-start", StringComparison.OrdinalIgnoreCase);
            }).ToArray();
    }

    /// <summary>
    /// Removes the port and token options in either form and returns the other entries in their
    /// original order, untrimmed. A repeated option overwrites the earlier value. Example:
    /// ["--automation-port", "8080", "--silent"] gives port 8080 and returns ["--silent"].
    /// </summary>
    public static string[] ExtractAutomationArgs(
        string[] clean,
        out int? automationPort,
        out string? automationToken)
    {
        automationPort = null;
        automationToken = null;
        var remainder = new List<string>(clean.Length);
        for (int i = 0; i < clean.Length; i++)
        {
            string tok = (clean[i] ?? string.Empty).Trim();
            if (tok.Equals("--automation-port", StringComparison.OrdinalIgnoreCase)
                || tok.StartsWith("--automation-port=", StringComparison.OrdinalIgnoreCase))
            {
                // In the space-separated form the value is the next entry, and i is advanced past
                // it so it is not kept in the remainder.
                int eq = tok.IndexOf('=');
                string raw = eq >= 0
                    ? tok[(eq + 1)..]
                    : i + 1 < clean.Length
                        ? clean[++i] ?? string.Empty
                        : throw new ArgumentException("--automation-port requires a port value.");
                // Port 0 is accepted; "--automation-port=70000" or a non-numeric value throws
                // ArgumentException.
                if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p)
                    || p is < 0 or > 65535)
                    throw new ArgumentException($"--automation-port expects an integer in 0..65535, got '{raw}'.");
                automationPort = p;
            }
            else if (tok.Equals("--automation-token", StringComparison.OrdinalIgnoreCase)
                     || tok.StartsWith("--automation-token=", StringComparison.OrdinalIgnoreCase))
            {
                int eq = tok.IndexOf('=');
                string raw = eq >= 0
                    ? tok[(eq + 1)..]
                    : i + 1 < clean.Length
                        ? clean[++i] ?? string.Empty
                        : throw new ArgumentException("--automation-token requires a non-empty value.");
                // An empty or blank value is rejected in both forms, for example
                // "--automation-token=".
                if (string.IsNullOrWhiteSpace(raw))
                    throw new ArgumentException("--automation-token requires a non-empty value.");
                automationToken = raw.Trim();
            }
            else
            {
                remainder.Add(clean[i]);
            }
        }

        return remainder.ToArray();
    }

    /// <summary>Parses installer CLI into host fields and returns args to pass to <see cref="InstallerEngine.ParseCliArgs" /> (includes synthesized --install-dir).</summary>
    public static string[] ExtractHostArgs(
        string[] args,
        out string profileId,
        out string? suiteDir,
        out string? reEngineDir,
        out bool migrateLegacy,
        out bool confirmLegacyCleanup,
        out bool silent,
        out bool dryRun,
        out bool verifyOnly,
        out bool uninstall,
        out string? installDir,
        out string? dataDir)
    {
        // Sanitizing first removes null and blank entries, which is why clean[i].Trim() below
        // needs no null check.
        string[] clean = SanitizeArgs(args);
        // Used when no --profile option is given.
        profileId = "lightweight";
        suiteDir = null;
        reEngineDir = null;
        installDir = null;
        dataDir = null;
        migrateLegacy = false;
        confirmLegacyCleanup = false;
        silent = false;
        dryRun = false;
        verifyOnly = false;
        uninstall = false;
        var remainder = new List<string>(clean.Length);
        for (int i = 0; i < clean.Length; i++)
        {
            string tok = clean[i].Trim();
            // This flag is consumed and not forwarded. Every other entry, recognized options
            // included, is kept in the forwarded list.
            if (string.Equals(tok, "--confirm-legacy-cleanup", StringComparison.OrdinalIgnoreCase))
            {
                confirmLegacyCleanup = true;
                continue;
            }

            // An option's value is read by looking ahead at i + 1 without advancing i. The value
            // entry is therefore forwarded on its own iteration and is also matched against this
            // switch.
            remainder.Add(clean[i]);
            switch (tok.ToLowerInvariant())
            {
                case "--profile":
                    if (i + 1 < clean.Length)
                        profileId = LegacyMigrationHelper.NormalizeProfileId(clean[i + 1]);
                    break;
                case "--suite-dir":
                    if (i + 1 < clean.Length)
                        suiteDir = clean[i + 1];
                    break;
                case "--reengine-dir":
                    if (i + 1 < clean.Length)
                        reEngineDir = clean[i + 1];
                    break;
                // --target-dir is an alias that sets the same installDir field.
                case "--install-dir":
                case "--target-dir":
                    if (i + 1 < clean.Length)
                        installDir = clean[i + 1];
                    break;
                case "--data-dir":
                    if (i + 1 < clean.Length)
                        dataDir = clean[i + 1];
                    break;
                case "--migrate-legacy":
                    migrateLegacy = true;
                    break;
                case "--silent":
                case "--quiet":
                    silent = true;
                    break;
                case "--dry-run":
                    dryRun = true;
                    break;
                case "--verify":
                    verifyOnly = true;
                    break;
                case "--uninstall":
                    uninstall = true;
                    break;
            }
        }

        // A blank install directory is replaced, and --install-dir is appended for the engine.
        // Example: "--suite-dir Suite" gives Path.GetFullPath("Suite") combined with "reEngine".
        // Relative paths resolve against the current directory.
        if (string.IsNullOrWhiteSpace(installDir))
        {
            if (!string.IsNullOrWhiteSpace(reEngineDir))
            {
                installDir = Path.GetFullPath(reEngineDir.Trim());
                remainder.Add("--install-dir");
                remainder.Add(installDir);
            }
            else if (!string.IsNullOrWhiteSpace(suiteDir))
            {
                installDir = Path.Combine(Path.GetFullPath(suiteDir.Trim()), "reEngine");
                remainder.Add("--install-dir");
                remainder.Add(installDir);
            }
        }

        // If none of the install, reEngine or suite directory options were given, installDir stays
        // null and nothing is appended.
        return remainder.ToArray();
    }

    /// <summary>
    /// No-op for the installer host. Kept so existing wiring (Program's interactive / silent paths)
    /// continues to compile without sprinkling guards; the installer is not a debug target.
    /// </summary>
    public static IDisposable? TryAttachWizardAutomation(
        InstallerWizardForm wizard,
        int? automationPort,
        string? automationToken,
        InstallerRuntimeContext? ctx) =>
        null;
}
