namespace Foundation.Retro;

/// <summary>
/// Provenance tag found in ROM file names, such as "(PR)".
/// </summary>
public sealed class RetroProvenanceTagRule
{
    /// <summary>Literal tag token including its brackets.</summary>
    public string TagToken { get; set; } = "";

    /// <summary>Short code.</summary>
    public string Code { get; set; } = "";

    /// <summary>Human-readable name.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Human-readable description.</summary>
    public string Description { get; set; } = "";

    /// <summary>Priority rank (lower ranks score higher).</summary>
    public int PriorityRank { get; set; }

    /// <summary>True when the tag implies the user owns the original.</summary>
    public bool ImpliesPersonalOwnership { get; set; }

    /// <summary>True when the tag is removed before DAT matching.</summary>
    public bool StripForDatMatching { get; set; }

    /// <summary>True when the tag marks a role rather than a provenance tier.</summary>
    public bool IsRoleMarker { get; set; }
}
