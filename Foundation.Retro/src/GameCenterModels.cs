/*
 * Immutable records for an expected disc file checked by SHA-256 and optional size, and a
 * toggleable patch with a target frame rate.
 */
namespace Foundation.Retro;

public sealed record DiscChecksumEntry(
    string RelativePath,
    string ExpectedSha256,
    long? ExpectedSizeBytes = null,
    bool IsRequired = true);

public sealed record RecompPatchDescriptor(
    string PatchId,
    string DisplayName,
    double TargetFps,
    bool IsUnlocked = false,
    bool IsEnabledByDefault = false,
    string? Description = null);
