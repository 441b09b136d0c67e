namespace Foundation.Core;

/// <summary>
/// A virtual host layout under one root folder, with stand-ins for the system, storage and
/// removable drives. Nothing switches one on by itself: <see cref="Inactive"/> unless a caller
/// hands one in.
/// </summary>
public sealed class SandboxResolution
{
    public static SandboxResolution Inactive { get; } = new();

    public bool IsSandboxActive => !string.IsNullOrWhiteSpace(SandboxRoot);
    public string? SandboxRoot { get; init; }
    public string? SystemDriveRoot { get; init; }
    public string? StorageDriveRoot { get; init; }
    public string? RemovableDriveRoot { get; init; }
}
