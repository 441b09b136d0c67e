namespace Foundation.Retro;

/// <summary>
/// One platform of the console system catalog.
/// </summary>
public sealed class RetroPlatformCatalogEntry
{
    /// <summary>Stable platform identifier.</summary>
    public string PlatformId { get; set; } = "";

    /// <summary>Short display name.</summary>
    public string ShortName { get; set; } = "";

    /// <summary>Full display name.</summary>
    public string FullName { get; set; } = "";

    /// <summary>Folder name on the emulation drive.</summary>
    public string EmuDriveFolderName { get; set; } = "";

    /// <summary>Hardware manufacturer.</summary>
    public string Manufacturer { get; set; } = "";

    /// <summary>Platform category.</summary>
    public string Category { get; set; } = "";

    /// <summary>File extensions of the platform's media.</summary>
    public List<string> Extensions { get; set; } = [];

    /// <summary>Other names that resolve to this platform.</summary>
    public List<string> Aliases { get; set; } = [];

    /// <summary>Header-skip rule id, if any.</summary>
    public string? HeaderRuleId { get; set; }

    /// <summary>Preferred archive format.</summary>
    public string PreferredArchiveFormat { get; set; } = "";

    /// <summary>Preferred format on the emulation drive.</summary>
    public string PreferredEmuDriveFormat { get; set; } = "";

    /// <summary>True when multi-disc sets use an M3U playlist.</summary>
    public bool SupportsMultiDiscM3u { get; set; }

    /// <summary>Preferred emulator core.</summary>
    public string PreferredCore { get; set; } = "";

    /// <summary>BIOS files the platform needs.</summary>
    public List<RetroBiosRequirement> RequiredBiosFiles { get; set; } = [];
}
