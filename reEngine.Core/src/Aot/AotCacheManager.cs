/*
 * Keeps a JSON index of compiled assemblies under a "cache" folder of the data directory, keyed by
 * lowercased module id plus version segment. StoreCompiledAssemblyAsync copies a built assembly
 * into its slot through a temp file, then records its size and SHA-256 in the index.
 * TryGetEntryAsync returns a row only while the file still has that size and hash. Stores and
 * evictions hold an exclusive lock file across their load-modify-save of the index, and each save
 * keeps a .bak of the prior index. A separate check scans a .recomp folder or ZIP for generated
 * artifacts.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using Foundation.Retro;
using reEngine.Core.Associations;

namespace reEngine.Core.Aot;

/// <summary>
/// Owns persistence for generated AOT assemblies under retro/cache.
/// </summary>
public sealed class AotCacheManager : IAotCacheManager
{
	public const string IndexFileName = "aot-index.json";

	private readonly string _dataDir;
	private readonly string _cacheRoot;
	private readonly string _indexPath;
	/// <summary>
	/// The lock file lives inside _cacheRoot, so that folder must exist before
	/// AcquireIndexLockAsync can open it.
	/// </summary>
	private readonly string _lockPath;

	/// <summary>
	/// A relative dataDir is resolved against the current directory once, here, so later
	/// working-directory changes don't move the cache.
	/// </summary>
	public AotCacheManager(string dataDir)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
		_dataDir = Path.GetFullPath(dataDir);
		_cacheRoot = Path.Combine(_dataDir, "cache");
		_indexPath = Path.Combine(_cacheRoot, IndexFileName);
		_lockPath = Path.Combine(_cacheRoot, ".aot-index.lock");
	}

	public string ResolveCacheDirectory(AotCacheKey key)
	{
		ArgumentNullException.ThrowIfNull(key);
		return AotCacheLayoutHelper.ResolveModuleCacheRoot(_dataDir, key.ModuleId, key.ToCacheVersionSegment());
	}

	/// <summary>
	/// Returns null, never throws, for each miss: no index, no row, a row marked invalid, a missing
	/// file, a size mismatch or a hash mismatch.
	/// </summary>
	public async Task<AotCacheEntry?> TryGetEntryAsync(AotCacheKey key, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(key);
		ct.ThrowIfCancellationRequested();

		if (!File.Exists(_indexPath))
		{
			return null;
		}

		var index = await LoadIndexAsync(ct).ConfigureAwait(false);
		var compositeKey = BuildCompositeKey(key);
		if (!index.Entries.TryGetValue(compositeKey, out var entry) || !entry.IsValid)
		{
			return null;
		}

		if (!File.Exists(entry.GeneratedAssemblyPath))
		{
			return null;
		}

		var info = new FileInfo(entry.GeneratedAssemblyPath);
		// Comparing the length first avoids hashing the whole file when the size already differs.
		if (info.Length != entry.AssemblySizeBytes)
		{
			return null;
		}

		var actualHash = await ComputeSha256HexAsync(entry.GeneratedAssemblyPath, ct).ConfigureAwait(false);
		if (!string.Equals(actualHash, entry.AssemblySha256, StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		return entry;
	}

	/// <summary>
	/// A missing source gives a failure result with code AOT_SOURCE_MISSING rather than an
	/// exception; CacheHit is always false here.
	/// </summary>
	public async Task<AotCompileResult> StoreCompiledAssemblyAsync(
		AotCacheKey key,
		string sourceAssemblyPath,
		CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(key);
		ArgumentException.ThrowIfNullOrWhiteSpace(sourceAssemblyPath);

		var sw = System.Diagnostics.Stopwatch.StartNew();
		var fullSource = Path.GetFullPath(sourceAssemblyPath);
		if (!File.Exists(fullSource))
		{
			return new AotCompileResult(
				Success: false,
				Entry: null,
				CacheHit: false,
				Elapsed: sw.Elapsed,
				ErrorCode: "AOT_SOURCE_MISSING",
				ErrorMessage: $"Compiled assembly not found at '{fullSource}'.");
		}

		var cacheDir = ResolveCacheDirectory(key);
		var destPath = AotCacheLayoutHelper.ResolveGeneratedAssemblyPath(_dataDir, key.ModuleId, key.ToCacheVersionSegment());
		// Both folders must exist before the lock is taken, because the lock file is created in
		// _cacheRoot.
		Directory.CreateDirectory(_cacheRoot);
		Directory.CreateDirectory(cacheDir);

		// The lock is held to the end of the method, so concurrent stores can't overwrite each
		// other's index rows.
		using var indexLock = await AcquireIndexLockAsync(ct).ConfigureAwait(false);

		// A unique temp name beside the target keeps the final Move in the same folder, so the
		// target is never seen half-written.
		var tempPath = $"{destPath}.tmp.{Guid.NewGuid():N}";
		try
		{
			using (var src = new FileStream(fullSource, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true))
			using (var dst = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
			{
				await src.CopyToAsync(dst, ct).ConfigureAwait(false);
			}

			File.Move(tempPath, destPath, overwrite: true);
		}
		finally
		{
			// Only a failed copy or move leaves the temp file behind; after a successful Move it
			// no longer exists.
			if (File.Exists(tempPath))
			{
				File.Delete(tempPath);
			}
		}

		// Size and hash come from the destination copy, the same file TryGetEntryAsync will later
		// verify.
		var sizeBytes = new FileInfo(destPath).Length;
		var sha256 = await ComputeSha256HexAsync(destPath, ct).ConfigureAwait(false);
		var now = DateTimeOffset.UtcNow;
		var entry = new AotCacheEntry(
			Key: key,
			CacheDirectory: cacheDir,
			GeneratedAssemblyPath: destPath,
			CreatedAtUtc: now,
			LastAccessedAtUtc: now,
			AssemblySizeBytes: sizeBytes,
			AssemblySha256: sha256,
			IsValid: true);

		// The index is reloaded under the lock so rows saved by other holders survive; any earlier
		// row for this key is replaced.
		var index = await LoadIndexAsync(ct).ConfigureAwait(false);
		index.Entries[BuildCompositeKey(key)] = entry;
		index.UpdatedAtUtc = now;
		await SaveIndexAsync(index, ct).ConfigureAwait(false);

		return new AotCompileResult(
			Success: true,
			Entry: entry,
			CacheHit: false,
			Elapsed: sw.Elapsed,
			ErrorCode: null,
			ErrorMessage: null);
	}

	/// <summary>
	/// Removes stale index rows and deletes on-disk cache folders for non-active keys.
	/// </summary>
	public async Task<int> EvictStaleEntriesAsync(
		string moduleId,
		AotCacheKey? activeKey = null,
		CancellationToken ct = default)
	{
		// Removes every row of moduleId (case-insensitive) except the activeKey's; a null
		// activeKey evicts all of them. Example: three rows for module "A", one active, returns 2.
		ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
		if (!File.Exists(_indexPath))
		{
			return 0;
		}

		Directory.CreateDirectory(_cacheRoot);
		using var indexLock = await AcquireIndexLockAsync(ct).ConfigureAwait(false);
		var index = await LoadIndexAsync(ct).ConfigureAwait(false);
		var activeComposite = activeKey is null ? null : BuildCompositeKey(activeKey);
		// Keys are gathered first because the dictionary can't be changed while it is being
		// enumerated.
		var staleKeys = new List<string>();
		foreach (var pair in index.Entries)
		{
			if (!string.Equals(pair.Value.Key.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			if (activeComposite is not null && string.Equals(pair.Key, activeComposite, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			staleKeys.Add(pair.Key);
		}

		foreach (var staleKey in staleKeys)
		{
			var entry = index.Entries[staleKey];
			if (!string.IsNullOrWhiteSpace(entry.CacheDirectory) && Directory.Exists(entry.CacheDirectory))
			{
				// The path is passed through AppEnvironment.AssertPathContained with _cacheRoot
				// before the recursive delete.
				Directory.Delete(Foundation.Core.AppEnvironment.AssertPathContained(entry.CacheDirectory, _cacheRoot), recursive: true);
			}

			// The row is dropped even when its folder was already gone.
			index.Entries.Remove(staleKey);
		}

		if (staleKeys.Count > 0)
		{
			index.UpdatedAtUtc = DateTimeOffset.UtcNow;
			await SaveIndexAsync(index, ct).ConfigureAwait(false);
		}

		return staleKeys.Count;
	}

	/// <summary>
	/// Verifies a `.recomp` directory (or ZIP) does not embed `.Generated.dll` or `.g.cs` artifacts.
	/// </summary>
	public CleanRoomRecompCheckResult ValidateCleanRoomRecompPackage(string recompPackagePath)
	{
		// A folder is scanned recursively; a file is scanned only if it starts with a ZIP
		// signature. A non-ZIP file reports clean with no violations.
		ArgumentException.ThrowIfNullOrWhiteSpace(recompPackagePath);
		var fullPath = Path.GetFullPath(recompPackagePath);
		var violations = new List<string>();

		if (Directory.Exists(fullPath))
		{
			foreach (var file in Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories))
			{
				// Separators are normalized so folder results read like ZIP entry names.
				var rel = Path.GetRelativePath(fullPath, file).Replace('\\', '/');
				if (IsForbiddenGeneratedEntry(rel))
				{
					violations.Add(rel);
				}
			}
		}
		else if (File.Exists(fullPath))
		{
			if (IsZipArchive(fullPath))
			{
				using var archive = ZipFile.OpenRead(fullPath);
				foreach (var entry in archive.Entries)
				{
					var name = entry.FullName.Replace('\\', '/');
					if (IsForbiddenGeneratedEntry(name))
					{
						violations.Add(name);
					}
				}
			}
		}
		else
		{
			// A missing path is reported as not clean even though the violation list is empty.
			return new CleanRoomRecompCheckResult(
				IsClean: false,
				UnexpectedGeneratedAssemblies: violations,
				Summary: $"Package path not found: '{fullPath}'.");
		}

		if (violations.Count > 0)
		{
			return new CleanRoomRecompCheckResult(
				IsClean: false,
				UnexpectedGeneratedAssemblies: violations,
				Summary: $"Clean-room violation: found {violations.Count} forbidden generated artifact(s) in '{fullPath}'.");
		}

		return new CleanRoomRecompCheckResult(
			IsClean: true,
			UnexpectedGeneratedAssemblies: violations,
			Summary: "Clean-room .recomp package verified (0 generated artifacts).");
	}

	/// <summary>
	/// Case-insensitive suffix match: "bin/Foo.GENERATED.DLL" counts, "Foo.Generated.dll.bak" does
	/// not.
	/// </summary>
	private static bool IsForbiddenGeneratedEntry(string entryName) =>
		entryName.EndsWith(".Generated.dll", StringComparison.OrdinalIgnoreCase)
		|| entryName.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Reads two bytes; files shorter than that are not treated as ZIPs.
	/// </summary>
	private static bool IsZipArchive(string filePath)
	{
		Span<byte> header = stackalloc byte[2];
		using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		var read = fs.Read(header);
		return read == 2 && header[0] == (byte)'P' && header[1] == (byte)'K';
	}

	/// <summary>
	/// Example: ModuleId " Foo " with segment "v1" gives "foo::v1".
	/// </summary>
	private static string BuildCompositeKey(AotCacheKey key) =>
		$"{key.ModuleId.Trim().ToLowerInvariant()}::{key.ToCacheVersionSegment()}";

	/// <summary>
	/// Returns 64 lowercase hex characters.
	/// </summary>
	private static async Task<string> ComputeSha256HexAsync(string filePath, CancellationToken ct)
	{
		using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);
		var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
		return Convert.ToHexString(hash).ToLowerInvariant();
	}

	/// <summary>
	/// Retries every 25 ms; once 10 seconds pass the filter fails and the IOException propagates.
	/// Disposing the returned stream releases the lock.
	/// </summary>
	private async Task<FileStream> AcquireIndexLockAsync(CancellationToken ct)
	{
		var deadline = DateTime.UtcNow.AddSeconds(10);
		while (true)
		{
			ct.ThrowIfCancellationRequested();
			try
			{
				return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException) when (DateTime.UtcNow < deadline)
			{
				await Task.Delay(25, ct).ConfigureAwait(false);
			}
		}
	}

	/// <summary>
	/// A missing file or a JSON "null" gives an empty index; malformed JSON throws.
	/// </summary>
	private async Task<AotCacheIndexDocument> LoadIndexAsync(CancellationToken ct)
	{
		if (!File.Exists(_indexPath))
		{
			return new AotCacheIndexDocument();
		}

		var json = await File.ReadAllTextAsync(_indexPath, ct).ConfigureAwait(false);
		var doc = JsonSerializer.Deserialize<AotCacheIndexDocument>(json, JsonOptions);
		return doc ?? new AotCacheIndexDocument();
	}

	/// <summary>
	/// Writes a temp file, copies the current index to .bak, then moves the temp over it. Temp
	/// cleanup errors are swallowed.
	/// </summary>
	private async Task SaveIndexAsync(AotCacheIndexDocument index, CancellationToken ct)
	{
		var tempPath = $"{_indexPath}.tmp.{Guid.NewGuid():N}";
		var backupPath = _indexPath + ".bak";
		var json = JsonSerializer.Serialize(index, JsonOptions);
		try
		{
			await File.WriteAllTextAsync(tempPath, json, ct).ConfigureAwait(false);
			if (File.Exists(_indexPath))
			{
				File.Copy(_indexPath, backupPath, overwrite: true);
			}

			File.Move(tempPath, _indexPath, overwrite: true);
		}
		finally
		{
			try
			{
				if (File.Exists(tempPath))
				{
					File.Delete(tempPath);
				}
			}
			catch
			{
				/* best-effort temp cleanup */
			}
		}
	}

	private static readonly JsonSerializerOptions JsonOptions =
		new()
		{
			WriteIndented = true,
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			PropertyNameCaseInsensitive = true
		};

	private sealed class AotCacheIndexDocument
	{
		[System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
		public int SchemaVersion { get; set; } = 1;

		[System.Text.Json.Serialization.JsonPropertyName("updatedAtUtc")]
		public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

		/// <summary>
		/// Populate fills the default case-insensitive dictionary instead of replacing it, so
		/// lookups stay case-insensitive after loading.
		/// </summary>
		[System.Text.Json.Serialization.JsonPropertyName("entries")]
		[System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
		public Dictionary<string, AotCacheEntry> Entries { get; set; } =
			new(StringComparer.OrdinalIgnoreCase);
	}
}
