using System.Diagnostics;
using Foundation.Core;

namespace reEngine.Core.Bootstrap;

/// <summary>Outcome of <see cref="ReEngineBootstrapHelper.EnsureReEngineInstalledAsync"/>.</summary>
public sealed record ReEngineBootstrapResult(bool Success, string ReEngineInstallDir, string DiagnosticMessage);

/// <summary>
/// Default suite and reEngine folders (<c>%LOCALAPPDATA%\Programs\IxriDor\reEngine</c> and its
/// <c>reEngine</c> child), side-by-side engine folders, and the silent run of a bundled reEngine setup.
/// </summary>
public static class ReEngineBootstrapHelper
{
    /// <summary>
    /// The explicit suite dir, else the suite that holds <paramref name="reEngineDir"/>, else the default
    /// <c>&lt;LocalPrograms&gt;\IxriDor\&lt;appFolderName or reEngine&gt;</c>, which in an isolated test with a
    /// data dir lies under that dir instead.
    /// </summary>
    public static string ResolveDefaultSuiteInstallDir(
        string? appFolderName = null, string? dataDir = null, bool isIsolatedTest = false,
        string? explicitSuiteDir = null, string? reEngineDir = null, bool allowSharedSuiteBootstrap = false)
    {
        if (!string.IsNullOrWhiteSpace(explicitSuiteDir))
            return TrimmedFullPath(explicitSuiteDir!);
        if (!string.IsNullOrWhiteSpace(reEngineDir))
            return ResolveSuiteRoot(reEngineDir!);
        var programs = isIsolatedTest && !string.IsNullOrWhiteSpace(dataDir)
            ? Path.Combine(Path.GetFullPath(dataDir), "Programs")
            : KnownFolderPaths.ResolveLocalProgramsDirectory();
        return Path.GetFullPath(Path.Combine(programs, ReEnginePackagingConstants.StudioName,
            string.IsNullOrWhiteSpace(appFolderName) ? ReEnginePackagingConstants.SuiteName : appFolderName!));
    }

    /// <summary>The explicit reEngine dir, else <c>&lt;suite&gt;\reEngine</c>.</summary>
    public static string ResolveDefaultReEngineInstallDir(string? explicitReEngineDir, string? explicitSuiteDir, bool allowSharedSuiteBootstrap)
    {
        if (!string.IsNullOrWhiteSpace(explicitReEngineDir))
            return TrimmedFullPath(explicitReEngineDir!);
        return Path.Combine(ResolveDefaultSuiteInstallDir(explicitSuiteDir: explicitSuiteDir), ReEnginePackagingConstants.DisplayName);
    }

    /// <summary>
    /// <c>&lt;suite&gt;\engines\&lt;engineId&gt;\v&lt;version&gt;</c>, where a reEngine app folder is first mapped to its suite root.
    /// </summary>
    public static string BuildEngineVersionInstallDir(string reEngineDir, string engineId, string version) =>
        Path.Combine(ResolveSuiteRoot(reEngineDir), "engines", engineId.Trim(), "v" + version.Trim().TrimStart('v', 'V'));

    /// <summary>
    /// Runs <paramref name="setupExe"/> silently into <paramref name="targetDir"/> (through <c>mono</c>
    /// off Windows), then checks that the engine executable is there.
    /// </summary>
    public static async Task<ReEngineBootstrapResult> EnsureReEngineInstalledAsync(
        string setupExe, string targetDir, bool allowHostMutations, bool isolatedTest, string? isoBoundary, CancellationToken ct = default)
    {
        var installDir = TrimmedFullPath(targetDir);
        var psi = OperatingSystem.IsWindows() ? new ProcessStartInfo(setupExe) : new ProcessStartInfo("mono");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        if (!OperatingSystem.IsWindows())
            psi.ArgumentList.Add(setupExe);
        foreach (var a in new[] { "--silent", "--no-launch", "--no-shortcuts", "--suite-dir", ResolveSuiteRoot(installDir), "--install-dir", installDir })
            psi.ArgumentList.Add(a);
        if (isolatedTest)
        {
            psi.Environment["APP_ISOLATED_TEST"] = "1";
            if (!string.IsNullOrWhiteSpace(isoBoundary))
            {
                psi.ArgumentList.Add("--data-dir");
                psi.ArgumentList.Add(isoBoundary!);
            }
        }

        int exit;
        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
                return new ReEngineBootstrapResult(false, installDir, $"reEngine setup '{setupExe}' did not start.");
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            exit = proc.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return new ReEngineBootstrapResult(false, installDir, $"reEngine setup '{setupExe}' did not start: {ex.Message}");
        }

        if (exit != 0)
            return new ReEngineBootstrapResult(false, installDir, $"reEngine setup exited with code {exit}.");
        var exe = new[] { Path.Combine(installDir, "reEngine.exe"), Path.Combine(installDir, "app", "reEngine.exe") }.FirstOrDefault(File.Exists);
        return exe is null
            ? new ReEngineBootstrapResult(false, installDir, $"reEngine setup finished but no reEngine.exe was found in '{installDir}'.")
            : new ReEngineBootstrapResult(true, installDir, $"Installed reEngine into '{installDir}'.");
    }

    /// <summary>A reEngine app folder (a <c>reEngine</c> child of a suite) maps to its parent; a suite maps to itself.</summary>
    private static string ResolveSuiteRoot(string dir)
    {
        var full = TrimmedFullPath(dir);
        if (Directory.Exists(Path.Combine(full, "engines")))
            return full;
        var parent = Directory.GetParent(full);
        return parent is not null && parent.Parent is not null
               && string.Equals(Path.GetFileName(full), "reEngine", StringComparison.OrdinalIgnoreCase)
               && (string.Equals(parent.Name, "reEngine", StringComparison.OrdinalIgnoreCase)
                   || Directory.Exists(Path.Combine(parent.FullName, "engines"))
                   || Directory.Exists(Path.Combine(parent.FullName, "toolchain")))
            ? parent.FullName
            : full;
    }

    private static string TrimmedFullPath(string path) =>
        Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
