/*
 * Cartridge mapper contract: CPU- and PPU-side reads and writes, current mirroring and active
 * banks, a pending-IRQ flag, PPU A12 edge notices with scanline and dot, reset, and state
 * capture/restore.
 */
using System;

namespace reCart.Contracts;

public interface ICartMapper
{
    ushort MapperId { get; }
    byte SubmapperId { get; }
    string Name { get; }

    CartMirroringMode Mirroring { get; }
    uint ActivePrgBank { get; }
    uint ActiveChrBank { get; }

    bool IsIrqPending { get; }

    byte CpuRead(ushort address);
    void CpuWrite(ushort address, byte value);
    byte PpuRead(ushort address);
    void PpuWrite(ushort address, byte value);

    void OnPpuA12Edge(bool a12High, int scanline, int dot);

    void Reset();

    byte[] CaptureState();
    void RestoreState(ReadOnlySpan<byte> state);
}
