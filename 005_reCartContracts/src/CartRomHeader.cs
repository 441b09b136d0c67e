namespace reCart.Contracts;

/// <summary>
/// Numeric values are fixed so persisted settings keep meaning; Auto is never produced by the
/// parser.
/// </summary>
public enum CartVideoRegionStandard
{
    Auto = 0,
    Ntsc = 1,
    Pal = 2,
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
