/*
 * Turns installer command-line arguments into HostCliOptions, checks resolved paths against
 * sandbox and isolated-test boundaries, and keeps the wizard's game-folder and suite-root boxes in
 * step. Raw arguments go through SanitizeArgs first, then ExtractHostArgs reads flags and values
 * and builds a forwarded argument list that leaves out the automation port and token.
 * ValidateContainment runs after the runtime context exists, using ResolveIsolatedBoundary to turn
 * the data directory into the folder every other path must stay inside. Most path normalization is
 * handed to InstallerPathResolver. WireWizardAutoSortHandlers holds its shared state in local
 * closure variables captured by the event handlers it attaches.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Foundation.Core;
using Foundation.Installer;

namespace TaldaTec.Installer;

/// <summary>
/// Partition-safe CLI + path math for per-game installs. One game seat per <c>games/</c> folder under the suite root.
/// </summary>
internal static partial class InstallerArgsAndContainment
{
    internal const string AppId = "selvonia-outerfortress-cart-01";
    internal const string ModuleId = "selvonia-outerfortress-cart-01";
    internal const string ProductName = "SelvoNia-OuterFortress-Cart-01";

    internal const string DisplayName = "SelvoNia OuterFortress (Cart) 01";
    internal const string Publisher = "IxriDor";

    /// <summary>Folder path of this game below the install root, ending in <c>games/</c> plus the product name.</summary>
    internal const string UmbrellaSubpath = "IxriDor" + "\\reEngine\\games\\" + ProductName;
    internal const string MainExecutable = ProductName + ".exe";

    /// <summary>Module name for the <c>.recomp</c> payload inside the offline bundle.</summary>
    internal const string ModuleArchiveName = ProductName + ".recomp";

    /// <summary>
    /// AttachConsole treats -1 as a request to attach to the parent process's console rather than
    /// to a specific process id.
    /// </summary>
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Attaches only when arguments are present, the OS is Windows, and neither stdout nor stderr
    /// is redirected. A double-clicked run with no arguments stays console-less. The bool from
    /// AttachConsole is not checked, so a process with no parent console carries on without one.
    /// </summary>
    internal static void AttachParentConsoleIfInteractive(string[] args)
    {
        if (args is { Length: > 0 } && OperatingSystem.IsWindows()
            && !Console.IsOutputRedirected && !Console.IsErrorRedirected)
        {
            AttachConsole(AttachParentProcess);
        }
    }

    /// <summary>
    /// Reads the raw arguments rather than SanitizeArgs output. It matches the bare and "=" forms
    /// case-insensitively after trimming, so " --Automation-Port=9000" counts. Null entries are
    /// treated as empty, and a null array gives false.
    /// </summary>
    internal static bool HasAutomationPortFlag(string[] args)
        => args is not null
           && args.Any(raw =>
           {
               var a = (raw ?? string.Empty).Trim();
               return a.Equals("--automation-port", StringComparison.OrdinalIgnoreCase)
                      || a.StartsWith("--automation-port=", StringComparison.OrdinalIgnoreCase);
           });

    /// <summary>
    /// Blank or null input falls back to "lightweight". Otherwise the value is trimmed and
    /// lowercased before matching, so " FULL " gives "full". Any other value throws, and the
    /// message quotes the untrimmed input.
    /// </summary>
    internal static string NormalizeProfileId(string? rawProfile)
    {
        if (string.IsNullOrWhiteSpace(rawProfile)) return "lightweight";

        return rawProfile.Trim().ToLowerInvariant() switch
        {
            "lightweight" => "lightweight",
            "full" => "full",
            _ => throw new ArgumentException(
                $"Invalid --profile '{rawProfile}'. Expected 'lightweight' or 'full'.")
        };
    }

    /// <summary>
    /// Splits "--key=value" tokens into two entries, drops autostart flags and renames install-dir
    /// aliases. For example, --dir="C:\G" becomes "--install-dir", "C:\G". Blank tokens are
    /// skipped. An empty value such as "--profile=" still produces an empty entry, which
    /// ExtractHostArgs later rejects.
    /// </summary>
    internal static string[] SanitizeArgs(string[] args)
    {
        if (args is null || args.Length == 0) return Array.Empty<string>();

        var normalized = new List<string>(args.Length);

        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var token = raw.Trim();

            var eq = token.IndexOf('=');
            // The split needs a "=" after at least one character of flag name. "--=x" has its "="
            // at index 2, so it is kept whole as a single token.
            if (eq > 2 && token.StartsWith("--", StringComparison.Ordinal))
            {
                var key = token[..eq].Trim();
                var value = token[(eq + 1)..].Trim().Trim('"');

                // An autostart flag written with a value, such as "--autostart=1", is dropped
                // along with its value.
                if (IsAutoStartFlag(key)) continue;
                var canonicalKey = NormalizeAliasFlag(key);

                normalized.Add(canonicalKey);
                normalized.Add(value);
                continue;
            }

            // A bare autostart flag is dropped, but any separate token after it is kept and
            // handled as its own argument.
            if (IsAutoStartFlag(token)) continue;

            var normalizedToken = NormalizeAliasFlag(token);
            normalized.Add(normalizedToken);
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// Walks the sanitized tokens once. A flag in ValueFlags consumes the next token as its value;
    /// any other token is forwarded and may set a switch. Path values are normalized as they are
    /// read. The install directory is settled only after the loop, because its treatment depends on
    /// --uninstall.
    /// </summary>
    internal static HostCliOptions ExtractHostArgs(string[] args)
    {
        var argList = SanitizeArgs(args);
        var profileId = "lightweight";
        bool profileExplicit = false;
        var silent = false;
        var dryRun = false;
        var verify = false;
        var uninstall = false;
        var purgeData = false;
        var noShortcuts = false;
        var launchAfter = false;
        bool noLaunch = false;
        var showHelp = false;
        var showVersion = false;
        string? suiteDir = null;
        string? reEngineDir = null;
        string? offlineBundle = null;
        string? installDir = null;
        string? dataDir = null;
        string? configOverride = null;
        string? logDir = null;
        string? payloadOverride = null;
        int? automationPort = null;
        string? automationToken = null;

        var forwardedArgs = new List<string>(argList.Length + 2);

        for (int i = 0; i < argList.Length; i++)
        {
            var tok = argList[i];
            // Lowercasing gives forwarded value flags a canonical lowercase key, while non-value
            // tokens are forwarded in their original case.
            var key = tok.ToLowerInvariant();

            if (ValueFlags.Contains(key))
            {
                // The value is simply the next token, even if that token looks like a flag.
                // "--install-dir --silent" therefore sets the install dir to "--silent".
                if (i + 1 >= argList.Length || string.IsNullOrWhiteSpace(argList[i + 1]))
                    throw new ArgumentException($"Option '{tok}' requires a value.");

                var val = argList[++i].Trim();
                switch (key)
                {
                    case "--automation-port":
                        // NumberStyles.None rejects signs, whitespace and group separators, so
                        // "+80" and "-1" fail. Parsed values must also lie in 0..65535.
                        if (!int.TryParse(val, NumberStyles.None, CultureInfo.InvariantCulture, out var p)
                            || p is < 0 or > 65535)
                            throw new ArgumentException($"--automation-port expects an integer in 0..65535, got '{val}'.");
                        automationPort = p;
                        // The automation port and token are not copied into forwardedArgs, so they
                        // are never forwarded with the other options.
                        continue;
                    case "--automation-token":
                        automationToken = val;
                        continue;
                    // The normalized profile replaces the typed value in the forwarded list, so
                    // "FULL" is forwarded as "full".
                    case "--profile":
                        profileId = NormalizeProfileId(val);
                        profileExplicit = true;
                        val = profileId;
                        break;
                    case "--suite-dir":
                        suiteDir = NormalizeSuiteRoot(val);
                        val = suiteDir;
                        break;
                    case "--reengine-dir":
                        reEngineDir = NormalizeSuiteRoot(val);
                        val = reEngineDir;
                        break;
                    case "--offline-bundle":
                        offlineBundle = Path.GetFullPath(val);
                        val = offlineBundle;
                        break;
                    // Left raw here because --uninstall may appear later in the arguments. It is
                    // normalized after the loop, and forwardedArgs keeps this raw value.
                    case "--install-dir":
                        installDir = val;
                        break;
                    case "--data-dir":
                        dataDir = Path.GetFullPath(val);
                        val = dataDir;
                        break;
                    case "--config":
                        configOverride = Path.GetFullPath(val);
                        val = configOverride;
                        break;
                    case "--log-dir":
                        logDir = Path.GetFullPath(val);
                        val = logDir;
                        break;
                    case "--payload":
                        payloadOverride = Path.GetFullPath(val);
                        val = payloadOverride;
                        break;
                }

                // Every value flag except the two automation options reaches this point, so the
                // forwarded list holds the lowercase key followed by the normalized value.
                forwardedArgs.Add(key);
                forwardedArgs.Add(val);
                continue;
            }

            // Every non-value token is forwarded as typed, including ones not recognized below;
            // only --launch-after becomes --launch, the form Foundation's parser knows.
            forwardedArgs.Add(key == "--launch-after" ? "--launch" : tok);

            if (key is "--silent" or "--quiet") { silent = true; continue; }
            if (key == "--dry-run") { dryRun = true; continue; }
            if (key == "--verify") { verify = true; continue; }
            if (key == "--uninstall") { uninstall = true; continue; }
            if (key == "--purge-data") { purgeData = true; continue; }
            if (key == "--no-shortcuts") { noShortcuts = true; continue; }
            if (key is "--launch" or "--launch-after") { launchAfter = true; continue; }
            if (key is "--no-launch" or "--no-restart") { noLaunch = true; continue; }
            if (key is "--version" or "-v") { showVersion = true; continue; }
            // The bare word "help" also requests help. Unrecognized tokens fall through with no
            // flag set, but they were already forwarded above.
            if (key is "--help" or "-h" or "/?" or "help") { showHelp = true; }
        }

        // An install gets game-folder normalization. An uninstall only gets SafeFullTrim, so the
        // folder is not changed into a games-relative path before removal.
        if (!uninstall && !string.IsNullOrWhiteSpace(installDir))
            installDir = NormalizeGameInstallDir(installDir);
        else if (!string.IsNullOrWhiteSpace(installDir))
            installDir = SafeFullTrim(installDir);


        return new HostCliOptions(
            profileId,
            profileExplicit,
            suiteDir,
            reEngineDir,
            offlineBundle,
            installDir,
            dataDir,
            configOverride,
            logDir,
            payloadOverride,
            silent,
            dryRun,
            verify,
            uninstall,
            purgeData,
            noShortcuts,
            launchAfter,
            noLaunch,
            showHelp,
            showVersion,
            automationPort,
            automationToken,
            forwardedArgs.ToArray());
    }

    /// <summary>
    /// Isolated tests and Sandbox must never share the host umbrella; canonical data/config stay under --data-dir.
    /// </summary>
    internal static void ValidateContainment(InstallerRuntimeContext ctx, HostCliOptions host)
    {
        // Runs two independent checks. With a sandbox active, the sandbox resolution is validated
        // and every non-blank path from ctx and host is checked against it. In an isolated test
        // process, host paths must also fall inside the boundary derived from the data directory.
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(host);

        if (ctx.IsSandboxActive)
        {
            SandboxEnvironmentSeam.ValidateResolution(ctx.Sandbox);
            foreach (var path in new[]
                     {
                        ctx.DataDirectory,
                        ctx.ConfigFilePath,
                        ctx.LogDirectory,
                        host.InstallDir,
                         host.SuiteDir,
                         host.ReEngineDir,
                     })
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                // Paths are made absolute first, so a relative path is judged by where it really
                // resolves from the current directory.
                SandboxEnvironmentSeam.AssertSandboxPathIfActive(Path.GetFullPath(path), ctx.Sandbox);
            }
        }

        if (!ctx.IsIsolatedTestProcess)
            return;

        // An isolated test run without a data directory has no boundary to check against, so it is
        // reported as a containment violation.
        if (string.IsNullOrWhiteSpace(ctx.DataDirectory))
        {
            SandboxEnvironmentSeam.ThrowContainmentViolation(
                "Fail-Closed Containment Violation: APP_ISOLATED_TEST=1 requires explicit --data-dir.", null);
        }

        var boundary = ResolveIsolatedBoundary(ctx.DataDirectory!);
        // This set draws config and log paths from host, while the sandbox check above takes them
        // from ctx.
        foreach (var path in new[]
                 {
                     host.InstallDir,
                     host.SuiteDir,
                     host.ReEngineDir,
                     host.ConfigPath,
                     host.LogDir
                 })
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            try
            {
                AppEnvironment.AssertPathContained(Path.GetFullPath(path), boundary);
            }
            catch (InvalidOperationException ex)
            {
                // Failures from AssertPathContained are passed to the same violation path as the
                // other checks, with the original exception kept as the inner one.
                SandboxEnvironmentSeam.ThrowContainmentViolation(ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// For a path named "data", picks the widest sensible boundary. "D:\Suite\games\Game\data"
    /// gives "D:\Suite". "D:\Work\data" gives "D:\Work", since "D:\" is not named games. "D:\data"
    /// stays "D:\data" because its parent is a drive root. "D:\Work\logs" is returned unchanged.
    /// </summary>
    internal static string ResolveIsolatedBoundary(string dataDir)
    {
        var full = SafeFullTrim(dataDir);
        var parent = Path.GetDirectoryName(full);
        if (string.IsNullOrWhiteSpace(parent) || !string.Equals(Path.GetFileName(full), "data", StringComparison.OrdinalIgnoreCase))
            return full;

        var grand = Directory.GetParent(parent)?.FullName;
        if (!string.IsNullOrWhiteSpace(grand)
            && string.Equals(Path.GetFileName(grand), "games", StringComparison.OrdinalIgnoreCase)
            && Path.GetDirectoryName(grand) is { } suite
            && !string.IsNullOrWhiteSpace(suite)
            && !IsDriveRoot(suite))
        {
            return suite;
        }

        if (!IsDriveRoot(parent))
            return parent;

        return full;
    }

    internal static ResolvedInstallPaths ResolveInitialPaths(
        HostCliOptions host,
        InstallerRuntimeContext ctx,
        InstallerAppDescriptor desc,
        string? cliInstallDir = null)
        => InstallerPathResolver.ResolveInitialPaths(host, ctx, desc, cliInstallDir);

    internal static string NormalizeSuiteRoot(string? rawPath)
        => InstallerPathResolver.NormalizeSuiteRoot(rawPath);

    internal static string NormalizeGameInstallDir(string? rawPath)
        => InstallerPathResolver.NormalizeGameInstallDir(rawPath);

    internal static string NormalizeWizardGameInstallDir(string? rawPath)
        => InstallerPathResolver.NormalizeWizardGameInstallDir(rawPath);

    internal static string? TryExtractSuiteRootFromGameDir(string? gameDir)
        => InstallerPathResolver.TryExtractSuiteRootFromGameDir(gameDir);

    /// <summary>
    /// Precedence is the runtime context's data directory, then --data-dir, then a "data" folder
    /// under the install directory. For example, install dir "C:\G" gives "C:\G\data".
    /// </summary>
    internal static string ResolveEffectiveDataDir(HostCliOptions host, InstallerRuntimeContext ctx, string installDir)
    {
        if (!string.IsNullOrWhiteSpace(ctx.DataDirectory))
            return Path.GetFullPath(ctx.DataDirectory);
        if (!string.IsNullOrWhiteSpace(host.DataDir))
            return Path.GetFullPath(host.DataDir);
        return Path.Combine(Path.GetFullPath(installDir), "data");
    }

    /// <summary>
    /// Every "--install-dir" pair, matched case-insensitively, gets the resolved path, and the key
    /// is written in lowercase. If no pair exists, one is appended. A trailing "--install-dir" with
    /// no value is copied as it is, and a new pair is added after it.
    /// </summary>
    internal static string[] ReplaceInstallDirArg(string[] args, string resolvedInstallDir)
    {
        var list = new List<string>(args.Length + 2);
        var replaced = false;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].Equals("--install-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                list.Add("--install-dir");
                list.Add(resolvedInstallDir);
                i++;
                replaced = true;
                continue;
            }
            list.Add(args[i]);
        }
        if (!replaced)
        {
            list.Add("--install-dir");
            list.Add(resolvedInstallDir);
        }
        return list.ToArray();
    }

    /// <summary>When the operator changes umbrella or suite root, mirror the field they did not edit.</summary>
    internal static void WireWizardAutoSortHandlers(InstallerWizardForm wizard)
    {
        // Ampersands in label and button text, for example in folder paths, then show literally
        // instead of becoming access-key underlines.
        DisableMnemonics(wizard);
        var updating = false;
        var customPrimary = false;
        var customSecondary = false;
        var lastPrimary = SafeFullTrim(wizard.InstallDirTextBox.Text);
        var lastSecondary = SafeFullTrim(wizard.SecondaryDirTextBox.Text);

        // A sync runs on the browse click, when focus leaves the box, during validation, and when
        // Enter is pressed in the box.
        void HookInputSync(TextBox box, Button? browse, Action sync)
        {
            if (browse is not null)
                browse.Click += (_, _) => sync();
            box.Leave += (_, _) => sync();
            box.Validating += (_, _) => sync();
            box.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return) sync();
            };
        }

        void SyncSecondaryFromPrimary()
        {
            // Skipped while another sync is running or while the box is disabled. Text that
            // normalizes to blank leaves both boxes as they are.
            if (updating || !wizard.InstallDirTextBox.Enabled) return;
            var primary = NormalizeWizardGameInstallDir(wizard.InstallDirTextBox.Text);
            if (string.IsNullOrWhiteSpace(primary)) return;

            updating = true;
            try
            {
                SetBox(wizard.InstallDirTextBox, primary);
                // Because lastPrimary is not updated here, an edited folder counts as changed on
                // every later sync. The suite box keeps following it until the operator edits the
                // suite box.
                var changed = !PathsEqual(primary, lastPrimary);
                // lastPrimary keeps the last synced value, so the suite sync can tell an operator's
                // own game folder from the one it set.
                if (changed)
                {
                    customPrimary = true;
                }

                // When no suite root can be derived from the folder, the suite box is left
                // untouched.
                var suggestRoot = TryExtractSuiteRootFromGameDir(primary);
                if (changed && !customSecondary && !string.IsNullOrWhiteSpace(suggestRoot))
                {
                    SetBox(wizard.SecondaryDirTextBox, suggestRoot!);
                    lastSecondary = suggestRoot!;
                }
            }
            finally
            {
                updating = false;
            }
        }

        void SyncPrimaryFromSecondary()
        {
            // This direction also requires the suite box to be visible, so a hidden suite box
            // never rewrites the game folder.
            if (updating || !wizard.SecondaryDirTextBox.Visible || !wizard.SecondaryDirTextBox.Enabled) return;
            var secondary = NormalizeSuiteRoot(wizard.SecondaryDirTextBox.Text);
            if (string.IsNullOrWhiteSpace(secondary)) return;

            updating = true;
            try
            {
                SetBox(wizard.SecondaryDirTextBox, secondary);
                var changed = !PathsEqual(secondary, lastSecondary);
                if (changed)
                {
                    customSecondary = true;
                    lastSecondary = secondary;
                }

                var primary = SafeFullTrim(wizard.InstallDirTextBox.Text);
                // The game folder is only overwritten if the operator has not customized it, if it
                // is blank, or if it still holds the value this sync last wrote.
                if (changed && (!customPrimary || string.IsNullOrWhiteSpace(primary) || PathsEqual(primary, lastPrimary)))
                {
                    // For example, suite "D:\Suite" gives
                    // "D:\Suite\games\SelvoNia-OuterFortress-Cart-01".
                    var suggested = Path.Combine(secondary, "games", ProductName);
                    SetBox(wizard.InstallDirTextBox, suggested);
                    lastPrimary = suggested;
                }
            }
            finally
            {
                updating = false;
            }
        }

        HookInputSync(wizard.InstallDirTextBox, wizard.BrowseButton, SyncSecondaryFromPrimary);

        // The suite box's browse button is the first other button, in depth-first control order,
        // whose text starts with "Browse" or "Change". If none is found, only the text-box events
        // trigger the sync.
        var secondaryBrowse = EnumerateButtons(wizard)
            .FirstOrDefault(b => !ReferenceEquals(b, wizard.BrowseButton)
                               && (b.Text.StartsWith("Browse", StringComparison.OrdinalIgnoreCase)
                                   || b.Text.StartsWith("Change", StringComparison.OrdinalIgnoreCase)));
        HookInputSync(wizard.SecondaryDirTextBox, secondaryBrowse, SyncPrimaryFromSecondary);

        // Runs both syncs before the primary button acts, since MouseDown precedes Click.
        // Suite-to-game runs first, so a freshly typed suite root sets the game folder.
        // Game-to-suite then normalizes the folder.
        wizard.PrimaryButton.MouseDown += (_, _) =>
        {
            SyncPrimaryFromSecondary();
            SyncSecondaryFromPrimary();
        };
        wizard.PrimaryButton.Enter += (_, _) =>
        {
            SyncPrimaryFromSecondary();
            SyncSecondaryFromPrimary();
        };
    }

    internal static IDisposable? TryAttachWizardAutomation(
        InstallerWizardForm wizard,
        int? port,
        string? token,
        InstallerRuntimeContext ctx)
    {
        return null;
    }

    internal static string SafeFullTrim(string? raw) => InstallerPathResolver.SafeFullTrim(raw);
    internal static bool PathsEqual(string a, string b) => InstallerPathResolver.PathsEqual(a, b);

    /// <summary>
    /// These three spellings are matched exactly, case-insensitively. No other autostart variant is
    /// filtered.
    /// </summary>
    private static bool IsAutoStartFlag(string token)
        => token.Equals("--autostart", StringComparison.OrdinalIgnoreCase)
           || token.Equals("--auto-start", StringComparison.OrdinalIgnoreCase)
           || token.Equals("--no-auto-start", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is applied to every bare token, so a value token spelled "--dir" would also be renamed.
    /// </summary>
    private static string NormalizeAliasFlag(string token)
    {
        if (token.Equals("--dir", StringComparison.OrdinalIgnoreCase)
            || token.Equals("--target-dir", StringComparison.OrdinalIgnoreCase))
        {
            return "--install-dir";
        }

        return token;
    }

    /// <summary>
    /// Case-insensitive set of the flags that take the following token as their value. Membership
    /// decides whether ExtractHostArgs consumes the next argument.
    /// </summary>
    private static readonly HashSet<string> ValueFlags = new(StringComparer.OrdinalIgnoreCase)
    {
        "--install-dir",
        "--target-dir",
        "--data-dir",
        "--config",
        "--log-dir",
        "--payload",
        "--offline-bundle",
        "--profile",
        "--reengine-dir",
        "--suite-dir",
        "--automation-port",
        "--automation-token",
    };

    /// <summary>
    /// "C:\" equals its own path root and counts as a drive root. "C:\Suite" has root "C:\" and
    /// does not.
    /// </summary>
    private static bool IsDriveRoot(string full)
        => string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The box is only written when its trimmed text differs, which leaves the caret alone when
    /// nothing changes. After a write, the caret is moved to the end of the new text.
    /// </summary>
    private static void SetBox(TextBox tb, string value)
    {
        if (!string.Equals(tb.Text.Trim(), value, StringComparison.Ordinal))
        {
            tb.Text = value;
            tb.SelectionStart = value.Length;
        }
    }

    private static void DisableMnemonics(Control root)
    {
        foreach (Control c in root.Controls)
        {
            if (c is Label label)
                label.UseMnemonic = false;
            else if (c is ButtonBase button)
                button.UseMnemonic = false;
            if (c.HasChildren)
                DisableMnemonics(c);
        }
    }

    /// <summary>
    /// Yields buttons depth-first in pre-order and recurses into every control, including the
    /// buttons themselves.
    /// </summary>
    private static IEnumerable<Button> EnumerateButtons(Control root)
    {
        foreach (Control c in root.Controls)
        {
            if (c is Button b)
                yield return b;
            foreach (var child in EnumerateButtons(c))
                yield return child;
        }
    }
}

/// <summary>
/// Positional record, so two plans are equal when all nine values match.
/// </summary>
internal sealed record SuiteBootstrapPlan(
    string SuiteRootDir,
    string TargetReEngineDir,
    string TargetEnginesRoot,
    string? InstalledReEngineVersion,
    string? InstalledReCartVersion,
    string? ResolvedReCartExecutable,
    bool NeedsReEngine,
    bool NeedsReCart,
    string Summary);
