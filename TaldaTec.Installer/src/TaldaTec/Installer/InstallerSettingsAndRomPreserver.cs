/*
 * Carries a game's data folder through a reinstall. Before the install it copies the rom tree and
 * the settings JSON files into a fresh temp folder. After the install it copies back only the
 * files the new install lacks, seeds settings.json when absent, writes a .keep marker into an
 * empty rom folder, and saves the install profile and folder choices through SettingsDomainStore.
 * CapturePreUpgradeSnapshot must run before the install, and RestoreAndPersistAfterInstall after
 * it with the snapshot the first call returned; both do nothing in a dry run or with a blank data
 * folder. TryReadSavedInstallSettings reads the saved choices back for a later run.
 */
using System.Text;
using System.Text.Json;
using Foundation.Installer;
using reEngine.Core.Updates;

namespace TaldaTec.Installer;

// ---------------------------------------------------------------------
// Settings + rom preservation and re-persistence
// ---------------------------------------------------------------------

internal static class InstallerSettingsAndRomPreserver
{
    /// <summary>
    /// Used only for the .keep marker write; the false argument makes the encoder emit no
    /// byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Returns null with nothing copied when there is nothing to keep; otherwise the snapshot holds
    /// the full data path, the temp copy and the rom and settings file counts.
    /// </summary>
    internal static PreUpgradePreservationSnapshot? CapturePreUpgradeSnapshot(
        string effectiveDataDir,
        InstallerRuntimeContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.DryRun || string.IsNullOrWhiteSpace(effectiveDataDir))
        {
            return null;
        }

        var fullData = Path.GetFullPath(effectiveDataDir);
        var romDir = Path.Combine(fullData, "rom");
        var configDir = Path.Combine(fullData, "config");
        var legacyRootSettings = Path.Combine(fullData, "settings.json");

        // The rom check searches subfolders at any depth, while settings must match settings*.json
        // directly inside config, so config\settings.local.json counts but a settings file in a
        // config subfolder does not.
        var hasRom = Directory.Exists(romDir) && Directory.EnumerateFiles(romDir, "*", SearchOption.AllDirectories).Any();
        var hasConfigSettings = Directory.Exists(configDir)
            && Directory.EnumerateFiles(configDir, "settings*.json", SearchOption.TopDirectoryOnly).Any();
        var hasLegacy = File.Exists(legacyRootSettings);

        if (!hasRom && !hasConfigSettings && !hasLegacy)
        {
            return null;
        }

        // A new GUID per call keeps two captures from sharing a temp folder; the folder is created
        // before any copy.
        var temp = Path.Combine(Path.GetTempPath(), "mgr_preserve_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);

        // Rom files keep their relative subfolder layout under temp\rom.
        var romFiles = hasRom ? CopyDirectoryFiles(romDir, Path.Combine(temp, "rom")) : 0;
        var settingFiles = 0;
        // Config settings take precedence: the root settings.json is copied only when config holds
        // no settings*.json file. Example: config has settings.json and settings.local.json, so
        // settingFiles=2 and the root file is not captured.
        if (hasConfigSettings)
        {
            var tempConfig = Path.Combine(temp, "config");
            Directory.CreateDirectory(tempConfig);
            foreach (var src in Directory.EnumerateFiles(configDir, "settings*.json", SearchOption.TopDirectoryOnly))
            {
                File.Copy(src, Path.Combine(tempConfig, Path.GetFileName(src)), overwrite: true);
                settingFiles++;
            }
        }
        else if (hasLegacy)
        {
            File.Copy(legacyRootSettings, Path.Combine(temp, "settings.json"), overwrite: true);
            settingFiles++;
        }

        ctx.WriteLog("PRESERVE", $"Captured pre-upgrade snapshot (romFiles={romFiles}, settingsFiles={settingFiles}) from '{fullData}'.");
        return new PreUpgradePreservationSnapshot(fullData, temp, romFiles, settingFiles);
    }

    /// <summary>
    /// A null snapshot skips the merge, but the folders, marker, seeding and saved values below are
    /// still handled.
    /// </summary>
    internal static void RestoreAndPersistAfterInstall(
        PreUpgradePreservationSnapshot? snapshot,
        string effectiveDataDir,
        string installDir,
        string profileId,
        string? suiteInstallDir,
        string? reEngineInstallDir,
        InstallerRuntimeContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.DryRun || string.IsNullOrWhiteSpace(effectiveDataDir))
        {
            return;
        }

