/*
 * Retries file operations that fail because another process briefly holds or blocks the file, and
 * decides whether a directory counts as an isolated installer workspace rather than a system or
 * production location. ExecuteWithRetry runs an action until it succeeds, with a short growing
 * wait after each failure that IsTransientLockException accepts; the move, copy and delete
 * wrappers route through it. IsSafeIsolatedInstallDirectory normalizes the path, rejects drive
 * roots and anything IsCanonicalProductionOrSystemPath flags, and then requires the path to lie
 * inside the active sandbox or, with no active sandbox, under the temp directory. A data record
 * for payload assets with their expected size and hash sits alongside.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using Foundation.Core;
#nullable enable annotations
#nullable disable warnings
#pragma warning disable CS9216

namespace Foundation.Installer
{
    /// <summary>
    /// Shared retry/backoff helpers for transient Windows file lock failures (brand-new
    /// downloaded dependency under Defender/AV inspection or owned by a service).
    /// </summary>
    public static class FileLockRetryHelper
    {
        /// <summary>Default bounded attempt count.</summary>
        public const int DefaultMaxAttempts = 10;

        /// <summary>
        /// Runs the action once per attempt and returns on its first success. A failure on the last
        /// attempt, or any non-transient failure, propagates to the caller unchanged.
        /// </summary>
        public static void ExecuteWithRetry(
            Action action,
            int maxAttempts = DefaultMaxAttempts,
            Action<string> onRetryLog = null,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(action);
            // A maxAttempts of zero or below still gives one attempt, with no retry.
            var attempts = Math.Max(1, maxAttempts);
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when (attempt < attempts && IsTransientLockException(ex))
                {
                    // The wait grows with the retry index. With the default 10 attempts there are
                    // at most 9 waits: 150 + 250 + 7 × 500 = 3900 ms in total.
                    var backoffMs = ComputeBackoffMs(attempt - 1);
                    onRetryLog?.Invoke($"Transient file lock on attempt {attempt}/{attempts}: {ex.Message}; retrying in {backoffMs}ms.");
                    // WaitOne returns true only if the token is cancelled before the delay ends,
                    // so cancellation cuts the wait short and throws right away.
                    if (ct.WaitHandle.WaitOne(backoffMs))
                    {
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }
        }

        /// <summary>
        /// Same loop as ExecuteWithRetry, but the waits between attempts don't block a thread. The
        /// action itself still runs synchronously on the calling thread.
        /// </summary>
        public static async Task ExecuteWithRetryAsync(
            Action action,
            int maxAttempts = DefaultMaxAttempts,
            Action<string> onRetryLog = null,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(action);
            var attempts = Math.Max(1, maxAttempts);
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when (attempt < attempts && IsTransientLockException(ex))
                {
                    var backoffMs = ComputeBackoffMs(attempt - 1);
                    onRetryLog?.Invoke($"Transient file lock on attempt {attempt}/{attempts}: {ex.Message}; retrying in {backoffMs}ms.");
                    // A cancelled token ends the delay by throwing from Task.Delay, so the loop
                    // stops without another attempt.
                    await Task.Delay(backoffMs, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// With overwrite set, an existing destination is replaced, and every retry repeats the
        /// whole move.
        /// </summary>
        public static void MoveWithOverwrite(string sourcePath, string destinationPath, int maxAttempts = DefaultMaxAttempts, Action<string> onRetryLog = null, CancellationToken ct = default)
        {
            ExecuteWithRetry(() => File.Move(sourcePath, destinationPath, overwrite: true), maxAttempts, onRetryLog, ct);
        }

        public static void CopyWithOverwrite(string sourcePath, string destinationPath, int maxAttempts = DefaultMaxAttempts, Action<string> onRetryLog = null, CancellationToken ct = default)
        {
            ExecuteWithRetry(() => File.Copy(sourcePath, destinationPath, overwrite: true), maxAttempts, onRetryLog, ct);
        }

        public static void DeleteIfExists(string path, int maxAttempts = DefaultMaxAttempts, Action<string> onRetryLog = null, CancellationToken ct = default)
        {
            ExecuteWithRetry(() =>
            {
                // The existence check runs again inside each attempt. A file that vanishes between
                // retries therefore ends the loop quietly instead of failing.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }, maxAttempts, onRetryLog, ct);
        }

        /// <summary>
        /// Access-denied and general I/O errors count as transient. Missing files, missing
        /// directories and over-long paths are treated as permanent, because waiting cannot fix
        /// them.
        /// </summary>
        public static bool IsTransientLockException(Exception ex)
        {
            return ex is UnauthorizedAccessException
                || ex is IOException && ex is not FileNotFoundException and not DirectoryNotFoundException and not PathTooLongException;
        }

        /// <summary>
        /// True when <paramref name="candidateDir"/> refers to an isolated installer-owned
        /// path that is NOT the host filesystem root or a shared Windows/System/
        /// ProgramFiles/ProgramData directory. Outside an active sandbox only paths under
        /// the temp directory qualify; inside one, only paths within the sandbox.
        /// </summary>
        public static bool IsSafeIsolatedInstallDirectory(string candidateDir)
        {
            return IsSafeIsolatedInstallDirectory(candidateDir, sandbox: null);
        }

        /// <summary>
        /// Each rejection path returns false, including the catch at the end.
        /// </summary>
        public static bool IsSafeIsolatedInstallDirectory(string candidateDir, SandboxResolution? sandbox = null)
        {
            if (string.IsNullOrWhiteSpace(candidateDir))
            {
                return false;
            }

            try
            {
                var candidate = NormalizeCandidatePath(candidateDir);
                // Root and candidate are both compared without a trailing separator. For example,
                // "C:\" normalizes to "C:", and GetPathRoot gives "C:\", which trims to "C:" as
                // well. They match, so a bare drive is refused.
                var root = Path.GetPathRoot(candidate)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrWhiteSpace(root) || string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (IsCanonicalProductionOrSystemPath(candidate, sandbox))
                {
                    return false;
                }

                // Inside an active sandbox, membership in the sandbox replaces the temp-directory
                // rule entirely.
                if (sandbox is { IsSandboxActive: true })
                {
                    return SandboxEnvironmentSeam.IsPathWithinSandbox(candidate, sandbox);
                }

                var tempRoot = NormalizeCandidatePath(Path.GetTempPath());
                // Appending the separator requires a true child of the temp root. The temp
                // directory itself fails, and so does a sibling such as "Temp2".
                return candidate.StartsWith(tempRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Invalid characters or other errors during path normalization end here as false.
                return false;
            }
        }

        public static bool IsCanonicalProductionOrSystemPath(string candidateDir) =>
            IsCanonicalProductionOrSystemPath(candidateDir, sandbox: null);

        /// <summary>
        /// Returns true when the normalized path equals or lies under one of the listed host
        /// folders. It also returns true when, outside an active sandbox, its second segment is
        /// "Programs".
        /// </summary>
        public static bool IsCanonicalProductionOrSystemPath(string candidateDir, SandboxResolution? sandbox = null)
        {
            if (string.IsNullOrWhiteSpace(candidateDir))
            {
                return false;
            }

            try
            {
                var candidate = NormalizeCandidatePath(candidateDir);
                // The "Programs" segment rule below is waived only when a sandbox is active and
                // the path lies inside it.
                var sandboxActive = sandbox is { IsSandboxActive: true }
                    && SandboxEnvironmentSeam.IsPathWithinSandbox(candidate, sandbox);
                var segments = candidate.Split(
                    new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries);
                // Splitting "C:\Programs\App" gives "C:", "Programs", "App". A top-level
                // "Programs" folder on any drive therefore matches.
                if (!sandboxActive
                    && segments.Length >= 2
                    && string.Equals(segments[1], "Programs", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Windows, System, both Program Files folders, ProgramData and the per-user
                // "Programs" under local app data are each matched by equality or as a parent.
                var protectedRoots = new[] {
                    KnownFolderPaths.GetHostFolderPath(Environment.SpecialFolder.Windows),
                    KnownFolderPaths.GetHostFolderPath(Environment.SpecialFolder.System),
                    KnownFolderPaths.GetHostFolderPath(Environment.SpecialFolder.ProgramFiles),
                    KnownFolderPaths.GetHostFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    KnownFolderPaths.GetHostFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Path.Combine(KnownFolderPaths.GetHostFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                };

                foreach (var protectedPath in protectedRoots)
                {
                    // Some folders can resolve to an empty string on a host. Those are skipped, so
                    // they never match every path.
                    if (string.IsNullOrWhiteSpace(protectedPath))
                    {
                        continue;
                    }

                    var normalized = NormalizeCandidatePath(protectedPath);
                    // Comparison ignores case and adds a separator before the prefix test.
                    // "C:\Windows" matches "C:\Windows\x" but not "C:\WindowsApps".
                    if (string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase)
                        || candidate.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both sides of every comparison pass through this function, so prefix and equality checks
        /// see the same form.
        /// </summary>
        static string NormalizeCandidatePath(string rawPath)
        {
            var trimmed = rawPath.Trim().Trim('"');
            // The extended-length UNC form "\\?\UNC\server\share" is rewritten to
            // "\\server\share". Slicing at 8 drops exactly the eight-character prefix.
            if (trimmed.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = @"\\" + trimmed[8..];
            }
            else if (trimmed.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            {
                // A plain "\\?\" prefix is dropped, turning "\\?\C:\Temp" into "C:\Temp".
                trimmed = trimmed[4..];
            }

            // Trailing separators are removed, so "C:\Temp\" and "C:\Temp" compare equal.
            return Path.GetFullPath(trimmed).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// The index starts at 0 for the first retry. The first wait is 150 ms, the second 250 ms,
        /// and every later one 500 ms.
        /// </summary>
        static int ComputeBackoffMs(int retryIndex) => retryIndex switch
        {
            0 => 150,
            1 => 250,
            _ => 500
        };
    }

    // ─── Core data types ──────────────────────────────────────────────────────────────

    /// <summary>
    /// One installer-local payload asset with profile-scoped integrity metadata.
    /// </summary>
    /// <param name="InstallProfile">Install profile the asset belongs to.</param>
    /// <param name="FileName">Physical file name under the installer payload directory.</param>
    /// <param name="ExpectedSizeBytes">Expected size in bytes.</param>
    /// <param name="ExpectedSha256">Expected SHA-256 hex digest.</param>
    /// <param name="RelativeSubdir">Optional relative subdirectory under the payload root.</param>
    public sealed record InstallerPayloadAsset(
        [property: JsonPropertyName("installProfile")] string InstallProfile,
        [property: JsonPropertyName("fileName")] string FileName,
        [property: JsonPropertyName("expectedSizeBytes")] long ExpectedSizeBytes,
        [property: JsonPropertyName("expectedSha256")] string ExpectedSha256,
        [property: JsonPropertyName("relativeSubdir")] string? RelativeSubdir = null);
}
