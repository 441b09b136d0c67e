/*
 * An immutable record holding the fields of an installer manifest: app identity and version,
 * display strings, suite grouping, theme, layout, install profiles, buttons, tooltips, secondary
 * pickers, delivery kind and payload assets. Each serialized property is bound to a fixed JSON key
 * by its attribute, and the initializers supply defaults for a record built without setting them.
 * Two computed properties, excluded from JSON, pick the first non-blank of several fields and trim
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
namespace Foundation.Installer;

public sealed record InstallerMarkupManifest
{
    [JsonPropertyName("$schema")]
    public string SchemaUri { get; init; } = "https://schemas.local/manifest.v2.json";

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 2;

    [JsonPropertyName("manifestType")]
    public string ManifestType { get; init; } = "installer-manifest";

    [JsonPropertyName("appId")]
    public string AppId { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("updatedAtUtc")]
    public string UpdatedAtUtc { get; init; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; init; }

    [JsonPropertyName("appTitle")]
    public string? AppTitle { get; init; }

    [JsonPropertyName("publisher")]
    public string? Publisher { get; init; }

    [JsonPropertyName("subtitle")]
    public string? Subtitle { get; init; }

    [JsonPropertyName("studioName")]
    public string? StudioName { get; init; }

    [JsonPropertyName("suiteId")]
    public string? SuiteId { get; init; }

    [JsonPropertyName("suiteName")]
    public string? SuiteName { get; init; }

    [JsonPropertyName("umbrellaSubpath")]
    public string? UmbrellaSubpath { get; init; }

    [JsonPropertyName("mainExecutableRelativePath")]
    public string? MainExecutableRelativePath { get; init; }

    [JsonPropertyName("logoPath")]
    public string? LogoPath { get; init; }

    [JsonPropertyName("iconPath")]
    public string? IconPath { get; init; }

    [JsonPropertyName("theme")]
    public InstallerMarkupTheme Theme { get; init; } = new();

    [JsonPropertyName("layoutMode")]
    public string LayoutMode { get; init; } = "single-line";

    [JsonPropertyName("supportedProfiles")]
    public List<string> SupportedProfiles { get; init; } = ["lightweight", "full"];

    [JsonPropertyName("defaultProfile")]
    public string DefaultProfile { get; init; } = "lightweight";

    [JsonPropertyName("buttons")]
    public InstallerMarkupButtons Buttons { get; init; } = new();

    /// <summary>
    /// The ordinal ignore-case comparer makes key lookups on the dictionary created here ignore
    /// letter case, so "Install" and "install" find the same tooltip.
    /// </summary>
    [JsonPropertyName("tooltips")]
    public Dictionary<string, InstallerMarkupTooltip> Tooltips { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("secondaryPickers")]
    public List<InstallerMarkupSecondaryPicker> SecondaryPickers { get; init; } = [];

    /// <summary>
    /// Nullable so that an unset value stays null and can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("allowAutoStart")]
    public bool? AllowAutoStart { get; init; }

    [JsonPropertyName("allowLegacyMigration")]
    public bool? AllowLegacyMigration { get; init; }

    [JsonPropertyName("installerDeliveryKind")]
    public string InstallerDeliveryKind { get; init; } = "offlineSetup";

    [JsonPropertyName("payloadDownloadUrl")]
    public string? PayloadDownloadUrl { get; init; }

    [JsonPropertyName("payloadAssets")]
    public List<InstallerPayloadAsset> PayloadAssets { get; init; } = [];

    /// <summary>
    /// Falls back through DisplayName, AppTitle and AppId; for example, DisplayName "  " and
    /// AppTitle " Tools " give "Tools", and if all three are blank the literal "Application" is
    /// used.
    /// </summary>
    [JsonIgnore]
    public string EffectiveDisplayName => FirstNonEmpty(DisplayName, AppTitle, AppId) ?? "Application";

    /// <summary>
    /// Recomputed on every read from SuiteId and SuiteName.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveSuiteId => ResolveEffectiveSuiteId();

    /// <summary>
    /// SuiteId wins when it has any non-whitespace text; otherwise SuiteName is used, and the
    /// result is null when both are blank.
    /// </summary>
    public string? ResolveEffectiveSuiteId() => FirstNonEmpty(SuiteId, SuiteName);

    /// <summary>
    /// Skips null, empty and whitespace-only values, trims only the value it chooses, and returns
    /// null when none qualifies.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
}
