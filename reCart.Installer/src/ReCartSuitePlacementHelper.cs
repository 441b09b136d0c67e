/*
 * Works out where the engine is installed: a suite root and a versioned side-by-side folder under
 * engines\reCart\v0.1.3 beneath it. Path classifiers tell a suite folder, a foreign product's
 * folder and an existing own install apart. NormalizeWizardInstallDir and ResolvePlacement use
 * those classifiers to turn typed, browsed, registry or default paths into final directories, with
 * isolation and sandbox containment checks. Other helpers write and remove the engine's marker
 * files and keep the wizard's two directory boxes in step. Nearly every path passes through
 * NormalizeTrimmedFullPath first, so comparisons see trimmed, absolute paths without trailing
 * separators.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Foundation.Core;
using Foundation.Installer;
using reCart.Contracts;

namespace reCart.Installer;

/// <summary>
/// Suite root (reEngine) + side-by-side engine dir (v0.1.3) resolution.
/// </summary>
internal static class ReCartSuitePlacementHelper
{
    /// <summary>
    /// These are current-user uninstall keys whose InstallLocation TryDiscoverHostSuiteRoot reads,
    /// this engine's key first and then the suite's.
    /// </summary>
    private const string ReCartUninstallSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\reCart";
    private const string ReEngineUninstallSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\reEngine";
    /// <summary>
    /// This key holds LastInstallBaseDir, which is read only when neither uninstall key gives a
    /// usable location.
    /// </summary>
    private const string IxriDorSubKey = @"Software\IxriDor";

    /// <summary>
    /// This is the leaf of every side-by-side engine dir, and NormalizeWizardInstallDir treats a
    /// path already ending in it as final.
    /// </summary>
    private static string VersionFolder => "v0.1.3";

    /// <summary>
    /// One hint is enough: a leaf named reEngine, a suite executable, uninstaller or core dll, or
    /// an engines or toolchain subfolder. For example, C:\X\Suite counts if it holds an engines
    /// folder. Whitespace input gives false.
    /// </summary>
    internal static bool IsReEngineDirectory(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        var n = NormalizeTrimmedFullPath(dir);
        return string.Equals(Path.GetFileName(n), "reEngine", StringComparison.OrdinalIgnoreCase)
            || File.Exists(Path.Combine(n, "reEngine.exe"))
            || File.Exists(Path.Combine(n, "app", "reEngine.exe"))
            || File.Exists(Path.Combine(n, "app", "reEngine-Uninstall.exe"))
            || File.Exists(Path.Combine(n, "reEngine.Core.dll"))
            || Directory.Exists(Path.Combine(n, "engines"))
            || Directory.Exists(Path.Combine(n, "toolchain"));
    }

    /// <summary>
    /// The manifest is ours when its root object has a product_name, appId or engineId string
    /// naming this engine or a legacy alias, with names compared case-insensitively. A missing
    /// file, a non-object root, or a read or parse failure all give false.
    /// </summary>
    internal static bool IsOwnInstallManifest(string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath)) return false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return false;
            return doc.RootElement.EnumerateObject().Any(p =>
                (p.Name.Equals("product_name", StringComparison.OrdinalIgnoreCase)
                 || p.Name.Equals("appId", StringComparison.OrdinalIgnoreCase)
                 || p.Name.Equals("engineId", StringComparison.OrdinalIgnoreCase))
                && p.Value.ValueKind == System.Text.Json.JsonValueKind.String
                && IsOwnEngineOrAliasToken(p.Value.GetString()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both app\install-manifest.json and the root install-manifest.json are checked. Any present
    /// one not recognised as ours marks the folder as another product's, and that includes a
    /// malformed manifest, because IsOwnInstallManifest returns false for it.
    /// </summary>
    internal static bool HasOtherInstallManifest(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
        var n = NormalizeTrimmedFullPath(dir);
        return new[] { Path.Combine(n, "app", "install-manifest.json"), Path.Combine(n, "install-manifest.json") }
            .Any(p => File.Exists(p) && !IsOwnInstallManifest(p));
    }

    /// <summary>
    /// Suite folders and folders with a foreign manifest are ruled out first, so a suite that
    /// happens to hold one of these executables is still redirected to its side-by-side folder.
    /// </summary>
    internal static bool HasDirectInstallation(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
        var n = NormalizeTrimmedFullPath(dir);
        if (IsReEngineDirectory(n) || HasOtherInstallManifest(n)) return false;
        return File.Exists(Path.Combine(n, "reCart.exe"))
            || File.Exists(Path.Combine(n, "reCartOne.exe"))
            || File.Exists(Path.Combine(n, "reNes.exe"))
            || File.Exists(Path.Combine(n, "app", "reCart.Player.exe"))
            || IsOwnInstallManifest(Path.Combine(n, "app", "install-manifest.json"))
            || IsOwnInstallManifest(Path.Combine(n, "install-manifest.json"))
            || IsOwnEngineManifest(Path.Combine(n, "engine.manifest.json"));
    }

    /// <summary>
    /// For example, suite root C:\S gives C:\S\engines\reCart\v0.1.3, while an empty root gives the
    /// relative path engines\reCart\v0.1.3.
    /// </summary>
    internal static string BuildSideBySideInstallDir(string suiteRoot) =>
        Path.Combine(NormalizeTrimmedFullPath(suiteRoot), "engines", "reCart", VersionFolder);

    /// <summary>
    /// This is the default layout under the local programs folder, which the sandbox argument can
    /// redirect.
    /// </summary>
    internal static string ResolveDefaultSuiteInstallDir(SandboxResolution? sandbox = null) =>
        Path.GetFullPath(Path.Combine(KnownFolderPaths.ResolveLocalProgramsDirectory(sandbox), "IxriDor", "reEngine"));

    /// <summary>
    /// Resolution runs in this order: the path itself if it holds engines or toolchain; else the
    /// parent of the nearest ancestor named engines; else, for a suite-like folder, its parent when
    /// that parent looks like a suite and is not a drive root; else the input unchanged. For
    /// example, C:\S\engines\reCart\v0.1.3 gives C:\S.
    /// </summary>
    internal static string ResolveSuiteRootFromCandidate(string candidatePath)
    {
        var n = NormalizeTrimmedFullPath(candidatePath);
        if (Directory.Exists(Path.Combine(n, "engines")) || Directory.Exists(Path.Combine(n, "toolchain")))
            return n;
        // The walk starts at the path itself and climbs until Parent is null at the drive root.
        for (var c = new DirectoryInfo(n); c != null; c = c.Parent!)
        {
            // An engines folder with no parent, at the drive root, is skipped.
            if (!string.Equals(c.Name, "engines", StringComparison.OrdinalIgnoreCase) || c.Parent == null) continue;
            return NormalizeTrimmedFullPath(c.Parent.FullName);
        }
        // This covers a suite-like folder nested in another, such as C:\P\reEngine\reEngine, which
        // resolves to C:\P\reEngine.
        if (IsReEngineDirectory(n))
        {
            var p = Directory.GetParent(n);
            if (p != null
                && !string.Equals(p.FullName, Path.GetPathRoot(p.FullName), StringComparison.OrdinalIgnoreCase)
                && (string.Equals(p.Name, "reEngine", StringComparison.OrdinalIgnoreCase)
                    || Directory.Exists(Path.Combine(p.FullName, "engines"))
                    || Directory.Exists(Path.Combine(p.FullName, "toolchain"))))
                return NormalizeTrimmedFullPath(p.FullName);
        }
        return n;
    }

    /// <summary>Maps Browse output to side-by-side engine dir.</summary>
    internal static string NormalizeWizardInstallDir(string rawPath)
    {
        // Empty input gives empty output, and the wizard sync reads that as leaving the box alone.
        if (string.IsNullOrWhiteSpace(rawPath)) return string.Empty;
        var n = NormalizeTrimmedFullPath(rawPath);
        var leaf = Path.GetFileName(n);
        var parentName = Directory.GetParent(n)?.Name ?? string.Empty;
        // A suite folder or a foreign product's folder is never used directly; the engine goes
        // into that suite's side-by-side folder.
        if (IsReEngineDirectory(n) || HasOtherInstallManifest(n))
            return BuildSideBySideInstallDir(ResolveSuiteRootFromCandidate(n));
        // The path is kept as typed when it is an existing own install, a folder already named for
        // this version, or any v-prefixed folder under a folder named for this engine or an alias,
        // such as ...\reCart\v0.2.
        if (HasDirectInstallation(n)
            || string.Equals(leaf, VersionFolder, StringComparison.OrdinalIgnoreCase)
            || (IsOwnEngineOrAliasToken(parentName) && leaf.StartsWith("v", StringComparison.OrdinalIgnoreCase)))
            return n;
        // For a folder named for the engine, the version is appended: C:\S\engines\reCart gives
        // C:\S\engines\reCart\v0.1.3.
        if (IsOwnEngineOrAliasToken(leaf)) return Path.Combine(n, VersionFolder);
        // For an engines folder, reCart and the version are appended directly, without resolving a
        // suite root.
        if (string.Equals(leaf, "engines", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(n, "reCart", VersionFolder);
        // Any other folder named reEngine is taken as the suite root, and anything else as a base
        // that gets a reEngine child. For example, D:\Games gives
        // D:\Games\reEngine\engines\reCart\v0.1.3.
        return BuildSideBySideInstallDir(string.Equals(leaf, "reEngine", StringComparison.OrdinalIgnoreCase) ? n : Path.Combine(n, "reEngine"));
    }

    /// <summary>
    /// The explicit suite dir wins over the explicit reEngine dir. With neither, the explicit
    /// install dir gives the root; with none at all, host registry discovery, then the isolated
    /// root's reEngine child, then the default. Host discovery is skipped when host mutations are
    /// suppressed and in isolated test runs.
    /// </summary>
    internal static SuitePlacementResolution ResolvePlacement(
        InstallerRuntimeContext ctx,
        string? explicitInstallDir,
        string? explicitSuiteDir,
        string? explicitReEngineDir)
    {
        var explicitRoot = !string.IsNullOrWhiteSpace(explicitSuiteDir) ? explicitSuiteDir : explicitReEngineDir;
        // The isolated root is resolved before anything else, so an isolated run without a usable
        // data dir throws before any registry read.
        var isolatedRoot = ctx.IsIsolatedTestProcess ? ResolveIsolatedRootOrThrow(ctx, explicitInstallDir) : null;
        var sandbox = ctx.IsSandboxActive ? ctx.Sandbox : null;
        var hostSuite = ctx.ShouldSuppressHostMutations || ctx.IsIsolatedTestProcess ? null : TryDiscoverHostSuiteRoot(ctx.Registry, sandbox);

        var suiteRoot = string.IsNullOrWhiteSpace(explicitRoot)
            ? string.IsNullOrWhiteSpace(explicitInstallDir)
                ? hostSuite ?? (isolatedRoot != null ? Path.Combine(isolatedRoot, "reEngine") : ResolveDefaultSuiteInstallDir(sandbox))
                : ResolveSuiteRootFromCandidate(explicitInstallDir)
            : ResolveSuiteRootFromCandidate(explicitRoot);
        // Containment is checked here for the root and again after any override of the engine dir,
        // so no explicit path can leave the isolated root.
        if (isolatedRoot != null) suiteRoot = AssertContainedOrThrow(suiteRoot, isolatedRoot);

        var resolved = BuildSideBySideInstallDir(suiteRoot);
        // An explicit install dir replaces the derived engine dir, unless it points at a suite or
        // a foreign product; then it is sent to that suite's side-by-side folder.
        if (!string.IsNullOrWhiteSpace(explicitInstallDir))
        {
            // The containment check comes before classification, so the file probes never look
            // outside the isolated root.
            var norm = isolatedRoot != null ? AssertContainedOrThrow(NormalizeTrimmedFullPath(explicitInstallDir), isolatedRoot) : NormalizeTrimmedFullPath(explicitInstallDir);
            resolved = IsReEngineDirectory(norm) || HasOtherInstallManifest(norm) ? BuildSideBySideInstallDir(ResolveSuiteRootFromCandidate(norm)) : norm;
        }
        if (isolatedRoot != null) resolved = AssertContainedOrThrow(resolved, isolatedRoot);
        // Sandbox checks run last, on the final values, and the paths they return are the ones
        // used.
        if (sandbox is { IsSandboxActive: true })
        {
            suiteRoot = SandboxEnvironmentSeam.AssertSandboxPathIfActive(suiteRoot, sandbox);
            resolved = SandboxEnvironmentSeam.AssertSandboxPathIfActive(resolved, sandbox);
        }
        return new SuitePlacementResolution(suiteRoot, resolved);
    }

    /// <summary>
    /// The folder is created, then engine.manifest.json and then .ready are written with one shared
    /// UTC timestamp, formatted in the invariant culture. Because the writes run in sequence,
    /// .ready exists only if the manifest write succeeded.
    /// </summary>
    internal static void WriteEngineMetadataAndReadyMarker(string installDir)
    {
        var safe = NormalizeTrimmedFullPath(installDir);
        Directory.CreateDirectory(safe);
        var ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        // This engineId is what IsOwnEngineManifest later reads to recognise the folder as an own
        // install.
        WriteAtomicJson(Path.Combine(safe, "engine.manifest.json"), new
        {
            schemaVersion = 2,
            kind = "engine-manifest",
            engineId = "reCart",
            supportedAliases = CartEngineConstants.LegacyAliasEngineIds,
            consoleId = "recart",
            engineName = "reCart",
            releaseGeneration = "0.1.3",
            appVersion = "0.1.3",
            canonLEmber = "0.6.2",
            emberScribe = "0.6.0",
            compatibilityBlackScreen = "0.1.x",
            supportedEngineTracks = CartEngineConstants.SupportedEngineTracks,
            consoleType = "nes",
            mainExecutable = "reCart.exe",
            runtimeAssembly = "app/reCart.Decomp.dll",
            supportedCapabilities = "opengl",
            executionTierMode = CartExecutionTierModeCodec.ToCanonicalId(CartExecutionTierMode.StaticAotOnly),
            timestamp = ts
        });
        WriteAtomicJson(Path.Combine(safe, ".ready"), new
        {
            engineId = "reCart",
            supportedAliases = CartEngineConstants.LegacyAliasEngineIds,
            consoleId = "recart",
            version = "0.1.3",
            canonLEmber = "0.6.2",
            emberScribe = "0.6.0",
            timestamp = ts
        });
    }

    /// <summary>
    /// The marker files and any manifest under app are deleted, then the folder is removed
    /// non-recursively only if it is now empty, so leftover files keep it. Whitespace input does
    /// nothing.
    /// </summary>
    internal static void RemoveEngineMetadataOnUninstall(string installDir)
    {
        if (string.IsNullOrWhiteSpace(installDir)) return;
        var n = NormalizeTrimmedFullPath(installDir);
        foreach (var rel in new[] { ".ready", "engine.manifest.json", Path.Combine("app", "engine.manifest.json") })
        {
            var p = Path.Combine(n, rel);
            if (File.Exists(p)) File.Delete(p);
        }
        if (Directory.Exists(n) && !Directory.EnumerateFileSystemEntries(n).Any()) Directory.Delete(n, false);
    }

    /// <summary>
    /// Links the engine-dir and suite-dir boxes so that editing or browsing one updates the other.
    /// The flags, the last values and the re-entry guard live in a closure shared by every handler.
    /// A box that the user sets to something the other box's sync did not produce becomes custom
    /// and is no longer overwritten.
    /// </summary>
    internal static void WireWizardAutoSortHandlers(InstallerWizardForm wizard)
    {
        var updating = false;
        var customPrimary = false;
        var customSecondary = false;
        var lastPrimary = NormalizeTrimmedFullPath(wizard.InstallDirTextBox.Text);
        var lastSuite = NormalizeTrimmedFullPath(wizard.SecondaryDirTextBox.Text);

        // With fromSuite false, the engine box is normalized and, unless the suite box is custom,
        // the suite is derived from it. With fromSuite true, the suite box is normalized and the
        // engine box is rewritten unless it is custom, non-empty and differs from the last
        // suite-derived value.
        void Sync(bool fromSuite)
        {
            // This guard blocks re-entry, and the finally clears it even after the early returns.
            if (updating) return;
            updating = true;
            try
            {
                if (!fromSuite)
                {
                    var p = NormalizeWizardInstallDir(wizard.InstallDirTextBox.Text);
                    if (string.IsNullOrWhiteSpace(p)) return;
                    SetBox(wizard.InstallDirTextBox, p);
                    // lastPrimary keeps the last value set from the suite, so the suite sync can
                    // tell the user's own engine dir from it.
                    if (!p.Equals(lastPrimary, StringComparison.OrdinalIgnoreCase))
                    {
                        customPrimary = true;
                    }
                    if (!customSecondary)
                    {
                        // Recording the derived suite lets the next suite sync see no user change
                        // and leave the suite box uncustom.
                        lastSuite = ResolveSuiteRootFromCandidate(p);
                        SetBox(wizard.SecondaryDirTextBox, lastSuite);
                    }
                    return;
                }
                if (string.IsNullOrWhiteSpace(wizard.SecondaryDirTextBox.Text)) return;
                var suite = ResolveSuiteRootFromCandidate(wizard.SecondaryDirTextBox.Text);
                SetBox(wizard.SecondaryDirTextBox, suite);
                if (!suite.Equals(lastSuite, StringComparison.OrdinalIgnoreCase))
                {
                    customSecondary = true;
                    lastSuite = suite;
                }
                var primary = NormalizeTrimmedFullPath(wizard.InstallDirTextBox.Text);
                if (!customPrimary || string.IsNullOrWhiteSpace(primary) || primary.Equals(lastPrimary, StringComparison.OrdinalIgnoreCase))
                {
                    // Recording this value lets the next engine sync treat it as suite-derived
                    // rather than custom.
                    lastPrimary = BuildSideBySideInstallDir(suite);
                    SetBox(wizard.InstallDirTextBox, lastPrimary);
                }
            }
            finally
            {
                updating = false;
            }
        }

        DisableMnemonics(wizard);
        HookInputSync(wizard.InstallDirTextBox, wizard.BrowseButton, () => Sync(false));
        // The second browse button is the first other button whose text starts with Browse. If
        // there is none, the suite box is still synced on leave, on validating and on Enter.
        var secondaryBrowse = EnumerateButtons(wizard).FirstOrDefault(b => b != wizard.BrowseButton && b.Text.StartsWith("Browse", StringComparison.OrdinalIgnoreCase));
        HookInputSync(wizard.SecondaryDirTextBox, secondaryBrowse, () => Sync(true));
        // Syncing the suite and then the engine on mouse-down and on focus makes both boxes
        // consistent before the primary button's click acts on them.
        wizard.PrimaryButton.MouseDown += (_, _) =>
        {
            Sync(true);
            Sync(false);
        };
        wizard.PrimaryButton.Enter += (_, _) =>
        {
            Sync(true);
            Sync(false);
        };
    }

    /// <summary>
    /// In isolated test mode the data dir is the root. Without one, an explicit install dir
    /// accepted by IsSafeIsolatedInstallDirectory is used instead; anything else throws.
    /// </summary>
    private static string ResolveIsolatedRootOrThrow(InstallerRuntimeContext ctx, string? explicitInstallDir)
    {
        if (string.IsNullOrWhiteSpace(ctx.DataDirectory))
        {
            if (string.IsNullOrWhiteSpace(explicitInstallDir) || !InstallerRuntimeContext.IsSafeIsolatedInstallDirectory(explicitInstallDir))
                throw new InvalidOperationException("Fail-Closed Isolation Violation: APP_ISOLATED_TEST=1 requires explicit --data-dir.");
            return Path.GetFullPath(explicitInstallDir);
        }
        return ctx.DataDirectory;
    }

    /// <summary>
    /// The first InstallLocation that is fully qualified, and inside the sandbox when one is
    /// active, is resolved to its suite root. Otherwise LastInstallBaseDir is used, and null is
    /// returned when nothing qualifies.
    /// </summary>
    private static string? TryDiscoverHostSuiteRoot(IPlatformRegistry registry, SandboxResolution? sandbox)
    {
        foreach (var sub in new[] { ReCartUninstallSubKey, ReEngineUninstallSubKey })
        {
            var loc = registry.GetValue(PlatformRegistryHive.CurrentUser, sub, "InstallLocation")?.AsString();
            // Relative and drive-relative values are rejected so they are never resolved against
            // the current directory.
            if (string.IsNullOrWhiteSpace(loc) || !Path.IsPathFullyQualified(loc.Trim())) continue;
            var n = NormalizeTrimmedFullPath(loc.Trim());
            if (sandbox is not { IsSandboxActive: true } || SandboxEnvironmentSeam.IsPathWithinSandbox(n, sandbox))
                return ResolveSuiteRootFromCandidate(n);
        }
        var last = registry.GetValue(PlatformRegistryHive.CurrentUser, IxriDorSubKey, "LastInstallBaseDir")?.AsString();
        if (string.IsNullOrWhiteSpace(last) || !Path.IsPathFullyQualified(last.Trim())) return null;
        var b = NormalizeTrimmedFullPath(last.Trim());
        // LastInstallBaseDir may name the suite itself or its base. For a base, the default
        // IxriDor\reEngine layout is appended.
        var suite = string.Equals(Path.GetFileName(b), "reEngine", StringComparison.OrdinalIgnoreCase) ? b : Path.Combine(b, "IxriDor", "reEngine");
        return sandbox is { IsSandboxActive: true } && !SandboxEnvironmentSeam.IsPathWithinSandbox(suite, sandbox) ? null : suite;
    }

    /// <summary>
    /// Unlike IsOwnInstallManifest, only engineId counts, and any exception gives false.
    /// </summary>
    private static bool IsOwnEngineManifest(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("engineId", out var id)
                && id.ValueKind == System.Text.Json.JsonValueKind.String
                && IsOwnEngineOrAliasToken(id.GetString());
        }
        catch { return false; }
    }

    /// <summary>
    /// The match is trimmed and case-insensitive against the engine id and its legacy aliases; null
    /// or whitespace gives false.
    /// </summary>
    private static bool IsOwnEngineOrAliasToken(string? token) =>
        !string.IsNullOrWhiteSpace(token)
        && (token.Trim().Equals("reCart", StringComparison.OrdinalIgnoreCase)
            || token.Trim().Equals("recart", StringComparison.OrdinalIgnoreCase)
            || CartEngineConstants.LegacyAliasEngineIds.Any(a => token.Trim().Equals(a, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The JSON is written as indented UTF-8 without a BOM, with a trailing newline, to a sibling
    /// .tmp file, which then replaces the target. A reader therefore sees the old file or the whole
    /// new one, not a partly written one.
    /// </summary>
    private static void WriteAtomicJson(string targetPath, object payload)
    {
        var temp = targetPath + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine, new System.Text.UTF8Encoding(false));
        File.Move(temp, targetPath, true);
    }

    /// <summary>
    /// The contained path comes from AssertPathContained; its InvalidOperationException is handed
    /// to ThrowContainmentViolation with the original message and exception.
    /// </summary>
    private static string AssertContainedOrThrow(string candidate, string root)
    {
        try { return AppEnvironment.AssertPathContained(candidate, root); }
        catch (InvalidOperationException ex)
        {
            SandboxEnvironmentSeam.ThrowContainmentViolation(ex.Message, ex);
            return candidate;
        }
    }

    /// <summary>
    /// Sync runs on a browse click, on leaving the box, on validating and on the Enter key.
    /// </summary>
    private static void HookInputSync(TextBox box, Button? browse, Action sync)
    {
        if (browse != null) browse.Click += (_, _) => sync();
        box.Leave += (_, _) => sync();
        box.Validating += (_, _) => sync();
        box.KeyDown += (_, e) =>
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter) sync();
        };
    }

    /// <summary>
    /// The trimmed text is compared ordinally, so a case-only difference still writes; after a
    /// write the caret goes to the end.
    /// </summary>
    private static void SetBox(TextBox tb, string value)
    {
        if (!string.Equals(tb.Text.Trim(), value, StringComparison.Ordinal))
        {
            tb.Text = value;
            tb.SelectionStart = value.Length;
        }
    }

    /// <summary>
    /// This recurses through every descendant label and button, so an ampersand in a path shows
    /// literally instead of marking an access key.
    /// </summary>
    private static void DisableMnemonics(System.Windows.Forms.Control root)
    {
        foreach (System.Windows.Forms.Control c in root.Controls)
        {
            if (c is Label l) l.UseMnemonic = false;
            else if (c is ButtonBase b) b.UseMnemonic = false;
            if (c.HasChildren) DisableMnemonics(c);
        }
    }

    /// <summary>
    /// The search is depth-first, with each button yielded before its descendants.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Button> EnumerateButtons(System.Windows.Forms.Control root)
    {
        foreach (System.Windows.Forms.Control c in root.Controls)
        {
            if (c is Button b) yield return b;
            foreach (var nested in EnumerateButtons(c)) yield return nested;
        }
    }

    /// <summary>
    /// Whitespace and surrounding quotes are trimmed, the path is made absolute, and trailing
    /// separators are stripped except from a root such as C:\. For example, "C:\S\" gives C:\S. If
    /// GetFullPath throws, the trimmed text without trailing separators comes back, and it may
    /// still be relative.
    /// </summary>
    internal static string NormalizeTrimmedFullPath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath)) return string.Empty;
        var trimmed = rawPath.Trim().Trim('"');
        try
        {
            var full = Path.GetFullPath(trimmed);
            var root = Path.GetPathRoot(full) ?? string.Empty;
            return !string.IsNullOrEmpty(root) && string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                ? full
                : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch { return trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    }
}
