using System.Text.Json.Serialization;
using Foundation.Retro;

namespace reCart.Contracts;

/// <summary>
/// Canonical metadata for the reCart engine runtime — constants shared between
/// the shell, package loader, host payload registry, and any
/// integration test that wants to assert on engine identity.
/// </summary>
public static class CartEngineConstants
{
    /// <summary>
    /// Lowercase application id, kept apart from the mixed-case EngineId, which manifests carry in
    /// their engineId field.
    /// </summary>
    public const string AppId = "recart";
    public const string DisplayName = "reCart";
    public const string EngineId = "reCart";
    public const string PlatformId = "nes";
    /// <summary>
    /// Manifest version and engineVersion both default to this value, so raising it changes what
    /// newly created manifests record.
    /// </summary>
    public const string Version = "0.1.3";
    /// <summary>
    /// Manifests default to this track, and it is the only entry in SupportedEngineTracks, so a new
    /// track must be added in both places.
    /// </summary>
    public const string CompatibleEngineTrack = "0.1.x";

    /// <summary>Host protocol version this engine speaks.</summary>
    public const string HostProtocolVersion = "0.6.2";

    /// <summary>Minimum reEngine suite floor required for cross-compat guard.</summary>
    public const string MinSuiteVersion = "0.6.0";

    /// <summary>
    /// StudioName, SuiteName and Version are repeated by hand inside UmbrellaSubpath, so changing
    /// any of them means editing that path too.
    /// </summary>
    public const string StudioName = "IxriDor";
    public const string SuiteName = "reEngine";
    public const string SuiteId = "reEngine";
    /// <summary>
    /// Backslash-separated relative install path; it carries the full version number, not the
    /// track.
    /// </summary>
    public const string UmbrellaSubpath = "IxriDor\\reEngine\\engines\\reCart\\v0.1.3";

    /// <summary>Default suite install profile name reCart participates in.</summary>
    public const string DefaultInstallProfile = "lightweight";

    /// <summary>Brand accent hex (amber) used by suite menu cards.</summary>
    public const string BrandAccentHex = "#F59E0B";

    /// <summary>NES NTSC frame rate (~60.0988 Hz).</summary>
    public const double NtscFrameRateHz = 60.0988;

    /// <summary>NTSC framebuffer width in pixels.</summary>
    public const int FrameWidth = 256;

    /// <summary>NTSC framebuffer height in pixels.</summary>
    public const int FrameHeight = 240;

    /// <summary>Default audio sample rate reCart outputs.</summary>
    public const int DefaultAudioSampleRateHz = 44100;

    /// <summary>
    /// Engine IDs the package loader accepts as alias for this engine — supports
    /// rename migration without breaking installed packages.
    /// </summary>
    public static IReadOnlyList<string> LegacyAliasEngineIds { get; } = ["reCartOne", "reNes"];

    /// <summary>Supported engine track patterns for manifest validation.</summary>
    public static IReadOnlyList<string> SupportedEngineTracks { get; } =
        [CompatibleEngineTrack];

    /// <summary>Whether the host shell auto-launches packages on entry — reCart keeps user-controlled.</summary>
    public const bool AllowAutoStart = false;
}

/// <summary>
/// AOT artifact-backed jump-table hint surfaced to Studio diagnostics and the
/// in-engine "Inspect" panels. Captures the bank/dispatcher pair the
/// recompiler classified as an indirect jump dispatcher so users can spot
/// mis-lifted dispatchers.
/// </summary>
/// <param name="PrgBank">PRG bank index that owns the dispatcher.</param>
/// <param name="DispatcherAddress">CPU address of the dispatcher (e.g., "0xC0AB").</param>
/// <param name="Notes">Optional human-readable note from the producer.</param>
public sealed record CartAotJumpTableHint(
    [property: JsonPropertyName("prgBank")] uint PrgBank,
    [property: JsonPropertyName("dispatcherAddress")] string DispatcherAddress,
    [property: JsonPropertyName("notes")] string? Notes = null);

/// <summary>
/// AOT artifact-backed trampoline hint surfaced for cross-bank trampolines
/// that hop between PRG banks before entering the real game code.
/// </summary>
/// <param name="Address">CPU address of the trampoline (e.g., "0xFFFC").</param>
/// <param name="TargetBank">Target PRG bank the trampoline commits to.</param>
/// <param name="Kind">Trampoline kind (e.g., "reset", "nmi", "irq", "dispatch").</param>
public sealed record CartAotTrampolineHint(
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("targetBank")] uint? TargetBank = null,
    [property: JsonPropertyName("kind")] string? Kind = null);

/// <summary>
/// Memory watch hint surfaced to Studio so users can pin watch windows for
/// known RAM ranges in their debug overlays without bespoke per-region wiring.
/// </summary>
public sealed record CartAotMemoryWatchHint(
    [property: JsonPropertyName("regionId")] string RegionId,
    [property: JsonPropertyName("startAddress")] string StartAddress,
    [property: JsonPropertyName("lengthBytes")] int LengthBytes);
