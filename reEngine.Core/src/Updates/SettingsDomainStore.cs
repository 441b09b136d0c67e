/*
 * Stores the engine settings as three JSON files (core, video and audio) in one config directory.
 * It loads them with recovery and migrates a single-file v1 layout into the split domain files.
 * Loading reads each file through LoadOrRecoverJsonObject, which moves a corrupt primary file into
 * the quarantine directory and then tries the .bak file and the history snapshots kept by
 * GranularSettingsManager. The VideoDomainKeys and AudioDomainKeys sets decide which keys of the
 * core JSON belong to each domain: during migration those keys seed the domain settings, and in
 * all cases they are stripped before the core settings are deserialized. Each public Save method
 * first normalizes its settings through the matching Apply*Invariants method, then writes
 * atomically through the manager with a history snapshot.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Foundation.Core;
using reEngine.Core.Execution;

namespace reEngine.Core.Updates;

public sealed class SettingsDomainStore : IReEngineSettingsStore
{
    /// <summary>
    /// Used only for the v1 snapshot, which is written directly rather than through the manager.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Makes lookups on parsed objects, such as coreObj["schemaVersion"] or
    /// ContainsKey("isJitEnabled"), match keys regardless of casing.
    /// </summary>
    private static readonly JsonNodeOptions NodeOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Lets hand-edited files with comments or trailing commas still parse instead of being treated
    /// as corrupt.
    /// </summary>
    private static readonly JsonDocumentOptions DocOpts = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Shared by reading and writing: camelCase names line up with the key sets below, and null
    /// properties are left out of saved files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Keys that belong in the video file, matched case-insensitively against core JSON keys both
    /// for migration extraction and for stripping. preferredResolutionScale is listed so the v1
    /// name is pulled out and then renamed in BuildVideoFromMigration.
    /// </summary>
    private static readonly HashSet<string> VideoDomainKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "backendId",
        "resolutionScale",
        "preferredResolutionScale",
        "aspectRatioMode",
        "overscanCropPx",
        "isFullscreen",
        "displayMode",
        "monitorIndex",
        "isVsyncEnabled",
        "targetFps",
        "backgroundFpsCap",
        "isFastForwardEnabled",
        "isHdTexturePackEnabled",
        "hudAnchorMode",
        "videoFilterMode",
        "isTrueColor24BitEnabled",
        "isDitheringEnabled",
        "screenshotCaptureMode",
        "frameRateMode",
        "uiTextScale",
        "isFpsOverlayEnabled",
        "isCleanCaptureModeEnabled"
    };

    /// <summary>
    /// Keys that belong in the audio file; they are moved or stripped the same way as the video
    /// keys.
    /// </summary>
    private static readonly HashSet<string> AudioDomainKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "audioDriver",
        "audioOutputDevice",
        "masterVolume",
        "isAudioMuted",
        "bgmVolume",
        "sfxVolume",
        "voiceVolume",
        "shouldMuteOnFocusLoss",
        "audioLowPassHz",
        "audioHighPassHz",
        "audioStereoWidthPercent",
        "audioResamplingMode",
        "fastForwardAudioMode"
    };

    private readonly string _corePath;
    private readonly string _videoPath;
    private readonly string _audioPath;
    private readonly string _controlsPath;
    /// <summary>
    /// Provides atomic writes, per-file history snapshots and the history directory, and is rooted
    /// at DataDirectory.
    /// </summary>
    private readonly GranularSettingsManager _manager;

    /// <summary>
    /// Example: dataDirectory "/d" with no override gives core "/d/config/settings.json", video
    /// "/d/config/settings.video.json" and quarantine "/d/quarantine". With an override, the split
    /// files sit beside the overriding core file, while quarantine stays under DataDirectory.
    /// </summary>
    public SettingsDomainStore(string dataDirectory, string? coreConfigPathOverride = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

        DataDirectory = Path.GetFullPath(dataDirectory.Trim());
        _corePath = string.IsNullOrWhiteSpace(coreConfigPathOverride)
            ? Path.Combine(DataDirectory, "config", "settings.json")
            : Path.GetFullPath(coreConfigPathOverride.Trim());

        // GetDirectoryName yields null for a root path; the data directory's config folder is used
        // then.
        ConfigDirectory = Path.GetDirectoryName(_corePath) ?? Path.Combine(DataDirectory, "config");
        _videoPath = Path.Combine(ConfigDirectory, "settings.video.json");
        _audioPath = Path.Combine(ConfigDirectory, "settings.audio.json");
        _controlsPath = Path.Combine(ConfigDirectory, "settings.controls.json");

        QuarantineDirectory = Path.Combine(DataDirectory, "quarantine");

        _manager = new GranularSettingsManager(DataDirectory, maxHistoryFilesPerProfile: 20);
    }

    public string ConfigDirectory { get; }

    public string DataDirectory { get; }

    public string QuarantineDirectory { get; }

    /// <summary>
    /// Returns all three domains plus diagnostics, rewriting to disk only what was migrated,
    /// recovered, missing or unreadable.
    /// </summary>
    public ReEngineSettingsBundle LoadOrMigrate()
    {
        var diagnostics = new List<string>();

        // Both flags are computed before loading, because loading can move a corrupt primary file
        // into quarantine.
        var hadAnyFile = File.Exists(_corePath)
                         || File.Exists(_corePath + ".bak")
                         || _manager.GetHistorySnapshots("settings.json").Count > 0;
        var createCoreFile = !File.Exists(_corePath);

        var coreObj = LoadOrRecoverJsonObject<ReEngineSettings>(_corePath, diagnostics, out var coreRecovered);
        // When no valid source exists, coreLoadFailed blocks migration, and an empty object
        // deserializes into defaults.
        var coreLoadFailed = coreObj is null;
        coreObj ??= new JsonObject(NodeOpts);

        var hasVideoFile = File.Exists(_videoPath);
        var hasAudioFile = File.Exists(_audioPath);

        // A missing or non-integer schemaVersion counts as 1, so such a file is treated as v1.
        var schemaVersion = TryReadValue(coreObj, "schemaVersion", 1);
        var containsDomainKeys = coreObj.Any(kv => VideoDomainKeys.Contains(kv.Key) || AudioDomainKeys.Contains(kv.Key));

        // Migration: a v1 core file, or a core file that still carries domain keys
        // while split domain files are not on disk yet.
        var needsMigration = !coreLoadFailed && (schemaVersion < 2 || (containsDomainKeys && (!hasVideoFile || !hasAudioFile)));
        // True only when migration runs and a core file, its .bak or a history snapshot existed
        // before loading.
        var snapshotV1 = needsMigration && hadAnyFile;

        if (needsMigration)
        {
            // Must run before ExtractKeys below removes the domain keys from coreObj, so the
            // snapshot keeps the full v1 content.
            SnapshotV1IntoHistory(coreObj, diagnostics);
        }

        // Extract domain blocks: prefer split files on disk, otherwise fill from v1 keys.
        var video = needsMigration && !hasVideoFile
            ? BuildVideoFromMigration(ExtractKeys(coreObj, VideoDomainKeys))
            : LoadOrCreateDomain(_videoPath, () => new ReEngineVideoSettings(), ApplyVideoInvariants, diagnostics);

        // Unlike video, audio keys need no renaming and deserialize directly from the extracted
        // block.
        var audio = needsMigration && !hasAudioFile
            ? DeserializeObject(ExtractKeys(coreObj, AudioDomainKeys), () => new ReEngineAudioSettings())
            : LoadOrCreateDomain(_audioPath, () => new ReEngineAudioSettings(), ApplyAudioInvariants, diagnostics);

        // Keys already moved by ExtractKeys are gone; what remains here comes from cores whose
        // split file exists or that need no migration, and it is discarded so the split file on
        // disk wins.
        StripKeys(coreObj, VideoDomainKeys);
        StripKeys(coreObj, AudioDomainKeys);

        // Runs after stripping, so the core model never receives domain values.
        var core = DeserializeCoreFromCleanJson(coreObj);

        // Video and audio may already be normalized by LoadOrCreateDomain; repeating it covers the
        // migrated values.
        ApplyCoreInvariants(core);
        ApplyVideoInvariants(video);
        ApplyAudioInvariants(audio);

        // A clean load of a current, existing core file is not rewritten.
        if (needsMigration || coreRecovered || createCoreFile || coreLoadFailed)
        {
            SaveCore(core);
        }

        // Only domain files built from migration are written here; domain files that were loaded,
        // recovered or defaulted were already written by LoadOrCreateDomain as needed.
        if (needsMigration && !hasVideoFile)
        {
            SaveVideo(video);
        }

        if (needsMigration && !hasAudioFile)
        {
            SaveAudio(audio);
        }

        return new ReEngineSettingsBundle(core, video, audio, _controlsPath, snapshotV1, diagnostics);
    }

    /// <summary>
    /// Each of the three writes is separate, so if a later write throws, the earlier files stay
    /// updated.
    /// </summary>
    public void SaveAll(ReEngineSettingsBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        SaveCore(bundle.Core);
        SaveVideo(bundle.Video);
        SaveAudio(bundle.Audio);
    }

    public void SaveCore(ReEngineSettings core)
    {
        ArgumentNullException.ThrowIfNull(core);

        ApplyCoreInvariants(core);

        // Serializing to a node lets keys be removed before writing. This node keeps the
        // serializer's key casing, and StripKeys removes keys by their own names.
        var node = JsonSerializer.SerializeToNode(core, JsonOptions)?.AsObject() ?? new JsonObject(NodeOpts);

        // A core snapshot never carries domain keys.
        StripKeys(node, VideoDomainKeys);
        StripKeys(node, AudioDomainKeys);

        _manager.SaveAtomically(_corePath, node, JsonOptions, createHistorySnapshot: true);
    }

    public void SaveVideo(ReEngineVideoSettings video)
    {
        ArgumentNullException.ThrowIfNull(video);
        ApplyVideoInvariants(video);
        _manager.SaveAtomically(_videoPath, video, JsonOptions, createHistorySnapshot: true);
    }

    public void SaveAudio(ReEngineAudioSettings audio)
    {
        ArgumentNullException.ThrowIfNull(audio);
        ApplyAudioInvariants(audio);
        _manager.SaveAtomically(_audioPath, audio, JsonOptions, createHistorySnapshot: true);
    }

    /// <summary>
    /// A default value built by the factory is written with a history snapshot. A value recovered
    /// from .bak or history is rewritten to the primary path without a new snapshot. A clean load
    /// is not rewritten.
    /// </summary>
    private T LoadOrCreateDomain<T>(string path, Func<T> factory, Action<T> normalize, List<string> diagnostics)
    {
        var obj = LoadOrRecoverJsonObject<T>(path, diagnostics, out var recovered);
        var value = obj is null ? factory() : DeserializeObject(obj, factory);
        normalize(value);

        if (obj is null || recovered)
        {
            _manager.SaveAtomically(path, value, JsonOptions, createHistorySnapshot: obj is null);
        }

        return value;
    }

    /// <summary>
    /// Tries the primary file, then .bak, then the manager's history snapshots in the order it
    /// returns them. A corrupt primary is quarantined first so it is not read again. An invalid
    /// snapshot is skipped silently, and only an unreadable .bak is reported.
    /// </summary>
    private JsonObject? LoadOrRecoverJsonObject<T>(string primaryPath, List<string> diagnostics, out bool recovered)
    {
        recovered = false;
        var fileName = Path.GetFileName(primaryPath);
        var diagnosticsBefore = diagnostics.Count;

        if (File.Exists(primaryPath))
        {
            if (TryReadValidJsonObject<T>(primaryPath, out var obj, out var error))
            {
                return obj;
            }

            diagnostics.Add($"Quarantined corrupt '{fileName}' to '{QuarantineCorruptFile(primaryPath)}' ({error}).");
        }

        var backupPath = primaryPath + ".bak";
        foreach (var candidate in new[] { backupPath }.Concat(_manager.GetHistorySnapshots(fileName)))
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            if (TryReadValidJsonObject<T>(candidate, out var replacement, out _))
            {
                recovered = true;
                diagnostics.Add($"Recovered '{fileName}' from '{(candidate == backupPath ? ".bak" : "history snapshot '" + Path.GetFileName(candidate) + "'")}'.");
                return replacement;
            }

            if (candidate == backupPath)
            {
                diagnostics.Add($"Backup '{Path.GetFileName(backupPath)}' was unreadable.");
            }
        }

        // A file that is simply absent, with no backups, returns null without any message.
        if (diagnostics.Count > diagnosticsBefore)
        {
            diagnostics.Add($"Falling back to clean defaults for '{fileName}'.");
        }

        return null;
    }

    /// <summary>
    /// Valid means non-blank text whose top level is an object and that deserializes to a non-null
    /// T. Type mismatches raise JsonException and are reported as errors. Other exception types
    /// propagate to the caller.
    /// </summary>
    private static bool TryReadValidJsonObject<T>(string path, out JsonObject? obj, out string? error)
    {
        obj = null;
        error = null;
        try
        {
            var text = File.ReadAllText(path, Encoding.UTF8);
            if (!string.IsNullOrWhiteSpace(text)
                && JsonNode.Parse(text, NodeOpts, DocOpts) is JsonObject parsed
                && parsed.Deserialize<T>(JsonOptions) is not null)
            {
                obj = parsed;
                return true;
            }

            error = "Empty or non-object JSON";
            return false;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Example: "settings.video.json" becomes "settings.video.corrupt_&lt;stamp&gt;.json". A second
    /// corruption in the same millisecond gets four extra GUID hex characters. The move never
    /// overwrites, so a remaining clash throws.
    /// </summary>
    private string QuarantineCorruptFile(string corruptPath)
    {
        Directory.CreateDirectory(QuarantineDirectory);

        var stem = Path.GetFileNameWithoutExtension(corruptPath);
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
        var quarantinePath = Path.Combine(QuarantineDirectory, $"{stem}.corrupt_{stamp}.json");
        if (File.Exists(quarantinePath))
        {
            quarantinePath = Path.Combine(QuarantineDirectory, $"{stem}.corrupt_{stamp}_{Guid.NewGuid().ToString("N")[..4]}.json");
        }

        File.Move(corruptPath, quarantinePath, overwrite: false);
        return quarantinePath;
    }

    /// <summary>
    /// Written directly with a six-character GUID suffix and a _v1 marker, outside the manager's
    /// atomic save.
    /// </summary>
    private void SnapshotV1IntoHistory(JsonObject v1Obj, List<string> diagnostics)
    {
        Directory.CreateDirectory(_manager.ConfigHistoryDirectory);
        var historyDir = _manager.ConfigHistoryDirectory!;
        var snapshotPath = Path.Combine(historyDir,
            $"settings_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N")[..6]}_v1.json");
        File.WriteAllText(snapshotPath, v1Obj.ToJsonString(JsonOptions), Utf8NoBom);
        diagnostics.Add($"Migrated v1 settings.json -> v2 split domains (snapshot: '{Path.GetFileName(snapshotPath)}').");
    }

    /// <summary>
    /// Example: {"preferredResolutionScale":2,"displayMode":"exclusiveFullscreen"} becomes
    /// resolutionScale 2 and isFullscreen true. If resolutionScale is already present, the
    /// preferred value is just dropped.
    /// </summary>
    private static ReEngineVideoSettings BuildVideoFromMigration(JsonObject extractedVideo)
    {
        // Rename the v1 preferredResolutionScale to resolutionScale on first seeding.
        if (extractedVideo["resolutionScale"] is null && extractedVideo["preferredResolutionScale"] is { } preferred)
        {
            extractedVideo["resolutionScale"] = preferred.DeepClone();
        }

        extractedVideo.Remove("preferredResolutionScale");

        // isFullscreen is inferred only when it is absent and displayMode is a string other than
        // "windowed"; ApplyVideoInvariants later derives displayMode back from it.
        if (extractedVideo["isFullscreen"] is null
            && extractedVideo["displayMode"] is JsonValue displayModeValue
            && displayModeValue.TryGetValue<string>(out var displayMode)
            && !string.Equals(displayMode, "windowed", StringComparison.OrdinalIgnoreCase))
        {
            extractedVideo["isFullscreen"] = true;
        }

        return DeserializeObject(extractedVideo, () => new ReEngineVideoSettings());
    }

    /// <summary>
    /// If the file has no isJitEnabled key but shouldAllowJitBringup or jitBringup holds a JSON
    /// true, JIT is enabled with the "jitBringup" tier. An explicit isJitEnabled always takes
    /// precedence.
    /// </summary>
    private static ReEngineSettings DeserializeCoreFromCleanJson(JsonObject coreObj)
    {
        var hadIsJit = coreObj.ContainsKey("isJitEnabled");
        var impliedJit = TryReadValue(coreObj, "shouldAllowJitBringup", false)
                         || TryReadValue(coreObj, "jitBringup", false);

        var core = DeserializeObject(coreObj, () => new ReEngineSettings());

        if (!hadIsJit && impliedJit)
        {
            core.IsJitEnabled = true;
            core.ExecutionTierMode = "jitBringup";
        }

        return core;
    }

    private static void ApplyCoreInvariants(ReEngineSettings core)
    {
        // Also restamps UpdatedAtUtc on every call, so each save records its write time.
        core.SchemaVersion = Math.Max(2, core.SchemaVersion);
        core.AppId = "reengine";
        core.Domain = "core";
        core.UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        // Cleared so that, with nulls ignored on write, the v1 field disappears from the core
        // file.
        core.PreferredResolutionScale = null;
        // Examples: 1.5 becomes 2.0, 6 becomes 4.0, and 0 or NaN becomes 2.0.
        core.FastForwardMultiplier = double.IsFinite(core.FastForwardMultiplier) && core.FastForwardMultiplier > 0
            ? Math.Clamp(core.FastForwardMultiplier, 2.0, 4.0)
            : 2.0;
        ExecutionTierPolicy.EnforcePersistenceInvariants(core);
    }

    private static void ApplyVideoInvariants(ReEngineVideoSettings video)
    {
        video.SchemaVersion = Math.Max(2, video.SchemaVersion);
        video.AppId = "reengine";
        video.Domain = "video";
        video.UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        video.OverscanCropPx ??= new OverscanCropPxSettings();
        // Rounds up to the next of 1, 2, 4 or 8: 3 becomes 4, 5 becomes 8, 0 or below becomes 1,
        // and anything above 8 becomes 8.
        video.ResolutionScale = video.ResolutionScale is 1 or 2 or 4 or 8
            ? video.ResolutionScale
            : video.ResolutionScale <= 1 ? 1
            : video.ResolutionScale <= 2 ? 2
            : video.ResolutionScale <= 4 ? 4
            : 8;
        video.MonitorIndex = Math.Max(0, video.MonitorIndex);
        video.TargetFps = Math.Max(0, video.TargetFps);
        video.BackgroundFpsCap = Math.Max(0, video.BackgroundFpsCap);
        // IsFullscreen decides the display mode. A non-fullscreen value is always "windowed", and
        // a fullscreen value keeps "exclusiveFullscreen" only on a case-insensitive match,
        // otherwise it becomes borderless.
        video.DisplayMode = video.IsFullscreen
            ? string.Equals(video.DisplayMode?.Trim(), "exclusiveFullscreen", StringComparison.OrdinalIgnoreCase)
                ? "exclusiveFullscreen"
                : "borderlessFullscreen"
            : "windowed";
        video.FrameRateMode = string.Equals(video.FrameRateMode?.Trim(), "original", StringComparison.OrdinalIgnoreCase)
            ? "original"
            : "enhanced";
        // Examples: 1.234 becomes 1.23, 0.5 becomes 0.75, 3 becomes 2.0, and NaN or 0 becomes 1.0.
        video.UiTextScale = double.IsFinite(video.UiTextScale) && video.UiTextScale > 0
            ? Math.Clamp(Math.Round(video.UiTextScale, 2), 0.75, 2.0)
            : 1.0;
    }

    private static void ApplyAudioInvariants(ReEngineAudioSettings audio)
    {
        audio.SchemaVersion = Math.Max(2, audio.SchemaVersion);
        audio.AppId = "reengine";
        audio.Domain = "audio";
        audio.UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        // Volumes are clamped to 0–1, and non-finite values fall back to defaults (master 0.85,
        // others 1.0). Stereo width is clamped to 0–200, or becomes 100 if non-finite.
        audio.MasterVolume = Clamp01(audio.MasterVolume, 0.85);
        audio.BgmVolume = Clamp01(audio.BgmVolume, 1.0);
        audio.SfxVolume = Clamp01(audio.SfxVolume, 1.0);
        audio.VoiceVolume = Clamp01(audio.VoiceVolume, 1.0);
        audio.AudioStereoWidthPercent = double.IsFinite(audio.AudioStereoWidthPercent)
            ? Math.Clamp(audio.AudioStereoWidthPercent, 0, 200)
            : 100;
        audio.AudioLowPassHz = Math.Max(0, audio.AudioLowPassHz);
        audio.AudioHighPassHz = Math.Max(0, audio.AudioHighPassHz);
    }

    /// <summary>
    /// Examples: -0.2 becomes 0, 1.5 becomes 1, and NaN becomes the fallback.
    /// </summary>
    private static double Clamp01(double value, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : fallback;

    private static T DeserializeObject<T>(JsonObject obj, Func<T> fallback) =>
        JsonSerializer.Deserialize<T>(obj, JsonOptions) ?? fallback();

    /// <summary>
    /// Returns the fallback when the key is missing, holds an object or array, or is not
    /// convertible to T, such as a JSON string when T is int.
    /// </summary>
    private static T TryReadValue<T>(JsonObject obj, string name, T fallback)
    {
        if (obj[name] is JsonValue jv && jv.TryGetValue<T>(out var value))
        {
            return value;
        }

        return fallback;
    }

    private static void StripKeys(JsonObject obj, HashSet<string> keys)
    {
        // Keys are listed first because removing entries while enumerating the object would fail.
        // The set's comparer makes matching case-insensitive, and each key is removed by its own
        // stored name.
        foreach (var key in obj.Select(kv => kv.Key).Where(keys.Contains).ToList())
        {
            obj.Remove(key);
        }
    }

    /// <summary>
    /// Moves matching keys from source into a new object with their original casing. Deep cloning
    /// is needed because a JSON node can belong to only one parent.
    /// </summary>
    private static JsonObject ExtractKeys(JsonObject source, HashSet<string> keys)
    {
        var result = new JsonObject(NodeOpts);
        foreach (var key in source.Select(kv => kv.Key).Where(keys.Contains).ToList())
        {
            result[key] = source[key]?.DeepClone();
            source.Remove(key);
        }

        return result;
    }
}
