/*
 * Groups the core, video and audio settings with an optional controls path, a migration flag and
 * diagnostics.
 */
using System.Collections.Generic;

namespace reEngine.Core.Updates;

public sealed record ReEngineSettingsBundle(
    ReEngineSettings Core,
    ReEngineVideoSettings Video,
    ReEngineAudioSettings Audio,
    string? ControlsConfigPath = null,
    bool WasMigratedFromV1 = false,
    IReadOnlyList<string>? Diagnostics = null);
