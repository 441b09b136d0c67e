/*
 * Writes Windows .lnk shortcut files by hand-building the Shell Link binary format, and manages
 * the per-user uninstall entry in the registry. WriteShortcut makes the paths absolute and fills
 * in defaults. BuildShortcutBytes then emits the 76-byte header, the UTF-16 StringData and an
 * EnvironmentVariableDataBlock holding the target path, and WriteShortcut writes those bytes to a
 * temp file that is moved over the destination. IsValidShellLinkHeader checks the size and CLSID
 * at the start of existing bytes. The registry methods work through IPlatformRegistry and return
 * early when writes are suppressed or the registry is the no-op implementation.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Foundation.Core;
using Microsoft.Win32;

namespace Foundation.Installer
{
    public static class WindowsShortcutWriter
    {
        /// <summary>
        /// LinkFlags bits. HasName, HasWorkingDir, HasArguments and HasIconLocation each announce
        /// one StringData entry, and BuildShortcutBytes writes them in that order.
        /// </summary>
        private const uint HasName = 0x00000004;
        private const uint HasWorkingDir = 0x00000010;
        private const uint HasArguments = 0x00000020;
        private const uint HasIconLocation = 0x00000040;
        private const uint IsUnicode = 0x00000080;
        /// <summary>
        /// No target ID list or LinkInfo structure is written; with HasExpString, the target path
        /// comes from the environment-variable block instead.
        /// </summary>
        private const uint ForceNoLinkInfo = 0x00000100;
        private const uint HasExpString = 0x00000200;
        private const uint FileAttributeArchive = 0x0020;
        private const uint SwShowNormal = 1;
        /// <summary>
        /// The block size adds up as 4 size + 4 signature + 260 ANSI bytes + 520 Unicode bytes =
        /// 788.
        /// </summary>
        private const uint EnvVarBlockSize = 0x314;       // 788 — [MS-SHLLINK] 2.5.4 mandatory size
        private const uint EnvVarBlockSignature = 0xA0000001;

        public static void WriteShortcut(
            string outputLnkPath,
            string targetExecutablePath,
            string arguments = "",
            string? workingDirectory = null,
            string? description = null,
            string? iconFilePath = null,
            int iconIndex = 0)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(outputLnkPath);
            ArgumentException.ThrowIfNullOrWhiteSpace(targetExecutablePath);

            // For example, C:\App\app.exe with no working directory gives C:\App. The base
            // directory is used only when the target has no parent, as with a root path.
            string normalizedTarget = Path.GetFullPath(targetExecutablePath);
            string normalizedWorkingDir = string.IsNullOrWhiteSpace(workingDirectory)
                ? Path.GetDirectoryName(normalizedTarget) ?? AppContext.BaseDirectory
                : Path.GetFullPath(workingDirectory);

            // The default description is built from the file name, e.g. "Launch app" for app.exe.
            byte[] data = BuildShortcutBytes(
                normalizedTarget,
                arguments ?? string.Empty,
                normalizedWorkingDir,
                description ?? $"Launch {Path.GetFileNameWithoutExtension(normalizedTarget)}",
                iconFilePath,
                iconIndex);

            // Write to a unique temp file and rename into place — avoids a zero-byte window
            // if the process is killed between truncation and write, and avoids a fixed-name
            // temp collision between concurrent installs.
            string? dir = Path.GetDirectoryName(Path.GetFullPath(outputLnkPath));
            if (!string.IsNullOrEmpty(dir))
            {
                // Creates any missing parent folders so the temp write cannot fail on a new Start
                // Menu or desktop subfolder.
                Directory.CreateDirectory(dir);
            }

            // The temp file sits beside the destination, for example Tool.lnk.<32 hex digits>.tmp,
            // so the move stays within one folder.
            string tempPath = $"{outputLnkPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(tempPath, data);
                File.Move(tempPath, outputLnkPath, overwrite: true);
            }
            finally
            {
                // The temp file is still present only if the write or the move failed. Its
                // deletion is best-effort so it cannot hide the original exception.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Builds the complete .lnk bytes without touching disk. No path handling happens here, so
        /// callers other than WriteShortcut must pass absolute paths themselves.
        /// </summary>
        public static byte[] BuildShortcutBytes(
            string targetExecutablePath,
            string arguments,
            string workingDirectory,
            string description,
            string? iconFilePath = null,
            int iconIndex = 0)
        {
            using var ms = new MemoryStream(1024);
            using var bw = new BinaryWriter(ms, Encoding.Unicode, leaveOpen: true);

            // LinkFlags: StringData strings + EnvironmentVariableDataBlock, no LinkInfo
            uint linkFlags = IsUnicode | HasName | HasWorkingDir | HasArguments | ForceNoLinkInfo | HasExpString;
            // The icon string and its flag are added only when a path is given. iconIndex goes
            // into the header in every case.
            bool hasIcon = !string.IsNullOrWhiteSpace(iconFilePath);
            if (hasIcon)
            {
                linkFlags |= HasIconLocation;
            }

            // One UTC FILETIME value serves as the creation, access and write time.
            long now = DateTime.UtcNow.ToFileTimeUtc();

            // 0x00–0x04 HeaderSize = 0x0000004C
            bw.Write(0x0000004Cu);

            // 0x04–0x14 LinkCLSID
            bw.Write(ShellLinkClsid.ToByteArray());

            // 0x14–0x18 LinkFlags
            bw.Write(linkFlags);

            // 0x18–0x1C FileAttributes
            bw.Write(FileAttributeArchive);

            // 0x1C–0x34 Timestamps
            bw.Write(now); // Creation
            bw.Write(now); // Access
            bw.Write(now); // Write

            // 0x34–0x38 FileSize
            bw.Write(0u);

            // 0x38–0x3C IconIndex
            bw.Write(iconIndex);

            // 0x3C–0x40 ShowCommand
            bw.Write(SwShowNormal);

            // 0x40–0x42 Hotkey
            bw.Write((ushort)0);

            // 0x42–0x4C Reserved
            bw.Write((ushort)0);
            bw.Write(0u);
            bw.Write(0u);

            // ----- StringData: description, working dir, arguments and optional icon source.
            WriteUnicodeStringData(bw, description);
            WriteUnicodeStringData(bw, workingDirectory);
            WriteUnicodeStringData(bw, arguments);

            if (hasIcon)
            {
                WriteUnicodeStringData(bw, iconFilePath);
            }

            // ----- EnvironmentVariableDataBlock ([MS-SHLLINK] 2.5.4) -----
            bw.Write(EnvVarBlockSize);                                      // BlockSize (788)
            bw.Write(EnvVarBlockSignature);                                 // BlockSignature (0xA0000001)
            byte[] envPathAscii = new byte[260];                            // 260-byte zero-filled buffer for ANSI Path
            // ASCII encoding turns non-ASCII characters into '?'. At most 259 bytes are copied, so
            // the 260-byte field always ends with a zero byte.
            byte[] encodedPathAscii = Encoding.ASCII.GetBytes(targetExecutablePath);
            Array.Copy(encodedPathAscii, envPathAscii, Math.Min(encodedPathAscii.Length, envPathAscii.Length - 1));
            bw.Write(envPathAscii);

            byte[] envPathUnicode = new byte[520];                          // 260 WCHARs buffer (520 bytes, zero-filled)
            byte[] encodedPathUnicode = Encoding.Unicode.GetBytes(targetExecutablePath);
            // At most 518 bytes (259 UTF-16 units) are copied, leaving a zero terminator. For
            // example, a 300-character path is 600 bytes and is cut to 518.
            int bytesToCopy = Math.Min(encodedPathUnicode.Length, envPathUnicode.Length - 2);
            bytesToCopy = bytesToCopy - (bytesToCopy % 2);                  // align to UTF-16 boundary
            Array.Copy(encodedPathUnicode, envPathUnicode, bytesToCopy);
            bw.Write(envPathUnicode);

            // ----- Terminal block (REQUIRED): 4-byte zero terminates extra-data section -----
            bw.Write(0u);

            // Flushed before reading the stream. leaveOpen keeps ms usable after the writer is
            // disposed.
            bw.Flush();
            return ms.ToArray();
        }

        public static bool IsValidShellLinkHeader(ReadOnlySpan<byte> data)
        {
            // Anything shorter than the 0x4C-byte header cannot be a shell link.
            if (data.Length < 0x4C)
            {
                return false;
            }

            uint headerSize = BinaryPrimitives.ReadUInt32LittleEndian(data[..4]);
            if (headerSize != 0x0000004C)
            {
                return false;
            }

            // Guid's byte-array constructor reads the same layout that ToByteArray wrote, so
            // headers from BuildShortcutBytes pass. Flags and later data are not examined.
            var clsid = new Guid(data.Slice(4, 16).ToArray());
            return clsid == ShellLinkClsid;
        }

        /// <summary>
        /// Turns a display name into a shortcut file name. For example, "App: Pro  Edition."
        /// becomes "App - Pro Edition": the colon becomes " -", the double space collapses and the
        /// trailing dot is removed.
        /// </summary>
        public static string SanitizeShortcutFileName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return "Application";
            }

            // Strip NTFS reserved characters and collapse aggressive whitespace so shortcut filenames
            // remain user-friendly and navigable in start menu / desktop.
            string sanitized = displayName
                .Replace(":", " -", StringComparison.Ordinal);

            // Windows' reserved characters are listed explicitly, so they are replaced even on
            // platforms whose invalid-name list is shorter.
            var invalid = new HashSet<char>(Path.GetInvalidFileNameChars())
            {
                '<', '>', ':', '"', '/', '\\', '|', '?', '*'
            };

            var sb = new System.Text.StringBuilder(sanitized.Length);
            bool pendingSpace = false;
            foreach (char ch in sanitized)
            {
                char normalized = invalid.Contains(ch) ? '_' : ch;
                if (char.IsWhiteSpace(normalized))
                {
                    // Leading whitespace is dropped because nothing has been appended yet. Each
                    // later run of spaces or tabs becomes one space.
                    if (!pendingSpace && sb.Length > 0)
                    {
                        sb.Append(' ');
                        pendingSpace = true;
                    }
                    continue;
                }

                sb.Append(normalized);
                pendingSpace = false;
            }

            // Trailing dots and spaces are stripped. A name made only of such characters, such as
            // "...", falls back to "Application".
            string candidate = sb.ToString().Trim().TrimEnd('.', ' ');
            return !string.IsNullOrWhiteSpace(candidate) ? candidate : "Application";
        }

        /// <summary>
        /// Passes a null registry so the default factory registry is used.
        /// </summary>
        public static void RegisterCurrentUserUninstallEntry(InstallerThemeOptions theme, string installDir, string uninstallerExePath, bool suppressHostRegistryWrites = false)
            => RegisterCurrentUserUninstallEntry(theme, installDir, uninstallerExePath, suppressHostRegistryWrites, null);

        public static void RegisterCurrentUserUninstallEntry(InstallerThemeOptions theme, string installDir, string uninstallerExePath, bool suppressHostRegistryWrites, IPlatformRegistry? registry)
        {
            ArgumentNullException.ThrowIfNull(theme);
            // Suppression returns before any registry is created. A no-op registry, whether given
            // or produced by the factory, also ends the call without writing.
            if (suppressHostRegistryWrites)
            {
                return;
            }

            IPlatformRegistry reg = registry ?? PlatformRegistryFactory.CreateDefault(null, suppressHostRegistryWrites);
            if (reg is NoOpPlatformRegistry)
            {
                return;
            }

            // The key is named after DisplayName, so RemoveCurrentUserUninstallEntry must receive
            // the same name to find it.
            string keyPath = $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{theme.DisplayName}";
            // When ExecutableFileName is null, DisplayIcon points at <DisplayName>.exe inside
            // installDir.
            string iconFile = theme.ExecutableFileName ?? $"{theme.DisplayName}.exe";
            reg.SetValues(PlatformRegistryHive.CurrentUser, keyPath, new Dictionary<string, PlatformRegistryValue>
            {
                ["DisplayName"] = new(PlatformRegistryValueKind.String, theme.DisplayName),
                ["DisplayVersion"] = new(PlatformRegistryValueKind.String, theme.Version),
                ["Publisher"] = new(PlatformRegistryValueKind.String, "Personal Suite Ecosystem"),
                ["InstallLocation"] = new(PlatformRegistryValueKind.String, installDir),
                ["DisplayIcon"] = new(PlatformRegistryValueKind.String, Path.Combine(installDir, iconFile)),
                ["UninstallString"] = new(PlatformRegistryValueKind.String, $"\"{uninstallerExePath}\" --uninstall"),
                ["NoModify"] = new(PlatformRegistryValueKind.DWord, 1),
                ["NoRepair"] = new(PlatformRegistryValueKind.DWord, 0)
            });
        }

        public static void RemoveCurrentUserUninstallEntry(string displayName, bool suppressHostRegistryWrites = false)
            => RemoveCurrentUserUninstallEntry(displayName, suppressHostRegistryWrites, null);

        public static void RemoveCurrentUserUninstallEntry(string displayName, bool suppressHostRegistryWrites, IPlatformRegistry? registry)
        {
            if (suppressHostRegistryWrites)
            {
                return;
            }

            IPlatformRegistry reg = registry ?? PlatformRegistryFactory.CreateDefault(null, suppressHostRegistryWrites);
            if (reg is NoOpPlatformRegistry)
            {
                return;
            }

            string keyPath = $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{displayName}";
            try
            {
                // Any failure is swallowed, so uninstall carries on when the entry is already gone
                // or cannot be removed.
                reg.DeleteSubKeyTree(PlatformRegistryHive.CurrentUser, keyPath, false);
            }
            catch { }
        }

        /// <summary>
        /// Writes one StringData entry: a 16-bit character count followed by UTF-16LE characters
        /// with no terminator. Null becomes an empty entry with count 0.
        /// </summary>
        private static void WriteUnicodeStringData(BinaryWriter bw, string? value)
        {
            string payload = value ?? string.Empty;
            if (payload.Length > ushort.MaxValue)
            {
                // Truncate the UTF-16 field; callers are expected to validate input length upstream.
                payload = payload[..ushort.MaxValue];
            }

            bw.Write((ushort)payload.Length);
            bw.Write(Encoding.Unicode.GetBytes(payload));
        }

        /// <summary>
        /// The Shell Link CLSID, written into each header by BuildShortcutBytes and compared by
        /// IsValidShellLinkHeader.
        /// </summary>
        private static readonly Guid ShellLinkClsid = new("00021401-0000-0000-C000-000000000046");
    }

    /// <summary>
    /// Ways an install directory can relate to products already present in it.
    /// </summary>
    public enum InstallDirectoryOwnership
    {
        /// <summary>Empty or clean install directory.</summary>
        EmptyOrClean,

        /// <summary>Install directory owned by this product.</summary>
        OwnedBySelf,

        /// <summary>Install directory owned by another product.</summary>
        OwnedByForeignProduct,

        /// <summary>Install directory holds artifacts without a matching owner.</summary>
        UnownedArtifacts
    }

    /// <summary>
    /// Product/family delivery kinds accepted by the release manifest contract.
    /// </summary>
    public static class InstallerDeliveryKinds
    {
        public const string OnlineSetup = "onlineSetup";
        public const string OfflineSetup = "offlineSetup";
        public const string PortableZip = "portableZip";
    }

    /// <summary>
    /// Install profile kinds.
    /// </summary>
    public enum InstallerProfileKind
    {
        Lightweight,
        Full
    }
}
