using System.Text.Json;
using System.Text.Json.Serialization;

namespace Foundation.Core;

/// <summary>
/// Outcome of <see cref="GranularSettingsManager.LoadOrSelfHeal{T}"/>.
/// </summary>
public sealed record SettingsLoadOutcome<T>(T Value);

/// <summary>
/// Settings files under <c>&lt;data&gt;/config</c>: load or self-heal from <c>.bak</c> and history,
/// atomic save keeping a <c>.bak</c>, and per-file history snapshots in <c>&lt;data&gt;/config_history</c>.
/// </summary>
public sealed class GranularSettingsManager
{
    private static readonly JsonSerializerOptions DefaultOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly string _dataDirectory;
    private readonly int _maxHistoryFilesPerProfile;

    public GranularSettingsManager(string dataDirectory, int maxHistoryFilesPerProfile = 20)
    {
        _dataDirectory = Path.GetFullPath(dataDirectory);
        _maxHistoryFilesPerProfile = Math.Max(1, maxHistoryFilesPerProfile);
        ConfigHistoryDirectory = Path.Combine(_dataDirectory, "config_history");
    }

    public string? ConfigHistoryDirectory { get; }

    public string ResolveSettingsPath() => Path.Combine(_dataDirectory, "config", "settings.json");

    /// <summary>
    /// Loads <paramref name="path"/>; when it is corrupt, the <c>.bak</c> and then the newest history
    /// snapshot are tried and the first readable one is written back. Missing or unrecoverable gives the default.
    /// </summary>
    public SettingsLoadOutcome<T> LoadOrSelfHeal<T>(string path, Func<T> createDefault)
    {
        var exists = File.Exists(path);
        if (exists && TryRead<T>(path, out var value))
            return new SettingsLoadOutcome<T>(value);

        if (exists)
        {
            foreach (var candidate in new[] { path + ".bak" }.Concat(GetHistorySnapshots(Path.GetFileName(path))))
            {
                if (File.Exists(candidate) && TryRead<T>(candidate, out var healed))
                {
                    SaveAtomically(path, healed);
                    return new SettingsLoadOutcome<T>(healed);
                }
            }
        }

        return new SettingsLoadOutcome<T>(createDefault());
    }

    /// <summary>
    /// Writes to a temp file beside <paramref name="path"/>, then replaces it, keeping the previous
    /// content as <c>.bak</c>; optionally copies the new content into the history folder.
    /// </summary>
    public void SaveAtomically<T>(string path, T value, JsonSerializerOptions? options = null, bool createHistorySnapshot = false)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, options ?? DefaultOptions));
        if (File.Exists(full))
            File.Replace(temp, full, full + ".bak");
        else
            File.Move(temp, full);

        if (createHistorySnapshot)
            WriteHistorySnapshot(full);
    }

    /// <summary>Full paths of the history snapshots of <paramref name="fileName"/>, newest first.</summary>
    public IReadOnlyList<string> GetHistorySnapshots(string fileName)
    {
        if (!Directory.Exists(ConfigHistoryDirectory))
            return [];
        return Directory.GetFiles(ConfigHistoryDirectory, Path.GetFileNameWithoutExtension(fileName) + "_*" + Path.GetExtension(fileName))
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .ToList();
    }

    private void WriteHistorySnapshot(string savedPath)
    {
        Directory.CreateDirectory(ConfigHistoryDirectory!);
        var name = Path.GetFileName(savedPath);
        var snapshot = Path.Combine(ConfigHistoryDirectory!,
            $"{Path.GetFileNameWithoutExtension(name)}_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N").Substring(0, 6)}{Path.GetExtension(name)}");
        File.Copy(savedPath, snapshot, overwrite: true);
        foreach (var old in GetHistorySnapshots(name).Skip(_maxHistoryFilesPerProfile))
            File.Delete(old);
    }

    private static bool TryRead<T>(string path, out T value)
    {
        value = default!;
        try
        {
            var parsed = JsonSerializer.Deserialize<T>(File.ReadAllText(path), DefaultOptions);
            if (parsed is null)
                return false;
            value = parsed;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
