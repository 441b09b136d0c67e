namespace Foundation.Retro;

/// <summary>
/// Data-driven BIOS requirement contract (used to validate external firmware files).
/// </summary>
public sealed class RetroBiosRequirement
{
    /// <summary>
    /// File name expected in the BIOS directory.
    /// </summary>
    public string FileName { get; set; } = "";

    /// <summary>
    /// Human-readable description.
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Expected MD5 (hex) or empty.
    /// </summary>
    public string ExpectedMd5 { get; set; } = "";

    /// <summary>
    /// Expected SHA1 (hex) or empty.
    /// </summary>
    public string ExpectedSha1 { get; set; } = "";

    /// <summary>
    /// Optional expected size in bytes.
    /// </summary>
    public long? ExpectedSize { get; set; }

    /// <summary>
    /// True when the expected hashes come from a reference database.
    /// </summary>
    public bool IsVerifiedReferenceHash { get; set; }

    /// <summary>
    /// When true, the BIOS must exist.
    /// </summary>
    public bool Required { get; set; } = true;
}
