using System.Text.Json.Serialization;

namespace reEngine.Core.Aot;

/// <summary>
/// Metadata of a valid generated C# assembly in the AOT cache.
/// </summary>
public sealed record AotCacheEntry(
    AotCacheKey Key,
    string CacheDirectory,
    string GeneratedAssemblyPath,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset LastAccessedAtUtc,
    [property: JsonPropertyName("fileSizeBytes")] long AssemblySizeBytes,
    [property: JsonPropertyName("sha256Hex")] string AssemblySha256,
    bool IsValid);
