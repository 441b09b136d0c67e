using System.Text.Json;
using System.Text.Json.Serialization;

namespace reEngine.Core.Updates;

/// <summary>
/// Pixels cropped from each edge of the guest display.
/// </summary>
public sealed class OverscanCropPxSettings
{
    [JsonPropertyName("top")]
    public int Top { get; set; }

    [JsonPropertyName("bottom")]
    public int Bottom { get; set; }

    [JsonPropertyName("left")]
    public int Left { get; set; }

    [JsonPropertyName("right")]
    public int Right { get; set; }
}

/// <summary>
/// User-facing settings persisted to the settings file.
/// </summary>
public sealed class ReEngineSettings
{
    /// <summary>
    /// Save raises anything below 1 up to 1.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "reengine";

    [JsonPropertyName("domain")]
    public string Domain { get; set; } = "core";

    /// <summary>
    /// The default is stamped when the object is built; a loaded file overwrites it, and saving
    /// sets it again.
    /// </summary>
    [JsonPropertyName("updatedAtUtc")]
    public string UpdatedAtUtc { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    [JsonPropertyName("executionTierMode")]
    public string ExecutionTierMode { get; set; } = "staticAotOnly";

    [JsonPropertyName("shouldFastLoadData")]
    public bool ShouldFastLoadData { get; set; } = true;

    /// <summary>User-configurable fast-forward multiplier.</summary>
    [JsonPropertyName("fastForwardMultiplier")]
    public double FastForwardMultiplier { get; set; } = 2.0;

    [JsonPropertyName("isJitEnabled")]
    public bool IsJitEnabled { get; set; } = false;

    [JsonPropertyName("shouldPreloadMediaToRam")]
    public bool ShouldPreloadMediaToRam { get; set; } = false;

    [JsonPropertyName("isFastBootEnabled")]
    public bool IsFastBootEnabled { get; set; } = false;

    [JsonPropertyName("isSafeModeActive")]
    public bool IsSafeModeActive { get; set; } = false;

    [JsonPropertyName("shouldEnableRuntimeLogs")]
    public bool ShouldEnableRuntimeLogs { get; set; } = true;

    [JsonPropertyName("shouldCheckUpdates")]
    public bool ShouldCheckUpdates { get; set; } = true;

    /// <summary>
    /// When false, compatible patches are still reported but never downloaded.
    /// </summary>
    [JsonPropertyName("shouldAutoStagePatches")]
    public bool ShouldAutoStagePatches { get; set; } = true;

    /// <summary>
    /// Used as the feed whenever a call supplies no explicit source; null or blank skips remote
    /// checks.
    /// </summary>
    [JsonPropertyName("lastUpdateFeedUrl")]
    public string? LastUpdateFeedUrl { get; set; }

    [JsonPropertyName("enginesDirectoryOverride")]
    public string? EnginesDirectoryOverride { get; set; }

    /// <summary>Optional display resolution scale.</summary>
    [JsonPropertyName("resolutionScale")]
    public int? ResolutionScale { get; set; } = 2;

    /// <summary>
    /// Optional explicit resolution scale; omitted from the JSON output when null.
    /// </summary>
    [JsonPropertyName("preferredResolutionScale")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PreferredResolutionScale { get; set; }

    /// <summary>Active video backend id.</summary>
    [JsonPropertyName("backendId")]
    public string BackendId { get; set; } = "opengl";

    /// <summary>Aspect ratio mode applied to the output geometry.</summary>
    [JsonPropertyName("aspectRatioMode")]
    public string AspectRatioMode { get; set; } = "nativePar";

    /// <summary>Overscan crop, in pixels, for each edge of the guest display.</summary>
    [JsonPropertyName("overscanCropPx")]
    public OverscanCropPxSettings OverscanCropPx { get; set; } = new();

    /// <summary>
    /// Nullable with a false default, so an explicit JSON null stays null after loading.
    /// </summary>
    [JsonPropertyName("isFastForwardEnabled")]
    public bool? IsFastForwardEnabled { get; set; } = false;

    /// <summary>Bounded wait, in milliseconds, for shutdown.</summary>
    [JsonPropertyName("shutdownTimeoutMs")]
    public int? ShutdownTimeoutMs { get; set; } = 3000;

    /// <summary>Boot fullscreen so kiosks hide OS chrome immediately.</summary>
    [JsonPropertyName("isFullscreen")]
    public bool IsFullscreen { get; set; }

    /// <summary>Preferred audio driver.</summary>
    [JsonPropertyName("audioDriver")]
    public string? AudioDriver { get; set; }

    /// <summary>
    /// Enables the HD texture-pack layer.
    /// </summary>
    [JsonPropertyName("isHdTexturePackEnabled")]
    public bool IsHdTexturePackEnabled { get; set; } = false;

    /// <summary>
    /// Persisted per-engine version pins. Keys are canonical upper-cased engine ids (e.g. "MAME");
    /// values are the pinned SemVer strings ("0.287.0").
    /// </summary>
    [JsonPropertyName("pinnedEngineVersions")]
    public Dictionary<string, string>? PinnedEngineVersions { get; set; }

    /// <summary>
    /// Path to the last downloaded staged-update archive.
    /// </summary>
    [JsonPropertyName("stagedUpdatePath")]
    public string? StagedUpdatePath { get; set; }

    /// <summary>
    /// Preferred host window width. Null leaves the choice to the platform.
    /// </summary>
    [JsonPropertyName("windowWidth")]
    public int? WindowWidth { get; set; }

    /// <summary>Companion to <see cref="WindowWidth"/>; same null semantics.</summary>
    [JsonPropertyName("windowHeight")]
    public int? WindowHeight { get; set; }

    /// <summary>
    /// JSON properties not modeled above; kept on read and written back on save.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; set; }
}
