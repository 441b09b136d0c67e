/*
 * Checks an update feed for engine versions newer than those installed, optionally downloads
 * compatible patches into a staging folder under the data directory, and loads and saves the
 * settings file. Both check methods resolve the feed source (explicit argument first, then
 * LastUpdateFeedUrl), read the manifest through FetchFeedManifestAsync, then hand it to
 * EvaluateAndStageAsync, which picks the newest compatible patch and the newest breaking version
 * and, when auto-staging is on, stages the patch through StageCompatiblePatchAsync. Staging
 * records StagedUpdatePath on the caller's settings object only in memory; SaveSettings must be
 * called afterwards to persist it.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using Foundation.Core;
using reEngine.Core.Resolution;

namespace reEngine.Core.Updates;

/// <summary>
/// Sweeps every installed engine track against the staged feed before a launch.
/// </summary>
/// <remarks>
/// <see cref="CheckAllInstalledEnginesAsync"/> evaluates every installed engine track, while
/// <see cref="CheckAndStageAsync"/> evaluates a single named engine track.
///
/// In the multi-engine sweep, network failures and unreadable feeds are wrapped into an offline-skip
/// result so a transient outage never blocks a launch; client HTTP errors are reported without
/// allowing an offline launch.
/// </remarks>
public sealed class UpdateCoordinator
{
    /// <summary>
    /// Used as the connect, read-stall and response-header timeout of the feed download, so an
    /// unreachable feed fails within seconds.
    /// </summary>
    private static readonly TimeSpan ManifestPollTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Case-insensitive matching lets feed JSON use any casing of the manifest's property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Rooted at the absolute data directory; supplies the default settings path and performs the
    /// load and atomic save.
    /// </summary>
    private readonly GranularSettingsManager _settingsManager;
    private readonly string _settingsPath;
    /// <summary>
    /// Absolute path; the feed cache file and the staged_updates tree are both built beneath it.
    /// </summary>
    private readonly string _dataDirectory;

    /// <summary>
    /// A relative dataDirectory or configPath is resolved against the working directory at
    /// construction time; a blank configPath falls back to the manager's own settings path.
    /// </summary>
    public UpdateCoordinator(string dataDirectory, string? configPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        _dataDirectory = Path.GetFullPath(dataDirectory);
        _settingsManager = new GranularSettingsManager(_dataDirectory);
        _settingsPath = string.IsNullOrWhiteSpace(configPath)
            ? _settingsManager.ResolveSettingsPath()
            : Path.GetFullPath(configPath);
    }

    /// <summary>
    /// The factory supplies a fresh default ReEngineSettings whenever the manager needs one instead
    /// of the stored file.
    /// </summary>
    public SettingsLoadOutcome<ReEngineSettings> LoadSettings() =>
        _settingsManager.LoadOrSelfHeal<ReEngineSettings>(_settingsPath, createDefault: () => new ReEngineSettings());

    public void SaveSettings(ReEngineSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Normalizes the caller's object in place before writing: a zero or negative schema
        // version becomes 1 (for example -3 becomes 1), and a blank AppId reverts to "reengine".
        settings.SchemaVersion = Math.Max(1, settings.SchemaVersion);
        settings.AppId = string.IsNullOrWhiteSpace(settings.AppId) ? "reengine" : settings.AppId;
        // Millisecond UTC timestamp with a literal "Z", e.g. "2024-01-05T09:03:07.120Z"; formatted
        // with the invariant culture.
        settings.UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        // Always writes to the path fixed in the constructor, not to any path carried by the
        // settings.
        _settingsManager.SaveAtomically(_settingsPath, settings);
    }

    /// <summary>
    /// Verifies staged patch availability for a single named engine track. Feed and download
    /// failures propagate to the caller.
    /// </summary>
    public async Task<UpdateCheckOutcome> CheckAndStageAsync(
        ReEngineSettings settings,
        string engineId,
        SemVer installedVersion,
        string compatibleEngineTrack,
        string? feedSource = null,
        HttpMessageHandler? customHandler = null,
        string? allowedLocalFeedRoot = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(engineId);

        // Returns without touching the network or the feed; the outcome reports Checked false and
        // no network problem.
        if (!settings.ShouldCheckUpdates)
        {
            return new UpdateCheckOutcome(false, false, false, null, false, null, "Update checks disabled in settings.", false);
        }

        // Only the explicit argument is trimmed; the persisted URL is used as stored.
        var source = !string.IsNullOrWhiteSpace(feedSource) ? feedSource.Trim() : settings.LastUpdateFeedUrl;
        if (string.IsNullOrWhiteSpace(source))
        {
            return new UpdateCheckOutcome(false, false, false, null, false, null, "No update feed configured; skipping remote check.", false);
        }

        // No exception handling here, so a missing local file, an HTTP error or malformed JSON
        // reaches the caller.
        var manifest = await FetchFeedManifestAsync(source, customHandler, allowedLocalFeedRoot, ct).ConfigureAwait(false);
        return await EvaluateAndStageAsync(settings, manifest, engineId, installedVersion, compatibleEngineTrack, customHandler, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Evaluates every distinct installed engine track against the feed and, when auto-staging is
    /// enabled, downloads the newest compatible patch for each track.
    /// </summary>
    /// <param name="settings">Live settings store (mutated in place when a patch is staged).</param>
    /// <param name="installedEngines">Full picker result; the sweep iterates every distinct engine id and track.</param>
    /// <param name="feedSource">Overrides <see cref="ReEngineSettings.LastUpdateFeedUrl"/> for this call when non-empty.</param>
    /// <param name="customHandler">Optional handler for tests.</param>
    /// <param name="allowedLocalFeedRoot">Optional containment for local feed paths during tests.</param>
    /// <param name="ct">Cooperative cancellation token.</param>
    public async Task<MultiEngineUpdateSweepResult> CheckAllInstalledEnginesAsync(
        ReEngineSettings settings,
        IReadOnlyList<InstalledEngineCandidate> installedEngines,
        string? feedSource = null,
        HttpMessageHandler? customHandler = null,
        string? allowedLocalFeedRoot = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(installedEngines);

        // Same early exits as the single-engine check, but with an empty outcome list.
        if (!settings.ShouldCheckUpdates)
        {
            return new MultiEngineUpdateSweepResult(false, false,
                Array.Empty<UpdateCheckOutcome>(), "Update checks disabled in settings.");
        }

        var source = !string.IsNullOrWhiteSpace(feedSource) ? feedSource.Trim() : settings.LastUpdateFeedUrl;
        if (string.IsNullOrWhiteSpace(source))
        {
            return new MultiEngineUpdateSweepResult(false, false,
                Array.Empty<UpdateCheckOutcome>(), "No update feed configured; skipping remote check.");
        }

        UpdateFeedManifest manifest;
        try
        {
            manifest = await FetchFeedManifestAsync(source, customHandler, allowedLocalFeedRoot, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (IsClientHttpError(ex))
        {
            return new MultiEngineUpdateSweepResult(
                SweepExecuted: true,
                NetworkUnavailable: false,
                Outcomes: Array.Empty<UpdateCheckOutcome>(),
                SummaryMessage: $"Update feed HTTP error ({(int?)ex.StatusCode}): {ex.Message}");
        }
        catch (Exception ex) when (IsTransientFeedOrNetworkException(ex, ct))
        {
            return new MultiEngineUpdateSweepResult(
                SweepExecuted: false,
                NetworkUnavailable: true,
                Outcomes: Array.Empty<UpdateCheckOutcome>(),
                SummaryMessage: $"Update check skipped (offline/unavailable): {ex.Message}");
        }

        // Always yields at least one target, since an empty install list is replaced by a
        // synthesized entry.
        var targets = BuildSweepTargets(installedEngines);
        var outcomes = new List<UpdateCheckOutcome>(targets.Count);
        var anyNetworkUnavailable = false;
        // Each target is caught separately, so one failed download does not stop the remaining
        // targets. An InvalidOperationException from a bad download URL or staging path matches
        // neither filter and ends the whole sweep.
        foreach (var (engineId, installedVersion, track) in targets)
        {
            try
            {
                outcomes.Add(await EvaluateAndStageAsync(
                    settings, manifest, engineId, installedVersion, track, customHandler, ct).ConfigureAwait(false));
            }
            catch (HttpRequestException ex) when (IsClientHttpError(ex))
            {
                // Only the patch download in EvaluateAndStageAsync performs HTTP, so reaching this
                // catch means a compatible patch was found; hence CompatiblePatchAvailable is
                // true.
                outcomes.Add(new UpdateCheckOutcome(
                    Checked: true,
                    CompatiblePatchAvailable: true,
                    CompatiblePatchStaged: false,
                    StagedPatchPath: null,
                    BreakingUpdateAvailable: false,
                    BreakingVersion: null,
                    StatusMessage: $"Patch download HTTP error ({(int?)ex.StatusCode}): {ex.Message}",
                    NetworkUnavailable: false));
            }
            catch (Exception ex) when (IsTransientFeedOrNetworkException(ex, ct))
            {
                // Set when any single target fails, so the sweep reports a network problem even if
                // other targets succeeded.
                anyNetworkUnavailable = true;
                outcomes.Add(new UpdateCheckOutcome(
                    Checked: false,
                    CompatiblePatchAvailable: true,
                    CompatiblePatchStaged: false,
                    StagedPatchPath: null,
                    BreakingUpdateAvailable: false,
                    BreakingVersion: null,
                    StatusMessage: $"Patch staging skipped (offline/unavailable): {ex.Message}",
                    NetworkUnavailable: true));
            }
        }

        var summary = BuildSweepSummary(targets, outcomes);
        return new MultiEngineUpdateSweepResult(
            SweepExecuted: true,
            NetworkUnavailable: anyNetworkUnavailable,
            Outcomes: outcomes,
            SummaryMessage: summary);
    }

    private async Task<UpdateFeedManifest> FetchFeedManifestAsync(
        string source, HttpMessageHandler? customHandler, string? allowedLocalFeedRoot, CancellationToken ct)
    {
        // Only absolute http or https URIs are downloaded; every other source string is treated as
        // a local file path.
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
            (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
             uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            // Loopback hosts are permitted only when a test handler is supplied or
            // APP_ISOLATED_TEST is "1".
            UpdatePackageApplier.AssertSafeRemoteUrl(uri,
                allowLoopback: customHandler is not null || IsLoopbackAllowed());
            // Every remote fetch reuses this single cache file, replacing the previous feed copy.
            var tempFeed = Path.Combine(_dataDirectory, "cache", "update_feed.json");
            var options = new SafeTransferOptions
            {
                JobId = "reengine-feed",
                ConnectTimeout = ManifestPollTimeout,
                ReadStallTimeout = ManifestPollTimeout,
                ResponseHeadersTimeout = ManifestPollTimeout,
                MaxRetries = 1
            };
            // The JSON is read from the FinalFilePath the transfer reports rather than from
            // tempFeed.
            var outcome = await SafeNetworkTransfer.DownloadFileAsync(uri, tempFeed, options, customHandler, ct).ConfigureAwait(false);
            var json = await File.ReadAllTextAsync(outcome.FinalFilePath, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);
            // A JSON literal null yields an empty manifest, so evaluation finds no entries;
            // malformed JSON throws a JsonException, which the sweep treats as an offline skip.
            return JsonSerializer.Deserialize<UpdateFeedManifest>(json, JsonOptions)
                   ?? new UpdateFeedManifest(1, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture), Array.Empty<UpdateFeedEntry>());
        }

        var path = Path.GetFullPath(source);
        // Containment is enforced only when a root is given; without one any readable path is
        // accepted.
        if (!string.IsNullOrWhiteSpace(allowedLocalFeedRoot))
        {
            path = AppEnvironment.AssertPathContained(path, allowedLocalFeedRoot);
        }

        if (!File.Exists(path))
        {
            // FileNotFoundException is an IOException, so in the sweep a missing local feed is
            // reported as offline rather than as an error.
            throw new FileNotFoundException($"Update feed file not found: '{path}'.", path);
        }

        var localJson = await File.ReadAllTextAsync(path, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<UpdateFeedManifest>(localJson, JsonOptions)
               ?? new UpdateFeedManifest(1, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture), Array.Empty<UpdateFeedEntry>());
    }

    private async Task<UpdateCheckOutcome> EvaluateAndStageAsync(
        ReEngineSettings settings,
        UpdateFeedManifest manifest,
        string engineId,
        SemVer installedVersion,
        string compatibleEngineTrack,
        HttpMessageHandler? customHandler,
        CancellationToken ct)
    {
        // One pass over the feed keeps two running maxima: the newest track-compatible version and
        // the newest version outside the track.
        UpdateFeedEntry? bestPatch = null;
        var bestPatchVer = default(SemVer);
        UpdateFeedEntry? bestBreaking = null;
        var bestBreakingVer = default(SemVer);

        foreach (var entry in manifest.Engines)
        {
            // Entries are matched through alias equivalence, not exact id equality.
            if (!EngineAliasCatalog.AreEquivalent(entry.EngineId, engineId))
            {
                continue;
            }

            // Unparseable versions are ignored, and the comparison is strict, so an entry equal to
            // the installed version is not an update.
            if (!SemVer.TryParse(entry.Version, out var version) || version.CompareTo(installedVersion) <= 0)
            {
                continue;
            }

            // Example: installed 1.2.3 on track "1.2.x" with feed entries 1.2.5, 1.2.4 and 1.3.0;
            // if the matcher accepts the first two and rejects the last, bestPatch becomes 1.2.5
            // and bestBreaking 1.3.0.
            if (EngineTrackMatcher.IsTrackCompatible(compatibleEngineTrack, version))
            {
                // The strict comparison keeps the first entry in feed order when two entries carry
                // the same version.
                if (bestPatch is null || version.CompareTo(bestPatchVer) > 0)
                {
                    bestPatch = entry;
                    bestPatchVer = version;
                }
            }
            else if (bestBreaking is null || version.CompareTo(bestBreakingVer) > 0)
            {
                bestBreaking = entry;
                bestBreakingVer = version;
            }
        }

        string? staged = null;
        var isStaged = false;
        // isStaged is set only after the download completes; a failed download throws before it,
        // so no outcome is built for this engine.
        if (bestPatch is not null && settings.ShouldAutoStagePatches)
        {
            staged = await StageCompatiblePatchAsync(settings, bestPatch, bestPatchVer, customHandler, ct).ConfigureAwait(false);
            isStaged = true;
        }

        // The breaking version is reported in SemVer's own formatting, not as the raw feed string.
        var breakingVer = bestBreaking is not null ? bestBreakingVer.ToString() : null;
        return new UpdateCheckOutcome(
            Checked: true,
            CompatiblePatchAvailable: bestPatch is not null,
            CompatiblePatchStaged: isStaged,
            StagedPatchPath: staged,
            BreakingUpdateAvailable: bestBreaking is not null,
            BreakingVersion: breakingVer,
            StatusMessage: BuildStatusMessage(
                bestPatch is not null, isStaged, bestPatchVer,
                bestBreaking is not null, breakingVer, compatibleEngineTrack),
            NetworkUnavailable: false);
    }

    private async Task<string> StageCompatiblePatchAsync(
        ReEngineSettings settings, UpdateFeedEntry patch, SemVer patchVersion,
        HttpMessageHandler? customHandler, CancellationToken ct)
    {
        // A relative or malformed downloadUrl cannot be staged and aborts with
        // InvalidOperationException.
        if (!Uri.TryCreate(patch.DownloadUrl, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException($"Invalid patch downloadUrl '{patch.DownloadUrl}'.");
        }

        // A URL whose path ends in a slash yields an empty name, so a name is built from the
        // engine id and version, for example MAME-v followed by the version plus ".zip".
        var fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = $"{patch.EngineId}-v{patchVersion}.zip";
        }

        var stagedRoot = Path.Combine(_dataDirectory, "staged_updates");
        // Each version gets its own hidden staging directory per engine; the containment check
        // rejects engine ids or versions that would resolve outside staged_updates.
        var stageDir = EnsurePathWithin(stagedRoot,
            Path.Combine(stagedRoot, patch.EngineId, $".staging-{patchVersion}"));
        // The download goes to a ".part" file first so an incomplete transfer never occupies the
        // final name.
        var partPath = EnsurePathWithin(stageDir, Path.Combine(stageDir, fileName + ".part"));
        // FileSizeBytes starts at 0; the expected size and the hash come from the feed entry and
        // are handed to the resumable downloader along with the URL.
        var partMeta = new UpdatePartMeta(
            EngineId: patch.EngineId,
            Version: patchVersion.ToString(),
            DownloadUrl: uri.ToString(),
            Sha256Hex: patch.Sha256Hex,
            ExpectedSizeBytes: patch.FileSizeBytes,
            FileSizeBytes: 0,
            UpdatedAtUtc: DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
        await UpdatePackageApplier.DownloadResumablePartAsync(
            uri, partPath, partMeta,
            customHandler: customHandler,
            allowLoopback: customHandler is not null || IsLoopbackAllowed(),
            ct: ct).ConfigureAwait(false);

        var finalStaged = EnsurePathWithin(stageDir, Path.Combine(stageDir, fileName));
        // Overwrite replaces a file of the same name left by an earlier staging of this version.
        File.Move(partPath, finalStaged, overwrite: true);
        // Changes only the in-memory settings; nothing is written to disk here.
        settings.StagedUpdatePath = finalStaged;
        return finalStaged;
    }

    /// <summary>
    /// Builds the set of (engineId, installedVersion, track) tuples the sweep should evaluate.
    /// </summary>
    /// <remarks>
    /// When no engines are installed, a default reStation entry is synthesized so a feed entry for
    /// reStation is still evaluated.
    /// </remarks>
    private static List<(string EngineId, SemVer Installed, string Track)> BuildSweepTargets(
        IReadOnlyList<InstalledEngineCandidate> installed)
    {
        if (installed.Count == 0)
        {
            return new List<(string, SemVer, string)>
            {
                ("reStation", new SemVer(0, 1, 0), "0.1.x")
            };
        }

        // The key is the trimmed upper-cased id plus the major.minor track, so "mame" 0.287.0 and
        // "MAME " 0.287.1 form one group whose representative is 0.287.1, while a 0.286.x install
        // stays a separate target. The representative keeps its original id spelling.
        return installed
            .GroupBy(c => (Id: c.EngineId.Trim().ToUpperInvariant(), Track: $"{c.Version.Major}.{c.Version.Minor}.x"))
            .Select(g =>
            {
                // Among equal versions in a group, the first in input order is kept.
                var representative = g.OrderByDescending(c => c.Version).First();
                return (Id: representative.EngineId, Installed: representative.Version, Track: $"{representative.Version.Major}.{representative.Version.Minor}.x");
            })
            .OrderBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(t => t.Installed)
            .ToList();
    }

    private static string EnsurePathWithin(string root, string candidate)
    {
        // The trailing separator keeps a sibling such as "staged_updates2" from passing the prefix
        // test for "staged_updates"; a candidate equal to the root itself is rejected too.
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var fullCandidate = Path.GetFullPath(candidate);
        // Matching ignores case; the normalized full path is what callers use afterwards.
        if (!fullCandidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Staging path '{candidate}' resolves outside '{root}'.");
        }

        return fullCandidate;
    }

    /// <summary>
    /// Only status codes 400 through 499 qualify; an exception with no status code, such as a
    /// connection failure, does not.
    /// </summary>
    private static bool IsClientHttpError(HttpRequestException ex) =>
        ex.StatusCode is >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError;

    /// <summary>
    /// An OperationCanceledException counts as transient only when the caller did not request
    /// cancellation, so internal timeouts are absorbed while a real cancel propagates.
    /// </summary>
    private static bool IsTransientFeedOrNetworkException(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException or
              System.Net.Sockets.SocketException or
              IOException or
              TimeoutException or
              JsonException ||
        (ex is OperationCanceledException && !ct.IsCancellationRequested);

    /// <summary>
    /// The comparison ignores case, but the value must be exactly "1".
    /// </summary>
    private static bool IsLoopbackAllowed() =>
        string.Equals(Environment.GetEnvironmentVariable("APP_ISOLATED_TEST"), "1", StringComparison.OrdinalIgnoreCase);

    private static string BuildSweepSummary(
        IReadOnlyList<(string EngineId, SemVer Installed, string Track)> targets,
        IReadOnlyList<UpdateCheckOutcome> outcomes)
    {
        if (outcomes.Count == 0)
        {
            return "Up to date.";
        }

        // A single outcome is returned without an engine prefix.
        if (outcomes.Count == 1)
        {
            return outcomes[0].StatusMessage;
        }

        // Pairs targets and outcomes by index, which holds because the sweep adds exactly one
        // outcome per target in target order; for example "MAME (0.287.x): Up to date. | reStation
        // (0.1.x): Up to date.".
        return string.Join(" | ", targets.Select((t, i) => $"{t.EngineId} ({t.Track}): {outcomes[i].StatusMessage}"));
    }

    /// <summary>
    /// patchVer is the default SemVer when no patch was found, but it is only formatted in the
    /// branches where a patch exists; staged chooses between "available" and "staged" or
    /// "downloaded" wording.
    /// </summary>
    private static string BuildStatusMessage(
        bool patchAvail, bool staged, SemVer patchVer,
        bool breakingAvail, string? breakingVer, string track) =>
        (patchAvail, breakingAvail) switch
        {
            (false, false) => "Up to date.",
            (true, false) when !staged => $"Compatible patch v{patchVer} available (auto-staging disabled).",
            (true, false) => $"Compatible patch v{patchVer} downloaded and SHA-256 verified.",
            (false, true) => $"Breaking engine update v{breakingVer} available; existing {track} track preserved.",
            (true, true) => $"{(staged ? $"Compatible patch v{patchVer} staged" : $"Compatible patch v{patchVer} available")}; breaking engine update v{breakingVer} available (existing {track} track preserved)."
        };
}
