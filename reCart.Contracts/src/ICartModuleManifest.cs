/*
 * Cart-specific module manifest adding engine identity and compatible tracks, preload ROM
 * directory, module type, serial, entry assembly, default framerate mode, video region and
 * mapper/submapper to IRecompModuleManifest.
 */
using System.Collections.Generic;
using Foundation.Retro;

namespace reCart.Contracts;

public interface ICartModuleManifest : IRecompModuleManifest
{
    string EngineId { get; }
    string EngineVersion { get; }
    string CompatibleEngineTrack { get; }
    IReadOnlyList<string> SupportedEngineTracks { get; }

    string PreloadRomDir { get; }

    string ModuleTypeName { get; }
    string SerialNumber { get; }
    string EntryAssembly { get; }

    RecompTimingMode DefaultFramerateMode { get; }

    CartVideoRegionStandard VideoRegionStandard { get; }
    ushort MapperId { get; }
    byte SubmapperId { get; }
}
