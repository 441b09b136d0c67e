/*
 * Holds the audio domain's settings as a mutable object that System.Text.Json reads and writes
 * under the camelCase names given in the attributes. Property initializers run when the object is
 * constructed, so any key missing from the JSON keeps the default shown here. The schemaVersion,
 * appId and domain fields start at 2, "reengine" and "audio".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace reEngine.Core.Updates;

public sealed class ReEngineAudioSettings
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 2;

    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "reengine";

    [JsonPropertyName("domain")]
    public string Domain { get; set; } = "audio";

    /// <summary>
    /// Each new instance is stamped with its own construction time in invariant-culture millisecond
    /// ISO form, with the trailing Z written literally. A deserialized value replaces it.
    /// </summary>
    [JsonPropertyName("updatedAtUtc")]
    public string UpdatedAtUtc { get; set; } = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Volumes are plain doubles, and this class neither clamps nor checks their range.
    /// </summary>
    [JsonPropertyName("masterVolume")]
    public double MasterVolume { get; set; } = 0.85;

    [JsonPropertyName("bgmVolume")]
    public double BgmVolume { get; set; } = 1.0;

    [JsonPropertyName("sfxVolume")]
    public double SfxVolume { get; set; } = 1.0;

    [JsonPropertyName("voiceVolume")]
    public double VoiceVolume { get; set; } = 1.0;

    [JsonPropertyName("audioStereoWidthPercent")]
    public double AudioStereoWidthPercent { get; set; } = 100.0;

    [JsonPropertyName("audioResamplingMode")]
    public string AudioResamplingMode { get; set; } = "sincCubic";

    [JsonPropertyName("fastForwardAudioMode")]
    public string FastForwardAudioMode { get; set; } = "attenuatedLowPass";

    // Audio hardware + lifecycle.
    [JsonPropertyName("audioDriver")]
    public string? AudioDriver { get; set; }

    [JsonPropertyName("audioOutputDevice")]
    public string? AudioOutputDevice { get; set; }

    [JsonPropertyName("isAudioMuted")]
    public bool IsAudioMuted { get; set; }

    [JsonPropertyName("shouldMuteOnFocusLoss")]
    public bool ShouldMuteOnFocusLoss { get; set; }

    // Low/high-pass filter range.
    [JsonPropertyName("audioLowPassHz")]
    public int AudioLowPassHz { get; set; }

    [JsonPropertyName("audioHighPassHz")]
    public int AudioHighPassHz { get; set; }

    /// <summary>
    /// Collects JSON keys that match no property, so unknown settings are written back out on save
    /// rather than dropped.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}
