/*
 * Carries optional JSON settings with snake_case keys for install directory, shortcuts, autostart,
 * profile, secondary install directories and legacy migration; every property is nullable, so an
 * absent key stays null and is distinguishable from an explicit false.
 */
namespace Foundation.Installer;

using System.Text.Json.Serialization;

public sealed class InstallerConfigOverride
{
    [JsonPropertyName("install_dir")]
    public string? InstallDirectory { get; set; }

    [JsonPropertyName("create_shortcuts")]
    public bool? CreateShortcuts { get; set; }

    [JsonPropertyName("autostart")]
    public bool? AutoStart { get; set; }

    [JsonPropertyName("install_profile")]
    public string? InstallProfile { get; set; }

    [JsonPropertyName("reengine_install_dir")]
    public string? ReEngineInstallDir { get; set; }

    [JsonPropertyName("suite_install_dir")]
    public string? SuiteInstallDir { get; set; }

    [JsonPropertyName("migrate_legacy")]
    public bool? MigrateLegacy { get; set; }
}
