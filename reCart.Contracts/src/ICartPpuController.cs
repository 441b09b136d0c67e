/*
 * PPU contract advanced by dot or by scanline, exposing position and frame count, an RGBA frame
 * buffer, pending NMI, OAM and register access, and state capture/restore.
 */
using System;

namespace reCart.Contracts;

public interface ICartPpuController
{
    int Scanline { get; }
    int Dot { get; }
    long FrameCount { get; }

    bool StepDot();

    void StepScanline();

    bool TakeNmiPending();

    ReadOnlySpan<byte> FrameBufferRgba { get; }

    void WriteOamByte(byte index, byte value);

    byte ReadRegister(ushort address);
    void WriteRegister(ushort address, byte value);

    byte[] CaptureState();
    void RestoreState(ReadOnlySpan<byte> state);
}
