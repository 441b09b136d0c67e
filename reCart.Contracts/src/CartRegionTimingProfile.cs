/*
 * Immutable timing record per video standard: frame scanlines, the scanline where vblank starts,
 * dots per line, CPU clock, frame rate and pixel aspect. NTSC, PAL and Dendy presets are shared
 * static instances, and ForRegion maps a CartVideoRegionStandard onto one of them.
 */
namespace reCart.Contracts;

public sealed record CartRegionTimingProfile(
    string Name,
    CartVideoRegionStandard Region,
    int ScanlinesPerFrame,
    int VBlankStartScanline,
    int DotsPerScanline,
    double CpuClockHz,
    double FrameRateHz,
    double DefaultPixelAspectRatio
)
{
    public static CartRegionTimingProfile Ntsc { get; } = new(
        Name: "NTSC",
        Region: CartVideoRegionStandard.Ntsc,
        ScanlinesPerFrame: 262,
        VBlankStartScanline: 241,
        DotsPerScanline: 341,
        CpuClockHz: 1_789_772.727,
        FrameRateHz: 60.0988,
        DefaultPixelAspectRatio: 8.0 / 7.0);

    public static CartRegionTimingProfile Pal { get; } = new(
        Name: "PAL",
        Region: CartVideoRegionStandard.Pal,
        ScanlinesPerFrame: 312,
        VBlankStartScanline: 241,
        DotsPerScanline: 341,
        CpuClockHz: 1_662_607.0,
        FrameRateHz: 50.007,
        DefaultPixelAspectRatio: 1.3862);

    /// <summary>
    /// Dendy shares PAL's 312-line, 50.007 Hz frame but starts vblank at scanline 291 and keeps
    /// NTSC's 8:7 aspect.
    /// </summary>
    public static CartRegionTimingProfile Dendy { get; } = new(
        Name: "Dendy",
        Region: CartVideoRegionStandard.Dendy,
        ScanlinesPerFrame: 312,
        VBlankStartScanline: 291,
        DotsPerScanline: 341,
        CpuClockHz: 1_773_447.0,
        FrameRateHz: 50.007,
        DefaultPixelAspectRatio: 8.0 / 7.0);

    /// <summary>
    /// Auto and any undefined value fall through to NTSC.
    /// </summary>
    public static CartRegionTimingProfile ForRegion(CartVideoRegionStandard region) => region switch
    {
        CartVideoRegionStandard.Pal => Pal,
        CartVideoRegionStandard.Dendy => Dendy,
        _ => Ntsc
    };
}
