using System.Collections.Generic;

namespace reEngine.Installer;

/// <param name="PreservedRomFiles">Legacy ROM files left in place.</param>
/// <param name="StrandedArtifactsFound">Old-layout entries discovered at <c>installDir</c>.</param>
/// <param name="StrandedArtifactsCleaned">True if <paramref name="StrandedArtifactsFound"/> were actually removed (not just counted).</param>
/// <param name="Summary">Full human-readable summary.</param>
internal sealed record LegacyMigrationResult(
    bool MigratedSettings,
    int PreservedRomFiles,
    IReadOnlyList<string> StrandedArtifactsFound,
    bool StrandedArtifactsCleaned,
    string Summary);
