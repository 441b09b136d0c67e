/*
 * Carries a reEngine install's settings forward. It validates install-profile ids, reads and
 * upserts profile keys in settings.json, and copies settings and ROM files from a legacy root into
 * a new install. Settings files are looked up under data/config first and data second, and every
 * JSON key lookup ignores case. PersistInstallProfileSettings writes a temp file and keeps a .bak
 * of the previous file before swapping the new one in. TryMigrateLegacyInstall never overwrites
 * files already in the target, and deletes stranded legacy artifacts only after a Yes in a dialog
 * or an explicit confirmation flag, and never in a dry run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Foundation.Core;

namespace reEngine.Installer;

/// <summary>
/// Shared utilities for the installer: consent-gated legacy migration
/// and <c>settings.json</c> upserts.
/// </summary>
internal static class LegacyMigrationHelper
{
    /// <summary>
    /// Config files copied by TryMigrateLegacyInstall. Each is resolved in the legacy root through
    /// ResolveSettingsPath and lands under the target's data/config.
    /// </summary>
    private static readonly string[] MigratedConfigFileNames = new[]
    {
        "settings.json",
        "settings.video.json",
        "settings.audio.json",
        "settings.controls.json"
    };

    /// <summary>
    /// Normalizes and validates an <c>--profile</c> value (case-insensitive).
    /// </summary>
    public static string NormalizeProfileId(string rawProfile)
    {
        // Missing or blank input falls back to the lightweight profile rather than failing, so
        // callers can pass an absent option straight through.
        if (string.IsNullOrWhiteSpace(rawProfile))
        {
            return "lightweight";
        }

        // Trimming and invariant lowercasing turn " FULL " into "full". Any other value, such as
        // "medium", throws ArgumentException, and the message quotes the input as typed.
        string normalized = rawProfile.Trim().ToLowerInvariant();
        return normalized switch
        {
            "lightweight" => "lightweight",
            "full" => "full",
            _ => throw new ArgumentException(
                $"Invalid --profile '{rawProfile}'. Expected 'Lightweight' or 'Full'.")
        };
    }

    /// <summary>
    /// Resolves the legacy v0.1.1 reEngine root, or <c>null</c> when not applicable.
    /// </summary>
    public static string? ResolveLegacyRoot(bool isolatedTest, string? isolatedDataDir)
    {
        // In isolated tests the legacy root sits under the test data directory, and with no such
        // directory there is nothing to migrate.
        if (isolatedTest)
        {
            if (string.IsNullOrWhiteSpace(isolatedDataDir))
            {
                return null;
            }

            string dataFullPath = Path.GetFullPath(isolatedDataDir);
            string candidate = Path.Combine(dataFullPath, "legacy-programs", "reEngine");
            return AppEnvironment.AssertPathContained(candidate, dataFullPath);
        }

        // Outside tests the REENGINE_LEGACY_DIR environment variable, trimmed and made absolute,
        // takes priority over the fixed default below.
        string? envOverride = Environment.GetEnvironmentVariable("REENGINE_LEGACY_DIR");
        if (!string.IsNullOrWhiteSpace(envOverride))
        {
            return Path.GetFullPath(envOverride.Trim());
        }

        // The default is D:\Programs\reEngine, built with the platform's directory separator.
        return Path.GetFullPath(Path.Combine($"D:{Path.DirectorySeparatorChar}", "Programs", "reEngine"));
    }

    /// <summary>
    /// Reads <c>installProfile</c>, <c>suiteInstallDir</c>, and <c>reEngineInstallDir</c>
    /// from an existing install's <c>settings.json</c> (canonical <c>data/config/</c> or legacy <c>data/</c>).
    /// </summary>
    public static bool TryReadExistingInstallSettings(
        string? installDir,
        out string? profileId,
        out string? suiteDir,
        out string? reEngineDir)
    {
        // The outs are cleared first, so every false return leaves all three null.
        profileId = null;
        suiteDir = null;
        reEngineDir = null;

        if (string.IsNullOrWhiteSpace(installDir))
        {
            return false;
        }

        // An unreadable file, a non-object JSON file and a missing file all count as no settings.
        JsonObject? root = TryLoadSettingsObject(ResolveSettingsPath(installDir.Trim(), "settings.json", out _));
        if (root is null)
        {
            return false;
        }

        if (TryGetString(root, "installProfile", out string rawProfile))
        {
            // Unknown profile values are dropped rather than thrown, unlike NormalizeProfileId, so
            // a bad stored value leaves profileId null without failing the call.
            string normalized = rawProfile.Trim().ToLowerInvariant();
            if (normalized is "lightweight" or "full")
            {
                profileId = normalized;
            }
        }

        if (TryGetString(root, "suiteInstallDir", out string rawSuite))
        {
            // Stored directories are made absolute, so a relative value resolves against the
            // current working directory.
            suiteDir = Path.GetFullPath(rawSuite.Trim());
        }

        if (TryGetString(root, "reEngineInstallDir", out string rawReEngine))
        {
            reEngineDir = Path.GetFullPath(rawReEngine.Trim());
        }

        // True when at least one key gave a usable value, so a file holding only appId still
        // reports false.
        return profileId is not null || suiteDir is not null || reEngineDir is not null;
    }

    /// <summary>
    /// Upserts reEngine install-profile keys without dropping user-authored settings.
    /// </summary>
    public static void PersistInstallProfileSettings(
        string installDir,
        string? profileId,
        string? suiteDir,
        string? reEngineDir)
    {
        // Reads from wherever the file exists now but always writes to the canonical data/config
        // path. A legacy data/settings.json is therefore carried forward on the first save, and
        // the legacy file itself stays in place.
        string settingsPath = ResolveSettingsPath(installDir, "settings.json", out string canonicalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(canonicalPath)!);

        // Checked before loading, so the backup step below runs only when there was a prior file
        // to copy.
        bool settingsWasPresent = File.Exists(settingsPath);
        // A missing, corrupt or non-object file starts from an empty object. The previous bytes
        // then survive only in the .bak copy made below.
        JsonObject root = TryLoadSettingsObject(settingsPath) ?? new JsonObject();

        // The schema version never drops below 1. An existing 3 stays 3, 0 or -2 becomes 1, and a
        // missing or non-integer value becomes 1.
        int schemaVersion = TryGetInt(root, "schemaVersion", out int existingSchema)
            ? Math.Max(existingSchema, 1)
            : 1;

        SetCanonicalNode(root, "schemaVersion", schemaVersion);
        SetCanonicalNode(root, "appId", "reengine");

        // Profile precedence runs in order. First an explicit argument, validated so an unknown id
        // throws. Then an existing value, normalized when it is a known id and otherwise kept
        // trimmed as is. Last, lightweight.
        if (!string.IsNullOrWhiteSpace(profileId))
        {
            SetCanonicalNode(root, "installProfile", NormalizeProfileId(profileId));
        }
        else if (TryGetString(root, "installProfile", out string? existingProfile))
        {
            string normalized = existingProfile.Trim().ToLowerInvariant();
            SetCanonicalNode(root, "installProfile", normalized is "lightweight" or "full" ? normalized : existingProfile.Trim());
        }
        else
        {
            SetCanonicalNode(root, "installProfile", "lightweight");
        }

        // Directory keys are written only when supplied, so a value stored earlier survives a call
        // that passes null.
        if (!string.IsNullOrWhiteSpace(suiteDir))
        {
            SetCanonicalNode(root, "suiteInstallDir", Path.GetFullPath(suiteDir));
        }

        if (!string.IsNullOrWhiteSpace(reEngineDir))
        {
            SetCanonicalNode(root, "reEngineInstallDir", Path.GetFullPath(reEngineDir));
        }

        // Invariant culture and a fixed UTC format with milliseconds keep the timestamp identical
        // across machine locales.
        SetCanonicalNode(
            root,
            "updatedAtUtc",
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));

        // The new content is written in full to a .tmp file beside the canonical file and then
        // moved over it, so a failed write leaves the old settings file as it was.
        string tempPath = canonicalPath + ".tmp";
        string json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true })
            + Environment.NewLine;
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(tempPath, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        if (settingsWasPresent)
        {
            // The backup is copied from the path actually read, which may be the legacy data/
            // file, but it is always named after the canonical path.
            File.Copy(settingsPath, canonicalPath + ".bak", overwrite: true);
        }

        File.Move(tempPath, canonicalPath, overwrite: true);
    }

    static string ResolveSettingsPath(string installDir, string fileName, out string canonicalPath)
    {
        string full = Path.GetFullPath(installDir);
        canonicalPath = Path.Combine(full, "data", "config", fileName);
        string legacyPath = Path.Combine(full, "data", fileName);
        return File.Exists(canonicalPath) ? canonicalPath : legacyPath;
    }

    static JsonObject? TryLoadSettingsObject(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        // Only JSON parse and IO errors are turned into null. Other exceptions, such as
        // UnauthorizedAccessException, propagate to the caller.
        try
        {
            string raw = File.ReadAllText(path, Encoding.UTF8);
            // A root that parses but isn't an object, such as an array, becomes null through the
            // as cast.
            return JsonNode.Parse(raw) as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    static bool TryGetInt(JsonObject root, string key, out int value)
    {
        // Keys match case-insensitively. When several keys differ only in case, the first one that
        // converts wins.
        foreach (KeyValuePair<string, JsonNode?> pair in root)
        {
            if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Three conversions are tried in turn: a direct int, a long within int range, and a
            // raw JsonElement number. A value such as 3.5 or 5000000000 fails all three, and that
            // key is skipped.
            if (pair.Value is JsonValue valueNode)
            {
                if (valueNode.TryGetValue(out int intValue))
                {
                    value = intValue;
                    return true;
                }

                if (valueNode.TryGetValue(out long longValue)
                    && longValue >= int.MinValue
                    && longValue <= int.MaxValue)
                {
                    value = (int)longValue;
                    return true;
                }

                if (valueNode.TryGetValue(out JsonElement element)
                    && element.ValueKind == JsonValueKind.Number
                    && element.TryGetInt32(out int elementValue))
                {
                    value = elementValue;
                    return true;
                }
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Same case-insensitive scan as TryGetInt. Blank or non-string values are skipped, and failure
    /// returns an empty string.
    /// </summary>
    static bool TryGetString(JsonObject root, string key, out string value)
    {
        foreach (KeyValuePair<string, JsonNode?> pair in root)
        {
            if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (pair.Value is JsonValue valueNode
                && valueNode.TryGetValue(out string? stringValue)
                && !string.IsNullOrWhiteSpace(stringValue))
            {
                value = stringValue;
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Removes every differently cased copy of key before assigning. An existing "SchemaVersion" is
    /// then replaced by "schemaVersion" rather than left beside it.
    /// </summary>
    static void SetCanonicalNode(JsonObject root, string key, JsonNode? value)
    {
        // ToList takes a snapshot of the keys, so removing them doesn't change the object while it
        // is being enumerated.
        foreach (string existing in root
            .Where(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) && kv.Key != key)
            .Select(kv => kv.Key)
            .ToList())
        {
            root.Remove(existing);
        }

        root[key] = value;
    }

    public static LegacyMigrationResult TryMigrateLegacyInstall(
        string targetInstallDir,
        bool isolatedTest,
        string? isolatedDataDir,
        bool silent,
        bool dryRun,
        bool confirmCleanupFlag)
    {
        string? legacyRoot = ResolveLegacyRoot(isolatedTest, isolatedDataDir);
        // A root that isn't set or doesn't exist on disk ends the call early with an empty result.
        if (string.IsNullOrWhiteSpace(legacyRoot) || !Directory.Exists(legacyRoot))
        {
            return new LegacyMigrationResult(
                MigratedSettings: false,
                PreservedRomFiles: 0,
                StrandedArtifactsFound: Array.Empty<string>(),
                StrandedArtifactsCleaned: false,
                Summary: "No legacy installation found.");
        }

        bool settingsMigrated = false;
        int romsPreserved = 0;

        string targetFull = Path.GetFullPath(targetInstallDir);
        string targetData = Path.Combine(targetFull, "data");

        // A dry run skips all copying but still scans for stranded artifacts, so the summary
        // reports what would be found.
        if (!dryRun)
        {
            string targetConfig = Path.Combine(targetData, "config");
            Directory.CreateDirectory(targetConfig);

            foreach (string fileName in MigratedConfigFileNames)
            {
                string sourcePath = ResolveSettingsPath(legacyRoot, fileName, out _);
                string destPath = Path.Combine(targetConfig, fileName);
                // Existing target files win, so a settings file already in the new install is
                // never overwritten. settingsMigrated becomes true once at least one file is
                // copied.
                if (File.Exists(sourcePath) && !File.Exists(destPath))
                {
                    File.Copy(sourcePath, destPath, overwrite: false);
                    settingsMigrated = true;
                }
            }

            // ROM files are copied recursively with their relative layout kept. For example,
            // legacy data/rom/snes/a.sfc becomes target data/rom/snes/a.sfc. Only newly copied
            // files count toward romsPreserved.
            string legacyRom = Path.Combine(legacyRoot, "data", "rom");
            if (Directory.Exists(legacyRom))
            {
                string destRom = Path.Combine(targetData, "rom");
                foreach (string file in Directory.EnumerateFiles(legacyRom, "*", SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(legacyRom, file);
                    string destFile = Path.Combine(destRom, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
                    if (!File.Exists(destFile))
                    {
                        File.Copy(file, destFile, overwrite: false);
                        romsPreserved++;
                    }
                }
            }
        }

        var strandedArtifacts = FindStrandedV011Artifacts(legacyRoot);
        bool strandedCleaned = false;

        if (strandedArtifacts.Count > 0 && !dryRun)
        {
            bool performCleanup = false;
            // The dialog appears only in interactive runs on Windows outside isolated tests. In
            // every other mode cleanup needs the confirmation flag, and the flag never overrides a
            // No answered in the dialog.
            if (!silent && !isolatedTest && OperatingSystem.IsWindows())
            {
                performCleanup = MessageBox.Show(
                    $"Found {strandedArtifacts.Count} stranded legacy v0.1.1 artifact(s) under '{legacyRoot}'.\n\n" +
                    $"Would you like to remove these stranded v0.1.1 artifacts now? (Your data\\rom\\ files are preserved.)",
                    "reEngine — Human-Gated Legacy Cleanup",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes;
            }
            else if (confirmCleanupFlag)
            {
                performCleanup = true;
            }

            if (performCleanup)
            {
                // Each path is checked again as a directory or a file before deletion. Deletion
                // errors are not caught and reach the caller.
                foreach (string artifact in strandedArtifacts)
                {
                    if (Directory.Exists(artifact))
                    {
                        Directory.Delete(artifact, recursive: true);
                    }
                    else if (File.Exists(artifact))
                    {
                        File.Delete(artifact);
                    }
                }

                strandedCleaned = true;
            }
        }

        // One-line summary with the legacy root and all four outcome values, for the caller to
        // show or log.
        string message =
            $"Legacy migration from '{legacyRoot}': settings={(settingsMigrated ? "migrated" : "unchanged")}, " +
            $"romsPreserved={romsPreserved}, strandedFound={strandedArtifacts.Count}, strandedCleaned={strandedCleaned}.";

        return new LegacyMigrationResult(
            settingsMigrated,
            romsPreserved,
            strandedArtifacts,
            strandedCleaned,
            message);
    }

    /// <summary>
    /// Collects two kinds of leftovers: the whole v0.1.1 app directory under engines/reStation, and
    /// the top-level crash_*.json files in logs/crashes. Nothing under data/rom is ever listed.
    /// </summary>
    static List<string> FindStrandedV011Artifacts(string legacyRoot)
    {
        var artifacts = new List<string>();

        string v011AppDir = Path.Combine(legacyRoot, "engines", "reStation", "v0.1.1", "app");
        if (Directory.Exists(v011AppDir))
        {
            artifacts.Add(v011AppDir);
        }

        string crashesDir = Path.Combine(legacyRoot, "logs", "crashes");
        if (Directory.Exists(crashesDir))
        {
            artifacts.AddRange(Directory.EnumerateFiles(crashesDir, "crash_*.json", SearchOption.TopDirectoryOnly));
        }

        return artifacts;
    }
}
