namespace Foundation.Retro;

/// <summary>
/// High-fidelity, structured RomM-grade metadata representation parsed from standard No-Intro/Redump/TOSEC file names.
/// </summary>
public sealed class ParsedRomFilenameMetadata
{
    /// <summary>Original raw base name without extension (e.g. "Splatoon 2 (USA) (En,Ja,Fr)").</summary>
    public string RawBaseName { get; set; } = "";

    /// <summary>Cleaned, human-readable game name without region, version, provenance, or disc tags.</summary>
    public string CleanTitle { get; set; } = "";

    /// <summary>Pristine title string prepared explicitly for DAT no-intro/redump name correlation.</summary>
    public string DatCorrelationName { get; set; } = "";

    /// <summary>Normalized region string (e.g. "USA", "Japan", "Europe", "World", "Unknown").</summary>
    public string Region { get; set; } = "Unknown";

    /// <summary>Parsed language sequence (e.g. "En", "Ja,Fr", or empty string if absent).</summary>
    public string Languages { get; set; } = "";

    /// <summary>Parsed revision/version tag (e.g. "Rev 1", "v1.1", or empty string if absent).</summary>
    public string Revision { get; set; } = "";

    /// <summary>Parsed title/product serial ID (e.g. "BLUS-30066", or empty string if absent).</summary>
    public string Serial { get; set; } = "";

    /// <summary>Parsed disc or media volume number (defaults to 1 if omitted or not found).</summary>
    public int DiscNumber { get; set; } = 1;

    /// <summary>True if an explicit (Disc N) or (CDN) or (Disk N) marker is present in filename.</summary>
    public bool HasDiscMarker { get; set; }

    /// <summary>Explicit provenance tag found in file name (e.g. "PR", "Lic", "PRt"), or null if absent.</summary>
    public string ExplicitProvenanceCode { get; set; }

    /// <summary>True if the file is explicitly tagged or identified as a community ROM hack / fan translation (e.g. "RH").</summary>
    public bool IsRomHackTagged { get; set; }

    /// <summary>True if the file is explicitly tagged as a Homebrew title (e.g. "HB").</summary>
    public bool IsHomebrewTagged { get; set; }

    /// <summary>True if the file name contains unbalanced or formatted syntax errors that need healing.</summary>
    public bool HasMalformedTags { get; set; }

    /// <summary>Structurally healed filename string, or null if no transformation was applied.</summary>
    public string SuggestedFixedFileName { get; set; }

    /// <summary>Detailed human-readable syntax linting report, or null if no errors were found.</summary>
    public string LintReason { get; set; }
}
