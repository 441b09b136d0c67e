namespace reEngine.Core.Resolution;

/// <summary>
/// Canonical backend id strings ("opengl", "vulkan", "directx", …).
/// Host settings and launcher queries normalize into these values.
/// </summary>
public static class HostRenderBackendIds
{
    public const string OpenGl = "opengl";
    public const string Vulkan = "vulkan";
    public const string DirectX = "directx";
    /// <summary>
    /// The canonical value has a capital C, unlike the other ids, so compare it with case in mind.
    /// </summary>
    public const string ParallelCpu = "parallelCpu";
    public const string Software = "software";
    public const string Metal = "metal";

    /// <summary>Try to normalize a user/host string to a canonical id.</summary>
    public static bool TryNormalize(string? raw, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Input is lower-cased first, so the case labels must stay lower case; the "parallelcpu"
        // label exists because the ParallelCpu constant holds a capital letter and could never
        // match.
        switch (raw.Trim().ToLowerInvariant())
        {
            case OpenGl:
                normalized = OpenGl;
                return true;
            case "gl":
            case "opengl33":
                normalized = OpenGl;
                return true;
            case Vulkan:
                normalized = Vulkan;
                return true;
            case "vk":
                normalized = Vulkan;
                return true;
            case DirectX:
                normalized = DirectX;
                return true;
            case "dx12":
            case "d3d12":
            case "directx12":
                normalized = DirectX;
                return true;
            case "parallelcpu":
            case "cpuparallel":
            case "parallel_cpu":
                normalized = ParallelCpu;
                return true;
            case Software:
                normalized = Software;
                return true;
            case "cpu":
                normalized = Software;
                return true;
            case Metal:
                normalized = Metal;
                return true;
            default:
                // Unknown names return false with normalized set to empty; they are never passed
                // through unchanged.
                return false;
        }
    }

    /// <summary>
    /// Ordered candidate list when required backend is set (tried left to right).
    /// </summary>
    public static IReadOnlyList<string> AllWindowsBackends { get; } = new[]
    {
        OpenGl,
        Vulkan,
        DirectX,
        ParallelCpu,
        Software
    };
}

/// <summary>
/// Thrown when run-time policy requires a specific backend that this build cannot create.
/// </summary>
public sealed class BackendUnavailableException : InvalidOperationException
{
    /// <summary>Normalized canonical backend id that was required.</summary>
    public string RequestedBackend { get; }

    /// <summary>Short explanation (platform claims false, window hint mismatch, Vulkan-specific failure, …).</summary>
    public string Reason { get; }

    /// <summary>Create a readable failure for fail-closed policy.</summary>
    public BackendUnavailableException(string requestedBackend, string reason)
        : base(
            "Required render backend '" + requestedBackend + "' is unavailable: " + reason)
    {
        RequestedBackend = requestedBackend;
        Reason = reason;
    }
}
