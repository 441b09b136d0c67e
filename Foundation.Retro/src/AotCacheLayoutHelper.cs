/*
 * Builds file-system paths for a module's AOT cache as dataDir/cache/moduleId/version, with the
 * data directory made absolute first. Every module id and version goes through SanitizeSegment,
 * which trims it and throws ArgumentException if it is null or blank, contains "..", a directory
 * separator, a colon or any invalid file-name character. The generated-assembly and
 * bring-up-profile paths are both built on top of ResolveModuleCacheRoot.
 */
using System;
using System.IO;

namespace Foundation.Retro;

/// <summary>Canonical AOT cache path layout under a data directory.</summary>
public static class AotCacheLayoutHelper
{
    public const string CacheRootFolderName = "cache";
    public const string BringupProfileFileName = "bringup.profile.json";

    public static string ResolveModuleCacheRoot(string dataDir, string moduleId, string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        var id = SanitizeSegment(moduleId, nameof(moduleId));
        var ver = SanitizeSegment(version, nameof(version));
        return Path.Combine(Path.GetFullPath(dataDir), CacheRootFolderName, id, ver);
    }

    public static string ResolveGeneratedAssemblyPath(string dataDir, string moduleId, string version)
    {
        var id = SanitizeSegment(moduleId, nameof(moduleId));
        // The id is sanitized here so the file name uses the trimmed value, e.g. " game " yields
        // cache/game/<version>/game.Generated.dll; sanitizing it again inside
        // ResolveModuleCacheRoot returns the same string.
        return Path.Combine(ResolveModuleCacheRoot(dataDir, id, version), $"{id}.Generated.dll");
    }

    public static string ResolveBringupProfilePath(string dataDir, string moduleId, string version)
        => Path.Combine(ResolveModuleCacheRoot(dataDir, moduleId, version), BringupProfileFileName);

    private static string SanitizeSegment(string value, string paramName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, paramName);
        var trimmed = value.Trim();
        // Any run of two dots is rejected, even inside a name such as "v1..2", not only a whole
        // ".." segment.
        if (trimmed.Contains("..", StringComparison.Ordinal) ||
            trimmed.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, ':']) >= 0)
        {
            throw new ArgumentException($"Invalid path segment '{value}' for AOT cache layout.", paramName);
        }

        // This check runs after the separator check, so separators get the generic message rather
        // than the per-character one.
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            if (trimmed.IndexOf(c) >= 0)
                throw new ArgumentException($"Invalid character '{c}' in AOT cache segment '{value}'.", paramName);
        }

        return trimmed;
    }
}
