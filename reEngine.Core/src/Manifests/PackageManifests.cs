using System.Text.Json;
using System.Text.Json.Serialization;

namespace reEngine.Core.Manifests;

/// <summary>
/// A <c>.decomp</c> manifest (<c>module.decomp.json</c>), read case-insensitively from camelCase JSON.
/// </summary>
public sealed class DecompPackageManifest
{
    public string EngineId { get; set; } = string.Empty;
    public string ModuleId { get; set; } = string.Empty;
    public string EngineVersion { get; set; } = string.Empty;
    public string? CompatibleEngineTrack { get; set; }
    public List<string>? SupportedEngineTracks { get; set; }
    public string PlatformId { get; set; } = string.Empty;
    /// <summary>Relative BYO media folder; blank means <c>data/rom</c>.</summary>
    public string? PreloadRomDir { get; set; }
    public string? ExpectedSha256 { get; set; }
    /// <summary>Provider plug-in path relative to the engine folder.</summary>
    public string? DecompProviderAssembly { get; set; }
}

/// <summary>
/// The engine-side projection of a <c>.recomp</c> module manifest (<c>module.recomp.json</c>), read
/// case-insensitively from camelCase JSON; fields it does not model, such as <c>expectedSha256</c>,
/// stay in <see cref="ExtensionData"/>.
/// </summary>
public sealed class RecompPackageManifest
{
    public string ModuleId { get; set; } = string.Empty;
    public string EngineId { get; set; } = string.Empty;
    public string EngineVersion { get; set; } = string.Empty;
    public string? CompatibleEngineTrack { get; set; }
    public List<string>? SupportedEngineTracks { get; set; }
    public string PreloadRomDir { get; set; } = "data/rom";

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>What a decomp run asks of the offline toolchain.</summary>
public sealed class DecompToolchainRequirements
{
    public bool RequiresHeadlessJdk { get; set; } = true;
}
