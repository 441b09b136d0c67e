/*
 * Contract for the AOT assembly cache: resolve a key's folder, return a verified entry, store a
 * compiled assembly, evict a module's other keys, and check .recomp packages.
 */
namespace reEngine.Core.Aot;

/// <summary>
/// AOT cache lifecycle for recompiled module assemblies under retro/cache.
/// </summary>
public interface IAotCacheManager
{
	string ResolveCacheDirectory(AotCacheKey key);

	Task<AotCacheEntry?> TryGetEntryAsync(AotCacheKey key, CancellationToken ct = default);

	Task<AotCompileResult> StoreCompiledAssemblyAsync(AotCacheKey key, string sourceAssemblyPath, CancellationToken ct = default);

	Task<int> EvictStaleEntriesAsync(string moduleId, AotCacheKey? activeKey = null, CancellationToken ct = default);

	CleanRoomRecompCheckResult ValidateCleanRoomRecompPackage(string recompPackagePath);
}
