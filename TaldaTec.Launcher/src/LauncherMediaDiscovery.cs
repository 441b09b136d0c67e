/*
 * Decides which cartridge image, if any, the launcher hands to the player process.
 * ApplyPreFlightRomDiscovery returns the arguments unchanged when flags already settle the media.
 * Otherwise it calls DiscoverVerifiedRomPath, which reads expected SHA-256 values from the package
 * manifest and searches the local data/rom folders. Outside isolated tests, and only when hashes
 * are known, it also searches the suite tree and each suite module's data/rom. Each candidate is
 * hashed by ComputeRomSha256Hex, which looks inside .zip and .7z archives, and the first match
 * becomes "--rom <path>"; with no match "--preload-media" is appended instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Foundation.Core;
using Foundation.Retro;
using reCart.Contracts;
using reEngine.Core.Decomp;

namespace TaldaTec.Launcher;

/// <summary>
/// Pre-flight BYO-ROM discovery: resolves local cartridge images and injects
/// explicit --rom / --preload-media flags before spawning the recomp host.
/// </summary>
internal static class LauncherMediaDiscovery
{
    /// <summary>
    /// Candidate extensions for TryFindVerifiedLocalRom; the check ignores case, so ".NES" or
    /// ".Zip" also qualify. Loose .nes/.prg files are hashed whole, while archives have one
    /// cartridge entry inside them hashed.
    /// </summary>
    private static readonly string[] LocalRomExtensions = { ".nes", ".prg", ".zip", ".7z" };

    /// <summary>
    /// Applies pre-flight discovery for normal play mode only. Does not canonicalize
    /// or rewrite --save-dir (authoritative save root is Program.BuildPlayerArguments).
    /// </summary>
    internal static string[] ApplyPreFlightRomDiscovery(
        LauncherCliOptions options,
        string[] basePlayerArgs,
        AppEnvironment env,
        string baseDir,
        string? openPath,
        string? playerExecutablePath = null)
    {
        // baseDir and openPath are not checked here; a null baseDir throws later from
        // Path.GetFullPath once discovery runs.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(basePlayerArgs);
        ArgumentNullException.ThrowIfNull(env);

        // The caller's own array is returned on this path, with no copy made.
        if (ShouldSkipDiscovery(options))
        {
            return basePlayerArgs;
        }

        var discoveredRom = DiscoverVerifiedRomPath(options, env, baseDir, openPath, playerExecutablePath);
        // Length + 2 fits the largest addition, the "--rom" flag plus its path.
        var merged = new List<string>(basePlayerArgs.Length + 2);
        merged.AddRange(basePlayerArgs);

        // A blank result counts as no find, so exactly one media flag is appended. For example, 8
        // base arguments become 10 with --rom or 9 with --preload-media.
        if (!string.IsNullOrWhiteSpace(discoveredRom))
        {
            merged.Add("--rom");
            merged.Add(discoveredRom);
        }
        else
        {
            merged.Add("--preload-media");
        }

        return merged.ToArray();
    }

    /// <summary>
    /// Returns the full path of the first image whose SHA-256 is in the manifest's expected set, or
    /// null. The search order is env.DataDirectory/rom, then baseDir/data/rom, then one tree walk
    /// per hash, then games/&lt;module&gt;/data/rom. With no manifest or no checksums the set is
    /// empty: the two local folders then accept the first readable candidate, but the suite search
    /// is skipped.
    /// </summary>
    internal static string? DiscoverVerifiedRomPath(
        LauncherCliOptions options,
        AppEnvironment env,
        string baseDir,
        string? openPath,
        string? playerExecutablePath = null)
    {
        var expected = ExtractExpectedChecksums(TryLoadManifest(openPath));
        var baseFull = Path.GetFullPath(baseDir);
        // A null boundary means suite paths are not held to any root.
        var boundary = env.Sandbox.IsSandboxActive ? env.Sandbox.SandboxRoot : null;

        var localRomCandidates = new[]
        {
            Path.Combine(env.DataDirectory, "rom"),
            Path.Combine(baseFull, "data", "rom")
        };

        // Distinct compares the strings, not resolved paths, so both folders are scanned unless
        // the two combined paths are textually equal, ignoring case.
        foreach (var romDir in localRomCandidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var local = TryFindVerifiedLocalRom(romDir, expected, playerExecutablePath, baseDir);
            if (local is not null)
            {
                return local;
            }
        }

        // The suite-wide search needs at least one manifest hash, so an image that has not been
        // hash-verified can only come from the two local folders.
        if (LauncherCliAndContainment.IsIsolatedTestEnabled() || expected.Count == 0)
        {
            return null;
        }

        var suiteRoot = ResolveSafeSuiteRoot(options, env, baseFull, boundary);
        if (string.IsNullOrWhiteSpace(suiteRoot) || !Directory.Exists(suiteRoot))
        {
            return null;
        }

        // First pass: walk the suite tree via the shared tree walker.
        // Expected hashes are tried in HashSet order, which is unspecified, so with several hashes
        // the image that wins is not guaranteed across runs.
        foreach (var sha in expected)
        {
            // Each hash starts a separate walk with the fixed app id, the "data/rom" relative
            // folder and the sandbox boundary. Only a candidate flagged MatchesExpectedSha256 is
            // taken, so with N hashes the tree may be walked up to N times.
            var found = SuiteMediaTreeWalker.Discover(baseFull, suiteRoot, "selvonia-outerfortress-cart-01", sha, "data/rom", boundary)
                .Candidates
                .FirstOrDefault(c => c.MatchesExpectedSha256);
            if (found is not null)
            {
                return found.FilePath;
            }
        }

        // Second pass: data/rom of each module inside the suite games dir.
        var suiteGamesDir = Path.Combine(suiteRoot, "games");
        if (Directory.Exists(suiteGamesDir))
        {
            foreach (var moduleDir in Directory.EnumerateDirectories(suiteGamesDir))
            {
                // Module folders that are reparse points, such as symbolic links or junctions, are
                // skipped, so this pass does not follow a link out of the games directory.
                if ((File.GetAttributes(moduleDir) & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                var moduleRomDir = Path.Combine(moduleDir, "data", "rom");
                // expected is non-empty here, so a module's image must match one of the hashes.
                var candidate = TryFindVerifiedLocalRom(moduleRomDir, expected, playerExecutablePath, baseDir);
                if (candidate is not null)
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// True for modes that are not normal play (dry run, verify, help, version), when --rom was
    /// given, or when a media or lockstep flag is already forwarded. Bare and "=value" forms of
    /// --preload-media and --lockstep-steps are both caught, e.g. "--lockstep-steps=500".
    /// --demo-cart and --lockstep-oracle match only exactly. All comparisons ignore case.
    /// </summary>
    private static bool ShouldSkipDiscovery(LauncherCliOptions options)
    {
        if (options.DryRun || options.Verify || options.ShowHelp
            || options.ShowVersion || !string.IsNullOrWhiteSpace(options.RomPath))
        {
            return true;
        }

        return options.ForwardedArgs.Any(a =>
            string.Equals(a, "--preload-media", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("--preload-media=", StringComparison.OrdinalIgnoreCase)
            || string.Equals(a, "--demo-cart", StringComparison.OrdinalIgnoreCase)
            || string.Equals(a, "--lockstep-oracle", StringComparison.OrdinalIgnoreCase)
            || string.Equals(a, "--lockstep-steps", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("--lockstep-steps=", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Scans romDir and all its subfolders. With an empty expected set the first hashable candidate
    /// in sorted order wins; otherwise only a hash match counts. A file that cannot be hashed gives
    /// null and is skipped instead of ending the scan.
    /// </summary>
    private static string? TryFindVerifiedLocalRom(
        string romDir,
        HashSet<string> expectedShas,
        string? playerExecutablePath = null,
        string? baseDir = null)
    {
        if (!Directory.Exists(romDir))
        {
            return null;
        }

        // Resolved once per folder and reused for every .7z candidate in it.
        var sevenZipPath = ResolveSevenZipOverridePath(playerExecutablePath, baseDir);

        // Deterministic iteration: stable ordinal sort, first verified match wins.
        var candidates = Directory.EnumerateFiles(romDir, "*.*", SearchOption.AllDirectories)
            .Where(f => LocalRomExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in candidates)
        {
            var actualSha = ComputeRomSha256Hex(candidate, sevenZipPath, baseDir);
            if (actualSha is null)
            {
                continue;
            }

            // Contains uses the set's case-insensitive comparer, so uppercase manifest hashes
            // still match the lowercase hex computed here.
            if (expectedShas.Count == 0 || expectedShas.Contains(actualSha))
            {
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves 7z.exe from the player's or the bundle-local tools directory for .7z SHA-256 hashing.
    /// </summary>
    private static string? ResolveSevenZipOverridePath(string? playerExecutablePath, string? baseDir)
    {
        // Probes in order: the player's own tools folder, then baseDir/app/tools, then
        // baseDir/tools, and the first existing file wins. When none exists the result is null,
        // and the extractor gets no override path.
        var probes = new List<string>();
        if (!string.IsNullOrWhiteSpace(playerExecutablePath))
        {
            var playerDir = Path.GetDirectoryName(Path.GetFullPath(playerExecutablePath));
            if (!string.IsNullOrWhiteSpace(playerDir))
            {
                probes.Add(Path.Combine(playerDir, "tools", "7z.exe"));
            }
        }

        if (!string.IsNullOrWhiteSpace(baseDir))
        {
            probes.Add(Path.Combine(baseDir, "app", "tools", "7z.exe"));
            probes.Add(Path.Combine(baseDir, "tools", "7z.exe"));
        }

        foreach (var probe in probes)
        {
            if (File.Exists(probe))
            {
                return probe;
            }
        }

        return null;
    }

    /// <summary>
    /// SHA-256 of the effective cartridge image inside a ROM archive or loose file.
    /// Uses Foundation.Retro 7z extraction for .7z sources.
    /// </summary>
    private static string? ComputeRomSha256Hex(string filePath, string? sevenZipPath, string? baseDir)
    {
        // Chooses by extension: .7z is extracted, .zip is hashed from an entry stream, and any
        // other file is hashed as raw bytes. The result is 64 lowercase hex characters. Only I/O,
        // access and invalid-data errors become null; other exceptions reach the caller.
        try
        {
            if (filePath.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
            {
                return ComputeSevenZipRomSha256Hex(filePath, sevenZipPath, baseDir);
            }

            if (filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var archive = ZipFile.OpenRead(filePath);
                // The first entry in archive order ending in .nes or .prg decides the result.
                // Later matching entries are ignored.
                var entry = archive.Entries.FirstOrDefault(e =>
                    e.FullName.EndsWith(".nes", StringComparison.OrdinalIgnoreCase)
                    || e.FullName.EndsWith(".prg", StringComparison.OrdinalIgnoreCase));
                if (entry is null)
                {
                    return null;
                }

                using var stream = entry.Open();
                return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }

            using var fileStream = File.OpenRead(filePath);
            return Convert.ToHexString(SHA256.HashData(fileStream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Extracts the archive into a fresh temp folder whose name includes a GUID, so separate probes
    /// never share a folder. It hashes one extracted image and deletes the folder in finally,
    /// whatever the outcome. The async extractor is waited on synchronously because this whole
    /// discovery path is synchronous.
    /// </summary>
    private static string? ComputeSevenZipRomSha256Hex(string archivePath, string? sevenZipPath, string? baseDir)
    {
        var probeDir = Path.Combine(Path.GetTempPath(), "mgr_7z_probe_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(probeDir);
            // The second argument passes the resolved 7z path, which may be null. The third gives
            // baseDir, or the app's base directory when baseDir is blank.
            var extractionOptions = new MediaExtractionOptions(
                null,
                sevenZipPath,
                string.IsNullOrWhiteSpace(baseDir) ? AppContext.BaseDirectory : baseDir,
                false,
                false,
                null);

            var extraction = MediaContainerExtractor
                .ExtractOrVerifyAsync(archivePath, probeDir, extractionOptions, CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            if (!extraction.Success)
            {
                return null;
            }

            // Preference is any .nes file, then any .prg file, then PrimaryMediaPath if it has one
            // of those extensions. For example, files [a.prg, b.nes] yield b.nes.
            var candidate = extraction.ExtractedFiles.FirstOrDefault(f =>
                f.EndsWith(".nes", StringComparison.OrdinalIgnoreCase));
            candidate ??= extraction.ExtractedFiles.FirstOrDefault(f =>
                f.EndsWith(".prg", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(candidate) && !string.IsNullOrWhiteSpace(extraction.PrimaryMediaPath)
                && (extraction.PrimaryMediaPath.EndsWith(".nes", StringComparison.OrdinalIgnoreCase)
                    || extraction.PrimaryMediaPath.EndsWith(".prg", StringComparison.OrdinalIgnoreCase)))
            {
                candidate = extraction.PrimaryMediaPath;
            }

            // Also rejects a reported path that does not exist on disk.
            if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
            {
                return null;
            }

            using var fileStream = File.OpenRead(candidate);
            return Convert.ToHexString(SHA256.HashData(fileStream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException)
        {
            // InvalidOperationException is also mapped to null here, unlike the loose-file path.
            return null;
        }
        finally
        {
            try
            {
                // A cleanup failure is swallowed, so the temp folder may be left behind without
                // the hash result being lost.
                if (Directory.Exists(probeDir))
                {
                    Directory.Delete(probeDir, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best-effort probe cleanup.
            }
        }
    }

    /// <summary>
    /// openPath may be a package folder holding module.recomp.json, a .json manifest itself, or any
    /// other file opened as a zip whose root entry module.recomp.json is read. Returns null when
    /// the path is blank or missing, has no manifest, or reading or parsing throws one of the
    /// listed exceptions.
    /// </summary>
    private static CartPackageManifest? TryLoadManifest(string? openPath)
    {
        if (string.IsNullOrWhiteSpace(openPath))
        {
            return null;
        }

        // This runs before the try, so an exception from GetFullPath reaches the caller rather
        // than becoming null.
        var full = Path.GetFullPath(openPath);
        try
        {
            if (Directory.Exists(full))
            {
                var manifestPath = Path.Combine(full, "module.recomp.json");
                return File.Exists(manifestPath)
                    ? CartPackageManifest.Deserialize(File.ReadAllText(manifestPath))
                    : null;
            }

            if (!File.Exists(full))
            {
                return null;
            }

            if (full.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return CartPackageManifest.Deserialize(File.ReadAllText(full));
            }

            using var archive = ZipFile.OpenRead(full);
            // Looked up by exact entry name, so a manifest stored in a subfolder of the archive is
            // not found.
            var entry = archive.GetEntry("module.recomp.json");
            if (entry is null)
            {
                return null;
            }

            using var reader = new StreamReader(entry.Open());
            return CartPackageManifest.Deserialize(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                   or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a case-insensitive set of trimmed hash strings; blank entries are dropped and
    /// duplicates collapse. Callers read an empty set as "accept any image locally, skip the suite
    /// search".
    /// </summary>
    private static HashSet<string> ExtractExpectedChecksums(CartPackageManifest? manifest)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (manifest is null)
        {
            return set;
        }

        foreach (var entry in manifest.RequiredDiscChecksums)
        {
            if (!string.IsNullOrWhiteSpace(entry.ExpectedSha256))
            {
                set.Add(entry.ExpectedSha256.Trim());
            }
        }

        return set;
    }

    /// <summary>
    /// Precedence is --suite-dir, then --reengine-dir, then inference from the bundle layout. With
    /// a boundary the result must pass AssertPathContained or null is returned; without one the
    /// full path is returned as is.
    /// </summary>
    private static string? ResolveSafeSuiteRoot(
        LauncherCliOptions options,
        AppEnvironment env,
        string fullBase,
        string? boundary)
    {
        string? candidate;
        if (!string.IsNullOrWhiteSpace(options.SuiteDir))
        {
            candidate = Path.GetFullPath(options.SuiteDir);
        }
        else if (!string.IsNullOrWhiteSpace(options.ReEngineDir))
        {
            candidate = Path.GetFullPath(options.ReEngineDir);
        }
        else
        {
            // Bundle layout games/<this-game>/: the suite root is the parent of games/.
            var parent = Directory.GetParent(fullBase.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // Example: base C:\Suite\games\Cart01\ trims to ...\Cart01, whose parent is "games",
            // so the root is C:\Suite. The trim matters, since GetParent of a path with a trailing
            // separator returns that same folder. If the parent is absent or not named games, the
            // walker derives a root from the data directory.
            candidate = parent is null || !parent.Name.Equals("games", StringComparison.OrdinalIgnoreCase)
                ? SuiteMediaTreeWalker.DeriveSuiteRootDirectory(null, env.DataDirectory, boundary)
                : parent.Parent?.FullName;
        }

        if (string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }

        // Normalizes the fallback value too, which may not already be a full path.
        var full = Path.GetFullPath(candidate);
        if (boundary is null)
        {
            return full;
        }

        try
        {
            // An InvalidOperationException from the containment check becomes null, so a root
            // outside the sandbox turns off suite search instead of failing the launch.
            return AppEnvironment.AssertPathContained(full, boundary);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
