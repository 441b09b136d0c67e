/*
 * Recompiled game module: BindHost supplies the host plus bus, CPU, PPU and APU; the other members
 * run the reset vector, dispatch by PRG bank and address, and handle NMI and IRQ.
 */
using Foundation.Retro;

namespace reCart.Contracts;

public interface ICartRecompGameModule : IRecompGameModule
{
    string ModuleId { get; }
    ushort MapperId { get; }
    byte SubmapperId { get; }

    bool SupportsLockstepOracle { get; }

    void BindHost(
        IReCartHost host,
        ICartMemoryBus bus,
        ICartCpuContext cpu,
        ICartPpuController ppu,
        ICartApuSink apu);

    void ExecuteResetVector();

    bool TryDispatch(uint prgBank, ushort address);

    void HandleNmi();
    void HandleIrq();
}
