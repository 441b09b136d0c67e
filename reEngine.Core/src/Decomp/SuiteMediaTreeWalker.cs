/*
 * Finds user-supplied game media (disc images, ROM files and headerless PS-X EXE binaries) for a
 * module and copies a chosen file into a rom directory. Discover walks, in a fixed order, an
 * optional preload folder and data/rom or data/gamedata under the module, then the suite's games
 * folders, then the suite-wide data/rom and gamedata. All of these walks fill one shared
 * WalkState. RankCandidates then picks a single file or reports ambiguity. Every path passes
 * through Contain, and reparse points and excluded folders are skipped, so walks and copies stay
 * under the containment root when one is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Core;

namespace reEngine.Core.Decomp;

/// <summary>
/// Suite media tree walker — single-source discovery, containment, and staging.
/// </summary>
public static partial class SuiteMediaTreeWalker
{
    /// <summary>
    /// Depth 0 is the scanned root. Files are read at depths 0 through 5, so the deepest files
    /// taken sit five folders below the root.
    /// </summary>
    private const int MaxRecursionDepth = 5;
    private static readonly byte[] PsxExeMagic = Encoding.ASCII.GetBytes("PS-X EXE");

    /// <summary>
    /// Names are matched case-insensitively against single path segments. The list is used to skip
    /// game folders, to skip subfolders during walks, and to reject ancestors in HasSafeAncestors.
    /// </summary>
    private static readonly HashSet<string> ExcludedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "toolchain", "engines", "logs", "cache", ".git", "Archive",
        "Builds", "Releases", "backups", "config_history",
    };

    /// <summary>
    /// Only consulted for extensions missing from ExtensionPriority: a listed extension skips the
    /// PS-X EXE header check. An extensionless file has extension "", which is not listed, so it is
    /// still checked.
    /// </summary>
    private static readonly HashSet<string> NonMediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".json", ".txt", ".md", ".xml", ".yaml", ".yml", ".hash",
        ".png", ".jpg", ".jpeg", ".svg", ".ico", ".log", ".state",
        ".recomp", ".decomp", ".dll", ".pdb", ".cs", ".c", ".h", ".cpp",
        ".bak", ".tmp", ".part", ".ini", ".cfg", ".sbi", ".sav", ".srm",
    };

    /// <summary>
    /// Lower numbers rank first among otherwise equal candidates. A .cue (0) beats the .bin (5) it
    /// references in the same folder. Files found by the PS-X EXE header get 3.
    /// </summary>
    private static readonly Dictionary<string, int> ExtensionPriority = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cue"] = 0,
        [".chd"] = 1,
        [".iso"] = 2,
        [".gcm"] = 3,
        [".rvz"] = 3,
        [".n64"] = 3,
        [".z64"] = 3,
        [".v64"] = 3,
        [".sfc"] = 3,
        [".smc"] = 3,
        [".nes"] = 3,
        [".fds"] = 3,
        [".gb"] = 3,
        [".gbc"] = 3,
        [".gba"] = 3,
        [".gen"] = 3,
        [".smd"] = 3,
        [".sms"] = 3,
        [".gg"] = 3,
        [".nds"] = 3,
        [".7z"] = 4,
        [".zip"] = 4,
        [".img"] = 4,
        [".bin"] = 5,
    };

    /// <summary>
    /// Takes the first token after FILE on a .cue line. For FILE "Track 01.bin" BINARY it captures
    /// quoted = Track 01.bin; for FILE track.bin BINARY it captures bare = track.bin.
    /// </summary>
    private static readonly Regex CueFileLineRegex = new(
        @"^\s*FILE\s+(?:""(?<quoted>[^""]+)""|(?<bare>\S+))",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // ---- Public API ----

    /// <summary>
    /// Derive the suite root from the parent of enginesRootDir, or else from the parent of a
    /// "data" directory (or the data directory itself).
    /// </summary>
    public static string? DeriveSuiteRootDirectory(
        string? enginesRootDir,
        string? dataDirectory,
        string? containmentRoot = null)
    {
        // With no containment root, Contain only normalises paths, and nothing is rejected for
        // lying outside.
        var boundary = string.IsNullOrWhiteSpace(containmentRoot)
            ? null
            : Path.GetFullPath(containmentRoot);

        // The candidates are tried in order: the parent of the engines folder, then the parent of
        // a folder named data, then the data folder itself. A candidate that fails containment
        // falls through to the next, so for example D:\suite\engines and D:\suite\data\ both yield
        // D:\suite.
        if (!string.IsNullOrWhiteSpace(enginesRootDir))
        {
            var enginesParent = GetNonVolumeParent(enginesRootDir);
            if (enginesParent != null)
            {
                var contained = TryContain(enginesParent, boundary);
                if (contained != null)
                    return contained;
            }
        }

        if (string.IsNullOrWhiteSpace(dataDirectory))
            return null;

        // Trailing separators are removed so that Path.GetFileName returns "data" rather than an
        // empty string.
        var trimmed = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(Path.GetFileName(trimmed), "data", StringComparison.OrdinalIgnoreCase))
        {
            var dataParent = GetNonVolumeParent(trimmed);
            if (dataParent != null)
            {
                var fromData = TryContain(dataParent, boundary);
                if (fromData != null)
                    return fromData;
            }
        }

        // This is the last fallback and returns null only if the data folder itself fails
        // containment.
        return TryContain(trimmed, boundary);
    }

    /// <summary>
    /// Unified BYO-media discovery. Fail-closed containment: out-of-bounds rejected.
    /// Fuzzy Matching Chain: (1) direct module-local, (2) filesystem SHA-256, (3) slug/folder.
    /// </summary>
    public static SuiteMediaDiscoveryResult Discover(
        string? moduleRootDir,
        string? suiteRootDir,
        string? moduleId = null,
        string? expectedSha256 = null,
        string? preloadRomDir = null,
        string? containmentRoot = null)
    {
        // Unlike TryContain, a failure from Contain for the module or suite root is not caught
        // here and leaves Discover.
        var boundary = string.IsNullOrWhiteSpace(containmentRoot)
            ? null
            : Path.GetFullPath(containmentRoot);

        var moduleFull = string.IsNullOrWhiteSpace(moduleRootDir)
            ? null
            : Contain(moduleRootDir.Trim(), boundary);

        var suiteFull = string.IsNullOrWhiteSpace(suiteRootDir)
            ? null
            : Contain(suiteRootDir.Trim(), boundary);

        // Every scan shares one state. ScannedDirs stops a root from being walked twice, and
        // SeenFiles keeps a file with the flags of the first scan that accepted it. The module
        // scans therefore run first, so a file also reachable from the suite stays module-local.
        var state = new WalkState(
            moduleId,
            string.IsNullOrWhiteSpace(expectedSha256) ? null : expectedSha256.Trim().ToLowerInvariant(),
            boundary,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new List<SuiteMediaCandidate>());

        // Module-local candidates found here outrank everything found later, whatever their hash
        // or slug.
        if (IsSafeDir(moduleFull))
        {
            if (!string.IsNullOrWhiteSpace(preloadRomDir))
            {
                var trimmed = preloadRomDir.Trim();
                // The preload folder must be relative to the module. After separators are
                // normalised, Contain against moduleFull rejects a value such as ../other that
                // resolves outside the module.
                if (Path.IsPathRooted(trimmed))
                    throw new InvalidOperationException(
                        $"Fail-Closed Containment Violation: preloadRomDir '{trimmed}' must be relative.");
                var absolutePreloadRom = Path.Combine(moduleFull!, trimmed.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
                var preloadFull = Contain(absolutePreloadRom, moduleFull);
                ScanRoot(preloadFull, moduleFull!, moduleFull!, isLocal: true,
                    defaultSlug: true, groupBySubdir: false, state);
            }

            // The module root serves as ancestor and group, so all of its media share one
            // GameDirectoryRoot.
            ScanGameSubfolders(moduleFull!, moduleFull!, moduleFull!, isLocal: true, slugMatch: true, state);
        }

        if (IsSafeDir(suiteFull))
        {
            var gamesRoot = Path.Combine(suiteFull!, "games");
            // The module id becomes a folder name only if it is one segment with no separator,
            // colon or "..".
            if (!string.IsNullOrWhiteSpace(moduleId) && IsSafeSingleSegment(moduleId!.Trim()))
            {
                var slugGame = TryContain(Path.Combine(gamesRoot, moduleId.Trim()), gamesRoot) ?? string.Empty;
                // This exact-name folder is scanned first with slugMatch true. The loop below
                // reaches the same folder again, but ScannedDirs already holds its data/rom and
                // data/gamedata, so they are not rescanned.
                if (!string.IsNullOrEmpty(slugGame) && HasSafeAncestors(slugGame, suiteFull!))
                    ScanGameSubfolders(slugGame, suiteFull!, slugGame,
                        isLocal: false, slugMatch: true, state);
            }

            if (IsSafeDir(gamesRoot))
            {
                // Each game folder becomes its own group. Its slug flag comes from IsSlugMatch on
                // the folder name, so unrelated games still become candidates, only unflagged.
                foreach (var subdir in Directory.EnumerateDirectories(gamesRoot))
                {
                    var folderName = Path.GetFileName(subdir);
                    if (ExcludedDirectories.Contains(folderName) || IsReparsePoint(subdir))
                        continue;
                    ScanGameSubfolders(subdir, suiteFull!, subdir,
                        isLocal: false,
                        slugMatch: IsSlugMatch(folderName, moduleId),
                        state);
                }
            }

            // The shared suite folders group by first-level subfolder. A subfolder name can still
            // match the slug, but files lying directly in these roots cannot.
            foreach (var romPath in new[]
            {
                Path.Combine(suiteFull!, "data", "rom"),
                Path.Combine(suiteFull!, "gamedata"),
            })
                ScanRoot(romPath, suiteFull!, romPath, isLocal: false,
                    defaultSlug: false, groupBySubdir: true, state);
        }

        return RankCandidates(state.Candidates, moduleId);
    }

    /// <summary>
    /// Stage a primary media file into the module's rom/ directory. Container/ROM files are
    /// copied byte-for-byte; a .cue companion is mirrored with contained copies of its FILE references.
    /// </summary>
    public static async Task<StagedMediaResult> StageMediaIntoRomDirectoryAsync(
        string sourceMediaPath,
        string targetRomDirectory,
        string? containmentRoot = null,
        CancellationToken ct = default)
    {
        // Blank arguments are rejected before any path is resolved.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceMediaPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetRomDirectory);
        ct.ThrowIfCancellationRequested();

        var boundary = string.IsNullOrWhiteSpace(containmentRoot)
            ? null
            : Path.GetFullPath(containmentRoot);

        var fullSource = Contain(sourceMediaPath, boundary);
        var fullTargetDir = Contain(targetRomDirectory, boundary);

        if (!File.Exists(fullSource))
            throw new FileNotFoundException(
                $"Source media file not found: '{fullSource}'.", fullSource);

        // Both paths were already resolved, so a link here would let the copy read or write
        // outside the checked path.
        if (IsReparsePoint(fullSource) || IsReparsePoint(fullTargetDir))
            throw new InvalidOperationException(
                $"Fail-Closed Containment Violation: symlink/reparse path disallowed ('{fullSource}' -> '{fullTargetDir}').");

        Directory.CreateDirectory(fullTargetDir);

        // The copy keeps only the file name, so the staged file always lands directly in the
        // target directory.
        var primaryDest = Contain(Path.Combine(fullTargetDir, Path.GetFileName(fullSource)), fullTargetDir);
        // The .cue file is copied unchanged. Its relative FILE references stay valid because each
        // companion below is placed at the same relative path under the target.
        await CopyIfDistinctAsync(fullSource, primaryDest, ct).ConfigureAwait(false);

        var staged = new List<string> { primaryDest };

        if (Path.GetExtension(fullSource).Equals(".cue", StringComparison.OrdinalIgnoreCase))
        {
            var sourceDir = Path.GetDirectoryName(fullSource)
                ?? throw new InvalidOperationException(
                    $"Cannot resolve directory for '{fullSource}'.");

            // Several FILE lines can name the same track file, so each companion is copied and
            // listed once.
            var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rawLine in await File.ReadAllLinesAsync(fullSource, ct).ConfigureAwait(false))
            {
                var match = CueFileLineRegex.Match(rawLine);
                if (!match.Success)
                    continue;

                var reference = (match.Groups["quoted"].Success
                    ? match.Groups["quoted"].Value
                    : match.Groups["bare"].Value).Trim();

                if (string.IsNullOrWhiteSpace(reference))
                    continue;

                // A colon is rejected as well, which also blocks drive-relative forms such as
                // C:track.bin that are not fully rooted.
                if (Path.IsPathRooted(reference) || reference.Contains(':', StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"Fail-Closed Containment Violation: .cue FILE reference '{reference}' cannot be rooted.");

                // The reference must resolve inside the .cue's own folder and also inside the
                // overall boundary. The order matters: a check against the boundary alone would
                // still accept ../ paths that stay under it.
                var companionSource = Contain(Contain(Path.Combine(sourceDir, reference), sourceDir), boundary);
                // Duplicates are skipped before the existence check, so a file is never checked
                // twice.
                if (!copied.Add(companionSource))
                    continue;
                if (!File.Exists(companionSource))
                    throw new FileNotFoundException(
                        $"Missing .cue companion file '{companionSource}'.", companionSource);
                if (IsReparsePoint(companionSource))
                    throw new InvalidOperationException(
                        $"Fail-Closed Containment Violation: symlink/reparse .cue companion '{companionSource}' is disallowed.");

                // GetRelativePath keeps subfolders, so for example audio/t2.bin is staged as
                // target/audio/t2.bin, and its folder is created first.
                var companionDest = Contain(Path.Combine(fullTargetDir, Path.GetRelativePath(sourceDir, companionSource)), fullTargetDir);
                var companionDir = Path.GetDirectoryName(companionDest);
                if (companionDir != null)
                    Directory.CreateDirectory(companionDir);

                await CopyIfDistinctAsync(companionSource, companionDest, ct).ConfigureAwait(false);
                staged.Add(companionDest);
            }
        }

        // The primary file comes first in the staged list, followed by companions in .cue order.
        return new StagedMediaResult(primaryDest, staged);
    }

    // ---- Ranking (Fuzzy Matching Chain) ----

    private static SuiteMediaDiscoveryResult RankCandidates(List<SuiteMediaCandidate> raw, string? moduleId)
    {
        // An empty scan is neither found nor ambiguous.
        if (raw.Count == 0)
            return new SuiteMediaDiscoveryResult(
                Found: false, IsAmbiguous: false, PrimaryMediaPath: null,
                SelectedCandidate: null, Candidates: Array.Empty<SuiteMediaCandidate>(),
                DiagnosticMessage: "No compatible BYO ROM, disc image, or PS-X EXE found.");

        // local > sha256 > slug, then disc/ROM extension priority, then path for determinism.
        var ranked = raw
            .OrderByDescending(c => c.IsModuleLocal)
            .ThenByDescending(c => c.MatchesExpectedSha256)
            .ThenByDescending(c => c.MatchesModuleSlug)
            .ThenBy(c => c.ExtensionPriority)
            .ThenBy(c => c.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Because true sorts first, any module-local candidate is at index 0. Reaching the next
        // check therefore means that no local candidate exists.
        if (ranked[0].IsModuleLocal)
            return new SuiteMediaDiscoveryResult(
                Found: true, IsAmbiguous: false,
                PrimaryMediaPath: ranked[0].FilePath, SelectedCandidate: ranked[0], Candidates: ranked,
                DiagnosticMessage: $"Selected module-local media '{ranked[0].FilePath}'.");

        // Reaching this point means that no candidate is local, so a hash match beats any slug
        // match. After it, no hash match exists anywhere.
        if (ranked[0].MatchesExpectedSha256)
            return new SuiteMediaDiscoveryResult(
                Found: true, IsAmbiguous: false,
                PrimaryMediaPath: ranked[0].FilePath, SelectedCandidate: ranked[0], Candidates: ranked,
                DiagnosticMessage: $"Matched expected SHA-256 media '{ranked[0].FilePath}'.");

        var slugged = ranked.Where(c => c.MatchesModuleSlug).ToList();
        if (slugged.Count > 0)
        {
            // Slug matches in two folders, such as games/ff7 and games/FF-7 for module ff7, are
            // ambiguous. In that case only the slug candidates are returned.
            var slugDirs = slugged.Select(c => c.GameDirectoryRoot)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (slugDirs != 1)
                return new SuiteMediaDiscoveryResult(
                    Found: false, IsAmbiguous: true,
                    PrimaryMediaPath: null, SelectedCandidate: null, Candidates: slugged,
                    DiagnosticMessage: $"Ambiguous media: {slugDirs} directories match slug '{moduleId}'.");

            // slugged keeps the ranked order, so its first entry is the best slug match by
            // extension priority and then path.
            return new SuiteMediaDiscoveryResult(
                Found: true, IsAmbiguous: false,
                PrimaryMediaPath: slugged[0].FilePath, SelectedCandidate: slugged[0], Candidates: ranked,
                DiagnosticMessage: $"Matched module slug '{moduleId}' media '{slugged[0].FilePath}'.");
        }

        // With no local, hash or slug signal, a single shared group is still unambiguous, for
        // example one game folder holding a .cue and its .bin.
        var dirs = ranked.Select(c => c.GameDirectoryRoot).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (dirs <= 1)
            return new SuiteMediaDiscoveryResult(
                Found: true, IsAmbiguous: false,
                PrimaryMediaPath: ranked[0].FilePath, SelectedCandidate: ranked[0], Candidates: ranked,
                DiagnosticMessage: $"Selected unambiguous suite media '{ranked[0].FilePath}'.");

        return new SuiteMediaDiscoveryResult(
            Found: false, IsAmbiguous: true,
            PrimaryMediaPath: null, SelectedCandidate: null, Candidates: ranked,
            DiagnosticMessage: $"Ambiguous suite media: found candidates in {dirs} distinct directories; select a disc/ROM image.");
    }

    // ---- Directory scanning ----

    private static void ScanGameSubfolders(
        string gameRoot, string boundaryAncestor, string group, bool isLocal, bool slugMatch, WalkState state)
    {
        // Search data/rom first, then data/gamedata.
        foreach (var romFolder in new[] { "rom", "gamedata" })
        {
            // The rom folder is scanned before gamedata, so when a file is reachable from both,
            // the first scan decides its flags.
            var scanPath = Path.Combine(gameRoot, "data", romFolder);
            ScanRoot(scanPath, boundaryAncestor, group, isLocal, slugMatch, groupBySubdir: false, state);
        }
    }

    private static void ScanRoot(
        string rootDir, string boundaryAncestor, string defaultGroup,
        bool isLocal, bool defaultSlug, bool groupBySubdir, WalkState state)
    {
        // The root is resolved against the walk boundary, not against boundaryAncestor. That one
        // is used only for the ancestor check below.
        var full = Contain(rootDir, state.Boundary);
        // Only an existing directory is claimed, even if it turns out to have unsafe ancestors. Any
        // later attempt to scan it is skipped.
        if (!Directory.Exists(full) || !state.ScannedDirs.Add(full) || !HasSafeAncestors(full, boundaryAncestor))
            return;
        // The walk root doubles as the base for subfolder grouping when groupBySubdir is set.
        WalkDirectory(full, full, defaultGroup, isLocal, defaultSlug, groupBySubdir, depth: 0, state);
    }

    private static void WalkDirectory(
        string currentDir, string walkRoot, string defaultGroup,
        bool isLocal, bool defaultSlug, bool groupBySubdir, int depth, WalkState state)
    {
        // Do not descend into symlinked/junctioned directories (containment).
        if (depth > MaxRecursionDepth || IsReparsePoint(currentDir))
            return;

        // Only files in this folder are read here. Subfolders are handled after the depth check
        // below.
        foreach (var file in Directory.EnumerateFiles(currentDir))
        {
            if (IsReparsePoint(file)) continue;

            var fullFile = Contain(file, state.Boundary);
            // A file already accepted by an earlier scan is skipped, so it is never listed twice.
            if (state.SeenFiles.Contains(fullFile)) continue;

            var ext = Path.GetExtension(fullFile).ToLowerInvariant();

            var viaSignature = false;
            // A known media extension is accepted without reading the file. Any other extension
            // needs the PS-X EXE header unless it is listed as non-media.
            if (!ExtensionPriority.TryGetValue(ext, out var priority))
            {
                if (NonMediaExtensions.Contains(ext) || !HasPsxExeMagic(fullFile))
                    continue;
                viaSignature = true;
                priority = 3;
            }

            // Only accepted files are marked seen. A rejected file can be checked again by another
            // scan, but the result would be the same.
            state.SeenFiles.Add(fullFile);

            // When an expected hash is set, every accepted candidate is read in full. An
            // unreadable file gets null and so never matches.
            var sha = state.ExpectedSha == null ? null : ComputeSha256Hex(fullFile);
            var hashMatch = sha != null && string.Equals(sha, state.ExpectedSha, StringComparison.OrdinalIgnoreCase);

            var fileGroup = groupBySubdir ? ResolveSubdirGroup(walkRoot, fullFile, defaultGroup) : defaultGroup;
            // In grouped roots a file counts as a slug match only when it sits in a subfolder
            // whose name matches. The group equals defaultGroup exactly when the file lies
            // directly in the root.
            var slugMatch = defaultSlug
                || (groupBySubdir && !string.Equals(fileGroup, defaultGroup, StringComparison.OrdinalIgnoreCase)
                    && IsSlugMatch(Path.GetFileName(fileGroup), state.ModuleId));

            state.Candidates.Add(new SuiteMediaCandidate(
                fullFile, fileGroup, ext, new FileInfo(fullFile).Length,
                priority, isLocal, viaSignature, slugMatch, hashMatch, sha));
        }

        // Files at the maximum depth are still collected, but their subfolders are not entered.
        if (depth >= MaxRecursionDepth)
            return;

        foreach (var subdir in Directory.EnumerateDirectories(currentDir))
        {
            if (ExcludedDirectories.Contains(Path.GetFileName(subdir))) continue;
            if (IsReparsePoint(subdir)) continue;

            WalkDirectory(subdir, walkRoot, defaultGroup, isLocal, defaultSlug, groupBySubdir, depth + 1, state);
        }
    }

    private static string ResolveSubdirGroup(string walkRoot, string fullFile, string fallback)
    {
        // With walkRoot /s/data/rom, the file /s/data/rom/GameA/disc/x.bin gives rel
        // GameA/disc/x.bin and group /s/data/rom/GameA. The file /s/data/rom/x.bin has no
        // separator and gets the fallback.
        var rel = Path.GetRelativePath(walkRoot, fullFile);
        var sep = rel.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        return sep > 0 ? Path.Combine(walkRoot, rel[..sep]) : fallback;
    }

    private static bool HasPsxExeMagic(string filePath)
    {
        try
        {
            Span<byte> buf = stackalloc byte[8];
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file shorter than eight bytes, or a single short read, counts as no match. Open
            // and read errors also return false.
            return fs.Read(buf) == 8 && buf.SequenceEqual(PsxExeMagic);
        }
        catch { return false; }
    }

    private static string? ComputeSha256Hex(string filePath)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The hex is lowercased to match the trimmed, lowercased expected hash kept in
            // WalkState.
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch { return null; }
    }

    // ---- Staging helpers ----

    private static async Task CopyIfDistinctAsync(string src, string dest, CancellationToken ct)
    {
        // Source and destination must be distinct paths.
        if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            return;

        // Both paths are compared after full resolution. If they are equal, the copy would open
        // one file both for reading and for a truncating write.
        using var inStream = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        using var outStream = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await inStream.CopyToAsync(outStream, ct).ConfigureAwait(false);
    }

    // ---- Containment & safety checks ----

    private static string Contain(string path, string? boundary)
    {
        // With no boundary the path is only normalised. Otherwise the result comes from
        // AppEnvironment.AssertPathContained.
        if (boundary == null)
            return Path.GetFullPath(path);
        return AppEnvironment.AssertPathContained(Path.GetFullPath(path), boundary);
    }

    private static string? TryContain(string path, string? boundary)
    {
        // Only InvalidOperationException becomes null. Any other exception still propagates to the
        // caller.
        try { return Contain(path, boundary); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// No symlink/reparse-point segments between targetDir and stopAncestor (inclusive),
    /// and no excluded directories (toolchain/logs/cache/...) below stopAncestor.
    /// </summary>
    private static bool HasSafeAncestors(string targetDir, string stopAncestor)
    {
        // Each step moves up one folder until the stop folder is reached. Running out of parents
        // before that means the target was not below stopAncestor, and the result is false.
        var current = Path.GetFullPath(targetDir)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var stop = Path.GetFullPath(stopAncestor)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        while (!string.IsNullOrEmpty(current))
        {
            // The stop folder itself is tested for reparse before the equality check, so a linked
            // stop folder also fails.
            if (Directory.Exists(current) && IsReparsePoint(current))
                return false;

            if (string.Equals(current, stop, StringComparison.OrdinalIgnoreCase))
                return true;

            // The target folder's own name is checked as well, so scanning into logs or cache
            // fails. The stop folder's name is never checked.
            var leaf = Path.GetFileName(current);
            if (ExcludedDirectories.Contains(leaf))
                return false;

            current = Path.GetDirectoryName(current);
        }

        return false;
    }

    private static bool IsSafeSingleSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment))
            return false;

        // Separators and colons would let the value name another folder or drive.
        var invalid = new[] { '/', '\\', ':' };
        if (segment.IndexOfAny(invalid) >= 0)
            return false;

        // Any "..", even inside a name like my..game, is rejected.
        return !segment.Contains("..", StringComparison.Ordinal);
    }

    private static bool IsSafeDir(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && !IsReparsePoint(path);

    /// <summary>
    /// A path that does not exist is treated as not a reparse point.
    /// </summary>
    private static bool IsReparsePoint(string path) =>
        (File.Exists(path) || Directory.Exists(path))
        && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static string? GetNonVolumeParent(string path)
    {
        var full = Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For C:\suite\engines the parent is C:\suite. For C:\engines the parent is C:\, which
        // equals its volume root, so null is returned.
        var parent = Path.GetDirectoryName(full);

        // A volume root (C:\ or /) is not a usable parent — filter it out.
        var volumeRoot = string.IsNullOrWhiteSpace(parent)
            ? null
            : Path.GetPathRoot(parent)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.IsNullOrWhiteSpace(parent)
            || string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), volumeRoot, StringComparison.OrdinalIgnoreCase)
            ? null
            : parent;
    }

    /// <summary>
    /// Exact match is true; otherwise normalize both sides (lowercase, strip
    /// non-alphanumeric) and require equality — never substring/contains matching.
    /// </summary>
    private static bool IsSlugMatch(string folderName, string? moduleId)
    {
        // A missing module id never slug-matches, so all slug flags are false and ranking falls to
        // the directory count.
        if (string.IsNullOrWhiteSpace(moduleId) || string.IsNullOrWhiteSpace(folderName))
            return false;

        if (string.Equals(folderName.Trim(), moduleId.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;

        // Only letters and digits survive, lowercased. Final-Fantasy VII and finalfantasyvii both
        // become finalfantasyvii.
        static string Strip(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        var folderKey = Strip(folderName);
        // A folder name with no letters or digits strips to empty, and is refused instead of
        // matching an id that also strips to empty.
        return folderKey.Length > 0 && string.Equals(folderKey, Strip(moduleId), StringComparison.Ordinal);
    }

    /// <summary>
    /// This is the mutable state of one Discover call. The two sets compare paths
    /// case-insensitively, and ExpectedSha is already trimmed and lowercased.
    /// </summary>
    private sealed record WalkState(
        string? ModuleId,
        string? ExpectedSha,
        string? Boundary,
        HashSet<string> ScannedDirs,
        HashSet<string> SeenFiles,
        List<SuiteMediaCandidate> Candidates);
}
