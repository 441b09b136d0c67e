using reEngine.Core.Manifests;
using reEngine.Core.Updates;

namespace reEngine.Core.Resolution;

/// <summary>
/// Finds installed engines under <c>&lt;enginesRoot&gt;/&lt;id or alias&gt;/v&lt;semver&gt;/</c> and picks the one a
/// manifest can run on.
/// </summary>
public sealed class EngineVersionResolver
{
    /// <summary>
    /// Ready version folders of the engine and its aliases (no <c>.staging-*</c>), highest first.
    /// The executable is <c>&lt;id&gt;.exe</c> or <c>app/&lt;id&gt;.exe</c>.
    /// </summary>
    public IReadOnlyList<InstalledEngineCandidate> DiscoverInstalledEngines(string enginesRootDir, string engineId)
    {
        var found = new List<InstalledEngineCandidate>();
        foreach (var id in EngineAliasCatalog.GetEquivalentIds(engineId))
        {
            var engineDir = Path.Combine(Path.GetFullPath(enginesRootDir), id);
            if (!Directory.Exists(engineDir))
                continue;

            foreach (var dir in Directory.EnumerateDirectories(engineDir))
            {
                var name = Path.GetFileName(dir);
                if (name.StartsWith(".staging-", StringComparison.OrdinalIgnoreCase)
                    || !SemVer.TryParse(name, out var version)
                    || !CartEngineDiscovery.IsReadyEngineDir(dir, version))
                    continue;
                var exe = new[] { Path.Combine(dir, id + ".exe"), Path.Combine(dir, "app", id + ".exe") }.FirstOrDefault(File.Exists)
                          ?? Path.Combine(dir, id + ".exe");
                found.Add(new InstalledEngineCandidate(id, version, name, dir, exe));
            }
        }

        return found.OrderByDescending(c => c.Version).ToList();
    }

    /// <summary>
    /// The installed engine for a manifest: on one of its tracks (<c>supportedEngineTracks</c>, else
    /// <c>compatibleEngineTrack</c>), at or above its <c>engineVersion</c>, at the settings' pin when
    /// one is set; exact id before aliases, then highest version. The settings' engines folder wins.
    /// </summary>
    public EngineResolutionResult ResolveForManifest(string enginesRootDir, RecompPackageManifest manifest, ReEngineSettings? settings)
    {
        var root = string.IsNullOrWhiteSpace(settings?.EnginesDirectoryOverride) ? enginesRootDir : settings!.EnginesDirectoryOverride!;
        var candidates = DiscoverInstalledEngines(root, manifest.EngineId);
        IReadOnlyList<string> tracks = manifest.SupportedEngineTracks is { Count: > 0 }
            ? manifest.SupportedEngineTracks
            : string.IsNullOrWhiteSpace(manifest.CompatibleEngineTrack) ? [] : [manifest.CompatibleEngineTrack!];
        SemVer.TryParse(manifest.EngineVersion, out var minVer);
        SemVer? pin = settings?.PinnedEngineVersions is { } pins
                      && pins.TryGetValue(manifest.EngineId.Trim().ToUpperInvariant(), out var pinned)
                      && SemVer.TryParse(pinned, out var pv) ? pv : null;

        var selected = candidates
            .Where(c => c.Version.CompareTo(minVer) >= 0
                        && (tracks.Count == 0 || tracks.Any(t => EngineTrackMatcher.IsTrackCompatible(t, c.Version)))
                        && (pin is null || c.Version.CompareTo(pin.Value) == 0))
            .OrderByDescending(c => string.Equals(c.EngineId, manifest.EngineId.Trim(), StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(c => c.Version)
            .FirstOrDefault();
        if (selected is not null)
            return new EngineResolutionResult(true, selected, candidates, null);

        var wanted = $"'{manifest.EngineId}'"
                     + (tracks.Count > 0 ? $" on track {string.Join("/", tracks)}" : "")
                     + (string.IsNullOrWhiteSpace(manifest.EngineVersion) ? "" : $" >= v{manifest.EngineVersion}")
                     + (pin is null ? "" : $" pinned to v{pin}");
        var seen = candidates.Count == 0 ? "none installed" : "installed: " + string.Join(", ", candidates.Select(c => $"{c.EngineId} v{c.Version}"));
        return new EngineResolutionResult(false, null, candidates, $"No installed engine {wanted} under '{Path.GetFullPath(root)}' ({seen}).");
    }
}
