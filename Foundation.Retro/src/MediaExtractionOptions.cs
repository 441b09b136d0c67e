/*
 * Immutable record of optional tool paths, copy and checksum settings. Each has a default, and
 * SHA-256 is on by default.
 */
namespace Foundation.Retro;

public sealed record MediaExtractionOptions(
    string ChdmanOverridePath = null,
    string SevenZipOverridePath = null,
    string ToolsBaseDirectory = null,
    bool CopyDirectMediaToDestination = false,
    bool ComputeSha256 = true,
    IReadOnlyList<DiscChecksumEntry> ExpectedChecksums = null);
