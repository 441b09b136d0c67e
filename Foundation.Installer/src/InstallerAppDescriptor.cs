/*
 * Describes one product for the shared installer. Constructor parameters carry identity and
 * options, and init-only properties carry branding, markup and payload delivery settings.
 * Expression-bodied properties derive names and paths from these inputs, and most fall back to
 * ProductName-based defaults when their input is blank. The default install directory joins the
 * per-user local application data folder, Programs, and the umbrella subpath from
 * GetEffectiveUmbrellaSubpath.
 */
namespace Foundation.Installer;

using System.IO;

/// <summary>
/// Per-product descriptor consumed by the shared <c>Foundation.Installer</c> library.
/// Captures product identity, branding, payload delivery and an optional main executable
/// relative path (for layouts such as <c>app/Name.exe</c>).
/// </summary>
public sealed record InstallerAppDescriptor(
    string ProductName,
    string DisplayName,
    string Publisher,
    string Version,
    string MainExecutableRelativePath = "",
    string? Subtitle = null,
    string? EmbeddedPayloadResourceName = null,
    string? BrandAccentHex = null,
    bool AllowAutoStart = true,
    string? StudioName = "IxriDor",
    string? SuiteName = null,
    string? UmbrellaSubpath = null,
    string? DefaultProfile = "lightweight",
    bool AllowLegacyMigration = false)
{
    /// <summary>Layout identifier for installer UX and manifest diagnostics.</summary>
    public string LayoutMode { get; init; } = "single-line";

    public IReadOnlyList<string>? SupportedProfiles { get; init; }

    public string? LogoPath { get; init; }

    public string? IconPath { get; init; }

    public string? SurfaceBackdropHex { get; init; }

    public string? SurfaceCardHex { get; init; }

    public string? TextPrimaryHex { get; init; }

    public string? BorderHex { get; init; }

    public InstallerMarkupButtons? Buttons { get; init; }

    public IReadOnlyDictionary<string, InstallerMarkupTooltip>? Tooltips { get; init; }

    public IReadOnlyList<SecondaryPathPickerOptions>? SecondaryPickers { get; init; }

    /// <summary>
    /// Defaults to <c>"offlineSetup"</c>; <c>"onlineSetup"</c> marks an online setup.
    /// </summary>
    public string InstallerDeliveryKind { get; init; } = "offlineSetup";

    /// <summary>
    /// Direct URL for the release payload archive.
    /// </summary>
    public string? PayloadDownloadUrl { get; init; }

    /// <summary>
    /// Multi-part payload assets. Empty or null means single-asset wiring.
    /// </summary>
    public IReadOnlyList<InstallerPayloadAsset>? PayloadAssets { get; init; }

    /// <summary>
    /// Matches onlineSetup only, ignoring case; the default offlineSetup, any other spelling or an
    /// unknown value all count as offline.
    /// </summary>
    public bool IsOnlineSetup => string.Equals(InstallerDeliveryKind, "onlineSetup", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Path relative to install directory where the product's primary EXE lives. Defaults to `app/ProductName.exe`
    /// when <see cref="MainExecutableRelativePath"/> is not set.
    /// </summary>
    public string EffectiveMainExecutableRelativePath =>
        string.IsNullOrWhiteSpace(MainExecutableRelativePath) ? Path.Combine("app", $"{ProductName}.exe") : MainExecutableRelativePath;

    /// <summary>
    /// For the default path app\Foo.exe this gives Foo.exe, and MainProcessStem below then gives
    /// Foo.
    /// </summary>
    public string MainExecutableFileName => Path.GetFileName(EffectiveMainExecutableRelativePath);

    public string MainProcessStem => Path.GetFileNameWithoutExtension(MainExecutableFileName);

    public string UninstallerExeName => $"{ProductName}-Uninstall.exe";

    /// <summary>
    /// A blank resource name gives ProductName plus .Installer.Embedded.payload.zip, e.g.
    /// Foo.Installer.Embedded.payload.zip.
    /// </summary>
    public string EffectiveEmbeddedPayloadResource =>
        string.IsNullOrWhiteSpace(EmbeddedPayloadResourceName)
            ? $"{ProductName}.Installer.Embedded.payload.zip"
            : EmbeddedPayloadResourceName;

    public string WindowsUninstallRegistrySubKey =>
        $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{ProductName}";

    /// <summary>
    /// Trims, uppercases with the invariant culture, then swaps hyphens and spaces for underscores,
    /// so " my-app tool" becomes MY_APP_TOOL.
    /// </summary>
    public string EnvPrefix => ProductName.Trim().ToUpperInvariant().Replace('-', '_').Replace(' ', '_');

    public string EffectiveSubtitle =>
        string.IsNullOrWhiteSpace(Subtitle)
            ? $"Clean Release Root ({MainExecutableFileName} + app\\, scripts\\, data\\)"
            : Subtitle;

    /// <summary>
    /// Calls the resolver with no sandbox and recomputes the path on every read.
    /// </summary>
    public string CanonicalDefaultInstallDir => ResolveCanonicalDefaultInstallDir();

    public string GetEffectiveUmbrellaSubpath()
    {
        if (!string.IsNullOrWhiteSpace(UmbrellaSubpath))
        {
            // Outer separators are trimmed and RemoveEmptyEntries drops empty segments from
            // doubled separators, so "/Studio//Tools/" yields Studio and Tools.
            var raw = UmbrellaSubpath.Trim().Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var parts = raw.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                // The product leaf is appended unless ProductName already appears as any segment,
                // ignoring case, or the last segment looks like a version: Studio/Tools becomes
                // Studio\Tools\ProductName, while Studio/v2 stays Studio\v2.
                var needsAppLeaf =
                    !parts.Any(s => string.Equals(s, ProductName, StringComparison.OrdinalIgnoreCase))
                    && !IsVersionLeafSegment(parts[^1]);
                if (needsAppLeaf)
                {
                    return Path.Combine([.. parts, ProductName]);
                }

                return Path.Combine(parts);
            }
        }

        // A subpath made only of separators falls through to this studio/suite layout, e.g.
        // "IxriDor\Suite\ProductName".
        var studio = string.IsNullOrWhiteSpace(StudioName) ? "IxriDor" : StudioName.Trim();
        // With no suite the path is studio then product; a StudioName passed as null or blank
        // still gives IxriDor.
        if (string.IsNullOrWhiteSpace(SuiteName))
        {
            return Path.Combine(studio, ProductName);
        }

        return Path.Combine(studio, SuiteName.Trim(), ProductName);
    }

    /// <summary>
    /// True only when the segment starts with v or V followed by an ASCII digit: v2 and V10
    /// qualify, while v, version and 2 do not.
    /// </summary>
    internal static bool IsVersionLeafSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment) || segment.Length < 2)
        {
            return false;
        }

        return (segment[0] is 'v' or 'V') && char.IsAsciiDigit(segment[1]);
    }

    public string ResolveCanonicalDefaultInstallDir(Foundation.Core.SandboxResolution? sandbox = null)
    {
        // Goes through KnownFolderPaths with the optional sandbox, and when that yields a blank
        // path, rebuilds it as the user profile plus AppData\Local.
        var localAppData = Foundation.Core.KnownFolderPaths.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            sandbox);
        if (string.IsNullOrWhiteSpace(localAppData))
        {
            localAppData = Path.Combine(
                Foundation.Core.KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.UserProfile, sandbox),
                "AppData",
                "Local");
        }

        var programs = Path.Combine(localAppData, "Programs");
        // For ProductName Foo with default settings this ends in Programs\IxriDor\Foo under the
        // local application data folder.
        return Path.Combine(programs, GetEffectiveUmbrellaSubpath());
    }
}
