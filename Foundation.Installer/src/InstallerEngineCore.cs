/*
 * Installs, upgrades, verifies and uninstalls an application from a ZIP payload, and provides
 * static helpers for a pre-upgrade state backup, stopping running copies of the app and
 * path-containment checks. Most public operations first call ResolveTargetInstallDir, which picks
 * the directory in this order: an explicit path, an isolated data folder, a registry
 * InstallLocation, a remembered history location, then the theme default. Extraction replaces the
 * app/ and scripts/ folders but keeps existing files under the protected top-level folders. It
 * then writes app/install-manifest.json, which VerifyInstallation later reads back. The sandbox
 * and stage-1 isolation flags, derived from the runtime environment and an environment variable,
 * decide which paths may be touched and whether the registry is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Foundation.Core;

namespace Foundation.Installer;

/// <summary>
/// Centralized, headless, test-safe, reusable core engine for self-contained GUI installers and upgraders.
/// </summary>
public sealed class InstallerEngineCore
{
    /// <summary>
    /// Creates a pre-upgrade backup ZIP of all state-critical files and directories
    /// BEFORE the app/ payload is cleaned. This is a mandatory safety net for the upgrade
    /// transaction: if the app/ deletion or extraction fails, the user's state files
    /// (settings.json, databases, vault, registry) are preserved in the backups/ folder.
    /// </summary>
    /// <param name="installDir">The installation directory containing persistent state files.</param>
    /// <param name="version">The current application version (used in backup filename).</param>
    /// <param name="topFilesToBackup">Optional override of top-level files to back up.</param>
    /// <param name="subDirsToBackup">Optional override of subdirectories to back up recursively.</param>
    /// <param name="progress">Optional progress reporter for real-time progress feedback.</param>
    /// <param name="logCallback">Optional logger callback.</param>
    /// <param name="dryRun">If true, skips backup ZIP creation.</param>
    /// <param name="ct">Cooperative cancellation token.</param>
    /// <returns>Absolute path of the created backup ZIP file, or null if skipped or failed.</returns>
    public static async Task<string?> CreatePreUpgradeBackupAsync(
        string installDir,
        string version,
        IReadOnlyList<string>? topFilesToBackup = null,
        IReadOnlyList<string>? subDirsToBackup = null,
        IProgress<string>? progress = null,
        Action<string, string>? logCallback = null,
        bool dryRun = false,
        CancellationToken ct = default)
    {
        // Dry runs, blank paths and missing directories all return null, the same value used when
        // there is nothing to back up or the backup fails, so callers cannot tell these cases
        // apart.
        if (dryRun || string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
            return null;

        // This runs before the try block, so a containment failure or a failure to create backups/
        // reaches the caller as an exception instead of a null return.
        string backupsDir = EnsureWithinDirectory(installDir, Path.Combine(installDir, "backups"));
        Directory.CreateDirectory(backupsDir);

        // The UTC timestamp has one-second resolution and its digits sort in time order, so two
        // backups of the same version taken within one second get the same final name.
        string ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        // Slashes, backslashes and colons are replaced so the version cannot add path segments to
        // the file name; for example "1.2/3:beta" becomes "1.2-3-beta", and a null version becomes
        // "0.0.0".
        string safeVersion = (version ?? "0.0.0").Replace('/', '-').Replace('\\', '-').Replace(':', '-');
        string backupZipPath = Path.Combine(backupsDir, $"upgrade_pre_v{safeVersion}_{ts}.zip");
        // The archive is first written under this temporary name and only moved to the final name
        // once it is complete. On failure it is deleted, so a half-written archive never carries a
        // name matching the upgrade_pre_*.zip pruning pattern.
        string tempZipPath = backupZipPath + ".tmp_" + Guid.NewGuid().ToString("N").Substring(0, 6);

        // Default state targets
        var defaultTopFiles = new[]
        {
            "settings.json", "shadowlibrary.db", "shadowlibrary.db-wal", "ShadowLibrary.manifest", 
            "ShadowLibrary.manifest.tsv", ".sl_cookie_secret.key", "install-manifest.json"
        };
        // These folders are scanned recursively. The top-level files above are taken from the
        // install root only.
        var defaultSubDirs = new[]
        {
            "registry", "saves_vault", "saves", "dats_ra", "config_history"
        };

        // A caller-supplied list replaces the defaults entirely rather than adding to them. The
        // data/ scan further down always runs, even when both lists are empty.
        var filesToBackup = topFilesToBackup ?? defaultTopFiles;
        var dirsToBackup = subDirsToBackup ?? defaultSubDirs;

        try
        {
            // Cancellation is checked before any directory scanning starts.
            ct.ThrowIfCancellationRequested();

            // Collect present files + sizes for deterministic total accounting
            var backupEntries = new List<(string FullPath, string RelativeEntryName, long Length)>();
            // Entry names are compared case-insensitively, so a file reached twice through
            // different lists is archived once. Top-level names are used as given, while scanned
            // names always use forward slashes.
            var seenEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Detect whether the current install has a top-level TSV manifest
            bool hasTopLevelManifest = File.Exists(Path.Combine(installDir, "ShadowLibrary.manifest.tsv"));

            // When the TSV manifest exists at the top level, the older manifest file is left out
            // of the archive.
            foreach (string relPath in filesToBackup)
            {
                // Skip the older top-level manifest when the TSV manifest exists
                if (hasTopLevelManifest && string.Equals(relPath, "ShadowLibrary.manifest", StringComparison.OrdinalIgnoreCase))
                    continue;

                string sourcePath = Path.Combine(installDir, relPath);
                // Only existing files are queued. Missing names in the list are silently ignored.
                if (File.Exists(sourcePath) && seenEntries.Add(relPath))
                {
                    var fi = new FileInfo(sourcePath);
                    // The length is captured now, so the byte totals shown in progress reflect
                    // sizes at scan time even if files grow during the copy.
                    backupEntries.Add((sourcePath, relPath, fi.Length));
                }
            }

            foreach (string subDirRel in dirsToBackup)
            {
                string sourceDir = Path.Combine(installDir, subDirRel);
                // A missing state folder is not an error. It simply contributes nothing.
                if (!Directory.Exists(sourceDir))
                    continue;

                foreach (string filePath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
                {
                    // Entry names are made relative to the install root and use forward slashes;
                    // for example installDir\registry\a\b.json becomes "registry/a/b.json".
                    string rel = Path.GetRelativePath(installDir, filePath).Replace('\\', '/');
                    // Files whose names end in "-shm" are excluded from every scan, while the
                    // matching "-wal" files are kept.
                    if (rel.EndsWith("-shm", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (seenEntries.Add(rel))
                    {
                        var fi = new FileInfo(filePath);
                        backupEntries.Add((filePath, rel, fi.Length));
                    }
                }
            }

            // Also explicitly scan data/ subdirectory for state files
            string dataDir = Path.Combine(installDir, "data");
            // The data/ tree is scanned on its own rules. Files already queued through a default
            // subdirectory keep their first entry because of the dedupe set.
            if (Directory.Exists(dataDir))
            {
                // The TSV-over-older-manifest rule is applied separately inside data/, based on
                // whether data/ has its own TSV manifest.
                bool dataHasManifest = File.Exists(Path.Combine(dataDir, "ShadowLibrary.manifest.tsv"));

                foreach (string filePath in Directory.GetFiles(dataDir, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(installDir, filePath).Replace('\\', '/');

                    // Skip ephemeral caches, quarantine, drops and nested backups
                    if (rel.StartsWith("data/webview2_cache/", StringComparison.OrdinalIgnoreCase) ||
                        rel.StartsWith("data/_Quarantine/", StringComparison.OrdinalIgnoreCase) ||
                        rel.StartsWith("data/drops/", StringComparison.OrdinalIgnoreCase) ||
                        rel.StartsWith("data/backups/", StringComparison.OrdinalIgnoreCase) ||
                        rel.EndsWith("-shm", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Skip the older data/ manifest when the data/ TSV manifest exists
                    if (dataHasManifest && string.Equals(rel, "data/ShadowLibrary.manifest", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Duplicates are removed here as well, so a caller list that also names a
                    // data/ path does not produce a second ZIP entry.
                    if (seenEntries.Add(rel))
                    {
                        var fi = new FileInfo(filePath);
                        backupEntries.Add((filePath, rel, fi.Length));
                    }
                }
            }

            int totalFiles = backupEntries.Count;
            // With nothing to archive, no ZIP is written. The backups/ folder created above is
            // left in place.
            if (totalFiles == 0)
                return null;

            long totalBytes = backupEntries.Sum(f => f.Length);

            // Sizes are shown in MiB, dividing by 1048576; for example 3,670,016 bytes prints as
            // "3.5 MB".
            string msgStart = $"Creating pre-upgrade state backup ({totalFiles} files, {(totalBytes / 1048576.0):F1} MB)...";
            logCallback?.Invoke("INFO", msgStart);
            progress?.Report(msgStart);

            int filesDone = 0;
            long bytesDone = 0;
            // This stopwatch limits how often progress is reported for large file sets.
            var heartbeatSw = Stopwatch.StartNew();

            const int BufferSize = 81920;
            // The temporary archive is opened exclusively (FileShare.None) with async I/O. Both
            // streams are disposed before the move below, which flushes the ZIP central directory.
            using (var fs = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, false))
            {
                foreach (var (srcFileName, entryName, len) in backupEntries)
                {
                    // Cancellation is checked between files, and each file copy also observes the
                    // token.
                    ct.ThrowIfCancellationRequested();
                    await AddFileSharedReadToZipAsync(zip, srcFileName, entryName, ct).ConfigureAwait(false);
                    filesDone++;
                    bytesDone += len;

                    // Heartbeat progress while creating state backups
                    if (filesDone == 1 || filesDone == totalFiles || (filesDone % 25 == 0) || heartbeatSw.ElapsedMilliseconds >= 2000)
                    {
                        // A report is sent for the first file, the last file, every 25th file, or
                        // when 2 s have passed since the previous report. For 60 fast files that
                        // means reports at 1, 25, 50 and 60.
                        heartbeatSw.Restart();
                        progress?.Report($"Backing up state ({filesDone}/{totalFiles} files, {(bytesDone / 1048576.0):F1} / {(totalBytes / 1048576.0):F1} MB): {entryName}");
                    }
                }
            }

            // Safely move without losing targets (overwrite support)
            FileLockRetryHelper.MoveWithOverwrite(tempZipPath, backupZipPath, FileLockRetryHelper.DefaultMaxAttempts, msg => logCallback?.Invoke("WARN", msg), ct);

            // Keep only the 5 most recent backups
            foreach (var oldFile in new DirectoryInfo(backupsDir)
                .GetFiles("upgrade_pre_*.zip")
                .OrderByDescending(f => f.CreationTimeUtc)
                .Skip(5)
                .ToList())
            {
                // Existing backups are sorted by creation time, newest first, and all but the five
                // newest are deleted. The backup just created counts toward those five.
                try
                {
                    // A prune failure is swallowed, so it never turns a finished backup into a
                    // failure.
                    FileLockRetryHelper.DeleteIfExists(oldFile.FullName, FileLockRetryHelper.DefaultMaxAttempts, msg => logCallback?.Invoke("WARN", msg), ct);
                }
                catch { /* best effort pruning */ }
            }

            logCallback?.Invoke("INFO", $"Created pre-upgrade backup '{backupZipPath}' ({totalFiles} files, {(totalBytes / 1048576.0):F1} MB).");
            // The final path is returned only after the move and the pruning pass have completed.
            return backupZipPath;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the temporary file is removed and the exception is rethrown, so
            // cancellation is the one failure that reaches the caller.
            if (File.Exists(tempZipPath))
            {
                try { File.Delete(tempZipPath); } catch { }
            }
            logCallback?.Invoke("WARN", "Pre-upgrade state backup canceled.");
            throw;
        }
        catch (Exception ex)
        {
            if (File.Exists(tempZipPath))
            {
                try { File.Delete(tempZipPath); } catch { }
            }
            // Another exception raised while the token is already cancelled, such as an I/O error
            // while streams close, is reported as an OperationCanceledException so callers see a
            // single cancellation signal.
            if (ct.IsCancellationRequested)
                throw new OperationCanceledException(ct);

            // Any other failure is logged as a warning and yields null, the same result as a
            // skipped backup.
            logCallback?.Invoke("WARN", "Pre-upgrade backup skipped: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Adds a file to a ZipArchive using FileShare.ReadWrite | Delete to prevent
    /// 'file in use' errors when background workers are writing.
    /// </summary>
    private static async Task AddFileSharedReadToZipAsync(ZipArchive zip, string sourceFilePath, string entryName, CancellationToken ct)
    {
        const int BufferSize = 81920;
        var fi = new FileInfo(sourceFilePath);
        // Entries whose extension is in the pre-compressed/database set, or files of at least 8
        // MiB (8,388,608 bytes), are stored uncompressed; everything else uses Fastest. A 10 MB
        // log is stored, while a 2 KB settings.json is compressed.
        var compressionLevel = PreCompressedOrDatabaseExtensions.Contains(Path.GetExtension(sourceFilePath)) || (fi.Exists && fi.Length >= 8 * 1024 * 1024)
            ? CompressionLevel.NoCompression
            : CompressionLevel.Fastest;

        var entry = zip.CreateEntry(entryName, compressionLevel);
        // The entry timestamp is taken from the source file's last write time.
        entry.LastWriteTime = File.GetLastWriteTimeUtc(sourceFilePath);

        // Opening with ReadWrite and Delete sharing lets other processes keep writing to or
        // deleting the file during the copy. The archived bytes may therefore reflect a file
        // mid-write.
        using var fs = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var entryStream = entry.Open();
        // The copy is streamed in 80 KB chunks and honours the cancellation token.
        await fs.CopyToAsync(entryStream, BufferSize, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Attempts to cleanly close/terminate any running processes whose executable resides inside the target install directory.
    /// Used before overwriting/upgrading/uninstalling.
    /// </summary>
    public static bool StopRunningInstancesInDirectory(string installDir, IReadOnlyList<string> processNames, bool dryRun = false)
    {
        // Returns false without touching any process on a dry run, a missing directory or a null
        // name list.
        if (dryRun || !Directory.Exists(installDir) || processNames == null)
            return false;

        // This becomes true as soon as a matching process is found, whether or not the close or
        // kill then succeeds.
        bool anyStopped = false;
        foreach (string name in processNames)
        {
            // Process names are matched without the .exe extension, as GetProcessesByName expects.
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try
                {
                    // Reading MainModule can throw for processes this one cannot inspect. The
                    // outer catch then skips that process.
                    string? fileName = p.MainModule?.FileName;
                    // Only processes whose executable lies inside installDir are stopped, so
                    // same-named copies elsewhere are left running.
                    if (!string.IsNullOrWhiteSpace(fileName) && IsWithinDirectory(installDir, fileName))
                    {
                        anyStopped = true;
                        try
                        {
                            // A graceful close is attempted only for processes with a main window.
                            // It allows up to 1.5 s before falling back to a kill.
                            if (p.MainWindowHandle != IntPtr.Zero)
                            {
                                if (p.CloseMainWindow())
                                {
                                    p.WaitForExit(1500);
                                }
                            }
                        }
                        catch { /* ignore headless */ }

                        if (!p.HasExited)
                        {
                            // Kill(true) also ends the process's child tree, then waits up to 5 s
                            // for exit.
                            p.Kill(true);
                            p.WaitForExit(5000);
                        }
                    }
                }
                catch { /* gracefully skip */ }
                finally
                {
                    // Every Process object returned by the lookup is disposed, including ones that
                    // were skipped.
                    p.Dispose();
                }
            }
        }

        // The fixed 300 ms pause happens only when at least one matching process was found.
        if (anyStopped) System.Threading.Thread.Sleep(300);
        return anyStopped;
    }

    /// <summary>
    /// Fail-closed path containment check. Resolves full absolute paths and verifies the candidate path
    /// is strictly inside the boundary directory. Throws InvalidOperationException on traversal attempts.
    /// </summary>
    public static string EnsureWithinDirectory(string boundaryDir, string candidatePath)
    {
        // The boundary gets exactly one trailing separator so the prefix test cannot match a
        // sibling; for example "C:\App\" is not a prefix of "C:\AppData\x\".
        string fullBoundary = Path.GetFullPath(boundaryDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullCandidate = Path.GetFullPath(candidatePath);
        // The candidate also gets a trailing separator, so the boundary directory itself passes
        // the check: "C:\App" becomes "C:\App\", which starts with "C:\App\".
        string normalizedCandidateWithSep = fullCandidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // The comparison ignores case. Relative segments such as ".." have already been resolved
        // by GetFullPath, so "C:\App\..\Other" is tested as "C:\Other".
        if (!normalizedCandidateWithSep.StartsWith(fullBoundary, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Fail-closed path containment violation: target path '{fullCandidate}' escapes boundary '{fullBoundary}'.");
        }
        // The normalized absolute path is returned, without the separator added only for the
        // comparison.
        return fullCandidate;
    }

    /// <summary>
    /// Non-throwing version of path containment check.
    /// </summary>
    public static bool IsWithinDirectory(string boundaryDir, string candidatePath)
    {
        // Any exception counts as outside, including GetFullPath rejecting a malformed path, not
        // just a containment violation.
        try
        {
            EnsureWithinDirectory(boundaryDir, candidatePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Scans legacy flat install locations (e.g. D:\Programs\{AppName}) to detect pre-existing installs.
    /// </summary>
    public string? DetectLegacyFlatInstall(string? legacyBaseDir = null)
    {
        // The scan root is chosen in this order: an explicit base directory, the sandbox drive,
        // the isolated data folder, then the host D:\Programs.
        string scanDir;
        if (!string.IsNullOrWhiteSpace(legacyBaseDir))
        {
            scanDir = Path.GetFullPath(legacyBaseDir);
            // Under isolation, an explicit base that is a production or system location is refused
            // before any directory is read.
            if (ShouldSuppressLiveHostMutations && FileLockRetryHelper.IsCanonicalProductionOrSystemPath(scanDir, EffectiveSandbox))
            {
                SandboxEnvironmentSeam.ThrowContainmentViolation(
                    $"Fail-closed isolation violation: refusing to scan canonical production or system path '{scanDir}'.");
            }
            if (IsSandboxActive)
            {
                // With a sandbox active, the explicit path is checked against or mapped into the
                // sandbox, and its return value replaces scanDir.
                scanDir = SandboxEnvironmentSeam.AssertSandboxPathIfActive(scanDir, Sandbox);
            }
        }
        else if (IsSandboxActive)
        {
            // The sandbox's storage drive root is used when set; otherwise a "D" folder under the
            // sandbox root stands in for the drive.
            scanDir = Path.Combine(!string.IsNullOrWhiteSpace(Sandbox.StorageDriveRoot) ? Sandbox.StorageDriveRoot : Path.Combine(Sandbox.SandboxRoot, "D"), "Programs");
        }
        else if (IsStage1Isolated)
        {
            // Stage-1 isolation never scans the host drive; it uses a folder under the runtime
            // data directory instead.
            scanDir = Path.Combine(RuntimeEnvironment.DataDirectory, "legacy-programs");
        }
        else
        {
            scanDir = Path.Combine("D:" + Path.DirectorySeparatorChar, "Programs");
        }

        if (!Directory.Exists(scanDir))
            return null;

        // The display name is tried before the app id, and the first folder that qualifies is
        // returned.
        string[] commonFlatNames = { Theme.DisplayName, Theme.AppId };
        foreach (string candidateName in commonFlatNames)
        {
            if (string.IsNullOrWhiteSpace(candidateName))
                continue;

            string candidateDir = Path.Combine(scanDir, candidateName.Trim());
            // A folder qualifies with either an install marker or just a settings.json.
            // HasExistingInstallation also rejects folders owned by another product.
            if (HasExistingInstallation(candidateDir) || File.Exists(Path.Combine(candidateDir, "settings.json")))
            {
                return candidateDir;
            }
        }

        return null;
    }

    /// <summary>
    /// Migrates state-critical assets from a legacy flat install (D:\Programs\X)
    /// to the resolved target install directory.
    /// Copies the protected and user-state directories, settings.json and the library database
    /// files, then removes the legacy directory.
    /// </summary>
    public async Task<FoundationInstallResult> MigrateLegacyInstallAsync(
        string legacySourceDir,
        string? targetInstallDir = null,
        bool optInConfirmed = false,
        bool dryRun = false,
        CancellationToken cancellationToken = default)
    {
        // Without opt-in the method throws before any path is resolved or touched.
        if (!optInConfirmed)
        {
            throw new InvalidOperationException("Legacy install migration requires explicit opt-in (--migrate-legacy or wizard checkbox).");
        }

        if (string.IsNullOrWhiteSpace(legacySourceDir))
        {
            throw new ArgumentException("Legacy source directory is required.", nameof(legacySourceDir));
        }

        string fullSource = Path.GetFullPath(legacySourceDir);
        // Resolving the target can itself throw a containment violation under isolation.
        string fullTarget = ResolveTargetInstallDir(targetInstallDir);

        if (ShouldSuppressLiveHostMutations)
        {
            // Under isolation, both ends of the move are refused if either is a production or
            // system location.
            if (FileLockRetryHelper.IsCanonicalProductionOrSystemPath(fullSource, EffectiveSandbox) ||
                FileLockRetryHelper.IsCanonicalProductionOrSystemPath(fullTarget, EffectiveSandbox))
            {
                SandboxEnvironmentSeam.ThrowContainmentViolation(
                    "Fail-closed isolation violation: refusing to migrate canonical production or system directories.");
            }
        }

        if (IsSandboxActive)
        {
            fullSource = SandboxEnvironmentSeam.AssertSandboxPathIfActive(fullSource, Sandbox);
            fullTarget = SandboxEnvironmentSeam.AssertSandboxPathIfActive(fullTarget, Sandbox);
        }

        // A missing source gives a failed result rather than an exception.
        if (!Directory.Exists(fullSource))
        {
            return new FoundationInstallResult(false, fullTarget, string.Empty, 0,
                $"Legacy directory not found: '{fullSource}'.", false);
        }

        // When source and target resolve to the same folder the method returns before the
        // recursive delete below, which would otherwise remove the install itself.
        if (string.Equals(
                fullSource.TrimEnd(Path.DirectorySeparatorChar),
                fullTarget.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            return new FoundationInstallResult(true, fullTarget, string.Empty, 0,
                "Legacy source and target directory are identical.", false);
        }

        // Either the environment-wide dry-run flag or the parameter prevents all writes.
        if (RuntimeEnvironment.DryRun || dryRun)
        {
            return new FoundationInstallResult(true, fullTarget, string.Empty, 0,
                $"[DRY-RUN] Would migrate legacy install from '{fullSource}' to '{fullTarget}'.", false);
        }

        Directory.CreateDirectory(fullTarget);
        // Counts individual files copied from the folders plus the top-level state files copied.
        int migratedCount = 0;
        // The user-state folders that the pre-upgrade backup keeps are moved as well.
        foreach (string protectedDir in ProtectedTopDirectories.Concat(["saves", "dats_ra", "config_history"]))
        {
            // Folders are visited in the set's enumeration order, followed by the three extra
            // names. Cancellation is checked between folders.
            cancellationToken.ThrowIfCancellationRequested();
            string sourceSub = Path.Combine(fullSource, protectedDir);
            string targetSub = Path.Combine(fullTarget, protectedDir);
            if (Directory.Exists(sourceSub))
            {
                // Files already present at the target are kept, so only files the target lacks are
                // copied and counted.
                int copied = await CopyDirectoryPreservingAsync(sourceSub, targetSub, cancellationToken).ConfigureAwait(false);
                migratedCount += copied;
            }
        }

        // settings.json and the library database files are copied only when the target has none,
        // so files already present at the target win over the legacy copy.
        foreach (string stateFile in new[] { "settings.json", "shadowlibrary.db", "shadowlibrary.db-wal", "ShadowLibrary.manifest", "ShadowLibrary.manifest.tsv" })
        {
            string sourceFile = Path.Combine(fullSource, stateFile);
            string targetFile = Path.Combine(fullTarget, stateFile);
            // A state file is copied only when the source has it and the target does not.
            // CopyWithOverwrite therefore never replaces existing target data here.
            if (File.Exists(sourceFile) && !File.Exists(targetFile))
            {
                FileLockRetryHelper.CopyWithOverwrite(sourceFile, targetFile, FileLockRetryHelper.DefaultMaxAttempts, null, cancellationToken);
                migratedCount++;
            }
        }

        try
        {
            // The whole legacy folder is removed recursively, including files that are in none of
            // the lists above. A failed delete is ignored and still yields a success result.
            Directory.Delete(fullSource, recursive: true);
        }
        catch
        {
            // Intentionally ignore source deletion lock errors on legacy dirs
        }

        // For example, 12 folder files plus settings.json give a count of 13.
        return new FoundationInstallResult(true, fullTarget, string.Empty, migratedCount,
            $"Migrated {migratedCount} legacy items from '{fullSource}' to '{fullTarget}'.", false);
    }

    /// <summary>
    /// Copies a tree recursively, creating subfolders as needed, and returns only the number of
    /// files newly written.
    /// </summary>
    private static async Task<int> CopyDirectoryPreservingAsync(string sourceDir, string targetDir, CancellationToken ct)
    {
        Directory.CreateDirectory(targetDir);
        int count = 0;
        foreach (string file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string rel = Path.GetRelativePath(sourceDir, file);
            string destFile = Path.Combine(targetDir, rel);
            string? destDirPath = Path.GetDirectoryName(destFile);
            if (!string.IsNullOrEmpty(destDirPath))
            {
                Directory.CreateDirectory(destDirPath);
            }
            // Existing destination files are never overwritten; for example, with 10 source files
            // of which 3 already exist, the result is 7.
            if (!File.Exists(destFile))
            {
                const int BufferSize = 81920;
                // The source is opened with read-only sharing, so a file another process holds
                // open for writing makes the copy throw.
                using var inFs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
                using var outFs = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
                await inFs.CopyToAsync(outFs, ct).ConfigureAwait(false);
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Archive, disc-image and database-style extensions are stored without compression in the
    /// backup ZIP.
    /// </summary>
    private static readonly HashSet<string> PreCompressedOrDatabaseExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { ".7z", ".zip", ".rar", ".gz", ".chd", ".rvz", ".iso", ".db", ".db-wal", ".db-shm", ".tsv", ".manifest" };

    /// <summary>
    /// These top-level folders hold user state. Extraction keeps existing files under them during
    /// an upgrade, and legacy migration copies them.
    /// </summary>
    private static readonly HashSet<string> ProtectedTopDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "data", "logs", "backups", "drops", "saves_vault", "_Quarantine", "registry" };

    /// <summary>
    /// Caps the running total of uncompressed entry sizes extracted from one payload at
    /// 2,147,483,648 bytes.
    /// </summary>
    private const long MaxExpandedPayloadBytes = 2147483648L; // 2 GB
    /// <summary>
    /// Writes indented JSON and reads property names case-insensitively, so manifests with
    /// differently cased keys still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public InstallerThemeOptions Theme { get; }
    public AppEnvironment RuntimeEnvironment { get; }
    public SandboxResolution Sandbox => RuntimeEnvironment.Sandbox;
    /// <summary>
    /// True when APP_ISOLATED_TEST holds "1", "true" or "yes".
    /// </summary>
    public bool IsIsolatedTestProcess => IsTruthyEnv("APP_ISOLATED_TEST");
    /// <summary>
    /// An isolated test process disables the sandbox even when the environment reports one as
    /// active.
    /// </summary>
    public bool IsSandboxActive => Sandbox.IsSandboxActive && !IsIsolatedTestProcess;
    /// <summary>
    /// Helpers receive an inactive sandbox whenever the sandbox is not in effect.
    /// </summary>
    internal SandboxResolution EffectiveSandbox => IsSandboxActive ? Sandbox : SandboxResolution.Inactive;
    /// <summary>
    /// Stage-1 isolation applies to isolated test processes, or, without a sandbox, whenever the
    /// data directory is not BaseDirectory\data. With base C:\App and data C:\App\data it is off;
    /// with data C:\Temp\run it is on.
    /// </summary>
    public bool IsStage1Isolated =>
        IsIsolatedTestProcess ||
        (!IsSandboxActive && !string.Equals(
            NormalizeDir(RuntimeEnvironment.DataDirectory),
            NormalizeDir(Path.Combine(RuntimeEnvironment.BaseDirectory, "data")),
            StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Only stage-1 isolation suppresses host mutations such as registry reads. The live variant
    /// below also counts an active sandbox.
    /// </summary>
    public bool ShouldSuppressHostMutations => IsStage1Isolated;
    public bool ShouldSuppressLiveHostMutations => IsStage1Isolated || IsSandboxActive;
    public IPlatformRegistry Registry { get; }
    internal bool IsIsolatedOverride => ShouldSuppressLiveHostMutations;

    public InstallerEngineCore(InstallerThemeOptions theme, AppEnvironment runtimeEnvironment)
        : this(theme, runtimeEnvironment, null) { }

    public InstallerEngineCore(InstallerThemeOptions theme, AppEnvironment runtimeEnvironment, IPlatformRegistry? registryOverride)
    {
        // RuntimeEnvironment must be assigned before Registry, because EffectiveSandbox and
        // ShouldSuppressHostMutations read it.
        Theme = theme ?? throw new ArgumentNullException(nameof(theme));
        RuntimeEnvironment = runtimeEnvironment ?? throw new ArgumentNullException(nameof(runtimeEnvironment));
        // Without an override, the default registry is built from the sandbox and suppression
        // state known at construction.
        Registry = registryOverride ?? PlatformRegistryFactory.CreateDefault(EffectiveSandbox, ShouldSuppressHostMutations);
    }

    public string ResolveTargetInstallDir(string? explicitInstallDir = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitInstallDir))
        {
            // An explicit directory takes precedence over everything else, after the
            // production-path and sandbox checks below.
            string fullExplicit = Path.GetFullPath(explicitInstallDir);
            if (ShouldSuppressLiveHostMutations && FileLockRetryHelper.IsCanonicalProductionOrSystemPath(fullExplicit, EffectiveSandbox))
            {
                SandboxEnvironmentSeam.ThrowContainmentViolation(
                    $"Fail-closed isolation violation: refusing to target canonical production or system directory '{fullExplicit}'.");
            }
            if (IsSandboxActive)
            {
                fullExplicit = SandboxEnvironmentSeam.AssertSandboxPathIfActive(fullExplicit, Sandbox);
            }
            return fullExplicit;
        }
        if (IsStage1Isolated)
        {
            // Stage-1 isolation always installs under the runtime data directory and ignores the
            // registry and the default.
            return Path.Combine(RuntimeEnvironment.DataDirectory, "installed-app");
        }

        // With a sandbox active, the theme's default host path is mapped into the sandbox rather
        // than used directly.
        string defaultDir = IsSandboxActive
            ? KnownFolderPaths.MapHostPathToSandbox(Theme.DefaultInstallDir, Sandbox)
            : Path.GetFullPath(Theme.DefaultInstallDir);

        // The registry and history lookups run only when host mutations are not suppressed.
        if (!ShouldSuppressHostMutations)
        {
            try
            {
                // The uninstall key is looked up under the display name first, then under the app
                // id.
                string? location = Registry.GetValue(PlatformRegistryHive.LocalMachine,
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Theme.DisplayName,
                    "InstallLocation")?.AsString() ?? Registry.GetValue(PlatformRegistryHive.LocalMachine,
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Theme.AppId,
                    "InstallLocation")?.AsString();

                if (!string.IsNullOrWhiteSpace(location))
                {
                    string fullRegPath = Path.GetFullPath(location.Trim());
                    // Inside a sandbox, a registered location is used only if it lies within the
                    // sandbox, and only when that folder exists.
                    if (!IsSandboxActive || SandboxEnvironmentSeam.IsPathWithinSandbox(fullRegPath, Sandbox))
                    {
                        if (Directory.Exists(fullRegPath))
                            return fullRegPath;
                    }
                }

                // The history suggestion is consulted only when the default folder holds no
                // existing install.
                if (!HasExistingInstallation(defaultDir))
                {
                    if (InstallerEngine.TryResolveSuggestedInstallDirFromHistory(Registry, Theme.GetEffectiveUmbrellaSubpath(), EffectiveSandbox, out string suggestedDir))
                    {
                        return suggestedDir;
                    }
                }
            }
            catch (Exception)
            {
                // Safe ignore
            }
        }

        // The default is also the result when the registry lookups throw, since that exception is
        // swallowed.
        return defaultDir;
    }

    public bool HasExistingInstallation(string targetDir)
    {
        if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir))
            return false;

        // A folder owned by another product never counts as an existing installation of this one.
        if (InstallerEngine.CheckForeignOwnershipForTheme(targetDir, Theme.AppId, Theme.DisplayName, out _))
            return false;

        // Without a configured executable name, the display name plus ".exe" is expected.
        string executable = Theme.ExecutableFileName ?? (Theme.DisplayName + ".exe");
        // Any one of four markers is enough: the executable or the manifest, either at the root or
        // under app/.
        return File.Exists(Path.Combine(targetDir, executable)) ||
               File.Exists(Path.Combine(targetDir, "app", executable)) ||
               File.Exists(Path.Combine(targetDir, "app", "install-manifest.json")) ||
               File.Exists(Path.Combine(targetDir, "install-manifest.json"));
    }

    public bool IsTargetProcessRunning(string targetDir)
    {
        // The extension is stripped because process lookup uses names without .exe.
        string exeName = Path.GetFileNameWithoutExtension(Theme.ExecutableFileName ?? Theme.DisplayName);
        try
        {
            foreach (var proc in Process.GetProcessesByName(exeName))
            {
                using (proc)
                {
                    // The current process is skipped, so the running installer is never reported
                    // as a target instance.
                    if (proc.Id == Environment.ProcessId) continue;
                    try
                    {
                        string? path = proc.MainModule?.FileName;
                        // A trailing separator on the target prevents a match on sibling folders
                        // that share its name as a prefix.
                        if (!string.IsNullOrWhiteSpace(path) && path.StartsWith(Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { /* Access denied or exited */ }
                }
            }
        }
        catch { }
        // Any lookup failure results in false, meaning "not running".
        return false;
    }

    public async Task<FoundationInstallResult> InstallOrUpgradeFromZipAsync(Stream payloadZipStream, string? targetInstallDir = null, Action<int, string>? onProgress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payloadZipStream);

        string installDir = ResolveTargetInstallDir(targetInstallDir);
        // A folder owned by another product is refused before anything is created or deleted.
        if (InstallerEngine.CheckForeignOwnershipForTheme(installDir, Theme.AppId, Theme.DisplayName, out string actualOwner))
        {
            return new FoundationInstallResult(false, installDir, string.Empty, 0,
                $"ProductMismatch: Directory '{installDir}' is owned by '{actualOwner}', not '{Theme.DisplayName}'. Refusing to overwrite.", false);
        }

        // The upgrade check runs before the folders are created, so a fresh directory counts as a
        // clean install.
        bool wasUpgrade = HasExistingInstallation(installDir);
        onProgress?.Invoke(5, $"Preparing {(wasUpgrade ? "upgrade" : "clean installation")} in '{installDir}'...");

        if (!RuntimeEnvironment.DryRun)
        {
            Directory.CreateDirectory(installDir);
            Directory.CreateDirectory(Path.Combine(installDir, "app"));
            Directory.CreateDirectory(Path.Combine(installDir, "data"));
            Directory.CreateDirectory(Path.Combine(installDir, "logs"));
        }

        // The whole payload is buffered in memory. The SHA-256 is the lowercase hex digest of the
        // raw ZIP bytes.
        using var ms = new MemoryStream();
        await payloadZipStream.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
        byte[] payloadBytes = ms.ToArray();
        string sha256 = Convert.ToHexString(SHA256.HashData(payloadBytes)).ToLowerInvariant();

        if (!RuntimeEnvironment.DryRun)
        {
            // The app/ and scripts/ folders are removed before extraction, while data/, logs/ and
            // other folders stay in place.
            CleanPreviousAppCodePreservingData(installDir);
        }

        // Extract
        ms.Position = 0L;
        // leaveOpen keeps the memory stream usable until its own using scope ends.
        using var archive = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: true);
        var installedFiles = new List<string>();
        long expandedBytes = 0L;
        // Max(1) avoids division by zero in the progress formula for an empty archive.
        int totalEntries = Math.Max(1, archive.Entries.Count);
        int processed = 0;

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            processed++;

            // Entry names are converted to platform separators and stripped of leading separators,
            // so "/app/x.dll" becomes "app\x.dll".
            string normalizedEntry = entry.FullName.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(normalizedEntry)) continue;

            // Names that resolve outside the install folder, such as "../x", are rejected here
            // before anything is written.
            string destPath = AppEnvironment.AssertPathContained(Path.Combine(installDir, normalizedEntry), installDir);

            // An entry with an empty file name is a directory entry. It only creates the folder
            // and is not recorded.
            if (string.IsNullOrEmpty(entry.Name))
            {
                if (!RuntimeEnvironment.DryRun) Directory.CreateDirectory(destPath);
                continue;
            }

            string topLevel = normalizedEntry.Split(Path.DirectorySeparatorChar)[0];
            // A file is skipped only during an upgrade, under a protected top folder, when it
            // already exists. A payload "data/settings.json" keeps the user's copy, while
            // "app/x.dll" is always overwritten.
            bool skipLocalData = wasUpgrade && ProtectedTopDirectories.Contains(topLevel) && File.Exists(destPath);

            if (!skipLocalData)
            {
                // Only entries that are actually extracted count toward the cap, using their
                // declared uncompressed length. Exceeding it throws after earlier files were
                // already written.
                expandedBytes += entry.Length;
                if (expandedBytes > MaxExpandedPayloadBytes)
                {
                    throw new InvalidDataException("Payload archive exceeds maximum 2 GB bounded extraction limit.");
                }

                if (!RuntimeEnvironment.DryRun)
                {
                    string? parentDir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(parentDir)) Directory.CreateDirectory(parentDir);

                    // Extraction is retried through the file-lock helper, and each attempt
                    // overwrites the destination.
                    FileLockRetryHelper.ExecuteWithRetry(() =>
                    {
                        entry.ExtractToFile(destPath, overwrite: true);
                    }, FileLockRetryHelper.DefaultMaxAttempts, null, cancellationToken);
                }
                // Files are recorded with forward slashes, including in dry runs where nothing is
                // written.
                installedFiles.Add(normalizedEntry.Replace('\\', '/'));
                // Progress runs from 15 to 90 and also counts directory and skipped entries; for
                // example, entry 50 of 100 reports 15 + 37 = 52.
                onProgress?.Invoke(15 + (int)((processed / (double)totalEntries) * 75.0), $"Extracted {normalizedEntry}");
            }
        }

        if (!RuntimeEnvironment.DryRun)
        {
            var streamManifest = new FoundationInstallManifest
            {
                SchemaVersion = 1,
                AppId = Theme.AppId,
                DisplayName = Theme.DisplayName,
                Version = Theme.Version,
                InstalledAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                InstallDirectory = installDir,
                PayloadSha256 = sha256,
                InstalledRelativeFiles = installedFiles
            };

            // The manifest lives in app/, which is deleted at the start of every install, so each
            // install rewrites it. It is written as UTF-8 without a BOM.
            File.WriteAllText(Path.Combine(installDir, "app", "install-manifest.json"), JsonSerializer.Serialize(streamManifest, JsonOptions), new UTF8Encoding(false));

            RegisterSuiteManifestIfPresent(installDir);
            // The suite manifest copy and the last-install location are written only after the
            // manifest, and never in dry runs.
            InstallerEngine.TrySaveLastInstallBaseDir(Registry, installDir, Theme.GetEffectiveUmbrellaSubpath(), EffectiveSandbox, ShouldSuppressHostMutations);
        }

        onProgress?.Invoke(100, $"Completed {(wasUpgrade ? "upgrade" : "installation")} ({installedFiles.Count} files).");
        return new FoundationInstallResult(true, installDir, sha256, installedFiles.Count, "Installation succeeded.", wasUpgrade);
    }

    public bool VerifyInstallation(string? targetInstallDir, out string diagnosticMessage)
    {
        // Verification resolves the target the same way installation does, so both read the same
        // manifest path.
        string resolvedTarget = ResolveTargetInstallDir(targetInstallDir);
        string manifestPath = Path.Combine(resolvedTarget, "app", "install-manifest.json");

        if (!File.Exists(manifestPath))
        {
            diagnosticMessage = $"Missing install-manifest.json at '{manifestPath}'.";
            return false;
        }

        try
        {
            string json = File.ReadAllText(manifestPath, Encoding.UTF8);
            var manifest = JsonSerializer.Deserialize<FoundationInstallManifest>(json, JsonOptions);

            // A null manifest or an empty file list counts as a failure, not as a trivially
            // verified install.
            if (manifest == null || manifest.InstalledRelativeFiles.Count == 0)
            {
                diagnosticMessage = "Install manifest is empty or unreadable.";
                return false;
            }

            foreach (string relPath in manifest.InstalledRelativeFiles)
            {
                // Only file existence is checked; sizes and hashes are not compared. The first
                // missing file ends the check.
                string absPath = Path.Combine(resolvedTarget, relPath.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(absPath))
                {
                    diagnosticMessage = $"Missing expected installed file: {relPath}";
                    return false;
                }
            }

            diagnosticMessage = $"Verified {manifest.InstalledRelativeFiles.Count} installed files for {manifest.DisplayName} v{manifest.Version}.";
            return true;
        }
        catch (Exception ex)
        {
            // Read or parse errors become a false result with the exception message, rather than
            // an exception.
            diagnosticMessage = $"Verification failed: {ex.Message}";
            return false;
        }
    }

    public FoundationInstallResult Uninstall(string? targetInstallDir = null, bool purgeUserData = false)
    {
        string installDir = ResolveTargetInstallDir(targetInstallDir);
        if (!Directory.Exists(installDir))
        {
            // A missing folder counts as an already completed uninstall.
            return new FoundationInstallResult(true, installDir, string.Empty, 0, "Directory already absent.", false);
        }

        // Another product's folder is refused before any deletion.
        if (InstallerEngine.CheckForeignOwnershipForTheme(installDir, Theme.AppId, Theme.DisplayName, out string actualOwner))
        {
            return new FoundationInstallResult(false, installDir, string.Empty, 0, $"ProductMismatch: Directory '{installDir}' is owned by '{actualOwner}', not '{Theme.DisplayName}'. Refusing to uninstall.", false);
        }

        if (RuntimeEnvironment.DryRun)
        {
            return new FoundationInstallResult(true, installDir, string.Empty, 0, $"[DRY-RUN] Would uninstall {Theme.DisplayName} from '{installDir}' (PurgeData={purgeUserData}).", false);
        }

        if (purgeUserData)
        {
            // A purge deletes the whole folder including user data. Any failure here propagates as
            // an exception.
            Directory.Delete(installDir, recursive: true);
        }
        else
        {
            // Without purge, only app/ and scripts/ are removed and state folders stay in place.
            CleanPreviousAppCodePreservingData(installDir);
        }

        // The uninstall registry entry is removed in both cases. The reported count is always 1.
        WindowsShortcutWriter.RemoveCurrentUserUninstallEntry(Theme.DisplayName, ShouldSuppressHostMutations, Registry);
        return new FoundationInstallResult(true, installDir, string.Empty, 1, "Uninstall completed.", false);
    }

    /// <summary>
    /// Deletion errors are swallowed, so a locked file can leave part of a code folder behind
    /// without any signal.
    /// </summary>
    private static void CleanPreviousAppCodePreservingData(string installDir)
    {
        string[] codeDirs = { "app", "scripts" };
        foreach (string dir in codeDirs)
        {
            string path = Path.Combine(installDir, dir);
            if (Directory.Exists(path))
            {
                try { Directory.Delete(path, recursive: true); } catch { }
            }
        }
    }

    public string ResolveSuiteManifestDirectory(string installDir)
    {
        // Stage-1 isolation keeps suite manifests under the runtime data directory.
        if (IsStage1Isolated)
        {
            return Path.Combine(RuntimeEnvironment.DataDirectory, "Mother", "manifests");
        }

        // The first environment variable wins when both are set. A sandbox then requires the
        // override to lie inside it.
        string? envOverride = System.Environment.GetEnvironmentVariable("MOTHER_MANIFESTS_DIR")
            ?? System.Environment.GetEnvironmentVariable("SUITE_MANIFESTS_DIR");
        if (!string.IsNullOrWhiteSpace(envOverride))
        {
            string resolvedOverride = Path.GetFullPath(envOverride.Trim());
            return IsSandboxActive ? SandboxEnvironmentSeam.AssertSandboxPathIfActive(resolvedOverride, Sandbox) : resolvedOverride;
        }

        string normalizedInstall = NormalizeDir(installDir);
        string? parent = Path.GetDirectoryName(normalizedInstall);
        // When the install folder's parent has the suite folder name checked here, manifests go in
        // a sibling "manifests" folder.
        if (!string.IsNullOrWhiteSpace(parent) && string.Equals(Path.GetFileName(parent), "Mother", StringComparison.OrdinalIgnoreCase))
        {
            string rootAdjacent = Path.Combine(parent, "manifests");
            return IsSandboxActive ? SandboxEnvironmentSeam.AssertSandboxPathIfActive(rootAdjacent, Sandbox) : rootAdjacent;
        }

        string localAppData = KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, EffectiveSandbox);
        // If no local application data folder is known, it is rebuilt from the user profile as
        // AppData\Local.
        if (string.IsNullOrWhiteSpace(localAppData))
        {
            localAppData = Path.Combine(KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.UserProfile, EffectiveSandbox), "AppData", "Local");
        }

        // A blank studio name falls back to the fixed name in code.
        string studioName = string.IsNullOrWhiteSpace(Theme.StudioName) ? "IxriDor" : Theme.StudioName.Trim();
        return Path.Combine(localAppData, "Programs", studioName, "Mother", "manifests");
    }

    /// <summary>
    /// Produces the absolute path without a trailing separator, so folder comparisons ignore a
    /// trailing slash.
    /// </summary>
    private static string NormalizeDir(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static bool IsTruthyEnv(string name)
    {
        string? val = System.Environment.GetEnvironmentVariable(name);
        // Unset or blank values are false. Anything other than "1", "true" or "yes" (any case,
        // after trimming) is also false.
        if (string.IsNullOrWhiteSpace(val)) return false;
        val = val.Trim();
        return val.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               val.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               val.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    private void RegisterSuiteManifestIfPresent(string installDir)
    {
        string probe = Path.Combine(installDir, "app", "suite.manifest.json");
        // Only payloads that ship app/suite.manifest.json are registered.
        if (!File.Exists(probe)) return;
        string root = ResolveSuiteManifestDirectory(installDir);
        try
        {
            Directory.CreateDirectory(root);
            // The manifest is copied as <AppId>.manifest.json, replacing an earlier copy. Failures
            // are swallowed so they never fail the install.
            File.Copy(probe, Path.Combine(root, Theme.AppId + ".manifest.json"), overwrite: true);
        }
        catch { }
    }
}
