using FoundationAppEnvironment = Foundation.Core.AppEnvironment;

namespace reEngine.Core.Aot;

/// <summary>
/// The immutable key identifying an AOT compilation artifact.
/// </summary>
public sealed record AotCacheKey(
    string ModuleId,
    string RomSha256,
    string EngineId,
    string EngineVersion,
    string ModuleVersion)
{
    /// <summary>
    /// Computes a version string segment combining the ROM hash prefix, engine id, engine version and module version.
    /// </summary>
    public string ToCacheVersionSegment()
    {
        // At most the first 16 hex digits of the ROM hash are kept and lowercased, so hashes
        // differing only in case give the same segment.
        string shortHash = RomSha256.Length >= 16 ? RomSha256[..16].ToLowerInvariant() : RomSha256.ToLowerInvariant();
        // Example: hash "ABCDEF0123456789FF…", engine "n64", versions "2.1" and "3" give
        // "abcdef0123456789-n64-2.1-3".
        return $"{shortHash}-{EngineId}-{EngineVersion}-{ModuleVersion}";
    }
}
