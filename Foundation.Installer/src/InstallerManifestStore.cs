namespace Foundation.Installer;

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Loads <c>installer.manifest.json</c> and applies it to a descriptor or theme.
/// </summary>
public static class InstallerManifestStore
{
    /// <summary>
    /// Property names bind ignoring case, and the key set recorded in Parse ignores case too, so
    /// "LayoutMode" and "layoutMode" count as the same key for Sets.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The JSON keys each loaded manifest sets, so its record defaults override nothing.</summary>
    private static readonly ConditionalWeakTable<InstallerMarkupManifest, HashSet<string>> JsonKeys = new();

    /// <summary>The file beside the program first, else an embedded resource ending in the name; null when missing or invalid.</summary>
    public static InstallerMarkupManifest? TryLoadFromDirectoryOrAssembly(string directory, Assembly assembly, string fileName)
    {
        // Any failure, such as an unreadable file, malformed JSON or a resource stream error, is
        // swallowed and returns null, so callers see a broken manifest exactly as they see a
        // missing one.
        try
        {
            var path = Path.Combine(directory, fileName);
            // A file on disk wins over an embedded resource with the same name, so a manifest
            // placed beside the program replaces the built-in one without a rebuild.
            if (File.Exists(path))
                return Parse(File.ReadAllText(path, Encoding.UTF8));

            // Matching is by suffix, and the first matching name in GetManifestResourceNames order
            // is used. A null assembly gives a null resource name and therefore a null result.
            var resource = assembly?.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
            if (resource is null)
                return null;
            // A null stream would throw on first use and be caught below, giving null.
            using var stream = assembly!.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return Parse(reader.ReadToEnd());
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static InstallerMarkupManifest? Parse(string json)
    {
        // The text is parsed twice. The first pass fills the record, and the second pass only
        // collects the top-level key names, so nested keys such as those under "theme" are never
        // recorded.
        var manifest = JsonSerializer.Deserialize<InstallerMarkupManifest>(json, JsonOptions);
        if (manifest is not null && JsonNode.Parse(json) is JsonObject fields)
            JsonKeys.Add(manifest, new HashSet<string>(fields.Select(f => f.Key), StringComparer.OrdinalIgnoreCase));
        return manifest;
    }

    /// <summary>
    /// A manifest that did not come from Parse, for example one built in code, has no entry here.
    /// Every key then reads as unset, and the Sets-gated fields keep the descriptor's values.
    /// </summary>
    private static bool Sets(InstallerMarkupManifest manifest, string jsonKey) => JsonKeys.TryGetValue(manifest, out var keys) && keys.Contains(jsonKey);

    /// <summary>Merges the manifest's non-empty fields into the descriptor.</summary>
    public static InstallerAppDescriptor ApplyToDescriptor(InstallerAppDescriptor descriptor, InstallerMarkupManifest manifest)
    {
        // Plain strings go through Pick, so null or blank keeps the descriptor value and anything
        // else is trimmed. Sets-gated fields change only when the key was present in the JSON.
        // Lists must be non-empty, and nullable flags override only when non-null. DisplayName
        // falls back to AppTitle only when DisplayName is null; a blank DisplayName goes to Pick
        // and keeps the descriptor's name. A present but empty "supportedProfiles" yields
        // lightweight and full, not the descriptor's list.
        return descriptor with
        {
            DisplayName = Pick(manifest.DisplayName ?? manifest.AppTitle, descriptor.DisplayName)!,
            Version = Pick(manifest.Version, descriptor.Version)!,
            Publisher = Pick(manifest.Publisher, descriptor.Publisher)!,
            Subtitle = Pick(manifest.Subtitle, descriptor.Subtitle),
            StudioName = Pick(manifest.StudioName, descriptor.StudioName),
            SuiteName = Pick(manifest.SuiteName, descriptor.SuiteName),
            UmbrellaSubpath = Pick(manifest.UmbrellaSubpath, descriptor.UmbrellaSubpath),
            MainExecutableRelativePath = Pick(manifest.MainExecutableRelativePath, descriptor.MainExecutableRelativePath)!,
            LogoPath = Pick(manifest.LogoPath, descriptor.LogoPath),
            IconPath = Pick(manifest.IconPath, descriptor.IconPath),
            BrandAccentHex = Pick(manifest.Theme?.Accent, descriptor.BrandAccentHex),
            SurfaceBackdropHex = Pick(manifest.Theme?.Background, descriptor.SurfaceBackdropHex),
            SurfaceCardHex = Pick(manifest.Theme?.Surface, descriptor.SurfaceCardHex),
            TextPrimaryHex = Pick(manifest.Theme?.Text, descriptor.TextPrimaryHex),
            BorderHex = Pick(manifest.Theme?.Border, descriptor.BorderHex),
            LayoutMode = Sets(manifest, "layoutMode") ? NormalizeLayoutMode(manifest.LayoutMode) : descriptor.LayoutMode,
            SupportedProfiles = Sets(manifest, "supportedProfiles") ? NormalizeSupportedProfiles(manifest.SupportedProfiles) : descriptor.SupportedProfiles,
            DefaultProfile = Sets(manifest, "defaultProfile") ? Pick(manifest.DefaultProfile, descriptor.DefaultProfile) : descriptor.DefaultProfile,
            Buttons = Sets(manifest, "buttons") ? manifest.Buttons ?? descriptor.Buttons : descriptor.Buttons,
            Tooltips = manifest.Tooltips is { Count: > 0 } ? manifest.Tooltips : descriptor.Tooltips,
            SecondaryPickers = manifest.SecondaryPickers is { Count: > 0 } ? ToPickers(manifest) : descriptor.SecondaryPickers,
            AllowAutoStart = manifest.AllowAutoStart ?? descriptor.AllowAutoStart,
            AllowLegacyMigration = manifest.AllowLegacyMigration ?? descriptor.AllowLegacyMigration,
            InstallerDeliveryKind = Sets(manifest, "installerDeliveryKind") ? Pick(manifest.InstallerDeliveryKind, descriptor.InstallerDeliveryKind)! : descriptor.InstallerDeliveryKind,
            PayloadDownloadUrl = Pick(manifest.PayloadDownloadUrl, descriptor.PayloadDownloadUrl),
            PayloadAssets = manifest.PayloadAssets is { Count: > 0 } ? manifest.PayloadAssets : descriptor.PayloadAssets,
        };
    }

    /// <summary>A wizard theme for <see cref="InstallerEngineCore"/> built from the manifest; the setup's own version stands where it sets none.</summary>
    public static InstallerThemeOptions ToThemeOptions(InstallerMarkupManifest manifest, string defaultInstallDir, string? fallbackVersion = null)
    {
        // Unlike ApplyToDescriptor, LayoutMode and SupportedProfiles ignore Sets here, so absent
        // keys give "single-line" and the lightweight/full pair. Version comes from the manifest,
        // then from fallbackVersion, then from the empty string.
        var theme = new InstallerThemeOptions
        {
            AppId = manifest.AppId,
            DisplayName = manifest.EffectiveDisplayName,
            Version = Pick(manifest.Version, fallbackVersion) ?? string.Empty,
            DefaultInstallDir = defaultInstallDir,
            SuiteName = manifest.SuiteName,
            UmbrellaSubpath = manifest.UmbrellaSubpath,
            HeaderLogoResource = manifest.LogoPath,
            WindowIconResource = manifest.IconPath,
            LayoutMode = NormalizeLayoutMode(manifest.LayoutMode),
            SupportedProfiles = NormalizeSupportedProfiles(manifest.SupportedProfiles),
            DefaultProfileId = Pick(manifest.DefaultProfile, "lightweight")!,
            Buttons = manifest.Buttons,
            Tooltips = manifest.Tooltips,
            SecondaryPickers = ToPickers(manifest),
            InstallerDeliveryKind = manifest.InstallerDeliveryKind,
            PayloadDownloadUrl = manifest.PayloadDownloadUrl,
            PayloadAssets = manifest.PayloadAssets,
        };
        // The second step is needed because Pick falls back to the record's own property defaults,
        // which can only be read after the first instance exists. Example: no theme.accent keeps
        // the record's default accent.
        return theme with
        {
            Subtitle = Pick(manifest.Subtitle, theme.Subtitle)!,
            StudioName = Pick(manifest.StudioName, theme.StudioName)!,
            BrandAccentHex = Pick(manifest.Theme?.Accent, theme.BrandAccentHex)!,
            SurfaceBackdropHex = Pick(manifest.Theme?.Background, theme.SurfaceBackdropHex)!,
            SurfaceCardHex = Pick(manifest.Theme?.Surface, theme.SurfaceCardHex)!,
            TextPrimaryHex = Pick(manifest.Theme?.Text, theme.TextPrimaryHex)!,
            BorderHex = Pick(manifest.Theme?.Border, theme.BorderHex)!,
            AllowAutoStart = manifest.AllowAutoStart ?? theme.AllowAutoStart,
            AllowLegacyMigration = manifest.AllowLegacyMigration ?? theme.AllowLegacyMigration,
        };
    }

    /// <summary>"multi-line" or "single-line" (the default).</summary>
    public static string NormalizeLayoutMode(string? layoutMode)
        => string.Equals(layoutMode?.Trim(), "multi-line", StringComparison.OrdinalIgnoreCase) ? "multi-line" : "single-line";

    /// <summary>Lower-cased and de-duplicated; none gives lightweight and full.</summary>
    public static IReadOnlyList<string> NormalizeSupportedProfiles(IEnumerable<string>? profiles)
    {
        // Blank entries are dropped, and the rest are trimmed, lower-cased and de-duplicated.
        // Example: [" Full", "full", "", "LIGHTWEIGHT"] gives full and lightweight.
        var list = (profiles ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().ToLowerInvariant()).Distinct().ToList();
        // "custom" is offered only when it is listed. Null input, or input with only blank
        // entries, gives the default pair.
        return list.Count > 0 ? list : ["lightweight", "full"];
    }

    /// <summary>A relative sub-folder with '/' separators, empty for none; rooted or '..' paths are refused.</summary>
    public static string NormalizeRelativeSubdir(string? relativeSubdir)
    {
        // Backslashes become '/', and outer slashes are then removed, so " \a\b\ " becomes "a/b".
        // A leading slash is stripped before the rooted check below.
        var clean = (relativeSubdir ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
        if (clean.Length == 0)
            return string.Empty;
        // Refused: rooted paths, any ':' (drive-relative forms), and any segment that is exactly
        // "..". "a/../b" is refused, but "a/..b" is accepted because its segment is "..b".
        if (Path.IsPathRooted(clean) || clean.Contains(':') || clean.Split('/').Any(s => s == ".."))
            throw new InvalidDataException($"Payload relativeSubdir '{relativeSubdir}' must be a relative path inside the install folder.");
        return clean;
    }

    /// <summary>
    /// Whitespace-only counts as unset. Only the picked value is trimmed; the fallback is returned
    /// as given and may be null.
    /// </summary>
    private static string? Pick(string? value, string? fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value!.Trim();

    /// <summary>
    /// A null picker list gives an empty list, never null. Each entry is copied field for field.
    /// </summary>
    private static IReadOnlyList<SecondaryPathPickerOptions> ToPickers(InstallerMarkupManifest manifest)
        => (manifest.SecondaryPickers ?? []).Select(p => new SecondaryPathPickerOptions(p.FlagName, p.Label, p.DefaultPath, p.Placeholder, p.Tooltip)).ToList();
}
