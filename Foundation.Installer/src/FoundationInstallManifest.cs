namespace Foundation.Installer;

using System.Text.Json.Serialization;

/// <summary>
/// Written by <see cref="InstallerEngineCore"/> to <c>app/install-manifest.json</c>; JSON names are
/// camelCase, which <see cref="InstallerEngine"/> reads to recognise core-written manifests.
/// </summary>
public sealed class FoundationInstallManifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("appId")]
    public string AppId { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("installedAtUtc")]
    public string InstalledAtUtc { get; set; } = string.Empty;

    [JsonPropertyName("installDirectory")]
    public string InstallDirectory { get; set; } = string.Empty;

    [JsonPropertyName("payloadSha256")]
    public string PayloadSha256 { get; set; } = string.Empty;

    [JsonPropertyName("installedRelativeFiles")]
    public List<string> InstalledRelativeFiles { get; set; } = [];
}

/// <summary>Outcome of an <see cref="InstallerEngineCore"/> install, migration or uninstall.</summary>
public sealed record FoundationInstallResult(
    bool Success,
    string InstallDirectory,
    string PayloadSha256,
    int FileCount,
    string Message,
    bool WasUpgrade = false);
