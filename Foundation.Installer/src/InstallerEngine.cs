/*
 * Installs, verifies and uninstalls one application described by an InstallerAppDescriptor, under
 * the registry, log and sandbox rules of an InstallerRuntimeContext. Install checks the target
 * folder and its ownership, verifies a payload batch from a local, embedded, offline or downloaded
 * archive by size, SHA-256 and ZIP structure, and extracts it. It then prunes stale files, adds
 * the uninstaller, shortcuts and registry entries, and writes install-manifest.json last.
 * Uninstall uses that manifest to remove files, folders and shortcuts, sparing protected user-data
 * names unless purging. Static path helpers store and validate a reusable base install folder in a
 * shared registry value.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Foundation.Installer;

public sealed class InstallerEngine
{
    /// <summary>
    /// InstallAsync writes this manifest into the app folder, or into the install root for a flat
    /// layout. TryReadInstallManifest and UninstallAsync look for it in both places.
    /// </summary>
    public const string InstallManifestFileName = "install-manifest.json";
    /// <summary>
    /// Shared per-user registry subkey. It holds the LastInstallBaseDir value that
    /// TryResolveSuggestedInstallDirFromHistory reads and TrySaveLastInstallBaseDir writes.
    /// </summary>
    public const string SharedIxriDorRegistrySubKey = @"Software\IxriDor";
    public const string LastInstallBaseDirValueName = "LastInstallBaseDir";
    /// <summary>
    /// 2147483648 bytes is 2 GiB (2^31). Both the verification pass and extraction compare the
    /// running sum of one archive's declared uncompressed entry lengths against it.
    /// </summary>
    private const long MaxArchiveExpandedBytes = 2147483648L;
    /// <summary>
    /// Supplies the registry, log writer, sandbox, and the dry-run and suppression switches that
    /// are consulted before host changes.
    /// </summary>
    private readonly InstallerRuntimeContext _ctx;
    private readonly Assembly _payloadAssembly;
    /// <summary>
    /// Top-level names that hold user state. Extraction skips archive entries under them, and
    /// stale-file pruning and top-folder removal leave them alone; only UninstallAsync with
    /// purgeData deletes them. The comparison ignores case, so "Data" or "SETTINGS.JSON" count too.
    /// </summary>
    private static readonly HashSet<string> ProtectedRuntimeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "settings.json", "data", "backups", "saves", "logs"
    };

    /// <summary>
    /// Indented output keeps the written manifest readable. Case-insensitive property matching lets
    /// manifests with differently cased keys still deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Turns raw arguments into InstallerCliOptions in one left-to-right pass. Flags match
    /// case-insensitively after trimming, a repeated value option keeps its last value, and
    /// anything unrecognised throws ArgumentException. A null array is treated as empty, so the
    /// result then carries only the defaults, where uninstall may already be true because of the
    /// process name.
    /// </summary>
    public static InstallerCliOptions ParseCliArgs(string[] args, InstallerAppDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        args ??= [];

        string? installDir = null;
        string? dataDir = null;
        string? configPath = null;
        string? logDir = null;
        string? payloadPath = null;
        string? profile = null;
        string? reEngineDir = null;
        string? suiteDir = null;
        string? offlineBundle = null;
        // Uninstall mode switches on without any flag when the running executable's file name
        // equals the descriptor's uninstaller name, which is the name InstallAsync copies the
        // installer to. A null ProcessPath gives a null name and leaves the mode off.
        var uninstall = string.Equals(Path.GetFileName(Environment.ProcessPath), descriptor.UninstallerExeName, StringComparison.OrdinalIgnoreCase);
        var purgeData = false;
        var verifyOnly = false;
        var noShortcuts = false;
        var autostart = false;
        var launchAfter = false;
        var noRestart = false;
        var silent = false;
        var dryRun = false;
        var migrateLegacy = false;
        var showVersion = false;
        var showHelp = false;

        for (var i = 0; i < args.Length; i++)
        {
            // Lowercasing before the switch makes "--Install-Dir" and "--install-dir" the same
            // option. The error message still quotes the trimmed original spelling.
            var arg = args[i].Trim();
            switch (arg.ToLowerInvariant())
            {
                // Both aliases write the same field, so "--install-dir A --target-dir B" ends with
                // B.
                case "--install-dir":
                case "--target-dir":
                    // RequireNextCliValue moves i past the value it consumes, so the loop's own
                    // i++ lands on the next option. The next token becomes the value whatever it
                    // looks like, so "--install-dir --silent" sets the directory to "--silent".
                    installDir = RequireNextCliValue(args, ref i, arg);
                    break;
                case "--data-dir":
                    dataDir = RequireNextCliValue(args, ref i, arg);
                    break;
                case "--config":
                    configPath = RequireNextCliValue(args, ref i, arg);
                    break;
                case "--log-dir":
                    logDir = RequireNextCliValue(args, ref i, arg);
                    break;
                case "--payload":
                    payloadPath = RequireNextCliValue(args, ref i, arg);
                    break;
                case "--offline-bundle":
                    offlineBundle = RequireNextCliValue(args, ref i, arg);
                    break;
                case "--profile":
                    profile = RequireNextCliValue(args, ref i, arg);
                    break;
                case "--reengine-dir":
                    reEngineDir = RequireNextCliValue(args, ref i, arg);
                    break;
                case "--suite-dir":
                    suiteDir = RequireNextCliValue(args, ref i, arg);
                    break;
                case "--uninstall":
                    uninstall = true;
                    break;
                case "--purge-data":
                    purgeData = true;
                    break;
                case "--verify":
                    verifyOnly = true;
                    break;
                case "--no-shortcuts":
                    noShortcuts = true;
                    break;
                case "--autostart":
                    autostart = true;
                    break;
                case "--launch":
                    launchAfter = true;
                    break;
                // Both spellings set the same flag that the options record as NoRestart.
                case "--no-restart":
                case "--no-launch":
                    noRestart = true;
                    break;
                case "--silent":
                case "--quiet":
                    silent = true;
                    break;
                case "--dry-run":
                    dryRun = true;
                    break;
                case "--migrate-legacy":
                    migrateLegacy = true;
                    break;
                case "--version":
                case "-v":
                    showVersion = true;
                    break;
                case "-h":
                case "/?":
                case "--help":
                case "help":
                    showHelp = true;
                    break;
                default:
                    throw new ArgumentException($"Unknown option '{arg}'. Pass --help for usage.");
            }
        }

        // OfflineBundlePath has no constructor parameter, so the object initializer sets it after
        // construction.
        return new InstallerCliOptions(
            installDir,
            dataDir,
            configPath,
            logDir,
            payloadPath,
            profile,
            reEngineDir,
            suiteDir,
            uninstall,
            purgeData,
            verifyOnly,
            noShortcuts,
            autostart,
            launchAfter,
            noRestart,
            silent,
            dryRun,
            migrateLegacy,
            showHelp,
            showVersion)
        {
            OfflineBundlePath = offlineBundle
        };
    }

    /// <summary>
    /// Throws when the flag is the last token or the next token is blank. Otherwise it advances
    /// index by one and returns the trimmed value. Example: args ["--log-dir", " D:\logs "] with
    /// index 0 sets index to 1 and returns "D:\logs".
    /// </summary>
    private static string RequireNextCliValue(string[] args, ref int index, string flag)
    {
        if (index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
            throw new ArgumentException($"Option '{flag}' requires a value.");

        index++;
        return args[index].Trim();
    }

    /// <summary>
    /// Writes the per-user Add/Remove Programs entry and returns the record string stored in the
    /// manifest: "HKCU\" plus the descriptor's uninstall subkey. Writing is skipped, with null
    /// returned, when host mutations are suppressed, when the registry is the no-op implementation,
    /// or when not on Windows and no sandbox is active. &amp;&amp; binds tighter than ||, so an
    /// active sandbox lets the write through on any OS.
    /// </summary>
    private string RegisterUninstallerMetadata(string installDir, string uninstallerPath)
    {
        if (_ctx.ShouldSuppressHostMutations || _ctx.Registry is Foundation.Core.NoOpPlatformRegistry || System.OperatingSystem.IsWindows() == false && !_ctx.IsSandboxActive)
            return null!;

        // The icon uses the same executable lookup as the shortcuts, so it points at whichever
        // layout exists on disk.
        var iconPath = ResolveInstalledExecutablePath(installDir);
        var quietCommand = $"\"{uninstallerPath}\" --uninstall --silent";
        var normalCommand = $"\"{uninstallerPath}\" --uninstall";
        // NoModify and NoRepair set to 1 leave uninstall as the only action. UninstallString runs
        // interactively and QuietUninstallString adds --silent; both call the copied uninstaller
        // with its path quoted for spaces.
        _ctx.Registry.SetValues(
            Foundation.Core.PlatformRegistryHive.CurrentUser,
            Descriptor.WindowsUninstallRegistrySubKey,
            new System.Collections.Generic.Dictionary<string, Foundation.Core.PlatformRegistryValue>
            {
                ["DisplayName"] = new(Foundation.Core.PlatformRegistryValueKind.String, Descriptor.DisplayName),
                ["DisplayVersion"] = new(Foundation.Core.PlatformRegistryValueKind.String, InstallerVersion),
                ["Publisher"] = new(Foundation.Core.PlatformRegistryValueKind.String, Descriptor.Publisher),
                ["InstallLocation"] = new(Foundation.Core.PlatformRegistryValueKind.String, installDir),
                ["DisplayIcon"] = new(Foundation.Core.PlatformRegistryValueKind.String, iconPath),
                ["UninstallString"] = new(Foundation.Core.PlatformRegistryValueKind.String, normalCommand),
                ["QuietUninstallString"] = new(Foundation.Core.PlatformRegistryValueKind.String, quietCommand),
                ["NoModify"] = new(Foundation.Core.PlatformRegistryValueKind.DWord, 1),
                ["NoRepair"] = new(Foundation.Core.PlatformRegistryValueKind.DWord, 1)
            });
        return @$"HKCU\{Descriptor.WindowsUninstallRegistrySubKey}";
    }

    /// <summary>
    /// Deletes the descriptor's whole uninstall subkey tree, under the same skip conditions as
    /// RegisterUninstallerMetadata.
    /// </summary>
    private void RemoveUninstallerMetadata(string recordedLocation)
    {
        if (_ctx.ShouldSuppressHostMutations || _ctx.Registry is Foundation.Core.NoOpPlatformRegistry || System.OperatingSystem.IsWindows() == false && !_ctx.IsSandboxActive)
            return;

        try
        {
            _ctx.Registry.DeleteSubKeyTree(Foundation.Core.PlatformRegistryHive.CurrentUser, Descriptor.WindowsUninstallRegistrySubKey, throwOnMissingSubKey: false);
        }
        catch
        {
            // Best-effort unregistration; an already-missing key must not mark uninstall as failed.
        }
    }

    /// <summary>
    /// Returns null without doing anything in dry-run mode. Otherwise it hands InstallerEngineCore
    /// the fixed list of user-state files and folders, plus the version being installed, and passes
    /// back the archive path or null. InstallAsync calls it only for upgrades, before extraction
    /// overwrites anything.
    /// </summary>
    public Task<string?> CreatePreUpgradeBackupAsync(string installDir, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (_ctx.DryRun) return Task.FromResult<string?>(null);
        _ctx.EnsureDefaultLogDirectory(installDir);
        // The backup holds settings.json, the manifest and the user-data folders.
        var filesToBackup = new[] { "settings.json", InstallManifestFileName };
        var dirsToBackup = new[] { "saves", "data", "registry", "saves_vault", "config_history" };
        return InstallerEngineCore.CreatePreUpgradeBackupAsync(
            installDir,
            InstallerVersion,
            filesToBackup,
            dirsToBackup,
            progress,
            _ctx.WriteLog,
            _ctx.DryRun,
            ct);
    }

    /// <summary>
    /// Returns false in dry-run mode or when the directory is missing, since nothing can be running
    /// from there. Otherwise the core helper matches processes by both the main process stem and
    /// the product name. Its result becomes WasRunningBeforeInstall in the install result.
    /// </summary>
    private bool StopRunningInstanceInDirectory(string installDir)
    {
        if (_ctx.DryRun || !Directory.Exists(installDir)) return false;
        return InstallerEngineCore.StopRunningInstancesInDirectory(
            installDir,
            new[] { Descriptor.MainProcessStem, Descriptor.ProductName },
            false);
    }

    /// <summary>
    /// Resolves and validates a candidate path strictly within the specified boundary directory.
    /// </summary>
    public static string EnsureWithinDirectory(string boundaryDir, string candidatePath)
    {
        return InstallerEngineCore.EnsureWithinDirectory(boundaryDir, candidatePath);
    }

    /// <summary>
    /// Non-throwing counterpart of EnsureWithinDirectory. RemoveApplicationShortcuts uses it to
    /// decide whether a shortcut path lies under the data or install folder.
    /// </summary>
    private static bool IsWithinDirectory(string boundaryDir, string candidatePath)
    {
        return InstallerEngineCore.IsWithinDirectory(boundaryDir, candidatePath);
    }

    /// <summary>
    /// Opens the payload archive: the external file when given, else the configured
    /// <see cref="InstallerAppDescriptor.EffectiveEmbeddedPayloadResource"/>,
    /// else any resource whose name ends with <c>payload.zip</c>.
    /// </summary>
    public Stream? OpenPayloadStream(string? externalPayloadPath)
    {
        // An explicit payload path wins outright. A missing file returns null instead of falling
        // back to the embedded resource, so a wrong --payload path fails rather than installing
        // the built-in archive.
        if (!string.IsNullOrWhiteSpace(externalPayloadPath))
        {
            var fullExt = Path.GetFullPath(externalPayloadPath);
            return File.Exists(fullExt) ? File.OpenRead(fullExt) : null;
        }

        var resourceName = Descriptor.EffectiveEmbeddedPayloadResource;
        var stream = _payloadAssembly.GetManifestResourceStream(resourceName);
        if (stream != null)
            return stream;

        // When the configured resource is absent, the first resource in enumeration order whose
        // name ends with payload.zip is used. With several such resources, the choice follows the
        // assembly's resource order.
        foreach (var name in _payloadAssembly.GetManifestResourceNames())
        {
            if (name.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase))
                return _payloadAssembly.GetManifestResourceStream(name);
        }

        return null;
    }

    /// <summary>Resolves the installed GUI executable path (flat zip layout or app/ wrapper).</summary>
    public string ResolveInstalledExecutablePath(string installDir)
    {
        // Probing order is the flat file, then the descriptor's canonical relative path, then the
        // app subfolder. When none exists the flat path is returned anyway, so callers must check
        // existence, as CreateApplicationShortcuts does.
        var flatPath = Path.Combine(installDir, Descriptor.MainExecutableFileName);
        if (File.Exists(flatPath))
            return flatPath;

        var canonical = Path.Combine(installDir, Descriptor.EffectiveMainExecutableRelativePath);
        if (File.Exists(canonical))
            return canonical;

        var appFallback = Path.Combine(installDir, "app", Descriptor.MainExecutableFileName);
        return File.Exists(appFallback) ? appFallback : flatPath;
    }

    /// <summary>
    /// Builds the cmd.exe command that repeatedly tries to delete the uninstaller binary and then removes the
    /// empty <c>app</c> folder and <paramref name="installDir"/>.
    /// </summary>
    public static string BuildSelfDeleteTrampolineCommand(string uninstallerPath, string installDir, int maxAttempts = 15)
    {
        // Clamping keeps the loop between 1 and 60 tries, so 0 becomes 1 and 100 becomes 60. With
        // the default 15 and about one second of ping delay per try, the uninstaller has roughly
        // 15 seconds to exit.
        var attempts = System.Math.Clamp(maxAttempts, 1, 60);
        var appDir = Path.Combine(installDir, "app");
        // Full paths are used because the command runs in a separate cmd.exe process. Each path is
        // wrapped in double quotes inside the command.
        var quotedUninst = Path.GetFullPath(uninstallerPath);
        var quotedApp = Path.GetFullPath(appDir);
        var quotedInstall = Path.GetFullPath(installDir);

        // %i has a single percent sign because the text runs on the cmd.exe command line, not from
        // a batch file. rmdir without /s removes a folder only when it is empty, so leftover user
        // data keeps the install folder in place. 2>nul hides the expected failures while the
        // uninstaller is still running.
        return $"for /L %i in (1,1,{attempts}) do @if exist \"{quotedUninst}\" (ping 127.0.0.1 -n 2 >nul & del /f /q \"{quotedUninst}\" 2>nul) & rmdir \"{quotedApp}\" 2>nul & rmdir \"{quotedInstall}\" 2>nul";
    }

    /// <summary>
    /// Starts a hidden cmd.exe that outlives this process and removes the uninstaller file after it
    /// exits, because Windows does not let a running executable delete its own file. A failure to
    /// start is ignored, which leaves the file behind.
    /// </summary>
    private static void ScheduleDeferredSelfDelete(string uninstallerPath, string installDir)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            };
            // "/c" makes cmd.exe exit once the loop finishes. The command is passed verbatim,
            // because cmd.exe does not understand the backslash-escaped quotes of ArgumentList.
            psi.Arguments = "/c " + BuildSelfDeleteTrampolineCommand(uninstallerPath, installDir);
            System.Diagnostics.Process.Start(psi);
        }
        catch
        {
            // Trampoline is best-effort.
        }
    }

    public InstallerAppDescriptor Descriptor { get; }
    public InstallerRuntimeContext Context => _ctx;
    internal Assembly PayloadAssembly => _payloadAssembly;
    public string InstallerVersion => Descriptor.Version;
    public string UninstallerExeName => Descriptor.UninstallerExeName;

    /// <summary>
    /// Payload resources come from the given assembly, else the entry assembly, else this library's
    /// own assembly. Passing an assembly therefore lets a different assembly's resources serve as
    /// the payload.
    /// </summary>
    public InstallerEngine(
        InstallerAppDescriptor descriptor,
        InstallerRuntimeContext ctx,
        Assembly? payloadAssembly = null)
    {
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _payloadAssembly = payloadAssembly ?? Assembly.GetEntryAssembly() ?? typeof(InstallerEngine).Assembly;
    }

    /// <summary>
    /// Checks against this descriptor's executable and product name, so a folder whose manifest
    /// names another product reports no artifacts.
    /// </summary>
    public bool HasExistingInstallationArtifacts(string candidateDir)
    {
        return HasExistingInstallationArtifacts(candidateDir, Descriptor.MainExecutableFileName, Descriptor.ProductName);
    }

    public static bool HasExistingInstallationArtifacts(string candidateDir, string exeFileName)
    {
        return HasExistingInstallationArtifacts(candidateDir, exeFileName, null);
    }

    /// <summary>
    /// Returns true when the directory holds the executable, settings or a manifest in either the
    /// flat or the app layout. If a manifest has a product name and an expected name is given, a
    /// mismatch returns false before any file is probed. Blank input, a missing directory or any
    /// I/O error also gives false.
    /// </summary>
    public static bool HasExistingInstallationArtifacts(string candidateDir, string exeFileName, string? expectedProductName)
    {
        if (string.IsNullOrWhiteSpace(candidateDir)) return false;
        try
        {
            var dir = candidateDir.Trim();
            if (!Directory.Exists(dir)) return false;

            var manifest = TryReadInstallManifest(dir, out _);
            if (manifest is not null && !string.IsNullOrWhiteSpace(manifest.ProductName) && !string.IsNullOrWhiteSpace(expectedProductName))
            {
                if (!IsOwnInstallManifest(manifest, expectedProductName))
                    return false;
            }

            return File.Exists(Path.Combine(dir, exeFileName))
                   || File.Exists(Path.Combine(dir, "app", exeFileName))
                   || File.Exists(Path.Combine(dir, "settings.json"))
                   || File.Exists(Path.Combine(dir, "data", "settings.json"))
                   || File.Exists(Path.Combine(dir, InstallManifestFileName))
                   || File.Exists(Path.Combine(dir, "app", InstallManifestFileName));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The first non-empty source wins, in this order: config override; the isolated stage-1 data
    /// folder plus installed-app; the &lt;EnvPrefix&gt;_INSTALL_DIR environment variable; the
    /// recorded InstallLocation; the shared history base plus umbrella; the descriptor's canonical
    /// default. With EnvPrefix "FOO" the variable read is FOO_INSTALL_DIR. Both registry sources
    /// are skipped when host mutations are suppressed.
    /// </summary>
    public string ResolveDefaultInstallDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_ctx.ConfigOverride?.InstallDirectory))
            return Path.GetFullPath(_ctx.ConfigOverride.InstallDirectory);

        if (_ctx.IsStage1Isolated && !string.IsNullOrWhiteSpace(_ctx.DataDirectory))
            return Path.GetFullPath(Path.Combine(_ctx.DataDirectory, "installed-app"));

        var envDir = Environment.GetEnvironmentVariable(Descriptor.EnvPrefix + "_INSTALL_DIR");
        if (!string.IsNullOrWhiteSpace(envDir))
            return Path.GetFullPath(envDir.Trim());

        if (!_ctx.ShouldSuppressHostMutations)
        {
            try
            {
                // The recorded location is used only when it still exists and, under an active
                // sandbox, lies inside it. Otherwise resolution falls through to the history
                // lookup.
                var recorded = _ctx.Registry.GetValue(
                    Foundation.Core.PlatformRegistryHive.CurrentUser,
                    Descriptor.WindowsUninstallRegistrySubKey,
                    "InstallLocation")?.AsString();
                if (!string.IsNullOrWhiteSpace(recorded))
                {
                    var recordedPath = Path.GetFullPath(recorded.Trim());
                    if (!_ctx.IsSandboxActive || Foundation.Core.SandboxEnvironmentSeam.IsPathWithinSandbox(recordedPath, _ctx.Sandbox))
                    {
                        if (Directory.Exists(recordedPath))
                            return recordedPath;
                    }
                }

                if (TryResolveSuggestedInstallDirFromHistory(
                    _ctx.Registry,
                    Descriptor.GetEffectiveUmbrellaSubpath(),
                    _ctx.EffectiveSandbox,
                    out var historicSuggested))
                {
                    return historicSuggested;
                }
            }
            catch (Exception)
            {
                // Fall through to the canonical Windows default.
            }
        }

        return Path.GetFullPath(Descriptor.ResolveCanonicalDefaultInstallDir(_ctx.EffectiveSandbox));
    }

    /// <summary>
    /// Resolves the historic suggested installation directory by reading the shared
    /// <c>Software\IxriDor</c> registry subkey, validating the stored base-directory,
    /// and combining it with <paramref name="umbrellaSubpath"/>.
    /// Returns <c>false</c> when no safe, non-poisoned base-directory is available.
    /// </summary>
    public static bool TryResolveSuggestedInstallDirFromHistory(
        Foundation.Core.IPlatformRegistry registry,
        string umbrellaSubpath,
        Foundation.Core.SandboxResolution sandbox,
        out string suggestedInstallDir)
    {
        suggestedInstallDir = string.Empty;
        ArgumentNullException.ThrowIfNull(registry);

        // A blank umbrella gives no suggestion, since the result would then be just the bare base
        // directory.
        if (string.IsNullOrWhiteSpace(umbrellaSubpath))
            return false;

        var rawBase = registry.GetValue(
            Foundation.Core.PlatformRegistryHive.CurrentUser,
            SharedIxriDorRegistrySubKey,
            LastInstallBaseDirValueName)?.AsString();

        // The raw value is sanitized before validation. A stored "D:\Apps\IxriDor\X" is cut to
        // "D:\Apps" and is then still usable.
        var sanitized = SanitizeLastInstallBaseDir(rawBase, umbrellaSubpath);
        // Validation refuses relative, root, temp, reparse-point and poisoned paths. A relative
        // stored value fails here, because sanitizing returns such values unchanged.
        if (!TryValidateLastInstallBaseDir(sanitized, sandbox, out var validBase))
            return false;

        // Guard against poisoned values stored by earlier versions.
        if (IsPoisonedInstallBaseDirectory(validBase, umbrellaSubpath))
            return false;

        // Example: base "D:\Apps" with umbrella "\Suite\Tool\" trims the umbrella to "Suite\Tool"
        // and gives "D:\Apps\Suite\Tool".
        var normalizedUmbrella = umbrellaSubpath.Trim()
            .Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        suggestedInstallDir = Path.GetFullPath(Path.Combine(validBase, normalizedUmbrella));
        return true;
    }

    /// <summary>
    /// Persists a sanitized historical base-directory to the shared
    /// <c>Software\IxriDor</c> registry subkey. Extracts the installation base from
    /// the full <paramref name="installDir"/> (stripping the umbrella subpath and any version leaf)
    /// before writing, so the value is safe to reuse in future installer invocations.
    /// </summary>
    public static bool TrySaveLastInstallBaseDir(
        Foundation.Core.IPlatformRegistry registry,
        string installDir,
        string umbrellaSubpath,
        Foundation.Core.SandboxResolution sandbox,
        bool suppressHostMutations)
    {
        // Every refusal returns false instead of throwing, so InstallAsync can call this after a
        // successful install and ignore the result.
        if (suppressHostMutations)
            return false;
        if (registry is Foundation.Core.NoOpPlatformRegistry)
            return false;
        if (string.IsNullOrWhiteSpace(installDir))
            return false;

        // Example: installDir "D:\Apps\Suite\Tool" with umbrella "Suite\Tool" extracts "D:\Apps",
        // and that is the value written.
        var extracted = ExtractInstallBaseDirectory(installDir, umbrellaSubpath);
        if (!TryValidateLastInstallBaseDir(extracted, sandbox, out var validBase))
            return false;

        // Do not persist a value that is also still poisoned by the umbrella subpath.
        if (IsPoisonedInstallBaseDirectory(validBase, umbrellaSubpath))
            return false;

        // Registry write failures are swallowed and reported as false, so a failed history write
        // never fails an install.
        try
        {
            registry.SetValue(
                Foundation.Core.PlatformRegistryHive.CurrentUser,
                SharedIxriDorRegistrySubKey,
                LastInstallBaseDirValueName,
                validBase,
                Foundation.Core.PlatformRegistryValueKind.String);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Strips poisoned segments (<c>IxriDor</c>, umbrella, <c>reEngine\engines|games</c>)
    /// from a raw registry value or user-supplied path. Idempotent.
    /// <para>
    /// Unlike <see cref="ExtractInstallBaseDirectory(string, string)"/>, this method does not
    /// require a version leaf to be present and does not fall back to the parent of the final
    /// segment when no poison is found — it is a pure sanitizer, not a semantic path resolver.
    /// </para>
    /// </summary>
    internal static string SanitizeLastInstallBaseDir(string? rawBase, string umbrellaSubpath)
    {
        // Blank input sanitizes to an empty string, which TryValidateLastInstallBaseDir then
        // rejects.
        if (string.IsNullOrWhiteSpace(rawBase)) return string.Empty;

        var trimmed = rawBase.Trim();
        // Relative values come back trimmed but otherwise unchanged; normalizing them would make
        // them absolute against the current directory.
        if (!Path.IsPathFullyQualified(trimmed))
            return trimmed;

        string full;
        try
        {
            // A path that GetFullPath cannot parse is returned as typed, and validation rejects it
            // later.
            full = TrimNonRootDirectorySeparator(Path.GetFullPath(trimmed));
        }
        catch (Exception)
        {
            return trimmed;
        }

        var (root, pathSegs) = SplitRootAndSegments(full);
        var umbSegs = SplitUmbrellaSegments(umbrellaSubpath);

        // includeEngines is false here, so a bare engines segment survives sanitizing. The poison
        // check in validation then refuses the whole value instead of cutting it.
        var poisonIdx = FindPoisonBoundaryIndex(pathSegs, umbSegs, includeEngines: false);
        if (poisonIdx >= 0)
            return CombineRootAndSegments(root, pathSegs.AsSpan(0, poisonIdx));

        // No poison found — return the normalized full path (not the parent).
        return full;
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="candidateBase"/> is empty, has no segments below its root, or
    /// still contains poisoned segments that indicate the path was derived from (or mixed with) the OLD publisher root
    /// (<c>IxriDor</c>) or an engine/bridge layout boundary (<c>engines</c>, <c>reEngine\engines</c>).
    /// Valid upgraded targets must return <c>false</c> here.
    /// </summary>
    internal static bool IsPoisonedInstallBaseDirectory(string candidateBase, string? umbrellaSubpath)
    {
        // Empty strings and bare roots count as poisoned, so a base can never be just a drive.
        // Example: "C:\Apps\engines" is poisoned here even though sanitizing keeps it.
        if (string.IsNullOrWhiteSpace(candidateBase)) return true;

        var (_, segs) = SplitRootAndSegments(candidateBase);
        if (segs.Length == 0) return true;

        var umbSegs = SplitUmbrellaSegments(umbrellaSubpath);
        return FindPoisonBoundaryIndex(segs, umbSegs, includeEngines: true) >= 0;
    }

    /// <summary>
    /// Strips the <paramref name="umbrellaSubpath"/>, a version leaf, and poisoned
    /// <c>IxriDor</c>/<c>reEngine</c> segments to produce a clean base installation
    /// directory suitable for cross-installer reuse.
    /// </summary>
    public static string ExtractInstallBaseDirectory(string installDir, string umbrellaSubpath)
    {
        // GetFullPath resolves relative input against the current directory. Dropping the trailing
        // separator lets Path.GetFileName see the last real segment.
        var fullPath = TrimNonRootDirectorySeparator(Path.GetFullPath(installDir.Trim()));
        var (root, pathSegs) = SplitRootAndSegments(fullPath);
        var umbSegs = SplitUmbrellaSegments(umbrellaSubpath);

        // 1) Hard poison constraints: truncate at publisher/engines boundaries
        var poisonIdx = FindPoisonBoundaryIndex(pathSegs, umbSegs, includeEngines: false);
        if (poisonIdx >= 0)
        {
            var before = CombineRootAndSegments(root, pathSegs.AsSpan(0, poisonIdx));
            // An empty result signals failure. It happens when the cut leaves a bare root or a
            // path that is still poisoned, for example "C:\IxriDor\X" → "C:\" → empty.
            return IsPoisonedInstallBaseDirectory(before, umbrellaSubpath) ? string.Empty : before;
        }

        // 2) Virtual version leaf may be stripped, but only when the caller actually
        //    supplied an umbrella subdir. Without it we must not drop a real folder name.
        var current = fullPath;
        // The last folder is dropped only when IsVersionLeafSegment accepts it and does not accept
        // the umbrella's own last segment. An umbrella that ends in a version therefore keeps that
        // folder for the umbrella match below.
        if (umbSegs.Length > 0
            && !InstallerAppDescriptor.IsVersionLeafSegment(umbSegs[^1])
            && InstallerAppDescriptor.IsVersionLeafSegment(Path.GetFileName(current)))
        {
            var parent = Path.GetDirectoryName(current);
            if (!string.IsNullOrEmpty(parent))
                current = TrimNonRootDirectorySeparator(parent);
        }

        // 3) Strip trailing umbrella segments from the right
        for (var i = umbSegs.Length - 1; i >= 0; i--)
        {
            // Matching walks the umbrella from its last segment backwards and stops at the first
            // mismatch or at the root. Example: "D:\X\Tool" with umbrella "Suite\Tool" strips
            // "Tool" to give "D:\X", then stops because "X" is not "Suite".
            if (!string.Equals(Path.GetFileName(current), umbSegs[i], StringComparison.OrdinalIgnoreCase))
                break;
            var parent = Path.GetDirectoryName(current);
            if (string.IsNullOrEmpty(parent)) break;
            current = TrimNonRootDirectorySeparator(parent);
        }

        // 4) If the selection has no truncation point, fallback to the parent path of the last path element
        var extracted = string.Equals(current, fullPath, StringComparison.OrdinalIgnoreCase)
            ? (Path.GetDirectoryName(fullPath) is { Length: > 0 } fallback ? TrimNonRootDirectorySeparator(fallback) : string.Empty)
            : current;

        // When nothing was stripped, the parent is taken as the base. Example: "D:\Tools\MyApp"
        // with umbrella "Suite\Tool", where MyApp is not a version leaf, yields "D:\Tools".
        // "D:\MyApp" falls back to "D:\", which this check empties. "D:\engines\X" gets no cut
        // above because engines is ignored there; it falls back to "D:\engines" and is emptied
        // here, since this check includes engines.
        return IsPoisonedInstallBaseDirectory(extracted, umbrellaSubpath) ? string.Empty : extracted;
    }

    // -------------------------------------------------------------------------
    // Internal path-poison helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Scans <paramref name="pathSegs"/> for the first poison boundary segment.
    /// Returns its zero-based index, or <c>-1</c> when no poison is found.
    /// <list type="bullet">
    ///   <item><c>IxriDor</c> — never valid as a base directory.</item>
    ///   <item><paramref name="umbSegs"/>[0] — the run-time umbrella subdirectory name.</item>
    ///   <item><c>engines</c> — checked only when <paramref name="includeEngines"/> is <c>true</c>.</item>
    ///   <item><c>reEngine</c> — followed by <c>engines</c> or <c>games</c>; also accepted solo
    ///     when <paramref name="umbSegs"/> itself contains <c>reEngine</c>.</item>
    /// </list>
    /// </summary>
    private static int FindPoisonBoundaryIndex(string[] pathSegs, string[] umbSegs, bool includeEngines)
    {
        // Runs two passes. The first returns the earliest fixed publisher segment, first umbrella
        // segment or, optionally, engines segment; only when none exists does the second pass look
        // for reEngine. A reEngine earlier in the path therefore loses to a later first-pass hit.
        // Example with umbrella "Suite\Tool": ["A","reEngine","games","Suite"] returns 3, not 1.
        var firstUmb = umbSegs.Length > 0 ? umbSegs[0] : null;

        for (var i = 0; i < pathSegs.Length; i++)
        {
            var seg = pathSegs[i];
            if (string.Equals(seg, "IxriDor", StringComparison.OrdinalIgnoreCase)
                || (firstUmb is not null && string.Equals(seg, firstUmb, StringComparison.OrdinalIgnoreCase))
                || (includeEngines && string.Equals(seg, "engines", StringComparison.OrdinalIgnoreCase)))
            {
                return i;
            }
        }

        // reEngine on its own counts only when the umbrella itself contains it; otherwise it must
        // be followed by engines or games. With an umbrella lacking reEngine,
        // ["A","reEngine","games"] gives 1, while ["A","reEngine","mods"] and ["A","reEngine"]
        // give -1.
        var umbContainsReEngine = Array.Exists(umbSegs,
            s => string.Equals(s, "reEngine", StringComparison.OrdinalIgnoreCase));

        for (var i = 0; i < pathSegs.Length; i++)
        {
            if (!string.Equals(pathSegs[i], "reEngine", StringComparison.OrdinalIgnoreCase))
                continue;
            // The end-of-array test comes first, so pathSegs[i + 1] below is read only when a next
            // segment exists. When the umbrella contains reEngine, both tests are skipped and the
            // index returns at once.
            if (!umbContainsReEngine
                && i + 1 >= pathSegs.Length)
                continue;
            if (!umbContainsReEngine
                && !string.Equals(pathSegs[i + 1], "engines", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(pathSegs[i + 1], "games", StringComparison.OrdinalIgnoreCase))
                continue;
            return i;
        }

        return -1;
    }

    /// <summary>
    /// Surrounding separators and empty parts are dropped and both slash kinds split, so
    /// "/Suite//Tool/" and "Suite\Tool" both give ["Suite","Tool"]. Blank input gives an empty
    /// array, which turns off umbrella-based poisoning.
    /// </summary>
    private static string[] SplitUmbrellaSegments(string? umbrellaSubpath)
    {
        if (string.IsNullOrWhiteSpace(umbrellaSubpath)) return [];
        return umbrellaSubpath.Trim()
            .Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Re-normalizes the input, removes the root prefix and splits the rest. Example:
    /// "D:\Apps\Tool\" gives ("D:\", ["Apps","Tool"]), and "D:\" gives ("D:\", []), which callers
    /// treat as a bare root.
    /// </summary>
    private static (string Root, string[] Segs) SplitRootAndSegments(string fullPath)
    {
        var trimmed = TrimNonRootDirectorySeparator(Path.GetFullPath(fullPath.Trim()));
        var root = Path.GetPathRoot(trimmed) ?? string.Empty;
        string remainder;
        if (!string.IsNullOrEmpty(root) && trimmed.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            remainder = trimmed[root.Length..];
        else
            remainder = trimmed;
        return (root, remainder.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// An empty span returns the root alone; for example, cutting "C:\Suite\Tool" at index 0 gives
    /// "C:\".
    /// </summary>
    private static string CombineRootAndSegments(string root, ReadOnlySpan<string> segments)
    {
        var result = root;
        for (var i = 0; i < segments.Length; i++)
            result = Path.Combine(result, segments[i]);
        return TrimNonRootDirectorySeparator(result);
    }

    /// <summary>
    /// Removes trailing separators except from a root, so "D:\Apps\" becomes "D:\Apps" while "D:\"
    /// stays "D:\". This keeps equality comparisons and Path.GetFileName consistent.
    /// </summary>
    private static string TrimNonRootDirectorySeparator(string path)
    {
        var root = Path.GetPathRoot(path);
        return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            ? path
            : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Returns <c>true</c> only when <paramref name="rawBase"/> is a fully-qualified path that is
    /// not a drive root, not inside the temp directory, not poisoned and free of reparse points.
    /// Sets <paramref name="validBase"/> to the normalized absolute form on success.
    /// </summary>
    public static bool TryValidateLastInstallBaseDir(
        string? rawBase,
        Foundation.Core.SandboxResolution sandbox,
        out string validBase)
    {
        validBase = string.Empty;

        if (string.IsNullOrWhiteSpace(rawBase) || !Path.IsPathFullyQualified(rawBase.Trim()))
            return false;

        string fullPath;
        try
        {
            fullPath = TrimNonRootDirectorySeparator(Path.GetFullPath(rawBase.Trim()));
        }
        catch (Exception)
        {
            return false;
        }

        // Refuse the filesystem root (e.g. C:\ or /).
        var root = Path.GetPathRoot(fullPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrEmpty(root) || string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
            return false;

        // Refuse the temp directory and any path beneath it.
        if (sandbox.IsSandboxActive)
        {
            // Under a sandbox the base must lie inside it, must not be one of its root folders,
            // and must not sit under the sandbox's own LocalApplicationData Temp folder. This
            // mirrors the temp refusal used outside a sandbox.
            if (!Foundation.Core.SandboxEnvironmentSeam.IsPathWithinSandbox(fullPath, sandbox) || IsSandboxRootPath(fullPath, sandbox))
                return false;
            var sandboxTemp = Path.Combine(Foundation.Core.KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, sandbox), "Temp");
            if (IsSameOrChildPath(fullPath, sandboxTemp))
                return false;
        }
        else if (IsSameOrChildPath(fullPath, Path.GetTempPath()))
        {
            return false;
        }

        // Refuse path-poisoned values (IxriDor roots, engines boundaries).
        if (IsPoisonedInstallBaseDirectory(fullPath, null))
            return false;

        // This is the only check here that reads the file system; it walks upward from the path.
        if (HasReparsePointInExistingHierarchy(fullPath, sandbox))
            return false;

        // On success validBase holds the trimmed absolute form; for example, " D:\Apps\ " becomes
        // "D:\Apps".
        validBase = fullPath;
        return true;
    }

    /// <summary>
    /// Compares the path with the sandbox root and its three drive roots, each normalized first.
    /// Blank entries are skipped, so a sandbox without a removable drive root just checks fewer
    /// paths.
    /// </summary>
    private static bool IsSandboxRootPath(string fullPath, Foundation.Core.SandboxResolution sandbox)
    {
        foreach (var sandboxRoot in new[]
                 {
                     sandbox.SandboxRoot,
                     sandbox.SystemDriveRoot,
                     sandbox.StorageDriveRoot,
                     sandbox.RemovableDriveRoot
                 })
        {
            if (string.IsNullOrWhiteSpace(sandboxRoot))
                continue;

            var normalizedRoot = TrimNonRootDirectorySeparator(Path.GetFullPath(sandboxRoot));
            if (string.Equals(fullPath, normalizedRoot, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Walks upward from the path, testing each existing folder for the ReparsePoint attribute. The
    /// walk stops at the drive root or, under a sandbox, after testing the sandbox root. Example:
    /// for "D:\Apps\New\Tool" where only D:\Apps exists, Tool and New are skipped, D:\Apps is
    /// inspected, and the walk ends at "D:".
    /// </summary>
    private static bool HasReparsePointInExistingHierarchy(string fullPath, Foundation.Core.SandboxResolution sandbox)
    {
        var driveRoot = Path.GetPathRoot(fullPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var containmentRoot = sandbox.IsSandboxActive && !string.IsNullOrWhiteSpace(sandbox.SandboxRoot)
            ? Path.GetFullPath(sandbox.SandboxRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : driveRoot;
        var current = fullPath;

        // Refuse reparse-point redirection only for existing path segments. Missing
        // segments are safe and allow a fresh installation directory to be created.
        while (!string.IsNullOrEmpty(current))
        {
            // Trimming makes the string comparable with driveRoot and containmentRoot, which are
            // trimmed too, so "D:\" compares equal to "D:".
            var normalizedCurrent = current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(normalizedCurrent, driveRoot, StringComparison.OrdinalIgnoreCase))
                break;

            if (Directory.Exists(normalizedCurrent))
            {
                try
                {
                    if ((File.GetAttributes(normalizedCurrent) & FileAttributes.ReparsePoint) != 0)
                        return true;
                }
                catch (Exception)
                {
                    // Fail closed for non-inspectable existing paths.
                    return true;
                }
            }

            // The containment check runs after inspection, so the sandbox root itself is tested
            // for a reparse point before the walk stops.
            if (containmentRoot != null
                && string.Equals(normalizedCurrent, containmentRoot, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            current = Path.GetDirectoryName(current);
        }

        return false;
    }

    /// <summary>
    /// Appending a separator to the parent keeps siblings out: with parent "C:\Temp", "C:\Temp\x"
    /// matches but "C:\TempData" does not. Only the parent goes through GetFullPath here, so the
    /// candidate must already be normalized.
    /// </summary>
    private static bool IsSameOrChildPath(string candidate, string? parent)
    {
        if (string.IsNullOrWhiteSpace(parent)) return false;
        var normalizedParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(candidate, normalizedParent, StringComparison.OrdinalIgnoreCase)
               || candidate.StartsWith(normalizedParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An explicit directory wins over default resolution. A drive root is refused with
    /// ArgumentException. When live host mutations are suppressed, canonical production or system
    /// paths raise a containment violation, and under a sandbox the path is replaced by whatever
    /// the sandbox assertion returns. InstallAsync and UninstallAsync both pass their target
    /// through here before touching it.
    /// </summary>
    public string ValidateAndNormalizeInstallDirectory(string? explicitInstallDir)
    {
        var installDir = Path.GetFullPath(
            !string.IsNullOrWhiteSpace(explicitInstallDir) ? explicitInstallDir.Trim() : ResolveDefaultInstallDirectory());

        var root = Path.GetPathRoot(installDir);
        if (string.IsNullOrWhiteSpace(root)
            || string.Equals(installDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Refusing to install directly into a filesystem drive root.", nameof(explicitInstallDir));
        }

        if (_ctx.ShouldSuppressLiveHostMutations && FileLockRetryHelper.IsCanonicalProductionOrSystemPath(installDir, _ctx.EffectiveSandbox))
        {
            Foundation.Core.SandboxEnvironmentSeam.ThrowContainmentViolation(
                $"Fail-closed isolation violation: refusing to target canonical production or system directory '{installDir}'.");
        }

        if (_ctx.IsSandboxActive)
            installDir = Foundation.Core.SandboxEnvironmentSeam.AssertSandboxPathIfActive(installDir, _ctx.Sandbox);

        _ctx.EnsureDefaultLogDirectory(installDir);
        return installDir;
    }

    /// <summary>
    /// Convenience overload without profile or secondary directories; it forwards to the
    /// options-based InstallAsync.
    /// </summary>
    public async Task<InstallerOperationResult> InstallAsync(
        string? explicitInstallDir = null,
        bool createShortcuts = true,
        bool registerAutoStart = false,
        string? externalPayloadPath = null,
        CancellationToken ct = default,
        IProgress<string>? progress = null)
    {
        return await InstallAsync(new InstallerInstallOptions(
            ExplicitInstallDir: explicitInstallDir,
            CreateShortcuts: createShortcuts,
            RegisterAutoStart: registerAutoStart,
            ExternalPayloadPath: externalPayloadPath), ct, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Overload that also carries the profile, one secondary directory with its CLI flag name, and
    /// legacy migration; it forwards to the options-based InstallAsync.
    /// </summary>
    public async Task<InstallerOperationResult> InstallAsync(
        string? explicitInstallDir,
        bool createShortcuts,
        bool registerAutoStart,
        string? externalPayloadPath,
        string? installProfile,
        string? secondaryInstallDir = null,
        string? secondaryFlagName = null,
        bool migrateLegacy = false,
        CancellationToken ct = default,
        IProgress<string>? progress = null)
    {
        return await InstallAsync(new InstallerInstallOptions(
            ExplicitInstallDir: explicitInstallDir,
            CreateShortcuts: createShortcuts,
            RegisterAutoStart: registerAutoStart,
            ExternalPayloadPath: externalPayloadPath,
            InstallProfile: installProfile,
            SecondaryInstallDir: secondaryInstallDir,
            SecondaryFlagName: secondaryFlagName,
            MigrateLegacy: migrateLegacy), ct, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Payload verification finishes before any running instance is stopped and before the install
    /// folder is created, and dry-run mode returns right after it. The batch is disposed when the
    /// method ends, so a download staging folder lasts until extraction is done. The manifest is
    /// written last; if an earlier step throws, the folder keeps the previous install's manifest.
    /// </summary>
    public async Task<InstallerOperationResult> InstallAsync(
        InstallerInstallOptions options,
        CancellationToken ct = default,
        IProgress<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        var installDir = ValidateAndNormalizeInstallDirectory(options.ExplicitInstallDir);
        _ctx.EnsureDefaultLogDirectory(installDir);

        var ownership = CheckDirectoryOwnership(installDir);
        // A manifest naming another product stops the install before any payload work. The error
        // message suggests a product-named subfolder instead.
        if (ownership.Status == InstallDirectoryOwnership.OwnedByForeignProduct)
        {
            var errorMsg = BuildForeignOwnershipErrorMessage(installDir, ownership.ExistingProductName!, isUninstall: false);
            _ctx.WriteLog("ERROR", errorMsg);
            return new InstallerOperationResult(
                Success: false,
                InstallDirectory: installDir,
                PayloadSha256: string.Empty,
                FileCount: 0,
                Message: errorMsg);
        }

        // The config override beats the call arguments for shortcuts and autostart. For the
        // profile it is the reverse: the argument wins over the config, and the config wins over
        // the descriptor default.
        var effectiveShortcuts = _ctx.ConfigOverride?.CreateShortcuts ?? options.CreateShortcuts;
        var effectiveAutoStart = _ctx.ConfigOverride?.AutoStart ?? options.RegisterAutoStart;
        // A Startup shortcut needs both the descriptor's permission and a request. A request
        // without permission only logs the warning below.
        var effectiveAllowAutoStart = Descriptor.AllowAutoStart && effectiveAutoStart;
        var effectiveProfile = NormalizeOptionalProfile(options.InstallProfile)
            ?? NormalizeOptionalProfile(_ctx.ConfigOverride?.InstallProfile)
            ?? Descriptor.DefaultProfile;
        // Config secondary directories are normalized even when an explicit one then replaces
        // them, so an out-of-bounds config value throws either way.
        var (reEngineDir, suiteDir) = ResolveSecondaryDirectories(options.SecondaryInstallDir, options.SecondaryFlagName);
        // Legacy migration is on when either the options or the config ask for it.
        var migrateLegacy = options.MigrateLegacy || _ctx.ConfigOverride?.MigrateLegacy == true;

        if (effectiveAutoStart && !Descriptor.AllowAutoStart)
        {
            _ctx.WriteLog("WARN", $"AutoStart requested for {Descriptor.ProductName}, but AllowAutoStart is false; skipping Startup shortcut.");
        }

        // The wording only reflects where the payload will come from; the same resolution call
        // follows in both cases.
        progress?.Report(Descriptor.IsOnlineSetup && string.IsNullOrWhiteSpace(options.OfflineBundlePath) && string.IsNullOrWhiteSpace(options.ExternalPayloadPath) 
            ? "Resolving & downloading verified Online Setup payload..." 
            : "Verifying payload SHA-256 & archive integrity...");
            
        await using var batch = await ResolvePayloadBatchAsync(
            options.ExternalPayloadPath,
            options.OfflineBundlePath,
            effectiveProfile,
            progress,
            ct).ConfigureAwait(false);

        // On failure, the batch message, including any remedy text from online setup, goes
        // straight into the result.
        if (!batch.Valid)
        {
            return new InstallerOperationResult(
                Success: false,
                InstallDirectory: installDir,
                PayloadSha256: string.Empty,
                FileCount: 0,
                Message: batch.Message);
        }

        if (_ctx.DryRun)
        {
            var dryMessage = $"[DRY-RUN] Verified payload ({batch.TotalEntries:N0} files, SHA-256: {batch.CombinedSha256}); would install {Descriptor.DisplayName} v{InstallerVersion} (profile: {effectiveProfile}) into '{installDir}'.";
            return new InstallerOperationResult(Success: true, InstallDirectory: installDir, PayloadSha256: batch.CombinedSha256, FileCount: 0, Message: dryMessage);
        }

        progress?.Report($"Checking for running {Descriptor.DisplayName} instances...");
        // Instances are stopped before the folder is created and files are overwritten. Whether
        // one was running is returned as WasRunningBeforeInstall.
        var wasRunning = StopRunningInstanceInDirectory(installDir);
        Directory.CreateDirectory(installDir);

        // Only a manifest of this product feeds stale-file pruning. Unowned leftovers still count
        // as an upgrade for the backup, but nothing is pruned from them.
        var previousManifest = ownership.Status == InstallDirectoryOwnership.OwnedBySelf
            ? ownership.Manifest
            : null;

        // Example: a folder with the executable but no manifest counts as an upgrade and is backed
        // up, while an empty folder is a fresh install. Leftovers with a manifest that names no
        // product are not treated as an upgrade.
        var isUpgrade = ownership.Status == InstallDirectoryOwnership.OwnedBySelf
                        || (ownership.Manifest is null && HasExistingInstallationArtifacts(installDir));

        if (isUpgrade)
            progress?.Report(@"Creating pre-upgrade state backup in backups\...");

        var backupZipPath = isUpgrade
            ? await CreatePreUpgradeBackupAsync(installDir, progress, ct).ConfigureAwait(false)
            : null;

        // Extraction fills both collections and both end up in the manifest. The first holds files
        // as forward-slash relative paths; the second holds top-level folder names that uninstall
        // later removes whole.
        var installedRelFiles = new List<string>();
        var installedTopDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await ExtractPayloadBatchAsync(batch, options.ExternalPayloadPath, installDir, installedRelFiles, installedTopDirs, progress, ct).ConfigureAwait(false);

        // These runtime folders are created after extraction because the archive's own entries
        // under them are skipped.
        Directory.CreateDirectory(EnsureWithinDirectory(installDir, Path.Combine(installDir, "data")));
        Directory.CreateDirectory(EnsureWithinDirectory(installDir, Path.Combine(installDir, "logs")));
        Directory.CreateDirectory(EnsureWithinDirectory(installDir, Path.Combine(installDir, "backups")));

        // The app layout is detected either from this payload or from a folder already on disk, so
        // an older app-subfolder install keeps its layout.
        var hasAppSubdir = installedTopDirs.Contains("app")
                           || Directory.Exists(Path.Combine(installDir, "app"));

        // Deletes files that the previous own manifest listed but this payload no longer contains,
        // except under protected names; failures are ignored. Example: old list
        // ["app/old.dll","app/main.dll"] and new list ["app/main.dll"] delete only app/old.dll.
        if (IsOwnInstallManifest(previousManifest, Descriptor.ProductName))
        {
            var oldRelFiles = previousManifest?.InstalledRelativeFiles;
            if (oldRelFiles is { Count: > 0 })
            {
                var newRelFilesSet = new HashSet<string>(installedRelFiles, StringComparer.OrdinalIgnoreCase);
                foreach (var oldRel in oldRelFiles)
                {
                    if (string.IsNullOrWhiteSpace(oldRel)) continue;
                    if (!newRelFilesSet.Contains(oldRel))
                    {
                        // The first path segment decides protection. Either slash is accepted and
                        // leading slashes are ignored, so "/settings.json" and "data\x.db" are
                        // both kept.
                        var rootTop = oldRel.Replace('\\', '/').TrimStart('/').Split('/', 2)[0];
                        if (ProtectedRuntimeNames.Contains(rootTop)) continue;
                        try
                        {
                            var dest = EnsureWithinDirectory(installDir, Path.Combine(installDir, oldRel.Replace('/', Path.DirectorySeparatorChar)));
                            FileLockRetryHelper.DeleteIfExists(dest, maxAttempts: FileLockRetryHelper.DefaultMaxAttempts, onRetryLog: msg => _ctx.WriteLog("WARN", msg), ct: ct);
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

        // With the app layout the manifest and uninstaller go into the app folder, otherwise into
        // the install root; TryReadInstallManifest and UninstallAsync probe both places.
        var appDir = hasAppSubdir ? EnsureWithinDirectory(installDir, Path.Combine(installDir, "app")) : installDir;
        Directory.CreateDirectory(appDir);

        var processPath = Environment.ProcessPath;
        var uninstallerPath = Path.Combine(appDir, UninstallerExeName);
        // The running installer copies itself in as the uninstaller only when it is a real .exe
        // host, not dotnet.exe or testhost.exe, and not already the target path. Otherwise nothing
        // is copied and any existing uninstaller stays as it is.
        if (!string.IsNullOrWhiteSpace(processPath)
            && File.Exists(processPath)
            && processPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(processPath).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(processPath).Equals("testhost.exe", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Path.GetFullPath(processPath), Path.GetFullPath(uninstallerPath), StringComparison.OrdinalIgnoreCase))
        {
            FileLockRetryHelper.CopyWithOverwrite(processPath, uninstallerPath, maxAttempts: FileLockRetryHelper.DefaultMaxAttempts, onRetryLog: msg => _ctx.WriteLog("WARN", msg), ct: ct);
        }

        var createdShortcuts = new List<string>();
        // Shortcuts are created only on Windows. Their paths go into the manifest so that
        // uninstall can find them later.
        if (effectiveShortcuts && OperatingSystem.IsWindows())
        {
            progress?.Report("Creating Windows Desktop & Start Menu shortcuts...");
            createdShortcuts.AddRange(CreateApplicationShortcuts(installDir, effectiveAllowAutoStart));
        }

        // Registry writes come after the files exist, because the uninstall entry points at the
        // copied uninstaller and its icon at the installed executable.
        var uninstallRegistryRecord = RegisterUninstallerMetadata(installDir, uninstallerPath);
        // The result is ignored, so a refused or failed history write does not affect the install.
        TrySaveLastInstallBaseDir(
            _ctx.Registry,
            installDir,
            Descriptor.GetEffectiveUmbrellaSubpath(),
            _ctx.EffectiveSandbox,
            _ctx.ShouldSuppressHostMutations);

        // UmbrellaSubpath is stored as the descriptor's raw value, not the effective value used
        // for the history write above.
        var manifest = new InstallManifest
        {
            ProductName = Descriptor.ProductName,
            Version = InstallerVersion,
            InstalledAtUtc = DateTimeOffset.UtcNow,
            InstallDirectory = installDir,
            PayloadSha256 = batch.CombinedSha256,
            InstalledRelativeFiles = installedRelFiles,
            InstalledTopDirectories = installedTopDirs.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList(),
            CreatedShortcuts = createdShortcuts,
            UninstallRegistryRecord = uninstallRegistryRecord,
            InstallProfile = effectiveProfile,
            ReEngineInstallDir = reEngineDir,
            SuiteInstallDir = suiteDir,
            UmbrellaSubpath = Descriptor.UmbrellaSubpath,
            MigrateLegacy = migrateLegacy,
            InstallerDeliveryKind = Descriptor.InstallerDeliveryKind
        };
        // The file is written as UTF-8 without a byte-order mark. Reading it back with
        // File.ReadAllText and UTF8 works either way.
        await File.WriteAllTextAsync(
            Path.Combine(appDir, InstallManifestFileName),
            JsonSerializer.Serialize(manifest, JsonOpts),
            new UTF8Encoding(false),
            ct).ConfigureAwait(false);

        var actionVerb = isUpgrade ? "Upgraded" : "Installed";
        // Only the backup's file name goes into the message; the full path is returned in
        // BackupArchivePath.
        var backupNote = !string.IsNullOrWhiteSpace(backupZipPath) ? $" (Pre-upgrade backup: '{Path.GetFileName(backupZipPath)}')" : "";
        var opMessage = $"{actionVerb} {Descriptor.DisplayName} v{InstallerVersion} ({installedRelFiles.Count:N0} files) to '{installDir}'{backupNote}.";
        _ctx.WriteLog("INFO", $"{opMessage} SHA-256={batch.CombinedSha256} Profile={effectiveProfile} Delivery={Descriptor.InstallerDeliveryKind} " +
                              $"ReEngineDir={reEngineDir ?? "none"} SuiteDir={suiteDir ?? "none"} MigrateLegacy={migrateLegacy}");
        progress?.Report(opMessage);

        return new InstallerOperationResult(Success: true, InstallDirectory: installDir, PayloadSha256: batch.CombinedSha256, FileCount: installedRelFiles.Count, Message: opMessage, WasRunningBeforeInstall: wasRunning, BackupArchivePath: backupZipPath);
    }

    /// <summary>
    /// Blank profiles become null, so the ?? chain falls through to the next source.
    /// </summary>
    private static string? NormalizeOptionalProfile(string? rawProfile)
    {
        return string.IsNullOrWhiteSpace(rawProfile) ? null : rawProfile.Trim();
    }

    /// <summary>
    /// Starts from the config's two directories and lets one explicit directory replace one of
    /// them, chosen by flag name. With no recognised flag, it replaces the reEngine directory only
    /// when that one is set and the suite one is not; otherwise it becomes the suite directory.
    /// Example: config reEngine "D:\RE", no suite, and explicit "E:\X" without a flag give ("E:\X",
    /// null).
    /// </summary>
    private (string? ReEngine, string? Suite) ResolveSecondaryDirectories(string? explicitSecondaryDir, string? explicitSecondaryFlagName)
    {
        var guardLiveHost = _ctx.ShouldSuppressLiveHostMutations;
        var sandbox = _ctx.EffectiveSandbox;

        var reDir = NormalizeSecondaryPath(_ctx.ConfigOverride?.ReEngineInstallDir, guardLiveHost, sandbox);
        var suiteDir = NormalizeSecondaryPath(_ctx.ConfigOverride?.SuiteInstallDir, guardLiveHost, sandbox);

        if (!string.IsNullOrWhiteSpace(explicitSecondaryDir))
        {
            var normalizedExplicit = NormalizeSecondaryPath(explicitSecondaryDir, guardLiveHost, sandbox);
            if (string.Equals(explicitSecondaryFlagName, "--reengine-dir", StringComparison.OrdinalIgnoreCase))
            {
                reDir = normalizedExplicit;
            }
            else if (string.Equals(explicitSecondaryFlagName, "--suite-dir", StringComparison.OrdinalIgnoreCase))
            {
                suiteDir = normalizedExplicit;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(reDir) && string.IsNullOrWhiteSpace(suiteDir))
                    reDir = normalizedExplicit;
                else
                    suiteDir = normalizedExplicit;
            }
        }

        return (reDir, suiteDir);
    }

    /// <summary>
    /// Returns null for blank input. Otherwise it returns the full path after applying the same
    /// production-path and sandbox rules that ValidateAndNormalizeInstallDirectory uses for the
    /// main directory.
    /// </summary>
    private static string? NormalizeSecondaryPath(string? rawPath, bool guardLiveHost, Foundation.Core.SandboxResolution sandbox)
    {
        if (string.IsNullOrWhiteSpace(rawPath)) return null;

        var fullPath = Path.GetFullPath(rawPath.Trim());
        if (guardLiveHost && FileLockRetryHelper.IsCanonicalProductionOrSystemPath(fullPath, sandbox))
        {
            Foundation.Core.SandboxEnvironmentSeam.ThrowContainmentViolation(
                $"Fail-closed isolation violation: refusing to target canonical production or system secondary directory '{fullPath}'.");
        }

        if (sandbox.IsSandboxActive)
            fullPath = Foundation.Core.SandboxEnvironmentSeam.AssertSandboxPathIfActive(fullPath, sandbox);

        return fullPath;
    }

    /// <summary>
    /// Passed as httpHandler to every online-setup asset download.
    /// </summary>
    public System.Net.Http.HttpMessageHandler? CustomHttpHandler { get; set; }
    /// <summary>
    /// Passed to the download helper's loopback switch; every asset download is otherwise called
    /// with requireHttps set to true.
    /// </summary>
    public bool AllowLoopbackHttpForTesting { get; set; }

    /// <summary>
    /// Assets without a profile count as lightweight, and "*", "all" and "common" match every
    /// profile. "full" also takes lightweight assets; any other profile needs an exact
    /// case-insensitive match, and a blank profile uses the descriptor default. Example: assets
    /// tagged lightweight, full and common give lightweight plus common for "lightweight", and all
    /// three for "full". Results keep descriptor order, which later shapes the combined hash.
    /// </summary>
    public IReadOnlyList<InstallerPayloadAsset> SelectPayloadAssetsForProfile(string? installProfile)
    {
        if (Descriptor.PayloadAssets == null || Descriptor.PayloadAssets.Count == 0)
            return [];

        var profile = string.IsNullOrWhiteSpace(installProfile) ? Descriptor.DefaultProfile.Trim().ToLowerInvariant() : installProfile.Trim().ToLowerInvariant();
        return Descriptor.PayloadAssets.Where(a =>
        {
            var assetProfile = (a.InstallProfile ?? "lightweight").Trim().ToLowerInvariant();
            if (assetProfile == "*" || assetProfile == "all" || assetProfile == "common") return true;
            if (profile == "full")
            {
                // A full profile install also gets the lightweight assets.
                return assetProfile == "full" || assetProfile == "lightweight";
            }
            return string.Equals(assetProfile, profile, StringComparison.OrdinalIgnoreCase);
        }).ToList();
    }

    internal async Task<ResolvedPayloadBatch> ResolvePayloadBatchAsync(
        string? externalPayloadPath,
        string? offlineBundlePath,
        string? installProfile,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // An explicit payload file, or any installer that is not online setup, verifies a single
        // local or embedded archive. The offline bundle is therefore consulted only for online
        // setup without --payload.
        if (!string.IsNullOrWhiteSpace(externalPayloadPath) || Descriptor.IsOnlineSetup == false)
        {
            var localRes = await VerifyLocalPayloadStreamAsync(externalPayloadPath, ct).ConfigureAwait(false);
            if (!localRes.Valid) return new ResolvedPayloadBatch { Valid = false, Message = localRes.Message };
            // The single item's LocalZipPath is null for the embedded resource, which extraction
            // reopens through OpenPayloadStream.
            return new ResolvedPayloadBatch
            {
                Valid = true,
                Message = localRes.Message,
                CombinedSha256 = localRes.CombinedSha256,
                TotalBytes = localRes.TotalBytes,
                TotalEntries = localRes.TotalEntries,
                Items = [new ResolvedPayloadItem(
                    DisplayLabel: externalPayloadPath ?? Descriptor.EffectiveEmbeddedPayloadResource,
                    LocalZipPath: !string.IsNullOrWhiteSpace(externalPayloadPath) ? Path.GetFullPath(externalPayloadPath) : null,
                    RelativeSubdir: null,
                    Sha256Hex: localRes.CombinedSha256,
                    SizeBytes: localRes.TotalBytes,
                    EntryCount: localRes.TotalEntries)]
            };
        }

        if (!string.IsNullOrWhiteSpace(offlineBundlePath))
        {
            return await ResolveFromOfflineBundleAsync(offlineBundlePath, installProfile, ct).ConfigureAwait(false);
        }

        // --- Remote Online Setup Download & Verification ---
        return await ResolveFromRemoteOnlineSetupAsync(installProfile, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts either one archive file or a folder of asset files. Nothing is staged, so the batch
    /// deletes nothing when disposed and the bundle stays as the user supplied it.
    /// </summary>
    private async Task<ResolvedPayloadBatch> ResolveFromOfflineBundleAsync(string offlineBundlePath, string? installProfile, CancellationToken ct)
    {
        var fullBundle = Path.GetFullPath(offlineBundlePath.Trim());
        var assets = SelectPayloadAssetsForProfile(installProfile);
        var items = new List<ResolvedPayloadItem>();

        if (File.Exists(fullBundle))
        {
            var bundleName = Path.GetFileName(fullBundle);
            // A file bundle is matched to an asset by file name, else to the first selected asset.
            // With no assets at all there are no size or hash expectations, and only the ZIP
            // structure is checked.
            var matchingAsset = assets.FirstOrDefault(a => string.Equals(Path.GetFileName(a.FileName), bundleName, StringComparison.OrdinalIgnoreCase))
                                ?? assets.FirstOrDefault();
            // VerifySingleZipFileAsync ignores a non-positive expected size, so passing the raw
            // value here acts like the null that the folder branch passes.
            var v = await VerifySingleZipFileAsync(fullBundle, matchingAsset?.ExpectedSizeBytes, matchingAsset?.ExpectedSha256, ct).ConfigureAwait(false);
            if (!v.Valid) return new ResolvedPayloadBatch { Valid = false, Message = BuildOfflineSetupFailureMessage(v.Message) };
            items.Add(new ResolvedPayloadItem(bundleName, fullBundle, matchingAsset?.RelativeSubdir, v.CombinedSha256, v.TotalBytes, v.TotalEntries));
            return BuildBatchSummary(items);
        }
        else if (Directory.Exists(fullBundle))
        {
            if (assets.Count == 0)
                return new ResolvedPayloadBatch { Valid = false, Message = BuildOfflineSetupFailureMessage($"No payloadAssets[] entries match profile '{installProfile ?? Descriptor.DefaultProfile}'.") };

            // Every selected asset must be present and valid in a folder bundle; the first missing
            // or mismatching file fails the whole batch. Only the file-name part of each asset
            // name is used, so an asset named "sub/core.zip" is looked up as "core.zip".
            foreach (var asset in assets)
            {
                var safeName = Path.GetFileName(asset.FileName);
                var assetPath = EnsureWithinDirectory(fullBundle, Path.Combine(fullBundle, safeName));
                if (!File.Exists(assetPath))
                    return new ResolvedPayloadBatch { Valid = false, Message = BuildOfflineSetupFailureMessage($"Missing '{safeName}' inside offline bundle directory '{fullBundle}'.") };

                var v = await VerifySingleZipFileAsync(assetPath, asset.ExpectedSizeBytes > 0 ? asset.ExpectedSizeBytes : null, asset.ExpectedSha256, ct).ConfigureAwait(false);
                if (!v.Valid) return new ResolvedPayloadBatch { Valid = false, Message = BuildOfflineSetupFailureMessage(v.Message) };
                items.Add(new ResolvedPayloadItem(safeName, assetPath, asset.RelativeSubdir, v.CombinedSha256, v.TotalBytes, v.TotalEntries));
            }
            return BuildBatchSummary(items);
        }
        return new ResolvedPayloadBatch { Valid = false, Message = BuildOfflineSetupFailureMessage($"Offline bundle path not found: '{fullBundle}'.") };
    }

    /// <summary>
    /// Downloads each selected asset into a fresh staging folder, requiring a pinned SHA-256 for
    /// each one, then rechecks every file's hash and ZIP structure. Any exception, including
    /// cancellation, deletes the staging folder and becomes an invalid batch with remedy text. On
    /// success the folder is handed to the batch, which removes it on disposal.
    /// </summary>
    private async Task<ResolvedPayloadBatch> ResolveFromRemoteOnlineSetupAsync(string? installProfile, IProgress<string>? progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Descriptor.PayloadDownloadUrl) || !Uri.TryCreate(Descriptor.PayloadDownloadUrl.Trim(), UriKind.Absolute, out var baseUri))
            return new ResolvedPayloadBatch { Valid = false, Message = BuildOfflineSetupFailureMessage("Online Setup manifest is missing a valid absolute payloadDownloadUrl.") };

        var assets = SelectPayloadAssetsForProfile(installProfile);
        if (assets.Count == 0)
            return new ResolvedPayloadBatch { Valid = false, Message = BuildOfflineSetupFailureMessage($"Online Setup manifest defines no payloadAssets[] for profile '{installProfile ?? Descriptor.DefaultProfile}'.") };

        var stagingBaseDir = _ctx.IsSandboxActive
            ? Path.Combine(Foundation.Core.KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, _ctx.EffectiveSandbox), "Temp")
            : Path.GetTempPath();
        // The staging folder name uses the first 8 hex digits of a new GUID.
        var stagingDir = Path.Combine(stagingBaseDir, "FoundationOnline_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(stagingDir);
        var items = new List<ResolvedPayloadItem>();
        try
        {
            foreach (var asset in assets)
            {
                if (string.IsNullOrWhiteSpace(asset.ExpectedSha256))
                    throw new InvalidDataException($"Online Setup asset '{asset.FileName}' is missing required pinned expectedSha256.");

                var safeFileName = Path.GetFileName(asset.FileName);
                var assetUri = BuildAssetDownloadUri(baseUri, safeFileName);
                var stagedPath = EnsureWithinDirectory(stagingDir, Path.Combine(stagingDir, safeFileName));
                progress?.Report($"Downloading verified payload '{safeFileName}'...");
                var transfer = await Foundation.Core.SafeNetworkTransfer.DownloadVerifiedAsync(
                    assetUri, stagedPath, asset.ExpectedSha256, asset.ExpectedSizeBytes > 0 ? asset.ExpectedSizeBytes : null,
                    requireHttps: true, allowLoopbackHttpForTesting: AllowLoopbackHttpForTesting,
                    onProgressBytes: (bytesDone, total) =>
                    {
                        if (total.HasValue && total.Value > 0)
                        {
                            // Example: 5,242,880 of 10,485,760 bytes reports 50% (5.0 MB). Nothing
                            // is reported while the total size is unknown.
                            var pct = Math.Clamp(bytesDone * 100.0 / total.Value, 0, 100);
                            progress?.Report($"Downloading {safeFileName}: {pct:F0}% ({bytesDone / 1048576.0:F1} MB)");
                        }
                    }, httpHandler: CustomHttpHandler, ct: ct).ConfigureAwait(false);

                // The expected size went to the download call. Here only the staged file's hash
                // and ZIP structure are checked again.
                var v = await VerifySingleZipFileAsync(stagedPath, null, asset.ExpectedSha256, ct).ConfigureAwait(false);
                if (!v.Valid) throw new InvalidDataException(v.Message);
                items.Add(new ResolvedPayloadItem(safeFileName, transfer.FinalFilePath, asset.RelativeSubdir, v.CombinedSha256, v.TotalBytes, v.TotalEntries));
            }
            return BuildBatchSummary(items, stagingDir);
        }
        catch (Exception ex)
        {
            try { if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true); } catch { }
            var msg = BuildOfflineSetupFailureMessage(ex.Message);
            _ctx.WriteLog("ERROR", msg);
            return new ResolvedPayloadBatch { Valid = false, Message = msg };
        }
    }

    /// <summary>
    /// If the base URL's last path segment already equals the asset file name, the base is used as
    /// is. Otherwise the escaped file name is appended after a trailing slash. Example: a base path
    /// ending in /releases with core.zip gives /releases/core.zip, while a base ending in /core.zip
    /// is left unchanged.
    /// </summary>
    private static Uri BuildAssetDownloadUri(Uri baseUri, string fileName)
    {
        var path = baseUri.AbsolutePath.TrimEnd('/');
        var currentFileName = Path.GetFileName(path);
        if (string.Equals(currentFileName, fileName, StringComparison.OrdinalIgnoreCase))
        {
            return baseUri;
        }
        return new Uri(new Uri(baseUri.AbsoluteUri.EndsWith('/') ? baseUri.AbsoluteUri : baseUri.AbsoluteUri + "/", UriKind.Absolute), Uri.EscapeDataString(fileName));
    }
    /// <summary>
    /// Shared failure text for payload resolution. It names the offline installer and the portable
    /// archive of this version, and the --offline-bundle retry.
    /// </summary>
    private string BuildOfflineSetupFailureMessage(string reason) =>
        $"Online Setup failed to retrieve a verified payload for {Descriptor.DisplayName} v{InstallerVersion}. " +
        $"Reason: {reason} " +
        $"Remedy: Check connectivity or download '{Descriptor.ProductName}-Offline-Setup-v{InstallerVersion}.exe' or '{Descriptor.ProductName}-v{InstallerVersion}-Portable.zip', or re-run with '--offline-bundle <zipOrDir>'.";

    /// <summary>
    /// Totals sizes and file counts across the items. One item keeps its own hash; several items
    /// are combined as the lowercase SHA-256 of their hashes joined by '|' in item order, so
    /// reordering assets changes the value. Example: items hashing to h1 and h2 give
    /// SHA-256("h1|h2").
    /// </summary>
    private ResolvedPayloadBatch BuildBatchSummary(List<ResolvedPayloadItem> items, string? stagingDir = null)
    {
        var totalBytes = items.Sum(i => i.SizeBytes);
        var totalEntries = items.Sum(i => i.EntryCount);
        var combinedHash = items.Count == 1 ? items[0].Sha256Hex : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('|', items.Select(i => i.Sha256Hex))))).ToLowerInvariant();
        var msg = $"Verified {Descriptor.DisplayName} v{InstallerVersion} payload ({totalEntries:N0} files, {totalBytes:N0} compressed bytes, SHA-256: {combinedHash}).";
        _ctx.WriteLog("INFO", msg);
        return new ResolvedPayloadBatch { Valid = true, Message = msg, CombinedSha256 = combinedHash, TotalBytes = totalBytes, TotalEntries = totalEntries, Items = items, StagingTempDir = stagingDir };
    }
    /// <summary>
    /// Extracts each archive of the batch in order into the install folder or its relative
    /// subfolder. Relative file paths are appended to installedRelFiles and top folder names to
    /// installedTopDirs. A later item overwrites an earlier item's files at the same path.
    /// </summary>
    internal async Task ExtractPayloadBatchAsync(
        ResolvedPayloadBatch batch,
        string? externalPayloadPath,
        string installDir,
        List<string> installedRelFiles,
        HashSet<string> installedTopDirs,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        foreach (var item in batch.Items)
        {
            long expandedBytes = 0;
            var cleanSubdir = InstallerManifestStore.NormalizeRelativeSubdir(item.RelativeSubdir);
            // A relative subfolder must resolve inside the install folder and must not pass
            // through a reparse point. Its first segment is recorded as a top folder so that
            // uninstall removes it.
            var extractRoot = string.IsNullOrEmpty(cleanSubdir) ? installDir : EnsureWithinDirectory(installDir, Path.Combine(installDir, cleanSubdir.Replace('/', Path.DirectorySeparatorChar)));
            if (!string.IsNullOrEmpty(cleanSubdir))
            {
                if (HasReparsePointInExistingHierarchy(extractRoot, _ctx.EffectiveSandbox))
                    throw new InvalidOperationException($"Refusing to extract into reparse point subdirectory '{extractRoot}'.");
                Directory.CreateDirectory(extractRoot);
                installedTopDirs.Add(cleanSubdir.Split('/')[0]);
            }

            // An item without a local path is the embedded archive. It is reopened here because
            // verification used up its earlier streams.
            var payloadStream = string.IsNullOrWhiteSpace(item.LocalZipPath)
                ? (OpenPayloadStream(externalPayloadPath) ?? throw new FileNotFoundException("Unable to open installer payload stream."))
                : File.OpenRead(item.LocalZipPath);
            try
            {
                using var zip = new ZipArchive(payloadStream, ZipArchiveMode.Read, false);
                var totalEntries = zip.Entries.Count;
                var currentEntry = 0;

                foreach (var entry in zip.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    currentEntry++;

                    // Backslashes become slashes and leading slashes are removed, so "\app\x.dll"
                    // and "app/x.dll" name the same entry.
                    var normalized = entry.FullName.Replace('\\', '/').TrimStart('/');
                    if (string.IsNullOrWhiteSpace(normalized)) continue;

                    // Relative paths include the subfolder: "app" plus "bin/x.dll" gives
                    // "app/bin/x.dll". Protection is judged on that first segment, so "logs/a.txt"
                    // is skipped at the root but kept inside "app".
                    var manifestRel = string.IsNullOrEmpty(cleanSubdir) ? normalized : $"{cleanSubdir}/{normalized}";
                    var topSegment = manifestRel.Split('/', 2)[0];
                    if (ProtectedRuntimeNames.Contains(topSegment)) continue;

                    // Passing the path through EnsureWithinDirectory keeps an entry such as "../x"
                    // from landing outside the extraction root.
                    var destPath = EnsureWithinDirectory(extractRoot, Path.Combine(extractRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));

                    // Directory entries end with a slash or have an empty Name. They create the
                    // folder and record its top segment but add no file to the manifest.
                    if (normalized.EndsWith("/", StringComparison.Ordinal) || string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destPath);
                        if (!string.Equals(topSegment, manifestRel.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) || Directory.Exists(destPath))
                        {
                            installedTopDirs.Add(topSegment);
                        }
                        continue;
                    }

                    // expandedBytes starts at zero for each item, so the 2 GB cap applies to each
                    // archive, as verification checks it.
                    expandedBytes += entry.Length;
                    // The cap counts each entry's declared uncompressed Length, the same quantity
                    // CountAndVerifyZipEntries summed.
                    if (expandedBytes > MaxArchiveExpandedBytes)
                        throw new InvalidDataException("Payload archive exceeded 2 GB uncompressed safety cap during extraction.");

                    // Only files below a folder record their top segment. A root-level file such
                    // as "readme.txt" adds no top directory, so uninstall removes it only through
                    // the file list.
                    if (manifestRel.Contains('/'))
                    {
                        installedTopDirs.Add(topSegment);
                    }

                    var parent = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(parent))
                        Directory.CreateDirectory(parent);

                    // The counter includes skipped and directory entries. With 40 entries, reports
                    // fall on entries 1, 15, 30 and 40, leaving out any of those that were
                    // skipped.
                    if (currentEntry == 1 || currentEntry % 15 == 0 || currentEntry == totalEntries)
                    {
                        progress?.Report($"Extracting ({currentEntry}/{totalEntries}): {manifestRel}");
                    }

                    // Extract to a temporary file first, then move it into place.
                    var tempDest = destPath + ".tmp_" + Guid.NewGuid().ToString("N")[..8];
                    try
                    {
                        using (var entryStream = entry.Open())
                        using (var outFs = new FileStream(tempDest, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await entryStream.CopyToAsync(outFs, ct).ConfigureAwait(false);
                        }

                        // The destination is replaced only after the whole entry has been written,
                        // so a failed copy leaves the old file in place. The path is recorded as
                        // installed only after the move succeeds.
                        FileLockRetryHelper.MoveWithOverwrite(tempDest, destPath, maxAttempts: FileLockRetryHelper.DefaultMaxAttempts, onRetryLog: msg => _ctx.WriteLog("WARN", msg), ct: ct);
                        installedRelFiles.Add(manifestRel);
                    }
                    finally
                    {
                        // Removes the temp file when the copy or move failed. Delete errors are
                        // ignored so that the original exception still propagates.
                        if (File.Exists(tempDest))
                        {
                            try { File.Delete(tempDest); } catch { }
                        }
                    }
                }
            }
            finally
            {
                // Disposing here releases the archive file or resource stream even when extraction
                // throws.
                await payloadStream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Names match after trimming, ignoring case. A missing or blank name on either side is never a
    /// match.
    /// </summary>
    public static bool IsOwnInstallManifest(InstallManifest? manifest, string expectedProductName)
    {
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.ProductName) || string.IsNullOrWhiteSpace(expectedProductName))
            return false;

        return string.Equals(manifest.ProductName.Trim(), expectedProductName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An AppId match wins first, and DisplayName is the fallback. Blank values on either side
    /// never match.
    /// </summary>
    public static bool IsOwnInstallManifest(FoundationInstallManifest? manifest, string expectedAppId, string expectedDisplayName)
    {
        if (manifest is null) return false;

        if (!string.IsNullOrWhiteSpace(manifest.AppId) && !string.IsNullOrWhiteSpace(expectedAppId)
            && string.Equals(manifest.AppId.Trim(), expectedAppId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(manifest.DisplayName) && !string.IsNullOrWhiteSpace(expectedDisplayName)
            && string.Equals(manifest.DisplayName.Trim(), expectedDisplayName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static InstallManifest? TryReadInstallManifest(string candidateDir)
    {
        return TryReadInstallManifest(candidateDir, out _);
    }

    /// <summary>
    /// Probes app\install-manifest.json, the flat file, then the two uninstall_manifest.json
    /// locations, and the first existing file decides. A parse error in that file returns null
    /// without trying the rest, and manifestPath still points at it.
    /// </summary>
    public static InstallManifest? TryReadInstallManifest(string candidateDir, out string? manifestPath)
    {
        manifestPath = null;
        if (string.IsNullOrWhiteSpace(candidateDir))
            return null;

        try
        {
            var dir = candidateDir.Trim();
            if (!Directory.Exists(dir))
                return null;

            var possibleManifestPaths = new[]
            {
                Path.Combine(dir, "app", InstallManifestFileName),
                Path.Combine(dir, InstallManifestFileName),
                Path.Combine(dir, "app", "uninstall_manifest.json"),
                Path.Combine(dir, "uninstall_manifest.json")
            };

            foreach (var path in possibleManifestPaths)
            {
                if (File.Exists(path))
                {
                    manifestPath = path;
                    var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    var manifest = JsonSerializer.Deserialize<InstallManifest>(json, JsonOpts);

                    // A manifest without ProductName may be legacy: displayName is read first,
                    // then appId, and the result is copied into ProductName. TryGetProperty
                    // matches these names exactly as written, unlike the case-insensitive
                    // deserializer. If neither exists, the manifest is returned with its
                    // ProductName still empty.
                    if (manifest is not null && !string.IsNullOrWhiteSpace(manifest.ProductName))
                        return manifest;

                    // If ProductName is missing, check for legacy fields to map them forward
                    using var doc = JsonDocument.Parse(json);
                    string? productName = null;
                    if (doc.RootElement.TryGetProperty("displayName", out var dn) && dn.ValueKind == JsonValueKind.String)
                    {
                        productName = dn.GetString();
                    }

                    if (string.IsNullOrWhiteSpace(productName)
                        && doc.RootElement.TryGetProperty("appId", out var ai) && ai.ValueKind == JsonValueKind.String)
                    {
                        productName = ai.GetString();
                    }

                    if (!string.IsNullOrWhiteSpace(productName))
                    {
                        manifest ??= new InstallManifest();
                        manifest.ProductName = productName.Trim();
                    }

                    return manifest;
                }
            }
        }
        catch (Exception)
        {
            // Best effort manifest read; ignore parse errors or permissions
        }

        return null;
    }

    /// <summary>
    /// A named manifest decides ownership: a match with either the product name or the display name
    /// means self, anything else means foreign. Without a named manifest, leftover files give
    /// UnownedArtifacts and otherwise EmptyOrClean. A missing or blank directory is EmptyOrClean.
    /// </summary>
    public InstallOwnershipCheckResult CheckDirectoryOwnership(string candidateDir)
    {
        if (string.IsNullOrWhiteSpace(candidateDir) || !Directory.Exists(candidateDir.Trim()))
        {
            return new InstallOwnershipCheckResult(InstallDirectoryOwnership.EmptyOrClean, string.Empty, null, string.Empty);
        }

        var manifest = TryReadInstallManifest(candidateDir, out var manifestPath);
        if (manifest is not null && !string.IsNullOrWhiteSpace(manifest.ProductName))
        {
            var isOwnProduct = IsOwnInstallManifest(manifest, Descriptor.ProductName)
                || string.Equals(manifest.ProductName.Trim(), Descriptor.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase);

            return new InstallOwnershipCheckResult(
                Status: isOwnProduct ? InstallDirectoryOwnership.OwnedBySelf : InstallDirectoryOwnership.OwnedByForeignProduct,
                ExistingProductName: manifest.ProductName.Trim(),
                Manifest: manifest,
                ManifestPath: manifestPath);
        }

        var exists = HasExistingInstallationArtifacts(candidateDir, Descriptor.MainExecutableFileName, Descriptor.ProductName);
        return new InstallOwnershipCheckResult(
            Status: exists ? InstallDirectoryOwnership.UnownedArtifacts : InstallDirectoryOwnership.EmptyOrClean,
            ExistingProductName: string.Empty,
            Manifest: manifest,
            ManifestPath: manifestPath);
    }

    /// <summary>
    /// For uninstall the message is a plain refusal. For install it also suggests a subfolder named
    /// after this product; for "D:\Apps" that is "D:\Apps\" plus ProductName.
    /// </summary>
    public string BuildForeignOwnershipErrorMessage(string installDir, string existingProductName, bool isUninstall)
    {
        if (isUninstall)
        {
            return $"ProductMismatch: Directory '{installDir}' is owned by '{existingProductName}', not '{Descriptor.ProductName}'. " +
                   $"Refusing to uninstall or delete another product's files.";
        }

        var suggestedDir = Path.Combine(installDir, Descriptor.ProductName);

        return $"ProductMismatch: Directory '{installDir}' is already owned by '{existingProductName}', not '{Descriptor.ProductName}'. " +
               $"Refusing to overwrite a foreign installation. Select a product-specific target such as '{suggestedDir}'.";
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="targetDir"/> contains an explicit, parseable
    /// install manifest whose product name does not match <paramref name="appId"/> or
    /// <paramref name="displayName"/>, indicating that another publisher's bundle owns the directory.
    /// <para>
    /// Absence of a manifest is treated as benign (first install or empty folder) and returns
    /// <c>false</c> so theming can proceed normally. New-style Foundation manifests are checked
    /// by <see cref="FoundationInstallManifest.AppId"/> first; legacy product manifests fall back
    /// to <see cref="InstallManifest.ProductName"/> comparison.
    /// </para>
    /// </summary>
    internal static bool CheckForeignOwnershipForTheme(
        string targetDir,
        string appId,
        string displayName,
        out string? existingOwner)
    {
        existingOwner = null;
        if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir.Trim()))
            return false;

        // The same file is read again as a FoundationInstallManifest. If it has an AppId or
        // DisplayName, those decide; otherwise the legacy ProductName is compared with both appId
        // and displayName. existingOwner prefers the display name.
        var manifest = TryReadInstallManifest(targetDir, out var manifestPath);
        if (manifest is null)
            return false; // no manifest — benign

        // Prefer new-style Foundation manifest fields when available.
        if (!string.IsNullOrWhiteSpace(manifestPath))
        {
            // Attempt to deserialize the full Foundation manifest for AppId/DisplayName.
            try
            {
                var json = File.ReadAllText(manifestPath, System.Text.Encoding.UTF8);
                var foundation = JsonSerializer.Deserialize<FoundationInstallManifest>(json, JsonOpts);
                if (foundation is not null && (!string.IsNullOrWhiteSpace(foundation.AppId) ||
                                               !string.IsNullOrWhiteSpace(foundation.DisplayName)))
                {
                    if (IsOwnInstallManifest(foundation, appId, displayName))
                        return false; // own manifest — OK

                    existingOwner = !string.IsNullOrWhiteSpace(foundation.DisplayName)
                        ? foundation.DisplayName.Trim()
                        : foundation.AppId.Trim();
                    return true;
                }
            }
            catch (Exception)
            {
                // Fall through to legacy ProductName check below.
            }
        }

        // Legacy manifest: compare ProductName loosely against both appId and displayName.
        if (!string.IsNullOrWhiteSpace(manifest.ProductName))
        {
            var productMatch =
                string.Equals(manifest.ProductName.Trim(), appId.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(manifest.ProductName.Trim(), displayName.Trim(), StringComparison.OrdinalIgnoreCase);

            if (!productMatch)
            {
                existingOwner = manifest.ProductName.Trim();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the install folder and refuses a foreign one. Then it stops running instances, deletes
    /// recorded files and both manifest locations, handles the uninstaller copies, and removes
    /// recorded top folders. Protected data is purged only on request, and shortcuts, the registry
    /// entry and the empty folder are cleared last. FileCount counts deleted files, manifests and
    /// shortcuts.
    /// </summary>
    public async Task<InstallerOperationResult> UninstallAsync(
        string? explicitInstallDir = null,
        bool purgeData = false,
        CancellationToken ct = default,
        IProgress<string>? progress = null)
    {
        // With no directory given, a manifest next to the running executable marks it as
        // installed. From "D:\Apps\Tool\app" the install folder is "D:\Apps\Tool"; in a flat
        // layout it is the executable's own folder. Otherwise default resolution is used.
        var candidateDir = explicitInstallDir;
        if (string.IsNullOrWhiteSpace(candidateDir))
        {
            var processDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var manifestPath = Path.Combine(processDir, InstallManifestFileName);
            if (File.Exists(manifestPath))
            {
                var parent = Path.GetDirectoryName(processDir);
                candidateDir = string.Equals(Path.GetFileName(processDir), "app", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(parent)
                    ? parent
                    : processDir;
            }
            else
            {
                candidateDir = ResolveDefaultInstallDirectory();
            }
        }

        var installDir = ValidateAndNormalizeInstallDirectory(candidateDir);
        // A missing folder is reported as a failure, not as a successful no-op.
        if (!Directory.Exists(installDir))
        {
            return new InstallerOperationResult(false, installDir, string.Empty, 0, $"Install directory does not exist: '{installDir}'.");
        }

        var ownership = CheckDirectoryOwnership(installDir);
        if (ownership.Status == InstallDirectoryOwnership.OwnedByForeignProduct)
        {
            var errorMsg = BuildForeignOwnershipErrorMessage(installDir, ownership.ExistingProductName!, isUninstall: true);
            _ctx.WriteLog("ERROR", errorMsg);
            return new InstallerOperationResult(
                Success: false,
                InstallDirectory: installDir,
                PayloadSha256: string.Empty,
                FileCount: 0,
                Message: errorMsg);
        }

        if (_ctx.DryRun)
        {
            return new InstallerOperationResult(Success: true, InstallDirectory: installDir, PayloadSha256: string.Empty, FileCount: 0, Message: $"[DRY-RUN] Would uninstall {Descriptor.DisplayName} from '{installDir}' (PurgeData={purgeData}).");
        }

        progress?.Report($"Stopping running {Descriptor.DisplayName} instances...");
        StopRunningInstanceInDirectory(installDir);

        var appInstallManifestPath = Path.Combine(installDir, "app", InstallManifestFileName);
        var flatInstallManifestPath = Path.Combine(installDir, InstallManifestFileName);
        // The ownership check already read the manifest; this second read runs only when it found
        // none.
        var manifest = ownership.Manifest ?? TryReadInstallManifest(installDir, out _);
        var removedCount = 0;

        progress?.Report("Removing installed application binaries and scripts...");
        var recordedFiles = manifest?.InstalledRelativeFiles;
        if (recordedFiles is { Count: > 0 })
        {
            // Recorded files are deleted when the manifest belongs to this product or names no
            // product at all. Each path must stay inside the install folder.
            if (string.IsNullOrWhiteSpace(manifest!.ProductName)
                || IsOwnInstallManifest(manifest, Descriptor.ProductName))
            {
                foreach (var rel in recordedFiles)
                {
                    var dest = EnsureWithinDirectory(installDir, Path.Combine(installDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                        removedCount++;
                    }
                }
            }
        }

        if (File.Exists(appInstallManifestPath))
        {
            File.Delete(appInstallManifestPath);
            removedCount++;
        }

        if (File.Exists(flatInstallManifestPath))
        {
            File.Delete(flatInstallManifestPath);
            removedCount++;
        }

        // Schedule trampoline for self-deletion before we attempt to delete other top directories
        var processPath = Environment.ProcessPath;
        // Both layout locations are checked, and the case-insensitive set collapses identical
        // paths into one.
        var uninstallerPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(installDir, "app", UninstallerExeName),
            Path.Combine(installDir, UninstallerExeName)
        };
        foreach (var hostExePath in uninstallerPaths)
        {
            if (File.Exists(hostExePath))
            {
                // The uninstaller that is running now is left to the cmd.exe trampoline, and only
                // on Windows without suppressed host mutations. Any other copy is deleted
                // directly.
                if (!string.IsNullOrWhiteSpace(processPath) && string.Equals(Path.GetFullPath(processPath), Path.GetFullPath(hostExePath), StringComparison.OrdinalIgnoreCase))
                {
                    if (!_ctx.ShouldSuppressHostMutations && OperatingSystem.IsWindows())
                    {
                        if (_ctx.IsSandboxActive)
                        {
                            Foundation.Core.SandboxEnvironmentSeam.AssertSandboxPathIfActive(hostExePath, _ctx.Sandbox);
                            Foundation.Core.SandboxEnvironmentSeam.AssertSandboxPathIfActive(installDir, _ctx.Sandbox);
                        }
                        ScheduleDeferredSelfDelete(hostExePath, installDir);
                    }
                }
                else
                {
                    File.Delete(hostExePath);
                    removedCount++;
                }
            }
        }

        var topDirs = manifest?.InstalledTopDirectories;
        if (topDirs is { Count: > 0 })
        {
            foreach (var subDirName in topDirs)
            {
                // Protected names are skipped even when recorded, so a recorded folder such as
                // data survives without purgeData. Other folders are removed recursively, and
                // errors are ignored.
                if (ProtectedRuntimeNames.Contains(subDirName)) continue;
                var subDirPath = EnsureWithinDirectory(installDir, Path.Combine(installDir, subDirName));
                if (Directory.Exists(subDirPath))
                {
                    try
                    {
                        Directory.Delete(subDirPath, recursive: true);
                    }
                    catch (Exception)
                    {
                        // Best effort subdir cleanup
                    }
                }
            }
        }

        // Purging counts every file inside a protected folder before deleting it, so the total
        // reflects files rather than folders.
        if (purgeData)
        {
            progress?.Report("Purging user saves, settings, logs, and backups...");
            foreach (var protectedName in ProtectedRuntimeNames)
            {
                var protectedPath = EnsureWithinDirectory(installDir, Path.Combine(installDir, protectedName));
                if (File.Exists(protectedPath))
                {
                    File.Delete(protectedPath);
                    removedCount++;
                }
                else if (Directory.Exists(protectedPath))
                {
                    removedCount += Directory.GetFiles(protectedPath, "*", SearchOption.AllDirectories).Length;
                    Directory.Delete(protectedPath, recursive: true);
                }
            }
        }

        // Shortcut and registry cleanup run after the file removal steps.
        removedCount += RemoveApplicationShortcuts(installDir, manifest);
        RemoveUninstallerMetadata(manifest?.UninstallRegistryRecord!);

        // The folder is removed only when empty and without recursion. While the running
        // uninstaller's file remains, the folder is not empty and stays; the trampoline's rmdir
        // removes it later if it empties.
        if (Directory.Exists(installDir) && !Directory.EnumerateFileSystemEntries(installDir).Any())
        {
            try
            {
                Directory.Delete(installDir, recursive: false);
            }
            catch (Exception) { }
        }

        var message = $"Uninstalled {Descriptor.DisplayName} from '{installDir}' ({removedCount:N0} files removed, PurgeData={purgeData}).";
        _ctx.WriteLog("INFO", message);
        progress?.Report(message);

        return new InstallerOperationResult(Success: true, InstallDirectory: installDir, PayloadSha256: string.Empty, FileCount: removedCount, Message: message);
    }

    /// <summary>
    /// Candidates are the manifest's recorded shortcuts plus the standard Desktop, Start Menu and
    /// Startup paths, under both the sanitized display name and, when it differs and is legal, the
    /// raw one. This finds shortcuts even without a recorded list. Returns how many .lnk files were
    /// deleted.
    /// </summary>
    private int RemoveApplicationShortcuts(string installDir, InstallManifest? manifest)
    {
        var candidatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (manifest?.CreatedShortcuts is not null)
        {
            foreach (var m in manifest.CreatedShortcuts)
            {
                if (!string.IsNullOrWhiteSpace(m))
                    candidatePaths.Add(m.Trim());
            }
        }

        var (desktopDir, startMenuDir, startupDir) = ResolveShortcutDirectories(installDir, createIfMissing: false);
        var sanitizedName = WindowsShortcutWriter.SanitizeShortcutFileName(Descriptor.DisplayName) + ".lnk";
        // The raw name is tried only when it contains no invalid file name characters and no
        // colon.
        var unsanitizedName = !string.IsNullOrWhiteSpace(Descriptor.DisplayName) && Descriptor.DisplayName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !Descriptor.DisplayName.Contains(':')
            ? $"{Descriptor.DisplayName}.lnk"
            : null;

        foreach (var dir in new[] { desktopDir, startMenuDir, startupDir })
        {
            candidatePaths.Add(Path.Combine(dir, sanitizedName));
            if (!string.IsNullOrEmpty(unsanitizedName) && !string.Equals(unsanitizedName, sanitizedName, StringComparison.OrdinalIgnoreCase))
            {
                candidatePaths.Add(Path.Combine(dir, unsanitizedName));
            }
        }

        var removed = 0;
        foreach (var lnkPath in candidatePaths)
        {
            // Under a sandbox each path first goes through the sandbox assertion. With host
            // mutations suppressed and no sandbox, only shortcuts inside the data or install
            // folder are touched; the condition groups as (data folder set and path inside it) or
            // path inside the install folder.
            if (_ctx.IsSandboxActive)
            {
                Foundation.Core.SandboxEnvironmentSeam.AssertSandboxPathIfActive(lnkPath, _ctx.Sandbox);
            }
            else if (_ctx.ShouldSuppressHostMutations && !(!string.IsNullOrWhiteSpace(_ctx.DataDirectory) && IsWithinDirectory(_ctx.DataDirectory!, lnkPath) || IsWithinDirectory(installDir, lnkPath)))
            {
                continue;
            }

            if (File.Exists(lnkPath))
            {
                try
                {
                    File.Delete(lnkPath);
                    removed++;
                    var folder = Path.GetDirectoryName(lnkPath);
                    // When the last shortcut is deleted, its folder goes too if it is named after
                    // the product and is now empty; this covers the Start Menu product folder.
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                        && string.Equals(Path.GetFileName(folder), Descriptor.ProductName, StringComparison.OrdinalIgnoreCase)
                        && !Directory.EnumerateFileSystemEntries(folder).Any())
                    {
                        if (_ctx.IsSandboxActive)
                        {
                            Foundation.Core.SandboxEnvironmentSeam.AssertSandboxPathIfActive(folder, _ctx.Sandbox);
                        }

                        Directory.Delete(folder, recursive: false);
                    }
                }
                catch (Exception)
                {
                    // Best effort
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Suppressed host mutations redirect all three locations to a shortcuts folder under the data
    /// directory, or under the install folder when no data directory is set. Otherwise known
    /// folders are resolved for the effective sandbox and asserted when one is active.
    /// createIfMissing creates only the Desktop and Start Menu folders; Startup is created only
    /// when a startup shortcut is written.
    /// </summary>
    private (string DesktopDir, string StartMenuDir, string StartupDir) ResolveShortcutDirectories(string installDir, bool createIfMissing)
    {
        string desktopDir;
        string startMenuDir;
        string startupDir;

        if (_ctx.ShouldSuppressHostMutations)
        {
            var dataDir = _ctx.DataDirectory ?? installDir;
            desktopDir = Path.Combine(dataDir, "shortcuts", "desktop");
            startMenuDir = Path.Combine(dataDir, "shortcuts", "startmenu", Descriptor.ProductName);
            startupDir = Path.Combine(dataDir, "shortcuts", "startup");
        }
        else
        {
            var effectiveSandbox = _ctx.EffectiveSandbox;
            desktopDir = Foundation.Core.KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, effectiveSandbox);
            startMenuDir = Path.Combine(Foundation.Core.KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.Programs, effectiveSandbox), Descriptor.ProductName);
            startupDir = Foundation.Core.KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.Startup, effectiveSandbox);

            if (_ctx.IsSandboxActive)
            {
                desktopDir = Foundation.Core.SandboxEnvironmentSeam.AssertSandboxPathIfActive(desktopDir, effectiveSandbox);
                startMenuDir = Foundation.Core.SandboxEnvironmentSeam.AssertSandboxPathIfActive(startMenuDir, effectiveSandbox);
                startupDir = Foundation.Core.SandboxEnvironmentSeam.AssertSandboxPathIfActive(startupDir, effectiveSandbox);
            }
        }

        if (createIfMissing)
        {
            Directory.CreateDirectory(desktopDir);
            Directory.CreateDirectory(startMenuDir);
        }

        return (desktopDir, startMenuDir, startupDir);
    }

    /// <summary>
    /// Creates nothing when the executable is not found. Otherwise it writes Desktop and Start Menu
    /// shortcuts, plus Startup when allowed, each using the install folder as working directory and
    /// the executable's first icon. The returned paths go into the manifest.
    /// </summary>
    private List<string> CreateApplicationShortcuts(string installDir, bool includeStartupShortcut)
    {
        var shortcuts = new List<string>();
        var targetExePath = ResolveInstalledExecutablePath(installDir);
        if (!File.Exists(targetExePath)) return shortcuts;

        var (desktopDir, startMenuDir, startupDir) = ResolveShortcutDirectories(installDir, createIfMissing: true);
        var safeShortcutName = WindowsShortcutWriter.SanitizeShortcutFileName(Descriptor.DisplayName) + ".lnk";

        var desktopShortcutPath = Path.Combine(desktopDir, safeShortcutName);
        WindowsShortcutWriter.WriteShortcut(desktopShortcutPath, targetExePath, string.Empty, installDir, $"Launch {Descriptor.DisplayName}", targetExePath, 0);
        shortcuts.Add(desktopShortcutPath);

        var startMenuShortcutPath = Path.Combine(startMenuDir, safeShortcutName);
        WindowsShortcutWriter.WriteShortcut(startMenuShortcutPath, targetExePath, string.Empty, installDir, $"Launch {Descriptor.DisplayName}", targetExePath, 0);
        shortcuts.Add(startMenuShortcutPath);

        if (includeStartupShortcut)
        {
            Directory.CreateDirectory(startupDir);
            var startupShortcutPath = Path.Combine(startupDir, safeShortcutName);
            WindowsShortcutWriter.WriteShortcut(startupShortcutPath, targetExePath, string.Empty, installDir, $"Launch {Descriptor.DisplayName} at Sign-In", targetExePath, 0);
            shortcuts.Add(startupShortcutPath);
        }

        return shortcuts;
    }

    /// <summary>
    /// Checks only the configured resource name, not the payload.zip suffix fallback that
    /// OpenPayloadStream also tries.
    /// </summary>
    public bool HasEmbeddedPayload() =>
        _payloadAssembly.GetManifestResourceInfo(Descriptor.EffectiveEmbeddedPayloadResource) is not null;

    /// <summary>
    /// Online setup with a download URL or an explicit payload counts as available without opening
    /// anything. Otherwise a stream is opened and closed just to test that one exists.
    /// </summary>
    public bool HasPayloadSource(string? externalPayloadPath = null)
    {
        if (Descriptor.IsOnlineSetup)
        {
            if (!string.IsNullOrWhiteSpace(Descriptor.PayloadDownloadUrl) || !string.IsNullOrWhiteSpace(externalPayloadPath))
                return true;
        }

        using var stream = OpenPayloadStream(externalPayloadPath);
        return stream is not null;
    }

    public async Task<(bool Valid, string CombinedSha256, long TotalBytes, int TotalEntries, string Message)> VerifyPayloadAsync(
        string? externalPayloadPath = null,
        CancellationToken ct = default)
    {
        return await VerifyPayloadAsync(externalPayloadPath, null, null, ct);
    }

    /// <summary>
    /// Runs the same resolution as install, including any online download. The batch is disposed
    /// before returning, so staged downloads are deleted after verification.
    /// </summary>
    public async Task<(bool Valid, string CombinedSha256, long TotalBytes, int TotalEntries, string Message)> VerifyPayloadAsync(
        string? externalPayloadPath,
        string? offlineBundlePath,
        string? installProfile = null,
        CancellationToken ct = default)
    {
        await using var batch = await ResolvePayloadBatchAsync(externalPayloadPath, offlineBundlePath, installProfile, null, ct).ConfigureAwait(false);
        return (batch.Valid, batch.CombinedSha256, batch.TotalBytes, batch.TotalEntries, batch.Message);
    }

    /// <summary>
    /// Opens the payload twice: the first stream is read to its end for the hash and byte count,
    /// then a fresh stream feeds the ZIP check. The reported size is the compressed archive length.
    /// </summary>
    internal async Task<(bool Valid, string CombinedSha256, long TotalBytes, int TotalEntries, string Message)> VerifyLocalPayloadStreamAsync(
        string? externalPayloadPath,
        CancellationToken ct)
    {
        using var payloadStream = OpenPayloadStream(externalPayloadPath);
        if (payloadStream is null)
        {
            return (false, string.Empty, 0, 0, $"No embedded {Descriptor.DisplayName} payload archive or --payload file was found.");
        }

        var (hex, length) = await ComputeSha256AndLengthAsync(payloadStream, ct).ConfigureAwait(false);
        using var verifyStream = OpenPayloadStream(externalPayloadPath);
        if (verifyStream is null)
            return (false, hex, length, 0, "Unable to reopen payload archive for central directory verification.");

        var (ok, entryCount, message) = CountAndVerifyZipEntries(verifyStream);
        if (!ok) return (false, hex, length, entryCount, message);

        var msg = $"Verified {Descriptor.DisplayName} v{InstallerVersion} payload ({entryCount:N0} files, {length:N0} compressed bytes, SHA-256: {hex}).";
        _ctx.WriteLog("INFO", msg);
        return (true, hex, length, entryCount, msg);
    }

    /// <summary>
    /// Verifies any importable single-file ZIP suite artifact (.zip, .exe, etc.).
    /// </summary>
    internal static async Task<(bool Valid, string CombinedSha256, long TotalBytes, int TotalEntries, string Message)> VerifySingleZipFileAsync(
        string zipFilePath,
        long? expectedSizeBytes,
        string? expectedSha256Hex,
        CancellationToken ct)
    {
        // Checks the size first, then the hash, then the archive structure on a second stream,
        // returning at the first mismatch. A missing file throws from FileStream instead of
        // returning a result.
        using var fs = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536, useAsync: true);
        var (hex, total) = await ComputeSha256AndLengthAsync(fs, ct).ConfigureAwait(false);
        // The size check is skipped when the expected size is null or not positive. The hash
        // comparison ignores case and the expected value's surrounding spaces.
        if (expectedSizeBytes.HasValue && expectedSizeBytes.Value > 0 && total != expectedSizeBytes.Value)
        {
            return (false, hex, total, 0, $"Byte size mismatch for '{Path.GetFileName(zipFilePath)}': expected {expectedSizeBytes.Value}, got {total}.");
        }
        if (!string.IsNullOrWhiteSpace(expectedSha256Hex) && !string.Equals(hex, expectedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return (false, hex, total, 0, $"SHA-256 mismatch for '{Path.GetFileName(zipFilePath)}': expected {expectedSha256Hex}, got {hex}.");
        }

        using var verifyStream = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536, useAsync: true);
        var (ok, count, msg) = CountAndVerifyZipEntries(verifyStream);
        return ok
            ? (true, hex, total, count, $"Verified '{Path.GetFileName(zipFilePath)}' ({count:N0} files).")
            : (false, hex, total, count, msg);
    }

    /// <summary>
    /// Hashes the stream in 64 KiB blocks from its current position to the end, counting the bytes
    /// read, and returns lowercase hex. An empty stream gives length 0 and the hash of no input.
    /// </summary>
    private static async Task<(string Hex, long TotalBytes)> ComputeSha256AndLengthAsync(Stream stream, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        var buffer = new byte[65536];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(buffer, 0, read, null, 0);
            total += read;
        }

        sha.TransformFinalBlock([], 0, 0);
        return (Convert.ToHexString(sha.Hash!).ToLowerInvariant(), total);
    }

    /// <summary>
    /// Opens and enumerates ZIP entries to certify the <see cref="ZipArchive"/> central directory is valid
    /// before any file writes. Counts only non-directory entries.
    /// </summary>
    private static (bool Valid, int EntryCount, string Message) CountAndVerifyZipEntries(Stream zipStream)
    {
        // Only entries with a file name are counted, so an archive holding only folders is
        // rejected for having zero installable files. Malformed data surfaces as
        // InvalidDataException and becomes an invalid result; other exceptions propagate. The
        // stream is disposed along with the archive.
        var count = 0;
        try
        {
            using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: false);
            long expanded = 0;
            foreach (var entry in zip.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name)) continue;
                count++;
                expanded += entry.Length;
                // When the cap is hit, the count reached so far is returned with the failure.
                if (expanded > MaxArchiveExpandedBytes)
                    return (false, count, "Payload archive exceeds maximum allowed uncompressed size boundary.");
            }
        }
        catch (InvalidDataException ide)
        {
            return (false, count, $"Invalid ZIP payload archive: {ide.Message}");
        }

        return count > 0
            ? (true, count, string.Empty)
            : (false, 0, "Payload archive contains zero installable files.");
    }

    /// <summary>
    /// One verified archive. A null LocalZipPath means the embedded resource opened through
    /// OpenPayloadStream, and RelativeSubdir places its contents below the install folder.
    /// </summary>
    internal sealed record ResolvedPayloadItem(
        string DisplayLabel,
        string? LocalZipPath,
        string? RelativeSubdir,
        string Sha256Hex,
        long SizeBytes,
        int EntryCount);

    /// <summary>
    /// Result of payload resolution. Only batches from a download carry StagingTempDir, and
    /// disposal deletes that folder, so extraction must finish before the batch is disposed.
    /// </summary>
    internal sealed class ResolvedPayloadBatch : IAsyncDisposable
    {
        public bool Valid { get; init; }
        public string Message { get; init; } = string.Empty;
        public string CombinedSha256 { get; init; } = string.Empty;
        public long TotalBytes { get; init; }
        public int TotalEntries { get; init; }
        public List<ResolvedPayloadItem> Items { get; init; } = [];
        public string? StagingTempDir { get; init; }

        /// <summary>
        /// Deletion errors are ignored, so disposal never throws, and running it twice is harmless.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            if (!string.IsNullOrWhiteSpace(StagingTempDir) && Directory.Exists(StagingTempDir))
            {
                try { Directory.Delete(StagingTempDir, recursive: true); } catch { }
            }
            return ValueTask.CompletedTask;
        }
    }
}
