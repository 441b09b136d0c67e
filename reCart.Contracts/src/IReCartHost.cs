/*
 * Host surface passed to modules: bus, CPU, PPU, APU, cart manifest, timing profile, and
 * preload-ROM and save directories.
 */
using Foundation.Retro;

namespace reCart.Contracts;

public interface IReCartHost : IRecompHost
{
    ICartMemoryBus Bus { get; }
    ICartCpuContext Cpu { get; }
    ICartPpuController Ppu { get; }
    ICartApuSink Apu { get; }

    ICartModuleManifest Manifest { get; }
    CartRegionTimingProfile TimingProfile { get; }

    string PreloadRomDirectory { get; }
    string SaveDirectory { get; }
}
