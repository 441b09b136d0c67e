/*
 * Render backend extended with a display name and a hardware-acceleration flag.
 */
using Foundation.Retro;

namespace reCart.Contracts;

public interface ICartRenderBackend : IRecompRenderBackend
{
    string DisplayName { get; }
    bool IsHardwareAccelerated { get; }
}
