namespace reEngine.Core.Resolution;

/// <summary>
/// Represents the outcome of resolving a compatible engine for a content pack.
/// </summary>
/// <param name="Found">A value indicating whether a compatible engine was selected.</param>
/// <param name="SelectedEngine">The selected installed engine candidate, if any.</param>
/// <param name="DiscoveredCandidates">The installed candidates examined during resolution.</param>
/// <param name="DiagnosticMessage">A diagnostic message explaining the outcome when no match is found.</param>
public sealed record EngineResolutionResult(
    bool Found,
    InstalledEngineCandidate? SelectedEngine,
    IReadOnlyList<InstalledEngineCandidate> DiscoveredCandidates,
    string? DiagnosticMessage);
