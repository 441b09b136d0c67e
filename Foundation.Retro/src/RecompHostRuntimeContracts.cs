/*
 * Declares the host's init-only runtime options, a rolling frame statistics record, a telemetry
 * snapshot record and the fixed list of render backend ids. RecompRenderBackendIds.IsSupported
 * accepts only the two declared ids, ignoring surrounding whitespace and letter case.
 */
using System;
using System.Collections.Generic;

namespace Foundation.Retro;

/// <summary>Runtime options for the recompilation host.</summary>
public sealed record RecompHostOptions
{
    public double TargetFps { get; init; } = 60;
    public bool UnlockFps { get; init; }
    public int ScaleFactor { get; init; } = 1;
    public int AudioSampleRate { get; init; } = 44100;
    public bool EnableHudOverlay { get; init; }
    /// <summary>
    /// No initializer, so ExecutionTier defaults to the enum's zero value.
    /// </summary>
    public RecompExecutionTierMode ExecutionTier { get; init; }
    /// <summary>
    /// Defaults to the software backend; nothing in this record checks the value against
    /// IsSupported.
    /// </summary>
    public string RenderBackendId { get; init; } = RecompRenderBackendIds.Software;
    public string? AotCacheDirectory { get; init; }
}

/// <summary>Rolling frame statistics.</summary>
public sealed record RecompFrameStats(
    long FrameNumber,
    double FrameTimeMs,
    double CurrentFps,
    double P99FrameMs,
    double AudioFillRatio,
    long AudioUnderruns);

/// <summary>Supported render backend identifiers.</summary>
public static class RecompRenderBackendIds
{
    public const string Software = "software";
    public const string OpenGl33 = "opengl";

    /// <summary>
    /// Trims and ignores case, so " OpenGL " is accepted; null, empty or whitespace-only input
    /// returns false before Trim is reached.
    /// </summary>
    public static bool IsSupported(string? backendId) =>
        !string.IsNullOrWhiteSpace(backendId) &&
        (string.Equals(backendId.Trim(), Software, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(backendId.Trim(), OpenGl33, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Holds the same two ids IsSupported compares against, so a new backend has to be added in
    /// both places.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Software, OpenGl33 };
}

/// <summary>Structured runtime telemetry snapshot.</summary>
public sealed record RecompRuntimeTelemetrySnapshot(
    RecompExecutionTierMode ExecutionTier,
    string RenderBackendId,
    long FrameNumber,
    double FrameTimeMs,
    double CurrentFps,
    double P99FrameMs,
    long AotCacheHits,
    long JitFallbackCount,
    bool IsAotCacheWarm,
    DateTimeOffset CapturedAtUtc);
