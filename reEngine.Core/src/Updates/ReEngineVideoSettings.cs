/*
 * Holds the video domain's settings as a mutable object that System.Text.Json reads and writes
 * under the attributed camelCase names. Initializers supply the default for any key absent from
 * the JSON. The header fields match the audio class, with domain set to "video".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace reEngine.Core.Updates;

public sealed class ReEngineVideoSettings
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 2;

    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "reengine";

    [JsonPropertyName("domain")]
    public string Domain { get; set; } = "video";

    /// <summary>
    /// Set to the construction time in invariant-culture millisecond form with a literal Z, unless
    /// deserialization overwrites it.
    /// </summary>
    [JsonPropertyName("updatedAtUtc")]
    public string UpdatedAtUtc { get; set; } = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    [JsonPropertyName("backendId")]
    public string BackendId { get; set; } = "opengl";

    [JsonPropertyName("resolutionScale")]
    public int ResolutionScale { get; set; } = 2;

    [JsonPropertyName("aspectRatioMode")]
    public string AspectRatioMode { get; set; } = "nativePar";

    /// <summary>
    /// Created as a fresh nested object for each instance, so a file without this key still yields
    /// a non-null value.
    /// </summary>
    [JsonPropertyName("overscanCropPx")]
    public OverscanCropPxSettings OverscanCropPx { get; set; } = new();

    /// <summary>
    /// The fullscreen flag and the display mode string are stored separately, and nothing in this
    /// class derives one from the other.
    /// </summary>
    [JsonPropertyName("isFullscreen")]
    public bool IsFullscreen { get; set; }

    [JsonPropertyName("displayMode")]
    public string DisplayMode { get; set; } = "windowed";

    [JsonPropertyName("monitorIndex")]
    public int MonitorIndex { get; set; }

    [JsonPropertyName("isVsyncEnabled")]
    public bool IsVsyncEnabled { get; set; }

    [JsonPropertyName("targetFps")]
    public int TargetFps { get; set; } = 60;

    /// <summary>
    /// Has no initializer, so it defaults to 0 when the key is absent, unlike TargetFps, which
    /// defaults to 60.
    /// </summary>
    [JsonPropertyName("backgroundFpsCap")]
    public int BackgroundFpsCap { get; set; }

    [JsonPropertyName("isFastForwardEnabled")]
    public bool IsFastForwardEnabled { get; set; }

    [JsonPropertyName("hudAnchorMode")]
    public string HudAnchorMode { get; set; } = "safeFourByThree";

    [JsonPropertyName("videoFilterMode")]
    public string VideoFilterMode { get; set; } = "nearest";

    [JsonPropertyName("isTrueColor24BitEnabled")]
    public bool IsTrueColor24BitEnabled { get; set; } = true;

    [JsonPropertyName("screenshotCaptureMode")]
    public string ScreenshotCaptureMode { get; set; } = "cleanNative";

    [JsonPropertyName("isHdTexturePackEnabled")]
    public bool IsHdTexturePackEnabled { get; set; }

    [JsonPropertyName("isDitheringEnabled")]
    public bool IsDitheringEnabled { get; set; }

    [JsonPropertyName("frameRateMode")]
    public string FrameRateMode { get; set; } = "enhanced";

    [JsonPropertyName("isFpsOverlayEnabled")]
    public bool IsFpsOverlayEnabled { get; set; }

    [JsonPropertyName("isCleanCaptureModeEnabled")]
    public bool IsCleanCaptureModeEnabled { get; set; }

    /// <summary>
    /// Not range-checked here, so any double read from the JSON is kept as is.
    /// </summary>
    [JsonPropertyName("uiTextScale")]
    public double UiTextScale { get; set; } = 1.0;

    /// <summary>
    /// Unrecognised JSON keys land here and are written back on serialization, so they survive a
    /// load and save.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}
