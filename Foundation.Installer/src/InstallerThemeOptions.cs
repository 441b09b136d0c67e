/*
 * Holds the settings an installer wizard is built from: app identity, colors, optional resources,
 * feature flags, profile choices, markup, and payload delivery. Init-only properties mean an
 * instance is filled once through an object initializer, and the required members must be
 * supplied. The one method derives the app's relative umbrella folder, either from a
 * caller-supplied subpath or from the studio, suite and display names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Foundation.Installer;

public sealed record InstallerThemeOptions
{
    public required string AppId { get; init; }
    public required string DisplayName { get; init; }
    public required string Version { get; init; }
    public string Subtitle { get; init; } = "Standalone & suite-compatible installation wizard.";

    // Appearance
    public string BrandAccentHex { get; init; } = "#0EA5E9";
    public string SurfaceBackdropHex { get; init; } = "#0E0E10";
    public string SurfaceCardHex { get; init; } = "#18181B";
    public string? WindowIconResource { get; init; }
    public string? HeaderLogoResource { get; init; }

    // Facts
    public required string DefaultInstallDir { get; init; }
    public string? ExecutableFileName { get; init; }
    public string? UninstallerFileName { get; init; }
    public bool BootstrapSharedSuiteDaemon { get; init; } = true;
    public bool AllowAutoStart { get; init; } = true;
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check unless a caller
    /// sets null explicitly.
    /// </summary>
    public IReadOnlyList<InstallerCustomToggle> CustomToggles { get; init; } = Array.Empty<InstallerCustomToggle>();

    // Suite settings
    public string StudioName { get; init; } = "IxriDor";
    public string? SuiteName { get; init; }
    public string? UmbrellaSubpath { get; init; }
    public IReadOnlyList<InstallerProfileOption> AvailableProfiles { get; init; } = Array.Empty<InstallerProfileOption>();
    public string DefaultProfileId { get; init; } = "lightweight";
    public SecondaryPathPickerOptions? SecondaryPathPicker { get; init; }
    public bool AllowLegacyMigration { get; init; } = false;

    // Markup
    public string LayoutMode { get; init; } = "single-line";
    public string TextPrimaryHex { get; init; } = "#ECF0F8";
    public string BorderHex { get; init; } = "#2A3344";
    public IReadOnlyList<string>? SupportedProfiles { get; init; }
    public InstallerMarkupButtons? Buttons { get; init; }
    public IReadOnlyDictionary<string, InstallerMarkupTooltip>? Tooltips { get; init; }
    public IReadOnlyList<SecondaryPathPickerOptions>? SecondaryPickers { get; init; }

    // Delivery
    public string InstallerDeliveryKind { get; init; } = "offlineSetup";
    public string? PayloadDownloadUrl { get; init; }
    public IReadOnlyList<InstallerPayloadAsset>? PayloadAssets { get; init; }

    /// <summary>
    /// Computes the suite umbrella directory that contains this app.
    /// When <see cref="UmbrellaSubpath"/> is unset, the default layout is:
    /// <c>{StudioName}/{SuiteName}/{DisplayName}</c>.
    /// </summary>
    public string GetEffectiveUmbrellaSubpath()
    {
        if (!string.IsNullOrWhiteSpace(UmbrellaSubpath))
        {
            // Whitespace is trimmed first, then outer separators, and empty pieces from doubled
            // separators are dropped, so " Studio//Suite/ " becomes ["Studio", "Suite"].
            var segments = UmbrellaSubpath
                .Trim()
                .Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // A subpath made only of separators, such as "///", yields no segments and falls
            // through to the default layout below.
            if (segments.Length > 0)
            {
                // Any segment may match DisplayName or AppId, compared ignoring
                // case, and then the path is returned without appending the app name again.
                var anySegmentIsAppName = segments.Any(s =>
                    string.Equals(s, DisplayName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(s, AppId, StringComparison.OrdinalIgnoreCase));
                var lastIsVersionFolder = InstallerAppDescriptor.IsVersionLeafSegment(segments[^1]);
                // Either check means the subpath already names the app's own folder, so it is used
                // as given; for example, "Studio/MyApp" with AppId "myapp" returns Studio/MyApp.
                if (anySegmentIsAppName || lastIsVersionFolder)
                {
                    return Path.Combine(segments);
                }

                // Otherwise the untrimmed DisplayName is appended as the leaf, so "Studio/Suite"
                // with DisplayName "App" gives Studio/Suite/App.
                return Path.Combine(segments.Concat(new[] { DisplayName }).ToArray());
            }
        }

        // A blank StudioName falls back to the same literal as the property default.
        var studio = string.IsNullOrWhiteSpace(StudioName) ? "IxriDor" : StudioName.Trim();
        if (string.IsNullOrWhiteSpace(SuiteName))
        {
            return Path.Combine(studio, DisplayName);
        }

        // SuiteName is trimmed but DisplayName is not; StudioName "IxriDor", SuiteName " Tools ",
        // DisplayName "App" gives IxriDor/Tools/App.
        return Path.Combine(studio, SuiteName.Trim(), DisplayName);
    }
}
