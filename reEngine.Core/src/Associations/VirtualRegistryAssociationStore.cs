/*
 * Keeps the .recomp and .decomp file associations as JSON in a single file under a data directory
 * instead of the host registry, implementing IFileAssociationStore. Each public method fixes the
 * extension, ProgId and command, then calls a private helper. The helper reads the whole file into
 * a case-insensitive dictionary keyed by extension, changes one entry and writes the whole
 * dictionary back. It writes through a temp file, first copying the old file to a .bak. Only the
 * file path is kept between calls, so every read reflects the file on disk at that moment.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using reEngine.Core.Bootstrap;

namespace reEngine.Core.Associations;

/// <summary>
/// Isolated file-backed virtual registry implementation that prevents host registry pollution.
/// </summary>
public sealed class VirtualRegistryAssociationStore : IFileAssociationStore
{
    /// <summary>
    /// These extension and ProgId values match those used by WindowsRegistryAssociationStore, so
    /// records from either store carry the same names.
    /// </summary>
    private const string RecompExtension = ".recomp";
    private const string RecompProgId = "reEngine.RecompModule";
    private const string DecompExtension = ".decomp";
    private const string DecompProgId = "reEngine.DecompModule";

    private readonly string _registryFilePath;

    /// <summary>
    /// Absolute path to the virtual registry file.
    /// </summary>
    public string RegistryFilePath => _registryFilePath;

    /// <summary>
    /// Shared by reads and writes; case-insensitive matching lets a record load whatever the casing
    /// of its JSON property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualRegistryAssociationStore"/> class.
    /// </summary>
    public VirtualRegistryAssociationStore(string dataDir, string? allowedRootDir = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);

        // With no allowedRootDir, dataDir serves as its own containment root, so both checks below
        // compare paths against dataDir.
        string effectiveRoot = string.IsNullOrWhiteSpace(allowedRootDir) ? dataDir : allowedRootDir;
        string normalizedData = Foundation.Core.AppEnvironment.AssertPathContained(dataDir, effectiveRoot);
        // The directory must exist before the first write moves a temp file into it.
        Directory.CreateDirectory(normalizedData);

        string path = Path.Combine(normalizedData, ReEnginePackagingConstants.VirtualRegistryFileName);
        // The final file path is checked against the same root as its directory.
        _registryFilePath = Foundation.Core.AppEnvironment.AssertPathContained(path, effectiveRoot);
    }

    /// <inheritdoc />
    public FileAssociationRecord RegisterRecompAssociation(string executablePath, string? iconPath = null)
    {
        // The executable path is made absolute and quoted so spaces survive; %1 is the shell
        // placeholder for the opened file.
        string command = $"\"{Path.GetFullPath(executablePath)}\" --open \"%1\"";
        return RegisterExtension(RecompExtension, RecompProgId, command, executablePath, iconPath);
    }

    /// <inheritdoc />
    public FileAssociationRecord? ReadRecompAssociation()
    {
        return ReadExtension(RecompExtension);
    }

    /// <inheritdoc />
    public bool UnregisterRecompAssociation()
    {
        return UnregisterExtension(RecompExtension);
    }

    /// <inheritdoc />
    public FileAssociationRecord RegisterDecompAssociation(string executablePath, string? iconPath = null)
    {
        string command = $"\"{Path.GetFullPath(executablePath)}\" decomp --module \"%1\"";
        return RegisterExtension(DecompExtension, DecompProgId, command, executablePath, iconPath);
    }

    /// <inheritdoc />
    public FileAssociationRecord? ReadDecompAssociation()
    {
        return ReadExtension(DecompExtension);
    }

    /// <inheritdoc />
    public bool UnregisterDecompAssociation()
    {
        return UnregisterExtension(DecompExtension);
    }

    private FileAssociationRecord RegisterExtension(
        string extension,
        string progId,
        string commandTemplate,
        string executablePath,
        string? iconPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        string normalizedExe = Path.GetFullPath(executablePath);
        // Without an icon, the executable's first icon is used in the "path,0" form, e.g.
        // C:\app\re.exe becomes C:\app\re.exe,0.
        string normalizedIcon = string.IsNullOrWhiteSpace(iconPath)
            ? $"{normalizedExe},0"
            : Path.GetFullPath(iconPath);

        // InstalledAt is UTC at millisecond precision with a literal Z, formatted with the
        // invariant culture so the text does not vary with locale.
        var record = new FileAssociationRecord(
            SchemaVersion: 1,
            Extension: extension,
            ProgId: progId,
            CommandTemplate: commandTemplate,
            IconPath: normalizedIcon,
            InstalledAt: DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));

        // Registering again replaces the earlier record for this extension; records for other
        // extensions are kept.
        var records = ReadAllRecords();
        records[extension] = record;
        WriteAtomically(records);
        return record;
    }

    private FileAssociationRecord? ReadExtension(string extension)
    {
        var records = ReadAllRecords();
        return records.TryGetValue(extension, out var record) ? record : null;
    }

    private bool UnregisterExtension(string extension)
    {
        // A missing file means nothing is registered; returning early avoids creating the file.
        if (!File.Exists(_registryFilePath)) return false;

        var records = ReadAllRecords();
        if (!records.Remove(extension)) return false;

        // Removing the last record deletes the file instead of writing an empty object;
        // ReadAllRecords treats a missing file as empty.
        if (records.Count == 0)
        {
            File.Delete(_registryFilePath);
        }
        else
        {
            WriteAtomically(records);
        }

        return true;
    }

    private Dictionary<string, FileAssociationRecord> ReadAllRecords()
    {
        // Case-insensitive keys make .RECOMP and .recomp the same entry.
        var records = new Dictionary<string, FileAssociationRecord>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(_registryFilePath)) return records;

        string content = File.ReadAllText(_registryFilePath, Encoding.UTF8);
        // Missing, blank or non-object content yields an empty set, while malformed JSON throws
        // from Parse.
        if (string.IsNullOrWhiteSpace(content)) return records;

        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return records;

        // A root with an "extension" property is read as one bare record, keyed by its own
        // Extension value; if that value is blank the record is dropped.
        if (doc.RootElement.TryGetProperty("extension", out _))
        {
            var single = JsonSerializer.Deserialize<FileAssociationRecord>(content, JsonOptions);
            if (single != null && !string.IsNullOrWhiteSpace(single.Extension))
            {
                records[single.Extension] = single;
            }
            return records;
        }

        // Otherwise the root is a map from extension to record, as WriteAtomically writes it,
        // keyed by the property name; null entries are skipped.
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            var rec = JsonSerializer.Deserialize<FileAssociationRecord>(prop.Value, JsonOptions);
            if (rec != null)
            {
                records[prop.Name] = rec;
            }
        }

        return records;
    }

    private void WriteAtomically(Dictionary<string, FileAssociationRecord> records)
    {
        // The GUID gives each write its own temp file, so separate writes do not collide on one
        // name.
        string tempPath = $"{_registryFilePath}.{Guid.NewGuid():N}.tmp";
        string backupPath = _registryFilePath + ".bak";
        string json = JsonSerializer.Serialize(records, JsonOptions);

        try
        {
            // UTF-8 without a byte order mark.
            File.WriteAllText(tempPath, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (File.Exists(_registryFilePath))
            {
                // The current file is copied to .bak, overwriting any older backup, before it is
                // replaced.
                File.Copy(_registryFilePath, backupPath, true);
            }
            // The target is replaced only after the full content has been written to the temp
            // file.
            File.Move(tempPath, _registryFilePath, true);
        }
        finally
        {
            // After a successful move the temp file is gone; this removes it only when writing or
            // moving failed, and ignores its own failure so the original exception propagates.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { /* best effort */ }
            }
        }
    }
}
