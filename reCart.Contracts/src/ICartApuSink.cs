using System;

namespace reCart.Contracts;

public interface ICartApuSink
{
    int SampleRateHz { get; }
    /// <summary>
    /// Pending IRQ state is polled by the caller rather than pushed to the CPU.
    /// </summary>
    bool IsIrqPending { get; }
    /// <summary>
    /// Counts samples lost when output was not read fast enough.
    /// </summary>
    long DroppedSampleCount { get; }

    byte ReadStatus();
    void WriteRegister(ushort address, byte value);

    // Advances exactly one CPU cycle.
    void ClockCycle();

    // Number of CPU stall cycles accumulated by the DMC reader since the
    // last time this was called.
    int TakePendingDmcStallCycles();

    // Interleaved stereo int16 PCM.
    int ReadSamples(Span<short> interleavedStereoPcm);

    byte[] CaptureState();
    void RestoreState(ReadOnlySpan<byte> state);
}
