using System.Text.Json;

namespace reEngine.Core.Resolution;

/// <summary>
/// Finds installed reCart players under engines roots (<c>&lt;root&gt;/&lt;id or alias&gt;/v&lt;version&gt;/</c>),
/// shared by the game setup and the game launcher.
/// </summary>
public static class CartEngineDiscovery
{
    /// <summary>
    /// The highest ready reCart player on track 0.1.x under the given engines roots, as its
    /// executable path and version; (null, null) when none.
    /// </summary>
    public static (string? CartDir, SemVer? Version) FindBestReCart(IEnumerable<string> roots)
    {
        string? best = null;
        SemVer? bestVer = null;
        var bestIsLegacyAlias = false;
        var aliases = EngineAliasCatalog.GetEquivalentIds("reCart");
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var alias in aliases)
            {
                var engineRoot = Path.Combine(root, alias);
                if (!Directory.Exists(engineRoot))
                {
                    continue;
                }

                var isLegacyAlias = alias.Equals("reCart", StringComparison.OrdinalIgnoreCase);
                foreach (var verDir in Directory.EnumerateDirectories(engineRoot))
                {
                    var name = Path.GetFileName(verDir);
                    // Folders with the staging prefix hold incomplete installs and are never
                    // considered.
                    if (name.StartsWith(".staging-", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The folder name is parsed first. The manifest is only a fallback for names
                    // that are not versions.
                    if (!SemVer.TryParse(name, out var v) && !TryReadVersionFromManifest(Path.Combine(verDir, "engine.manifest.json"), out v))
                    {
                        continue;
                    }

                    // Only the 0.1.x track is accepted. A folder also counts only if it has a
                    // .ready marker, or if it is older than Track030Threshold and has no leftover
                    // .part files.
                    if (!EngineTrackMatcher.IsTrackCompatible("0.1.x", v) || !IsReadyEngineDir(verDir, v))
                    {
                        continue;
                    }

                    var exe = FindCartExe(verDir);
                    if (exe is null)
                    {
                        continue;
                    }

                    // The first usable folder always wins because the comparison is forced to 1
                    // while nothing has been picked yet. After that, only a strictly higher
                    // version replaces it. On an equal version, the "reCart" alias beats another
                    // equivalent id, but only if the current pick is not already under "reCart".
                    // For example, 0.1.3 under another alias is replaced by 0.1.3 under "reCart",
                    // while 0.1.4 under another alias beats 0.1.3 under "reCart".
                    var comparison = bestVer is null ? 1 : v.CompareTo(bestVer.Value);
                    if (comparison > 0 || (comparison == 0 && isLegacyAlias && !bestIsLegacyAlias))
                    {
                        bestVer = v;
                        best = exe;
                        bestIsLegacyAlias = isLegacyAlias;
                    }
                }
            }
        }

        return (best, bestVer);
    }

    public static bool TryReadVersionFromManifest(string path, out SemVer version)
    {
        version = default;
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // A missing or non-string "version" property yields false rather than throwing from
            // the caller's view. IO, access and JSON errors also map to false.
            return doc.RootElement.TryGetProperty("version", out var verEl)
               && SemVer.TryParse(verEl.GetString(), out version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A .ready marker always qualifies. Without one, only pre-Track030Threshold versions are
    /// accepted, and only when no .part files remain at the top level.
    /// </summary>
    public static bool IsReadyEngineDir(string dir, SemVer version) =>
        File.Exists(Path.Combine(dir, ".ready"))
        || (version.CompareTo(SemVer.Track030Threshold) < 0
            && !Directory.EnumerateFiles(dir, "*.part", SearchOption.TopDirectoryOnly).Any());

    /// <summary>
    /// Aliases follow catalog order. For each alias, the root executable is tried before the app
    /// and Player variants, and the first existing file wins.
    /// </summary>
    public static string? FindCartExe(string versionDir)
    {
        foreach (var alias in EngineAliasCatalog.GetEquivalentIds("reCart"))
        {
            foreach (var relative in new[]
            {
                $"{alias}.exe",
                Path.Combine("app", $"{alias}.Player.exe"),
                $"{alias}.Player.exe",
                Path.Combine("app", $"{alias}.exe"),
            })
            {
                var path = Path.Combine(versionDir, relative);
                if (File.Exists(path))
                {
                    return path;
                }
            }
        }

        return null;
    }
}
