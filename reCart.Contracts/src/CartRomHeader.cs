namespace reCart.Contracts;

/// <summary>
/// Hardware video standards used to select cart timing instead of
/// hard-coding 60Hz assumptions.
/// Numeric values are fixed so persisted settings keep meaning; Auto is never produced by the
/// parser.
/// </summary>
public enum CartVideoRegionStandard
{
    /// <summary>Detect from ROM timing signatures.</summary>
    Auto = 0,
    /// <summary>Force NTSC (60.0988 Hz).</summary>
    Ntsc = 1,
    /// <summary>Force PAL (50.0070 Hz).</summary>
    Pal = 2,
    /// <summary>Force Dendy timing.</summary>
    Dendy = 3
}

/// <summary>
/// Sizes are in bytes already decoded from bank counts or shift codes, not raw header fields.
/// </summary>
public sealed record CartRomHeader(
    ushort MapperId,
    byte SubmapperId,
    int PrgRomSizeBytes,
    int ChrRomSizeBytes,
    int PrgRamSizeBytes,
    int ChrRamSizeBytes,
    bool HasTrainer,
    bool HasBatteryBackedRam,
    bool IsNes20,
    CartMirroringMode Mirroring,
    CartVideoRegionStandard VideoRegionStandard
);
