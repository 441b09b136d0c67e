/*
 * Register file (A, X, Y, SP, PC, P) with a settable cycle counter, reset, NMI and IRQ requests,
 * OAM DMA, DMC stall cycles and state capture/restore.
 */
using System;

namespace reCart.Contracts;

public interface ICartCpuContext
{
    byte A { get; set; }
    byte X { get; set; }
    byte Y { get; set; }
    byte SP { get; set; }
    ushort PC { get; set; }
    byte P { get; set; }

    ulong CycleCount { get; set; }

    void Reset();
    void RequestNmi();
    void RequestIrq();

    void TriggerOamDma(byte page);

    void ApplyDmcStallCycles(int stallCycles);

    byte[] CaptureState();
    void RestoreState(ReadOnlySpan<byte> state);
}
