/*
 * Immutable records holding the facts about each candidate media file, the outcome of a discovery
 * search over them, and the paths produced by staging; they carry data only.
 */
namespace reEngine.Core.Decomp;

/// <summary>
/// Sha256Hex defaults to null when no hash is given.
/// </summary>
public sealed record SuiteMediaCandidate(
    string FilePath,
    string GameDirectoryRoot,
    string FileExtension,
    long FileSizeBytes,
    int ExtensionPriority,
    bool IsModuleLocal,
    bool IsPsxExecutable,
    bool MatchesModuleSlug,
    bool MatchesExpectedSha256,
    string? Sha256Hex = null);

public sealed record SuiteMediaDiscoveryResult(
    bool Found,
    bool IsAmbiguous,
    string? PrimaryMediaPath,
    SuiteMediaCandidate? SelectedCandidate,
    IReadOnlyList<SuiteMediaCandidate> Candidates,
    string? DiagnosticMessage);

public sealed record StagedMediaResult(
    string PrimaryTargetPath,
    IReadOnlyList<string> StagedFiles);