        var fullData = Path.GetFullPath(effectiveDataDir);
        var romDir = Path.Combine(fullData, "rom");
        var configDir = Path.Combine(fullData, "config");
        // Created up front so the marker, the seeded settings and the store have their folders
        // even on a first install with no snapshot.
        Directory.CreateDirectory(romDir);
        Directory.CreateDirectory(configDir);

        var restoredRom = 0;
        var restoredSettings = 0;

        // If the temp folder has gone missing since capture, the merge is skipped rather than
        // failing.
        if (snapshot is not null && Directory.Exists(snapshot.TempRoot))
        {
            var tempRom = Path.Combine(snapshot.TempRoot, "rom");
            if (Directory.Exists(tempRom))
            {
                restoredRom = RestoreMissingFiles(tempRom, romDir);
            }

            var tempConfig = Path.Combine(snapshot.TempRoot, "config");
            if (Directory.Exists(tempConfig))
            {
                restoredSettings = RestoreMissingFiles(tempConfig, configDir);
            }

            // Legacy top-level settings.json (defensive: only when canonical config is absent).
            var tempLegacy = Path.Combine(snapshot.TempRoot, "settings.json");
            var configCanonical = Path.Combine(configDir, "settings.json");
            // Example: the snapshot holds only a root settings.json and the install wrote no
            // config\settings.json, so it is copied there and restoredSettings becomes 1.
            if (File.Exists(tempLegacy) && !File.Exists(configCanonical))
            {
                File.Copy(tempLegacy, configCanonical, overwrite: false);
                restoredSettings++;
            }
        }

        // Order matters: the marker is checked only after restored roms are back, so a refilled
        // rom folder gets no .keep, and seeding runs before the store loads, so the store opens
        // after the settings file has been restored or seeded.
        EnsurePreloadRomKeepMarker(romDir);
        SeedDefaultSettingsIfMissing(fullData, configDir, installDir);

        var store = new SettingsDomainStore(fullData);
        var bundle = store.LoadOrMigrate();
        var core = bundle.Core;

        // ExtensionData is created when null so the writes below always have a dictionary; its
        // keys compare case-insensitively.
        core.ExtensionData ??= new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // The normalized id, not the raw argument, is what gets saved and logged.
        var normalized = InstallerArgsAndContainment.NormalizeProfileId(profileId);
        bundle.Core.ExtensionData["moduleId"] = JsonSerializer.SerializeToElement("selvonia-outerfortress-cart-01");
        bundle.Core.ExtensionData["installProfile"] = JsonSerializer.SerializeToElement(normalized);
        bundle.Core.ExtensionData["umbrellaSubpath"] = JsonSerializer.SerializeToElement("IxriDor\\reEngine\\games\\SelvoNia-OuterFortress-Cart-01");
        // Suite and engine folders are written only when given, so a blank value leaves any entry
        // already loaded from settings unchanged.
        if (!string.IsNullOrWhiteSpace(suiteInstallDir))
        {
            bundle.Core.ExtensionData["suiteInstallDir"] = JsonSerializer.SerializeToElement(InstallerArgsAndContainment.NormalizeSuiteRoot(suiteInstallDir));
        }

        if (!string.IsNullOrWhiteSpace(reEngineInstallDir))
        {
            bundle.Core.ExtensionData["reEngineInstallDir"] = JsonSerializer.SerializeToElement(InstallerArgsAndContainment.SafeFullTrim(reEngineInstallDir));
        }

