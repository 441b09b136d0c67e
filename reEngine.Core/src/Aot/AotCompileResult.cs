namespace reEngine.Core.Aot;

/// <summary>
/// Structured result of an AOT compilation, cache lookup, or validation operation.
/// </summary>
public sealed record AotCompileResult(
    bool Success,
    AotCacheEntry? Entry,
    bool CacheHit,
    TimeSpan Elapsed,
    string? ErrorCode = null,
    string? ErrorMessage = null);
