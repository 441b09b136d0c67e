/*
 * Whole-machine runtime exposing bus, CPU, PPU, APU and mapper plus timing, diagnostics and
 * execution tier, and inheriting quick-save and disposal. A recompiled module is mounted with its
 * manifest and directories, controller masks are set per port, and StepFrame advances one frame.
 */
using System;
using reCart.Contracts;
using Foundation.Retro;

namespace reCart.Contracts;

public interface ICartMachineRuntime : IDisposable, ICartQuickSaveProvider
{
    ICartMemoryBus Bus { get; }
    ICartCpuContext Cpu { get; }
    ICartPpuController Ppu { get; }
    ICartApuSink Apu { get; }
    ICartMapper Mapper { get; }

    CartRegionTimingProfile TimingProfile { get; }
    CartExecutionDiagnostics Diagnostics { get; }
    CartExecutionTierMode ExecutionTier { get; }

    void SetControllerButtons(int portIndex, uint nesButtonsMask);

    void MountStaticModule(
        ICartRecompGameModule module,
        ICartModuleManifest manifest,
        string preloadRomDir,
        string saveDir);

    // Runs one video frame's worth of work.
    void StepFrame(bool fastForward = false);
}
