/*
 * Entry point of the installer executable: a static constructor first makes its managed
 * dependencies loadable from gzip-compressed embedded resources, then RunMain strips and reads the
 * installer's own options before choosing between the Windows Forms wizard and the shared
 * installer host. The argument helpers in InstallerCliAndAutomation run in a fixed chain:
 * SanitizeArgs, ExtractAutomationArgs, ExtractHostArgs, and then InstallerEngine.ParseCliArgs on
 * what remains. On the host path, the resolved install location is written back into the arguments
 * before the host runs. After a zero exit, FinalizeInstall writes engine metadata and merges
 * settings.json, or an uninstall removes the engine metadata. Exit code 2 means an argument
 * problem or a rejected automation port, and 3 means a containment violation.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Foundation.Core;
using Foundation.Installer;

namespace reCart.Installer;

internal static class InstallerCliAndAutomation
{
    /// <summary>
    /// Process id value that AttachConsole takes as "the parent process" rather than a real id.
    /// </summary>
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Attaches only when arguments were passed, on Windows, and when neither stdout nor stderr is
    /// redirected, so an error written to Console shows in the console that launched the process. A
    /// failed attach is ignored.
    /// </summary>
    public static void AttachParentConsoleIfInteractive(string[] args)
    {
        if (args is null || args.Length == 0 || !OperatingSystem.IsWindows())
        {
            return;
        }

        if (Console.IsOutputRedirected || Console.IsErrorRedirected)
        {
            return;
        }

        _ = AttachConsole(AttachParentProcess);
    }

    /// <summary>
    /// Only the trimmed values "1", "true", "yes" and "on" count as set, with case ignored except
    /// for "1". An unset variable or any other text gives false, and RunMain then treats that as
    /// not isolated.
    /// </summary>
    public static bool IsIsolatedTestEnv()
    {
        var raw = Environment.GetEnvironmentVariable("APP_ISOLATED_TEST")?.Trim();
        return string.Equals(raw, "1", StringComparison.Ordinal)
               || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
               || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
               || string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches both the separate form ("--automation-port 5000") and the inline form
    /// ("--automation-port=5000"). Null entries are treated as empty, so they never match.
    /// </summary>
    public static bool HasAutomationPortFlag(string[] args) =>
        args is not null && args.Any(r =>
        {
            var t = (r ?? string.Empty).Trim();
            return t.Equals("--automation-port", StringComparison.OrdinalIgnoreCase)
                   || t.StartsWith("--automation-port=", StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>
    /// Drops blank entries and every argument starting with --autostart or --auto-start, including
    /// "=value" forms. A value given as the next element is kept as a plain argument. A null array
    /// becomes empty instead of throwing.
    /// </summary>
    public static string[] SanitizeArgs(string[] args) =>
        args is null
            ? Array.Empty<string>()
            : args.Where(a => !string.IsNullOrWhiteSpace(a)
                              && !a.Trim().StartsWith("--autostart", StringComparison.OrdinalIgnoreCase)
                              && !a.Trim().StartsWith("--auto-start", StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// A blank or null value falls back to "lightweight". Any other value is trimmed and
    /// lower-cased, so " FULL " gives "full". Anything outside the two profiles throws
    /// ArgumentException, which RunMain turns into exit code 2.
    /// </summary>
    public static string NormalizeProfileId(string? rawProfile)
    {
        if (string.IsNullOrWhiteSpace(rawProfile))
        {
            return "lightweight";
        }

        return rawProfile.Trim().ToLowerInvariant() switch
        {
            "lightweight" => "lightweight",
            "full" => "full",
            _ => throw new ArgumentException(
                $"Invalid --profile '{rawProfile}'. Expected 'lightweight' or 'full'."),
        };
    }

    /// <summary>
    /// Removes the automation port and token, in either form, from the argument list and returns
    /// everything else in order. If a flag repeats, the last value wins, and a flag with no value
    /// throws from TryReadInlineOrNext.
    /// </summary>
    public static string[] ExtractAutomationArgs(string[] clean, out int? automationPort, out string? automationToken)
    {
        automationPort = null;
        automationToken = null;
        var retained = new List<string>(clean.Length);

        for (var i = 0; i < clean.Length; i++)
        {
            var t = (clean[i] ?? string.Empty).Trim();
            if (TryReadInlineOrNext(clean, ref i, t, "--automation-port", out var portRaw))
            {
                // The port is parsed invariantly after trimming, so "--automation-port= 8080 "
                // yields 8080. Zero is accepted, while -1 or 70000 throw.
                if (!int.TryParse(portRaw.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p) || p is < 0 or > 65535)
                {
                    throw new ArgumentException($"--automation-port expects an integer in 0..65535, got '{portRaw}'.");
                }

                automationPort = p;
                continue;
            }

            if (TryReadInlineOrNext(clean, ref i, t, "--automation-token", out var tokenRaw))
            {
                if (string.IsNullOrWhiteSpace(tokenRaw))
                {
                    throw new ArgumentException("--automation-token requires a non-empty value.");
                }

                automationToken = tokenRaw.Trim();
                continue;
            }

            retained.Add(clean[i]);
        }

        return retained.ToArray();
    }

    /// <summary>
    /// Strips the path and profile options with their values and rewrites them as separate,
    /// canonical "--key value" pairs, so the host parser sees one form only. Boolean switches are
    /// left in place and also reported through the out flags. Runs SanitizeArgs again on its input,
    /// so autostart flags can never reach the host.
    /// </summary>
    public static string[] ExtractHostArgs(
        string[] args,
        out string profileId,
        out string? suiteDir,
        out string? reEngineDir,
        out bool silent,
        out bool dryRun,
        out bool verifyOnly,
        out bool uninstall,
        out string? installDir,
        out string? dataDir)
    {
        var clean = SanitizeArgs(args);
        profileId = "lightweight";
        suiteDir = null;
        reEngineDir = null;
        installDir = null;
        dataDir = null;
        silent = false;
        dryRun = false;
        verifyOnly = false;
        uninstall = false;
        var retained = new List<string>(clean.Length);

        for (var i = 0; i < clean.Length; i++)
        {
            var arg = clean[i].Trim();
            var eq = arg.IndexOf('=');
            // Splits "--key=value" only when the '=' comes after at least "--x". For
            // "--profile=full", eq is 9, key is "--profile" and val is "full". An argument like
            // "a=b" or "--=x" stays whole and is treated as a key.
            var key = eq > 2 && arg.StartsWith("--", StringComparison.Ordinal) ? arg[..eq] : arg;
            var val = eq > 2 && arg.StartsWith("--", StringComparison.Ordinal) ? arg[(eq + 1)..] : null;

            var lower = key.ToLowerInvariant();
            if (lower is "--profile" or "--suite-dir" or "--reengine-dir" or "--install-dir" or "--target-dir" or "--data-dir")
            {
                // With no inline value, the next element is taken as the value and skipped by the
                // loop. That element is not trimmed and is taken even if it looks like another
                // flag.
                val ??= i + 1 < clean.Length ? clean[++i] : null;
                if (val is null)
                {
                    // A path or profile flag at the very end with no value is passed through
                    // unchanged for the host parser to handle.
                    retained.Add(arg);
                    continue;
                }

                // --target-dir is an alias: it fills installDir and is emitted as --install-dir.
                var aliasedKey = lower == "--target-dir" ? "--install-dir" : lower;
                if (lower == "--profile")
                {
                    profileId = NormalizeProfileId(val);
                    // The normalized profile id replaces the raw text in the retained pair, so
                    // "--profile=FULL" becomes "--profile", "full".
                    val = profileId;
                }
                else if (lower == "--suite-dir")
                {
                    suiteDir = val;
                }
                else if (lower == "--reengine-dir")
                {
                    reEngineDir = val;
                }
                else if (lower == "--data-dir")
                {
                    dataDir = val;
                }
                else
                {
                    installDir = val;
                }

                retained.Add(aliasedKey);
                retained.Add(val);
            }
            else
            {
                // Switches are kept as typed (untrimmed). Only the lower-cased form is used for
                // matching.
                retained.Add(clean[i]);
                if (lower is "--silent" or "--quiet")
                {
                    silent = true;
                }
                else if (lower == "--dry-run")
                {
                    dryRun = true;
                }
                else if (lower == "--verify")
                {
                    verifyOnly = true;
                }
                else if (lower == "--uninstall")
                {
                    uninstall = true;
                }
            }
        }

        return retained.ToArray();
    }

    /// <summary>
    /// Sets every "--install-dir X" or "--target-dir X" pair to "--install-dir resolved", and
    /// appends a pair if none had a value. For example, ["--silent", "--target-dir", "D:\\a"]
    /// becomes ["--silent", "--install-dir", resolved]. A trailing flag with no value is kept and a
    /// full pair is added after it.
    /// </summary>
    public static string[] ReplaceInstallDirArg(string[] args, string resolvedInstallDir)
    {
        var parts = new List<string>(args.Length + 2);
        var replaced = false;
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i].Trim();
            if (a.Equals("--install-dir", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--target-dir", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length)
                {
                    parts.Add("--install-dir");
                    parts.Add(resolvedInstallDir);
                    i++;
                    replaced = true;
                    continue;
                }
            }

            parts.Add(args[i]);
        }

        if (!replaced)
        {
            parts.Add("--install-dir");
            parts.Add(resolvedInstallDir);
        }

        return parts.ToArray();
    }

    /// <summary>
    /// Merges reCart keys into data/config/settings.json under the install directory and leaves
    /// other existing keys in place. A file whose root is not a JSON object is replaced by a new
    /// object.
    /// </summary>
    public static void PersistInstallSettings(string installDir, string profileId, string? suiteDir)
    {
        var cfgPath = Path.Combine(Path.GetFullPath(installDir), "data", "config", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cfgPath)!);

        var obj = File.Exists(cfgPath)
            ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(cfgPath, System.Text.Encoding.UTF8)) as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject()
            : new System.Text.Json.Nodes.JsonObject();

        obj["schemaVersion"] = 2;
        obj["appId"] = "recart";
        obj["engineId"] = "reCart";
        obj["installProfile"] = NormalizeProfileId(profileId);
        // suiteInstallDir is written only for a non-blank suite directory, stored as an absolute
        // path. Otherwise any earlier value is kept.
        if (!string.IsNullOrWhiteSpace(suiteDir))
        {
            obj["suiteInstallDir"] = Path.GetFullPath(suiteDir);
        }

        // Timestamp in UTC with millisecond precision, e.g. "2000-01-02T03:04:05.678Z", formatted
        // invariantly so the culture cannot change it.
        obj["updatedAtUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

        // Writes the new content to a sibling .tmp file first, copies the current file to .bak,
        // and only then moves the temp file over the target. This way the config is replaced in
        // one move, and the previous version is kept.
        var temp = cfgPath + ".tmp";
        File.WriteAllText(temp, obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine, new System.Text.UTF8Encoding(false));
        if (File.Exists(cfgPath))
        {
            File.Copy(cfgPath, cfgPath + ".bak", overwrite: true);
        }

        File.Move(temp, cfgPath, overwrite: true);
    }

    /// <summary>
    /// The exact flag consumes the following element and advances the caller's loop index through
    /// ref. The "flag=value" form uses the text after '='. A bare flag in last position throws
    /// ArgumentException.
    /// </summary>
    private static bool TryReadInlineOrNext(string[] clean, ref int index, string trimmed, string flag, out string value)
    {
        if (trimmed.Equals(flag, StringComparison.OrdinalIgnoreCase))
        {
            if (index + 1 >= clean.Length)
            {
                throw new ArgumentException($"{flag} requires a value.");
            }

            value = clean[++index] ?? string.Empty;
            return true;
        }

        if (trimmed.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase))
        {
            value = trimmed[(flag.Length + 1)..];
            return true;
        }

        value = string.Empty;
        return false;
    }

    public static IDisposable? TryAttachWizardAutomation(
        InstallerWizardForm wizard,
        int? automationPort,
        string? automationToken,
        InstallerRuntimeContext ctx) => null;
}

internal static class Program
{
    /// <summary>
    /// Assemblies shipped inside the installer EXE as gzip-compressed embedded resources.
    /// Only the managed dependencies of the installer host are packed; the .NET runtime
    /// assemblies continue to be resolved normally from the install location.
    /// </summary>
    private static readonly string[] EmbeddedAssemblies =
    [
        "Foundation.Core",
        "Foundation.Installer",
        "Foundation.Retro",
        "reEngine.Core",
        // On .NET Framework and Mono, System.Text.Json and its dependencies are packages, not
        // part of the runtime, so they ship the same way.
        "System.Text.Json",
        "System.Text.Encodings.Web",
        "System.Memory",
        "System.Buffers",
        "System.Runtime.CompilerServices.Unsafe",
        "System.Threading.Tasks.Extensions",
        "Microsoft.Bcl.AsyncInterfaces",
        "reCart.Contracts"
    ];

    /// <summary>
    /// Cache of assemblies already loaded from resources, keyed by simple name without regard to
    /// case, so repeated resolve requests reuse one loaded copy.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Assembly> ResolvedAssemblies = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The resolver has to be registered before any type from the embedded assemblies is needed.
    /// The static constructor runs before Main, so registering it here meets that order.
    /// </summary>
    static Program()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            // Only the simple name is compared, so any version or culture in the request is
            // ignored. Names not in EmbeddedAssemblies return null and fall back to normal
            // probing.
            string simpleName = new AssemblyName(e.Name).Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(simpleName) || !EmbeddedAssemblies.Contains(simpleName, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            if (ResolvedAssemblies.TryGetValue(simpleName, out Assembly? cached))
            {
                return cached;
            }

            using Stream? resourceStream = typeof(Program).Assembly.GetManifestResourceStream(simpleName + ".dll.gz");
            // A listed assembly with no "<name>.dll.gz" resource also returns null, leaving the
            // failure to the runtime's normal resolution.
            if (resourceStream is null)
            {
                return null;
            }

            using GZipStream gzipStream = new(resourceStream, CompressionMode.Decompress);
            using MemoryStream memoryStream = new();
            // The gzip stream is fully decompressed into memory because Assembly.Load takes the
            // raw image bytes.
            gzipStream.CopyTo(memoryStream);
            return ResolvedAssemblies.GetOrAdd(simpleName, Assembly.Load(memoryStream.ToArray()));
        };
    }

    [STAThread]
    private static int Main(string[] args) => RunMain(args ?? Array.Empty<string>());

    /// <summary>
    /// Kept out of Main and not inlined, so the dependency types used here are bound only when this
    /// method is compiled, which happens after the resolver is in place.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int RunMain(string[] args)
    {
        // Any automation port request stops the run with exit code 2 before other parsing. The
        // console is attached first so the message reaches the caller's terminal.
        if (InstallerCliAndAutomation.HasAutomationPortFlag(args))
        {
            InstallerCliAndAutomation.AttachParentConsoleIfInteractive(args);
            Console.Error.WriteLine("Automation loopback (--automation-port) is disabled in Release installer builds (ExitCode = 2).");
            return 2;
        }

        try
        {
            var descriptor = CreateDescriptor();
            var sanitizedArgs = InstallerCliAndAutomation.SanitizeArgs(args);

            int? automationPort;
            string? automationToken;
            string[] afterAutomation;
            string profileId;
            string? suiteDir;
            string? reEngineDir;
            bool silentCli;
            bool dryRunCli;
            bool verifyOnlyCli;
            bool uninstallCli;
            string? rawInstallDir;
            string? rawDataDir;
            try
            {
                afterAutomation = InstallerCliAndAutomation.ExtractAutomationArgs(sanitizedArgs, out automationPort, out automationToken);
                args = InstallerCliAndAutomation.ExtractHostArgs(
                    afterAutomation,
                    out profileId,
                    out suiteDir,
                    out reEngineDir,
                    out silentCli,
                    out dryRunCli,
                    out verifyOnlyCli,
                    out uninstallCli,
                    out rawInstallDir,
                    out rawDataDir);
            }
            catch (ArgumentException ex)
            {
                // Bad automation values or an invalid --profile end the run here with exit code 2,
                // before the host sees any arguments.
                Console.Error.WriteLine($"Setup argument error: {ex.Message}");
                return 2;
            }

            InstallerCliOptions options;
            try
            {
                // If the shared parser rejects the rewritten arguments, the same arguments go to
                // StandardInstallerHost.Run instead of continuing with local placement and
                // finalization.
                options = InstallerEngine.ParseCliArgs(args, descriptor);
            }
            catch (ArgumentException)
            {
                return StandardInstallerHost.Run(descriptor, args, typeof(Program).Assembly);
            }

            var context = new InstallerRuntimeContext(options.DataDir, options.ConfigPath, options.LogDir, options.DryRun, descriptor.EnvPrefix);
            bool isolated = InstallerCliAndAutomation.IsIsolatedTestEnv();
            // The wizard opens only for a plain run: no version, help, silent, dry-run or verify
            // request, no isolated test environment, and no install directory given. For example,
            // "--install-dir D:\\x" alone runs the headless host path.
            bool interactiveUI = !options.ShowVersion
                                 && !options.ShowHelp
                                 && !options.Silent
                                 && !options.DryRun
                                 && !options.VerifyOnly
                                 && !isolated
                                 && string.IsNullOrWhiteSpace(options.InstallDir);

            if (OperatingSystem.IsWindows() && interactiveUI)
            {
                return RunInteractiveWizard(descriptor, context, options, profileId, suiteDir, reEngineDir, automationPort, automationToken);
            }

            var childArgs = args;
            SuitePlacementResolution? placement = null;
            // Version, help and verify runs skip placement, so the host gets the arguments as
            // parsed and no finalization follows.
            if (!options.ShowVersion && !options.ShowHelp && !verifyOnlyCli)
            {
                placement = ReCartSuitePlacementHelper.ResolvePlacement(context, rawInstallDir, suiteDir, reEngineDir);
                childArgs = InstallerCliAndAutomation.ReplaceInstallDirArg(args, placement.InstallDir);
            }

            var code = StandardInstallerHost.Run(descriptor, childArgs, typeof(Program).Assembly);
            // Post-install work runs only after a zero exit from the host, and never for dry runs.
            // An uninstall removes engine metadata, and any other run finalizes the install.
            if (code == 0 && placement is not null && !options.ShowVersion && !options.ShowHelp && !verifyOnlyCli && !dryRunCli)
            {
                if (options.Uninstall)
                {
                    ReCartSuitePlacementHelper.RemoveEngineMetadataOnUninstall(placement.InstallDir);
                }
                else
                {
                    FinalizeInstall(placement.InstallDir, placement.SuiteRootDir, profileId);
                }
            }

            return code;
        }
        catch (Exception ex) when (SandboxEnvironmentSeam.IsContainmentViolation(ex))
        {
            Console.Error.WriteLine(ex.Message);
            return 3;
        }
    }

    private static int RunInteractiveWizard(
        InstallerAppDescriptor descriptor,
        InstallerRuntimeContext ctx,
        InstallerCliOptions cli,
        string profileId,
        string? suiteDir,
        string? reEngineDir,
        int? automationPort,
        string? automationToken)
    {
        // Visual style, text rendering and DPI settings are applied here, before the first form is
        // created.
        var engine = new InstallerEngine(descriptor, ctx, typeof(Program).Assembly);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

        // The wizard starts at a resolved install path and suite root, even when the command line
        // gave neither.
        var placement = ReCartSuitePlacementHelper.ResolvePlacement(ctx, cli.InstallDir, suiteDir, reEngineDir);
        using var wizard = new InstallerWizardForm(
            engine,
            ctx,
            placement.InstallDir,
            cli.PayloadPath,
            isUninstallMode: cli.Uninstall,
            initialCreateShortcuts: !cli.NoShortcuts,
            initialAutoStart: false,
            initialLaunchAfter: !cli.NoLaunch,
            initialPurgeData: cli.PurgeData,
            initialProfileId: profileId,
            initialSecondaryDir: placement.SuiteRootDir,
            secondaryFlagName: "--suite-dir",
            initialMigrateLegacy: false,
            showLegacyMigration: false,
            payloadAssembly: typeof(Program).Assembly);

        ReCartSuitePlacementHelper.WireWizardAutoSortHandlers(wizard);

        using var automationGuard = InstallerCliAndAutomation.TryAttachWizardAutomation(wizard, automationPort, automationToken, ctx);
        Application.Run(wizard);

        if (wizard.ExitCode == 0)
        {
            // A blank install-path box falls back to the resolved placement. Otherwise the typed
            // text is normalized before it is used.
            var resolvedTarget = string.IsNullOrWhiteSpace(wizard.InstallDirTextBox.Text)
                ? placement.InstallDir
                : ReCartSuitePlacementHelper.NormalizeWizardInstallDir(wizard.InstallDirTextBox.Text);

            if (cli.Uninstall)
            {
                ReCartSuitePlacementHelper.RemoveEngineMetadataOnUninstall(resolvedTarget);
            }
            else
            {
                // The suite root is derived from the wizard's secondary directory, or from the
                // install directory when that field is blank.
                var finalSuiteRoot = ReCartSuitePlacementHelper.ResolveSuiteRootFromCandidate(string.IsNullOrWhiteSpace(wizard.SecondaryInstallDir) ? resolvedTarget : wizard.SecondaryInstallDir);
                // The wizard's profile is passed through NormalizeProfileId, so a blank selection
                // is stored as "lightweight".
                FinalizeInstall(resolvedTarget, finalSuiteRoot, InstallerCliAndAutomation.NormalizeProfileId(wizard.SelectedProfileId));
            }
        }

        // The wizard's exit code becomes the process exit code, whether or not finalization ran.
        return wizard.ExitCode;
    }

    /// <summary>
    /// Does nothing if the install directory does not exist. Otherwise it ensures an "engines"
    /// folder under the suite root, writes engine metadata and a ready marker, then merges
    /// settings.json.
    /// </summary>
    private static void FinalizeInstall(string installDir, string suiteRootDir, string profileId)
    {
        if (!Directory.Exists(installDir))
        {
            return;
        }

        Directory.CreateDirectory(Path.Combine(suiteRootDir, "engines"));
        ReCartSuitePlacementHelper.WriteEngineMetadataAndReadyMarker(installDir);
        InstallerCliAndAutomation.PersistInstallSettings(installDir, profileId, suiteRootDir);
    }

    internal static InstallerAppDescriptor CreateDescriptor() => CreateDescriptor(CreateThemeOptions());

    /// <summary>
    /// Builds a fixed descriptor and, if an installer.manifest.json is found next to the executable
    /// or in the assembly, merges it in. The merge is then overridden again so the manifest cannot
    /// turn on autostart or legacy migration, or change the suite name or payload resource name.
    /// </summary>
    private static InstallerAppDescriptor CreateDescriptor(InstallerThemeOptions theme)
    {
        var baseDescriptor = new InstallerAppDescriptor(
            ProductName: "reCart",
            DisplayName: theme.DisplayName,
            Publisher: "IxriDor",
            Version: theme.Version,
            MainExecutableRelativePath: "reCart.exe",
            Subtitle: theme.Subtitle,
            EmbeddedPayloadResourceName: "reCart.Installer.Embedded.payload.zip",
            BrandAccentHex: theme.BrandAccentHex,
            AllowAutoStart: false,
            StudioName: "IxriDor",
            SuiteName: "reEngine",
            UmbrellaSubpath: "IxriDor\\reEngine\\engines\\reCart\\v0.1.3",
            DefaultProfile: theme.DefaultProfileId,
            AllowLegacyMigration: false);

        var manifest = InstallerManifestStore.TryLoadFromDirectoryOrAssembly(AppContext.BaseDirectory, typeof(Program).Assembly, "installer.manifest.json");
        if (manifest is null)
        {
            return baseDescriptor;
        }

        var merged = InstallerManifestStore.ApplyToDescriptor(baseDescriptor, manifest);
        return merged with
        {
            AllowAutoStart = false,
            AllowLegacyMigration = false,
            SuiteName = "reEngine",
            EmbeddedPayloadResourceName = "reCart.Installer.Embedded.payload.zip",
        };
    }

    /// <summary>
    /// The default install directory is a side-by-side child of the default suite root. Both the
    /// profile list and the suite-root picker stay fixed, whether theme values come from the
    /// manifest or from the built-in defaults below.
    /// </summary>
    internal static InstallerThemeOptions CreateThemeOptions()
    {
        var initialBasePath = ReCartSuitePlacementHelper.ResolveDefaultSuiteInstallDir(null);
        var suggestedChild = ReCartSuitePlacementHelper.BuildSideBySideInstallDir(initialBasePath);

        var manifest = InstallerManifestStore.TryLoadFromDirectoryOrAssembly(AppContext.BaseDirectory, typeof(Program).Assembly, "installer.manifest.json");
        IReadOnlyList<InstallerProfileOption> profileOptions =
        [
            new InstallerProfileOption(
                "lightweight",
                InstallerProfileKind.Lightweight,
                "Lightweight",
                "Core reCart AOT engine, 6502 lifter, .decomp provider & SDL3 player.",
                IsDefault: true),
            new InstallerProfileOption(
                "full",
                InstallerProfileKind.Full,
                "Full (Suite Integration)",
                "Registers full side-by-side suite configuration with reEngine.",
                IsDefault: false)
        ];
        var secondaryPathPicker = new SecondaryPathPickerOptions(
            FlagName: "--suite-dir",
            Label: "reEngine Suite Root:",
            DefaultPath: initialBasePath,
            Placeholder: @"%LOCALAPPDATA%\Programs\IxriDor\reEngine",
            Tooltip: "Parent IxriDor\\reEngine suite directory containing side-by-side engines.");

        if (manifest is not null)
        {
            // On the manifest path, the version comes from the shared engine constants, and the
            // autostart, suite daemon and migration switches are forced off.
            return InstallerManifestStore.ToThemeOptions(manifest, suggestedChild, reCart.Contracts.CartEngineConstants.Version) with
            {
                AllowAutoStart = false,
                BootstrapSharedSuiteDaemon = false,
                AllowLegacyMigration = false,
                SuiteName = "reEngine",
                ExecutableFileName = "reCart.exe",
                AvailableProfiles = profileOptions,
                SecondaryPathPicker = secondaryPathPicker
            };
        }

        // Built-in theme used when no manifest is found, with the same fixed switches as the
        // manifest path.
        return new InstallerThemeOptions
        {
            AppId = "recart",
            DisplayName = "reCart",
            Version = "0.1.3",
            Subtitle = "AOT-Primary 6502 Static Recompilation Engine for reEngine",
            BrandAccentHex = "#F59E0B",
            DefaultInstallDir = suggestedChild,
            ExecutableFileName = "reCart.exe",
            AllowAutoStart = false,
            BootstrapSharedSuiteDaemon = false,
            AllowLegacyMigration = false,
            StudioName = "IxriDor",
            SuiteName = "reEngine",
            UmbrellaSubpath = "IxriDor\\reEngine\\engines\\reCart\\v0.1.3",
            AvailableProfiles = profileOptions,
            DefaultProfileId = "lightweight",
            SecondaryPathPicker = secondaryPathPicker
        };
    }
}

/// <summary>
/// Result of placement resolution: the suite root that holds the engines and the directory reCart
/// itself is installed into.
/// </summary>
internal sealed record SuitePlacementResolution(string SuiteRootDir, string InstallDir);
