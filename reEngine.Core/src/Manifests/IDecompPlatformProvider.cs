/*
 * Contract for one platform's decomp backend: its identity and minimum engine version, an async
 * decomp run, and a clean-room check of an output directory.
 */
using reEngine.Core.Decomp;

namespace reEngine.Core.Manifests;

/// <summary>Platform-specific decomp implementation registered on the factory spine.</summary>
public interface IDecompPlatformProvider
{
    string PlatformId { get; }

    string DisplayName { get; }

    string MinimumEngineVersion { get; }

    Task<DecompStageResult> RunDecompAsync(DecompRunOptions options, CancellationToken ct = default);

    DecompCleanRoomValidationResult ValidateCleanRoomOutput(string outputDirectory);
}