        store.SaveCore(bundle.Core);
        ctx.WriteLog("CONFIG", $"Preserved data/rom (restored={restoredRom}) & settings (restored={restoredSettings}); persisted installProfile='{normalized}' via SettingsDomainStore.");
    }

    /// <summary>
    /// Takes the first source that exists: an existing config\settings.json ends the search, then
    /// the root settings.json, then settings.example.json in the game folder, then beside the
    /// running setup; with none of them, nothing is written.
    /// </summary>
    private static void SeedDefaultSettingsIfMissing(string fullData, string configDir, string installDir)
    {
        var canonical = Path.Combine(configDir, "settings.json");
        var legacyRoot = Path.Combine(fullData, "settings.json");
        if (File.Exists(canonical))
        {
            return;
        }

        if (File.Exists(legacyRoot))
        {
            File.Copy(legacyRoot, canonical, overwrite: false);
            return;
        }

        var exampleCandidates = new[]
        {
            Path.Combine(installDir, "settings.example.json"),
            Path.Combine(AppContext.BaseDirectory, "settings.example.json"),
        };

        foreach (var candidate in exampleCandidates)
        {
            if (File.Exists(candidate))
            {
                File.Copy(candidate, canonical, overwrite: false);
                return;
            }
        }
    }

    /// <summary>
    /// Writes .keep only when the rom tree holds no file at any depth and no marker exists yet, so
    /// existing marker text is never rewritten.
    /// </summary>
    private static void EnsurePreloadRomKeepMarker(string romDir)
    {
        var hasAny = Directory.Exists(romDir)
            && Directory.EnumerateFiles(romDir, "*", SearchOption.AllDirectories).Any();
        if (hasAny)
        {
            return;
        }

        var marker = Path.Combine(romDir, ".keep");
        if (!File.Exists(marker))
        {
            File.WriteAllText(
                marker,
                "# Place legally obtained NES-ME-USA cartridge image (.nes or .prg) here.\n",
                Utf8NoBom);
        }
    }

    /// <summary>
    /// Copies every file under srcDir to the same relative path under dstDir, overwriting, and
    /// returns the number copied; used only for the capture.
    /// </summary>
    private static int CopyDirectoryFiles(string srcDir, string dstDir)
    {
        Directory.CreateDirectory(dstDir);
        var count = 0;
        foreach (var file in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(srcDir, file);
            var target = Path.Combine(dstDir, rel);
            // Parents are created per file because the walk is recursive and nested target folders
            // do not exist yet.
            var targetParent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetParent))
            {
                Directory.CreateDirectory(targetParent);
            }

            File.Copy(file, target, overwrite: true);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Same walk as CopyDirectoryFiles but never replaces a target, so files from the new install
    /// win over the snapshot. Example: 3 snapshot roms with 1 already present returns 2.
    /// </summary>
    private static int RestoreMissingFiles(string srcDir, string dstDir)
    {
        var count = 0;
        foreach (var file in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(srcDir, file);
            var target = Path.Combine(dstDir, rel);
            var targetParent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetParent))
            {
                Directory.CreateDirectory(targetParent);
            }

            if (!File.Exists(target))
            {
                File.Copy(file, target, overwrite: false);
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Reads <c>installProfile</c> (only lightweight or full), <c>suiteInstallDir</c> and
    /// <c>reEngineInstallDir</c> from <c>data\config\settings.json</c>, else <c>data\settings.json</c>.
    /// </summary>
    internal static bool TryReadSavedInstallSettings(string? dataDir, out string? profileId, out string? suiteDir, out string? reEngineDir)
    {
        // All outs start null, so every early false leaves them null.
        profileId = suiteDir = reEngineDir = null;
        if (string.IsNullOrWhiteSpace(dataDir)) return false;
        var full = Path.GetFullPath(dataDir);
        var path = Path.Combine(full, "config", "settings.json");
        // The config copy wins; the root file is read only when config\settings.json is absent.
        if (!File.Exists(path)) path = Path.Combine(full, "settings.json");
        if (!File.Exists(path)) return false;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            // A key counts only as a non-blank JSON string, trimmed; numbers, nulls and whitespace
            // read as null.
            string? Read(string key) => doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;
            var profile = Read("installProfile")?.ToLowerInvariant();
            // Lower-cased, then kept only if lightweight or full, so " Full " reads as full and
            // any other text is dropped.
            profileId = profile is "lightweight" or "full" ? profile : null;
            suiteDir = Read("suiteInstallDir") is { } s ? Path.GetFullPath(s) : null;
            reEngineDir = Read("reEngineInstallDir") is { } r ? Path.GetFullPath(r) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Malformed JSON or an unreadable file reads as no saved settings instead of failing
            // the run.
            return false;
        }

        // True when at least one of the three values was found, even if the others are null.
        return profileId is not null || suiteDir is not null || reEngineDir is not null;
    }
}
