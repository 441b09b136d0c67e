/*
 * Works out a disc image's container type from its file extension, then extracts or checks its
 * files and reports the outcome as a MediaExtractionResult. ExtractOrVerifyAsync checks the input
 * and hands off to one handler per format. ISO and BIN/CUE files are optionally copied by
 * HandleDirectMediaAsync, ZIP entries are unpacked in-process, and 7z and CHD are unpacked by
 * external tools found through ToolResolver. Every successful handler ends in FinalizeResultAsync,
 * which picks a primary file, hashes the files and checks them against any expected checksums.
 * Expected problems come back as unsuccessful results, while blank arguments throw.
 * ParsedDatCatalogHeader is a separate bag of settable catalog header fields.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Foundation.Core;

namespace Foundation.Retro;

/// <summary>
/// Success is true only when every handler step and every checksum check passed.
/// Sha256ByRelativePath is keyed by forward-slash paths relative to the folder the files were read
/// from, and it stays empty when hashing was not requested.
/// </summary>
public sealed record MediaExtractionResult(
    bool Success,
    MediaContainerFormat Format,
    string PrimaryMediaPath,
    string? CueSheetPath,
    IReadOnlyList<string> ExtractedFiles,
    IReadOnlyDictionary<string, string> Sha256ByRelativePath,
    string DiagnosticMessage,
    bool IsToolMissingFallback = false);

/// <summary>
/// Detects disc/media container formats and extracts to a verified workspace.
/// ISO and raw BIN/CUE are verified in place or copied verbatim (no wrapper decoding needed).
/// ZIP uses System.IO.Compression.
/// 7z and CHD shell out to resolved tools (7z.exe / chdman.exe).
/// Tool absence produces a typed <see cref="MediaExtractionResult.IsToolMissingFallback"/>
/// result rather than an exception.
/// </summary>
public static class MediaContainerExtractor
{
    /// <summary>
    /// Captures the file name from a CUE FILE line: for `FILE "Track 01.bin" BINARY` the quoted
    /// group is `Track 01.bin`, and for `FILE track.bin BINARY` the bare group stops at the first
    /// whitespace and gives `track.bin`.
    /// </summary>
    private static readonly Regex CueFileLineRegex = new(@"^\s*FILE\s+(?:""(?<quoted>[^""]+)""|(?<bare>\S+))", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Only the extension is read, case-insensitively and never the file contents. A null path
    /// gives Unknown, and both ".bin" and ".cue" map to BinCue.
    /// </summary>
    public static MediaContainerFormat DetectFormat(string path)
    {
        return Path.GetExtension(path ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            ".iso" => MediaContainerFormat.Iso,
            ".cue" or ".bin" => MediaContainerFormat.BinCue,
            ".chd" => MediaContainerFormat.Chd,
            ".7z" => MediaContainerFormat.SevenZip,
            ".zip" => MediaContainerFormat.Zip,
            _ => MediaContainerFormat.Unknown,
        };
    }

    public static async Task<MediaExtractionResult> ExtractOrVerifyAsync(
        string sourceMediaPath,
        string destinationDirectory,
        MediaExtractionOptions options = default!,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceMediaPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        // A caller that leaves out options passes null here, so this line supplies the default
        // option set.
        options ??= new MediaExtractionOptions();

        // Making paths absolute means every later Path.GetDirectoryName and Path.GetRelativePath
        // call works against rooted folders.
        var fullSource = Path.GetFullPath(sourceMediaPath);
        var fullDest = Path.GetFullPath(destinationDirectory);
        var format = DetectFormat(fullSource);

        // The file's existence is checked before its format, so a missing file with an unknown
        // extension reports "not found".
        if (!File.Exists(fullSource))
            return Failure(format, $"Source media file was not found: '{fullSource}'.");
        if (format == MediaContainerFormat.Unknown)
            return Failure(format, $"Unsupported media container extension '{Path.GetExtension(fullSource)}'.");

        // For ISO, the image's own folder becomes the base for relative hash keys, so an uncopied
        // image is keyed by its bare file name.
        return format switch
        {
            MediaContainerFormat.Iso  => await HandleDirectMediaAsync(MediaContainerFormat.Iso, [fullSource], null, Path.GetDirectoryName(fullSource)!, fullDest, options, $"Verified ISO image '{Path.GetFileName(fullSource)}'.", ct).ConfigureAwait(false),
            MediaContainerFormat.BinCue => await HandleBinCueAsync(fullSource, fullDest, options, ct).ConfigureAwait(false),
            MediaContainerFormat.Zip  => await HandleZipAsync(fullSource, fullDest, options, ct).ConfigureAwait(false),
            MediaContainerFormat.SevenZip => await HandleSevenZipAsync(fullSource, fullDest, options, ct).ConfigureAwait(false),
            MediaContainerFormat.Chd  => await HandleChdAsync(fullSource, fullDest, options, ct).ConfigureAwait(false),
            _ => Failure(format, "Unsupported media container format."),
        };
    }

    private static async Task<MediaExtractionResult> HandleBinCueAsync(
        string sourcePath, string destDir, MediaExtractionOptions options, CancellationToken ct)
    {
        // Track files named in a CUE sheet are resolved against the sheet's folder, not against
        // the working directory.
        var baseDir = Path.GetDirectoryName(sourcePath)!;
        string? cuePath;
        List<string> workingFiles = [];

        if (sourcePath.EndsWith(".cue", StringComparison.OrdinalIgnoreCase))
        {
            cuePath = sourcePath;
            workingFiles.Add(cuePath);
            foreach (var referenced in ParseCueReferencedFiles(cuePath))
            {
                // The path returned by the containment check is the one tested and kept, so a CUE
                // entry cannot point outside the sheet's folder.
                var contained = AppEnvironment.AssertPathContained(Path.Combine(baseDir, referenced), baseDir);
                if (!File.Exists(contained))
                    return Failure(MediaContainerFormat.BinCue, $"CUE sheet references missing track file '{referenced}'.");
                // A CUE sheet may name the same track file on several FILE lines; it is listed
                // once, compared case-insensitively.
                if (!workingFiles.Contains(contained, StringComparer.OrdinalIgnoreCase))
                    workingFiles.Add(contained);
            }
        }
        else
        {
            workingFiles.Add(sourcePath); // .bin alone
            // A bare .bin picks up a CUE sheet with the same stem if there is one, for example
            // game.bin finds game.cue; without one, cuePath stays null.
            var sibling = Path.ChangeExtension(sourcePath, ".cue");
            if (File.Exists(sibling))
            {
                cuePath = sibling;
                workingFiles.Add(sibling);
            }
            else
            {
                cuePath = null;
            }
        }

        return await HandleDirectMediaAsync(MediaContainerFormat.BinCue, workingFiles, cuePath, baseDir, destDir, options,
            $"Verified BIN/CUE container ({workingFiles.Count} file(s)).", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by ISO and BIN/CUE. Without CopyDirectMediaToDestination the files are used where
    /// they are. With it, each file is copied into destDir with the same relative layout, and the
    /// hash base becomes destDir so hash keys keep the same relative names.
    /// </summary>
    private static async Task<MediaExtractionResult> HandleDirectMediaAsync(
        MediaContainerFormat format,
        IReadOnlyList<string> sourceFiles,
        string? cuePath,
        string srcDir,
        string destDir,
        MediaExtractionOptions options,
        string okMessage,
        CancellationToken ct)
    {
        // Optionally copy into the workspace, but never alter the source.
        var activeFiles = new List<string>(sourceFiles);
        string effectiveSrcDir = srcDir;
        string? activeCue = cuePath;

        if (options.CopyDirectMediaToDestination)
        {
            Directory.CreateDirectory(destDir);
            activeFiles.Clear();
            foreach (var src in sourceFiles)
            {
                var target = AppEnvironment.AssertPathContained(
                    Path.Combine(destDir, Path.GetRelativePath(srcDir, src)), destDir);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Copying is skipped when source and target are the same file, because opening the
                // target with FileMode.Create would truncate the source before it was read.
                if (!string.Equals(src, target, StringComparison.OrdinalIgnoreCase))
                    await CopyFileAsync(src, target, ct).ConfigureAwait(false);
                activeFiles.Add(target);
            }
            // The CUE sheet is already in sourceFiles and has been copied, so only its path needs
            // pointing at the copy.
            if (cuePath is not null)
                activeCue = AppEnvironment.AssertPathContained(
                    Path.Combine(destDir, Path.GetRelativePath(srcDir, cuePath)), destDir);
            effectiveSrcDir = destDir;
        }

        var primary = SelectPrimaryMedia(activeFiles, activeCue);
        return await FinalizeResultAsync(format, primary, activeCue, activeFiles, effectiveSrcDir, options, okMessage, ct).ConfigureAwait(false);
    }

    private static async Task<MediaExtractionResult> HandleZipAsync(
        string sourceZip, string destDir, MediaExtractionOptions options, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        var extracted = new List<string>();
        using (var archive = ZipFile.OpenRead(sourceZip))
        {
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Leading separators are removed because Path.Combine discards destDir when its
                // second argument is rooted.
                var entryPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar)
                                              .TrimStart(Path.DirectorySeparatorChar);
                if (string.IsNullOrWhiteSpace(entryPath)) continue;

                var destPath = AppEnvironment.AssertPathContained(Path.Combine(destDir, entryPath), destDir);
                // An entry whose Name is empty is a directory entry (its full name ends in '/'),
                // so only the folder is created.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destPath);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                using var src = entry.Open();
                // FileMode.Create overwrites any file of the same name already in destDir.
                using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);
                extracted.Add(destPath);
            }
        }

        // An archive with only directory entries, or no entries at all, counts as a failure.
        if (extracted.Count == 0)
            return Failure(MediaContainerFormat.Zip, "ZIP container did not contain any extractable files.");

        // If the archive holds several CUE sheets, the first one in entry order is used.
        var cuePath = extracted.FirstOrDefault(f => f.EndsWith(".cue", StringComparison.OrdinalIgnoreCase));
        var primary = SelectPrimaryMedia(extracted, cuePath);
        return await FinalizeResultAsync(MediaContainerFormat.Zip, primary, cuePath, extracted, destDir, options,
            $"Extracted {extracted.Count} file(s) from ZIP.", ct).ConfigureAwait(false);
    }

    private static async Task<MediaExtractionResult> HandleSevenZipAsync(
        string source7z, string destDir, MediaExtractionOptions options, CancellationToken ct)
    {
        // ToolResolver gets the tool name, the executable names to try, the override path, the
        // tools base folder and fixed install folders. Any unavailable result, or one with a blank
        // path, becomes a missing-tool result.
        var resolved = ToolResolver.ResolveTool(
            "7z", ["7z.exe", "7za.exe", "7z", "7za"], options.SevenZipOverridePath, options.ToolsBaseDirectory,
            ["C:\\Program Files\\7-Zip", "C:\\Program Files (x86)\\7-Zip"]);
        if (!resolved.IsAvailable || string.IsNullOrWhiteSpace(resolved.ResolvedPath))
            return MissingTool(MediaContainerFormat.SevenZip, resolved.DiagnosticMessage);

        Directory.CreateDirectory(destDir);
        // Passes 7z's extract-with-paths command, assume-yes, and the output folder joined
        // directly to -o. ArgumentList passes each argument as it is, so paths with spaces need no
        // manual quoting.
        var (exitCode, stderr) = await RunExternalToolAsync(resolved.ResolvedPath, ["x", "-y", "-o" + destDir, source7z], destDir, ct).ConfigureAwait(false);
        if (exitCode != 0)
            return Failure(MediaContainerFormat.SevenZip, $"7z extraction failed (exit {exitCode}): {stderr}");

        // The listing covers everything under destDir, so files already there before this
        // extraction are included in the result.
        var files = Directory.GetFiles(destDir, "*", SearchOption.AllDirectories)
                             .Select(f => AppEnvironment.AssertPathContained(f, destDir)).ToList();
        var cuePath = files.FirstOrDefault(f => f.EndsWith(".cue", StringComparison.OrdinalIgnoreCase));
        var primary = SelectPrimaryMedia(files, cuePath);
        return await FinalizeResultAsync(MediaContainerFormat.SevenZip, primary, cuePath, files, destDir, options,
            $"Extracted {files.Count} file(s) via 7z.", ct).ConfigureAwait(false);
    }

    private static async Task<MediaExtractionResult> HandleChdAsync(
        string sourceChd, string destDir, MediaExtractionOptions options, CancellationToken ct)
    {
        var resolved = ToolResolver.ResolveTool(
            "chdman", ["chdman.exe", "chdman"], options.ChdmanOverridePath, options.ToolsBaseDirectory,
            ["C:\\Program Files\\MAME", "C:\\MAME", "C:\\Program Files\\RetroArch", "C:\\RetroArch"]);
        if (!resolved.IsAvailable || string.IsNullOrWhiteSpace(resolved.ResolvedPath))
            return MissingTool(MediaContainerFormat.Chd, resolved.DiagnosticMessage);

        Directory.CreateDirectory(destDir);
        // The output CUE and BIN are named after the CHD's stem, for example disc.chd becomes
        // disc.cue and disc.bin.
        var stem = Path.GetFileNameWithoutExtension(sourceChd);
        var outCue = AppEnvironment.AssertPathContained(Path.Combine(destDir, stem + ".cue"), destDir);
        var outBin = AppEnvironment.AssertPathContained(Path.Combine(destDir, stem + ".bin"), destDir);

        // Runs chdman's extractcd with -f to overwrite existing outputs, -i for input, -o for the
        // CUE and -ob for the BIN.
        var (exitCode, stderr) = await RunExternalToolAsync(
            resolved.ResolvedPath, ["extractcd", "-f", "-i", sourceChd, "-o", outCue, "-ob", outBin], destDir, ct).ConfigureAwait(false);

        // An exit code of zero is not enough on its own; the CUE sheet must also exist on disk.
        if (exitCode != 0 || !File.Exists(outCue))
            return Failure(MediaContainerFormat.Chd, $"chdman extractcd failed (exit {exitCode}): {stderr}");

        var actual = new List<string> { outCue };
        // The BIN is listed only if chdman actually wrote it.
        if (File.Exists(outBin)) actual.Add(outBin);

        var primary = SelectPrimaryMedia(actual, outCue);
        return await FinalizeResultAsync(MediaContainerFormat.Chd, primary, outCue, actual, destDir, options,
            $"Extracted CHD via chdman into '{stem}.cue/.bin'.", ct).ConfigureAwait(false);
    }

    private static async Task<MediaExtractionResult> FinalizeResultAsync(
        MediaContainerFormat format,
        string primaryPath,
        string? cuePath,
        IReadOnlyList<string> files,
        string relativeBaseDir,
        MediaExtractionOptions options,
        string successMessage,
        CancellationToken ct)
    {
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Hashing runs when it is requested or when there are checksums to compare against, since
        // the comparison reads from this dictionary.
        if (options.ComputeSha256 || options.ExpectedChecksums is { Count: > 0 })
        {
            foreach (var file in files)
            {
                // Keys use forward slashes, so expected paths written either way can match.
                var rel = Path.GetRelativePath(relativeBaseDir, file).Replace('\\', '/');
                hashes[rel] = await ComputeFileSha256Async(file, ct).ConfigureAwait(false);
            }
        }

        if (options.ExpectedChecksums is { Count: > 0 })
        {
            foreach (var expected in options.ExpectedChecksums)
            {
                // Expected paths are normalized the same way as the keys. The dictionary ignores
                // case, so "Disc/A.BIN" matches "disc/a.bin".
                var normRel = expected.RelativePath.Replace('\\', '/').TrimStart('/');
                if (!hashes.TryGetValue(normRel, out var actual))
                {
                    // A missing optional entry is skipped, but a missing required entry stops
                    // checking at once.
                    if (!expected.IsRequired) continue;
                    return new MediaExtractionResult(false, format, primaryPath, cuePath, files, hashes,
                        $"Missing required disc image file '{normRel}'.");
                }
                // The stored hash is lowercase hex, so the expected value is trimmed and compared
                // case-insensitively.
                if (!string.Equals(actual, expected.ExpectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return new MediaExtractionResult(false, format, primaryPath, cuePath, files, hashes,
                        $"SHA-256 mismatch for '{normRel}': expected {expected.ExpectedSha256}, actual {actual}.");
                }
                if (expected.ExpectedSizeBytes.HasValue)
                {
                    // Finds the file again by its relative path. This always succeeds, because
                    // normRel was found among keys built from this same list.
                    var info = new FileInfo(files.First(f => string.Equals(
                        Path.GetRelativePath(relativeBaseDir, f).Replace('\\', '/'), normRel, StringComparison.OrdinalIgnoreCase)));
                    if (info.Length != expected.ExpectedSizeBytes.Value)
                    {
                        return new MediaExtractionResult(false, format, primaryPath, cuePath, files, hashes,
                            $"Size mismatch for '{normRel}': expected {expected.ExpectedSizeBytes.Value}, actual {info.Length}.");
                    }
                }
            }
        }

        // Reached only when every expected entry passed, so the first failure found decides the
        // message of a failed result.
        return new MediaExtractionResult(true, format, primaryPath, cuePath, files, hashes, successMessage);
    }

    /// <summary>Picks the best primary disc media file (prefers .bin, then .iso, then .cue).</summary>
    private static string SelectPrimaryMedia(IReadOnlyList<string> files, string? cuePath)
    {
        // If there is no .bin, .iso or CUE sheet, the first file is used, and an empty list gives
        // an empty string. Example: [game.cue, t1.bin, t2.bin] yields t1.bin.
        return files.FirstOrDefault(f => f.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(f => f.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
            ?? cuePath
            ?? files.FirstOrDefault()
            ?? string.Empty;
    }

    /// <summary>
    /// Returns names in the order they appear in the sheet, with duplicates kept; HandleBinCueAsync
    /// removes duplicates.
    /// </summary>
    private static IReadOnlyList<string> ParseCueReferencedFiles(string cuePath)
    {
        var refs = new List<string>();
        foreach (var line in File.ReadLines(cuePath))
        {
            var match = CueFileLineRegex.Match(line);
            if (!match.Success) continue;
            var file = match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["bare"].Value;
            // Blank captures are dropped, and surrounding whitespace is removed before the name is
            // combined with the sheet's folder.
            if (!string.IsNullOrWhiteSpace(file)) refs.Add(file.Trim());
        }
        return refs;
    }

    private static async Task CopyFileAsync(string src, string dst, CancellationToken ct)
    {
        using var s = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read);
        // FileMode.Create overwrites an existing file at the destination.
        using var d = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None);
        await s.CopyToAsync(d, ct).ConfigureAwait(false);
    }

    private static async Task<string> ComputeFileSha256Async(string filePath, CancellationToken ct)
    {
        // Reads with a 64 KB buffer and asynchronous I/O. The hex string is lowercased to 64
        // characters, matching how FinalizeResultAsync compares hashes.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static async Task<(int ExitCode, string Stderr)> RunExternalToolAsync(
        string exePath, IReadOnlyList<string> args, string workingDir, CancellationToken ct)
    {
        // Both output streams are redirected; stdout is read but thrown away, and only stderr is
        // returned for messages.
        var psi = new ProcessStartInfo(exePath)
        {
            WorkingDirectory = workingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        // A start that returns no process throws rather than producing a failure result.
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to launch '{exePath}'.");
        // Both streams are drained while waiting, so the tool does not stall on a full pipe buffer
        // before it exits.
        var outTask = proc.StandardOutput.ReadToEndAsync(ct);
        var errTask = proc.StandardError.ReadToEndAsync(ct);
        try
        {
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled extraction stops the tool, so it writes nothing more into the destination.
            try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Killing may throw InvalidOperationException if the process has already exited; that
            // is ignored and the cancellation is rethrown.
            throw;
        }
        await outTask.ConfigureAwait(false);
        var errText = await errTask.ConfigureAwait(false);
        // Exit code and trimmed stderr feed the handlers' failure messages.
        return (proc.ExitCode, errText.Trim());
    }

    /// <summary>
    /// Failure results have an empty primary path, no CUE sheet, no files and no hashes.
    /// </summary>
    private static MediaExtractionResult Failure(MediaContainerFormat format, string message)
        => new(false, format, string.Empty, null, [], new Dictionary<string, string>(), message);

    /// <summary>
    /// Identical to Failure except for the flag, which tells callers the tool could not be
    /// resolved, as opposed to running and failing.
    /// </summary>
    private static MediaExtractionResult MissingTool(MediaContainerFormat format, string diagnostic)
        => new(false, format, string.Empty, null, [], new Dictionary<string, string>(), diagnostic, IsToolMissingFallback: true);
}

/// <summary>
/// Parsed header and platform info for a DAT catalog.
/// </summary>
public sealed class ParsedDatCatalogHeader
{
    /// <summary>
    /// Every string property starts non-null, so a header that was never filled in still reads as
    /// empty strings or "Unknown"/"Standard" rather than null.
    /// </summary>
    public string CatalogId { get; set; } = "";
    public string PlatformId { get; set; } = "Unknown";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string SourceKind { get; set; } = "Standard";
    public string SourcePath { get; set; } = "";
    /// <summary>
    /// Set when the instance is built unless assigned; DateTime.UtcNow gives a value of kind Utc.
    /// </summary>
    public DateTime ImportedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Starts at zero until a caller sets it.
    /// </summary>
    public int EntryCount { get; set; }
}
