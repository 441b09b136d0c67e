namespace reCart.Contracts;

/// <summary>
/// Stable backend ids for reCart NTSC PPU presentation. CLI aliases map here;
/// manifests should store the canonical id. OpenGL is the default; software
/// rendering is retained only as an explicit regression path.
/// </summary>
public static class CartRenderBackendIds
{
    public const string OpenGl = "opengl";
    public const string Vulkan = "vulkan";
    public const string DirectX = "directx";
    public const string ParallelCpu = "parallelCpu";
    public const string Software = "software";

    /// <summary>
    /// Empty or whitespace input returns OpenGl. Input that matches no alias comes back trimmed and
    /// lowercased, not rejected.
    /// </summary>
    public static string NormalizeCli(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return OpenGl;
        }

        // The value is lowercased before matching, so "parallelCpu" can only match through the
        // lowercase "parallelcpu" alias. Mixed-case constants such as ParallelCpu never match
        // directly.
        return raw.Trim().ToLowerInvariant() switch
        {
            "gl" or "gl33" or OpenGl or "opengl33" => OpenGl,
            "vk" or Vulkan => Vulkan,
            "dx" or "dx12" or "d3d12" or DirectX or "directx12" => DirectX,
            "parallel" or "parallelcpu" or "cpu" => ParallelCpu,
            "sw" or Software => Software,
            _ => raw.Trim().ToLowerInvariant()
        };
    }
}
