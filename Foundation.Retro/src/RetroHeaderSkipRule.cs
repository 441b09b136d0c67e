namespace Foundation.Retro;

/// <summary>
/// Rule describing a fixed-length header to strip from a ROM file before hashing.
/// </summary>
public sealed class RetroHeaderSkipRule
{
    /// <summary>
    /// Identifier of the rule.
    /// </summary>
    public string RuleId { get; set; } = "";

    /// <summary>
    /// Human-readable name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Number of header bytes to skip at the start of the file before hashing the rest.
    /// </summary>
    public int HeaderByteLength { get; set; }

    /// <summary>
    /// File extensions where this rule applies.
    /// </summary>
    public List<string> ApplicableExtensions { get; set; } = [];

    /// <summary>
    /// Byte offset to read the magic value from when <see cref="MagicHex"/> is set.
    /// </summary>
    public int MagicByteOffset { get; set; }

    /// <summary>
    /// Optional magic value (hex) expected at <see cref="MagicByteOffset"/>.
    /// </summary>
    public string? MagicHex { get; set; }

    /// <summary>
    /// Optional file-size modulo.
    /// </summary>
    public int? SizeModulo { get; set; }

    /// <summary>
    /// Expected remainder when using <see cref="SizeModulo"/>.
    /// </summary>
    public int? ExpectedRemainder { get; set; }
}
