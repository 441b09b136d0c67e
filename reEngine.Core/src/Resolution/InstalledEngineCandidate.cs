namespace reEngine.Core.Resolution;

/// <summary>
/// Represents an installed engine candidate discovered during resolution.
/// </summary>
/// <param name="EngineId">The stable engine identifier.</param>
/// <param name="Version">The parsed semantic version of the candidate.</param>
/// <param name="VersionFolderName">The version folder name used for candidate discovery.</param>
/// <param name="EngineDirectory">The resolved engine directory for the candidate.</param>
/// <param name="ExecutablePath">The resolved executable path for the candidate.</param>
public sealed record InstalledEngineCandidate(
    string EngineId,
    SemVer Version,
    string VersionFolderName,
    string EngineDirectory,
    string ExecutablePath);
