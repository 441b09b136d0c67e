using System.Collections.Generic;
using reEngine.Core.Manifests;
using reEngine.Core.Resolution;

namespace reEngine.Core.Decomp;

public sealed record DecompRunOptions(
    string PackagePath,
    string OutputDirectory,
    string DataDirectory,
    DecompStage TargetStage = DecompStage.D3,
    string? EngineDirectoryOverride = null,
    string? ToolchainDirectory = null,
    bool DryRun = false,
    bool Headless = true,
    IReadOnlyDictionary<string, string>? PlatformArguments = null);

/// <summary>
/// Nothing in this record ties Success to which parts are set.
/// </summary>
public sealed record DecompDispatchResult(
    bool Success,
    DecompPackageManifest? Manifest,
    InstalledEngineCandidate? ResolvedEngine,
    DecompUnbuiltEngineError? UnbuiltEngineError,
    DecompStageResult? StageResult,
    DecompCleanRoomValidationResult? CleanRoomValidation,
    string? DiagnosticMessage);
