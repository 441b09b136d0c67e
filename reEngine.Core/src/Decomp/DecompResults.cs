namespace reEngine.Core.Decomp;

/// <summary>What a provider reports for one decomp stage.</summary>
public sealed record DecompStageResult(
    DecompStage Stage,
    bool Success,
    string Message,
    string? OutputDirectory,
    IReadOnlyList<string> Artifacts,
    TimeSpan Elapsed,
    string? ErrorCode);

/// <summary>Clean-room check of a decomp output folder; violations are relative paths or messages.</summary>
public sealed record DecompCleanRoomValidationResult(bool IsValid, IReadOnlyList<string> Violations, string Summary);

/// <summary>
/// The actionable error when no installed engine satisfies a <c>.decomp</c> manifest.
/// </summary>
public sealed record DecompUnbuiltEngineError(string EngineId, string? CompatibleEngineTrack, string? MinimumEngineVersion, string ModuleId)
{
    public static DecompUnbuiltEngineError Create(string engineId, string? compatibleEngineTrack, string? engineVersion, string moduleId) =>
        new(engineId, compatibleEngineTrack, engineVersion, moduleId);

    public string FormatMessage() =>
        $"No installed engine '{EngineId}'"
        + (string.IsNullOrWhiteSpace(CompatibleEngineTrack) ? "" : $" on track {CompatibleEngineTrack}")
        + (string.IsNullOrWhiteSpace(MinimumEngineVersion) ? "" : $" (>= v{MinimumEngineVersion})")
        + $" is available for module '{ModuleId}'. Install or build it under engines/{EngineId}/v<version> and retry.";
}
