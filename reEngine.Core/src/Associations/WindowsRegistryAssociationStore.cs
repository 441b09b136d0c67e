/*
 * Registers, reads and removes the .recomp and .decomp file associations under the current user's
 * Software\Classes registry key, implementing IFileAssociationStore. Each public method fixes the
 * extension, ProgId, MIME content type, description and shell command, then delegates to a static
 * helper. That helper writes or reads the registry keys directly, so instances hold no state. The
 * constructor refuses to create an instance when host mutation is suppressed, so under isolation
 * no instance exists to touch the registry. Reads rebuild a FileAssociationRecord from the
 * registry values rather than from a saved record.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace reEngine.Core.Associations;

/// <summary>
/// Windows implementation using the current user's Software\Classes registry.
/// No administrative privilege is required.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryAssociationStore : IFileAssociationStore
{
    private const string RecompExtension = ".recomp";
    private const string RecompProgId = "reEngine.RecompModule";
    private const string DecompExtension = ".decomp";
    private const string DecompProgId = "reEngine.DecompModule";
    /// <summary>
    /// Opened by UnregisterExtension as the parent of both keys it deletes.
    /// </summary>
    private const string ClassesRoot = @"Software\Classes";

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsRegistryAssociationStore"/> class.
    /// </summary>
    /// <param name="suppressHostMutations">If true, prevents host registry mutation and throws if instantiated.</param>
    /// <exception cref="InvalidOperationException">Thrown if host registry mutation is suppressed via parameter or environment variable.</exception>
    public WindowsRegistryAssociationStore(bool suppressHostMutations = false)
    {
        // The parameter, or APP_ISOLATED_TEST set to 1 or true in any casing, makes construction
        // throw; any other value, or an unset variable, allows it.
        string? isolatedFlag = Environment.GetEnvironmentVariable("APP_ISOLATED_TEST");
        if (suppressHostMutations || string.Equals(isolatedFlag, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(isolatedFlag, "true", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Fail-Closed Isolation Violation: WindowsRegistryAssociationStore cannot be instantiated when host mutations are suppressed (APP_ISOLATED_TEST=1).");
        }
    }

    /// <inheritdoc />
    public FileAssociationRecord RegisterRecompAssociation(string executablePath, string? iconPath = null)
    {
        // The MIME type becomes the extension key's Content Type value, and the description
        // becomes the ProgId key's default value.
        return RegisterExtension(
            RecompExtension,
            RecompProgId,
            "application/vnd.reengine.recomp+json",
            "reEngine Recompiled Module",
            $"\"{Path.GetFullPath(executablePath)}\" --open \"%1\"",
            executablePath,
            iconPath);
    }

    /// <inheritdoc />
    public FileAssociationRecord? ReadRecompAssociation()
    {
        return ReadExtension(RecompExtension);
    }

    /// <inheritdoc />
    public bool UnregisterRecompAssociation()
    {
        return UnregisterExtension(RecompExtension, RecompProgId);
    }

    /// <inheritdoc />
    public FileAssociationRecord RegisterDecompAssociation(string executablePath, string? iconPath = null)
    {
        return RegisterExtension(
            DecompExtension,
            DecompProgId,
            "application/vnd.reengine.decomp+json",
            "reEngine Decompilation Module",
            $"\"{Path.GetFullPath(executablePath)}\" decomp --module \"%1\"",
            executablePath,
            iconPath);
    }

    /// <inheritdoc />
    public FileAssociationRecord? ReadDecompAssociation()
    {
        return ReadExtension(DecompExtension);
    }

    /// <inheritdoc />
    public bool UnregisterDecompAssociation()
    {
        return UnregisterExtension(DecompExtension, DecompProgId);
    }

    private static FileAssociationRecord RegisterExtension(
        string extension,
        string progId,
        string contentType,
        string description,
        string command,
        string executablePath,
        string? iconPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        // Checked despite the Windows-only attribute, because that attribute only raises analyzer
        // warnings and does not stop calls on other platforms.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("HKCU file association registration requires Windows.");
        }

        string normalizedExe = Path.GetFullPath(executablePath);
        // Without an icon, index 0 of the executable is used, written as "path,0".
        string normalizedIcon = string.IsNullOrWhiteSpace(iconPath)
            ? $"{normalizedExe},0"
            : Path.GetFullPath(iconPath);

        // The extension key's default value names the ProgId, which the Windows shell follows to
        // find the icon and open command.
        using (var extKey = Registry.CurrentUser.CreateSubKey(@$"Software\Classes\{extension}", true))
        {
            extKey!.SetValue(null, progId);
            extKey.SetValue("Content Type", contentType);
        }

        using (var progKey = Registry.CurrentUser.CreateSubKey(@$"Software\Classes\{progId}", true))
        {
            progKey!.SetValue(null, description);
            // DefaultIcon and shell\open\command are subkeys of the ProgId key; their default
            // values hold the icon and the command line.
            using (var iconKey = progKey.CreateSubKey("DefaultIcon", true))
            {
                iconKey!.SetValue(null, normalizedIcon);
            }

            using (var commandKey = progKey.CreateSubKey(@"shell\open\command", true))
            {
                commandKey!.SetValue(null, command);
            }
        }

        // The returned record mirrors the values just written and is not stored, so its
        // InstalledAt cannot be read back later.
        return new FileAssociationRecord(
            SchemaVersion: 1,
            Extension: extension,
            ProgId: progId,
            CommandTemplate: command,
            IconPath: normalizedIcon,
            InstalledAt: DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static FileAssociationRecord? ReadExtension(string extension)
    {
        // Off Windows nothing can be registered, so reads return null instead of throwing.
        if (!OperatingSystem.IsWindows()) return null;

        using var extKey = Registry.CurrentUser.OpenSubKey(@$"Software\Classes\{extension}", false);
        string? progId = (extKey?.GetValue(null) as string);
        // A missing extension key or a blank default value means no association.
        if (string.IsNullOrWhiteSpace(progId))
        {
            return null;
        }

        using var commandKey = Registry.CurrentUser.OpenSubKey(@$"Software\Classes\{progId}\shell\open\command", false);
        string? command = (commandKey?.GetValue(null) as string);
        // An extension whose ProgId has no open command also counts as unregistered.
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        using var iconKey = Registry.CurrentUser.OpenSubKey(@$"Software\Classes\{progId}\DefaultIcon", false);
        // A missing DefaultIcon gives an empty IconPath rather than null.
        string iconPath = (iconKey?.GetValue(null) as string) ?? string.Empty;

        // The registry holds no install time, so InstalledAt here is the time of this read;
        // SchemaVersion is fixed at 1.
        return new FileAssociationRecord(
            SchemaVersion: 1,
            Extension: extension,
            ProgId: progId,
            CommandTemplate: command,
            IconPath: iconPath,
            InstalledAt: DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static bool UnregisterExtension(string extension, string progId)
    {
        // Returns false off Windows, or when Software\Classes itself cannot be opened for writing.
        if (!OperatingSystem.IsWindows()) return false;

        bool deleted = false;

        using var rootKey = Registry.CurrentUser.OpenSubKey(ClassesRoot, true);
        if (rootKey == null) return false;

        // Opening the subkey only tests whether it exists; the handle is closed before the whole
        // tree is deleted.
        if (rootKey.OpenSubKey(extension) is { } extensionKey)
        {
            extensionKey.Dispose();
            rootKey.DeleteSubKeyTree(extension, throwOnMissingSubKey: false);
            deleted = true;
        }

        // The ProgId is handled separately from the extension, so a leftover ProgId key is still
        // removed and still makes the result true.
        if (rootKey.OpenSubKey(progId) is { } progIdKey)
        {
            progIdKey.Dispose();
            rootKey.DeleteSubKeyTree(progId, throwOnMissingSubKey: false);
            deleted = true;
        }

        // True when at least one of the two keys existed and was deleted.
        return deleted;
    }
}
