/*
 * Holds the record of one install as JSON with snake_case keys: product, version, time, target
 * directory, payload hash, the files, top directories and shortcuts placed, and the chosen
 * profile, secondary directories and delivery kind.
 */
namespace Foundation.Installer;

using System.Text.Json.Serialization;

public sealed class InstallManifest
{
    [JsonPropertyName("product_name")]
    public string ProductName { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("installed_at_utc")]
    public DateTimeOffset InstalledAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("install_directory")]
    public string InstallDirectory { get; set; } = string.Empty;

    [JsonPropertyName("payload_sha256")]
    public string PayloadSha256 { get; set; } = string.Empty;

    [JsonPropertyName("installed_relative_files")]
    public List<string> InstalledRelativeFiles { get; set; } = [];

    [JsonPropertyName("installed_top_directories")]
    public List<string> InstalledTopDirectories { get; set; } = [];

    [JsonPropertyName("created_shortcuts")]
    public List<string> CreatedShortcuts { get; set; } = [];

    [JsonPropertyName("uninstall_registry_record")]
    public string? UninstallRegistryRecord { get; set; }

    [JsonPropertyName("install_profile")]
    public string? InstallProfile { get; set; }

    [JsonPropertyName("reengine_install_dir")]
    public string? ReEngineInstallDir { get; set; }

    [JsonPropertyName("suite_install_dir")]
    public string? SuiteInstallDir { get; set; }

    [JsonPropertyName("umbrella_subpath")]
    public string? UmbrellaSubpath { get; set; }

    [JsonPropertyName("migrate_legacy")]
    public bool MigrateLegacy { get; set; }

    [JsonPropertyName("installer_delivery_kind")]
    public string? InstallerDeliveryKind { get; set; }
}
