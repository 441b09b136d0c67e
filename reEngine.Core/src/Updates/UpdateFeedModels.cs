using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace reEngine.Core.Updates;

/// <summary>
/// Remote manifest entry for runtime component updates.
/// </summary>
public sealed record UpdateFeedEntry(
    [property: JsonPropertyName("engineId")] string EngineId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
    [property: JsonPropertyName("sha256Hex")] string Sha256Hex,
    [property: JsonPropertyName("fileSizeBytes")] long FileSizeBytes,
    [property: JsonPropertyName("notes")] string? Notes = null);

/// <summary>
/// Remote manifest document for runtime updates.
/// </summary>
public sealed record UpdateFeedManifest(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("updatedAtUtc")] string UpdatedAtUtc,
    [property: JsonPropertyName("engines")] IReadOnlyList<UpdateFeedEntry> Engines);

/// <summary>
/// Result of comparing local and remote runtime versions.
/// </summary>
/// <param name="Checked">Whether an update check completed successfully.</param>
/// <param name="CompatiblePatchAvailable">A newer compatible patch is available.</param>
/// <param name="CompatiblePatchStaged">The patch was downloaded and staged for next boot apply.</param>
/// <param name="StagedPatchPath">Staged patch path used for deferred apply.</param>
/// <param name="BreakingUpdateAvailable">A major-version update exists and requires explicit user action.</param>
/// <param name="BreakingVersion">Available major-version string.</param>
/// <param name="StatusMessage">User-facing status summary.</param>
public sealed record UpdateCheckOutcome(
    bool Checked,
    bool CompatiblePatchAvailable,
    bool CompatiblePatchStaged,
    string? StagedPatchPath,
    bool BreakingUpdateAvailable,
    string? BreakingVersion,
    string StatusMessage,
    bool NetworkUnavailable = false);

/// <summary>
/// Persisted resume metadata for chunked update downloads.
/// </summary>
public sealed record UpdatePartMeta(
    [property: JsonPropertyName("engineId")] string EngineId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
    [property: JsonPropertyName("sha256Hex")] string Sha256Hex,
    [property: JsonPropertyName("expectedSizeBytes")] long ExpectedSizeBytes,
    [property: JsonPropertyName("fileSizeBytes")] long FileSizeBytes,
    [property: JsonPropertyName("updatedAtUtc")] string UpdatedAtUtc);

/// <summary>
/// Diagnostics snapshot for a single multi-engine update sweep.
/// </summary>
public sealed record MultiEngineUpdateSweepResult(
    bool SweepExecuted,
    bool NetworkUnavailable,
    IReadOnlyList<UpdateCheckOutcome> Outcomes,
    string SummaryMessage);
