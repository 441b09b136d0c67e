using Foundation.Core;
using reEngine.Core.Resolution;

namespace TaldaTec.Launcher;

/// <summary>The reCart player to start, or null with the remediation message.</summary>
internal sealed record PlayerResolution(string? PlayerExecutablePath, string DiagnosticMessage);

/// <summary>
/// Finds the reCart player in the suite's engines folders: <c>--reengine-dir</c>, <c>--suite-dir</c>,
/// the bundle layout (<c>&lt;suite&gt;\games\&lt;game&gt;</c>) and the default suite under the local programs folder.
/// A player that is this launcher itself is refused at launch, not here.
/// </summary>
internal static class EngineResolver
{
    internal static PlayerResolution ResolvePlayerExecutable(
        string baseDir,
        LauncherCliOptions options,
        AppEnvironment env,
        string? openPath,
        string? selfPath)
    {
        var roots = new List<string>();
        if (!string.IsNullOrWhiteSpace(options.ReEngineDir))
            roots.Add(Path.Combine(Path.GetFullPath(options.ReEngineDir), "engines"));
        if (!string.IsNullOrWhiteSpace(options.SuiteDir))
            roots.Add(Path.Combine(Path.GetFullPath(options.SuiteDir), "engines"));

        var games = Directory.GetParent(Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (games is { Parent: not null } && games.Name.Equals("games", StringComparison.OrdinalIgnoreCase))
            roots.Add(Path.Combine(games.Parent.FullName, "engines"));

        // An isolated test never looks at the user's own suite.
        if (!LauncherCliAndContainment.IsIsolatedTestEnabled())
            roots.Add(Path.Combine(KnownFolderPaths.ResolveLocalProgramsDirectory(env.Sandbox), "IxriDor", "reEngine", "engines"));

        var (exe, version) = CartEngineDiscovery.FindBestReCart(roots);
        SemVer.TryParse(LauncherHelpText.DefaultMinEngineVersion, out var minVersion);
        string detail;
        if (exe is null)
            detail = "searched " + string.Join(", ", roots);
        else if (version!.Value.CompareTo(minVersion) < 0)
            detail = $"found v{version} at '{exe}'";
        else
            return new PlayerResolution(exe, $"reCart v{version} at '{exe}'.");

        return new PlayerResolution(null, LauncherHelpText.FormatMissingEngineRemediation(
            "reCart", LauncherHelpText.DefaultEngineTrack, LauncherHelpText.DefaultMinEngineVersion, detail));
    }
}
