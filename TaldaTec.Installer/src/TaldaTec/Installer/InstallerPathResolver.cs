using Foundation.Core;
using Foundation.Installer;
using reCart.Installer;

namespace TaldaTec.Installer;

/// <summary>Game seat, suite root and reEngine folder resolved for one run.</summary>
internal sealed record ResolvedInstallPaths(string GameInstallDir, string SuiteRootDir, string ReEngineInstallDir);

/// <summary>
/// Game, suite and reEngine folders from the flags, the isolated boundary, the registry hint and
/// the per-user default; the suite placement rules are reCart's own.
/// </summary>
internal static class InstallerPathResolver
{
    internal static ResolvedInstallPaths ResolveInitialPaths(
        HostCliOptions host,
        InstallerRuntimeContext ctx,
        InstallerAppDescriptor desc,
        string? cliInstallDir)
    {
        var explicitGame = !string.IsNullOrWhiteSpace(host.InstallDir)
            ? host.InstallDir
            : string.IsNullOrWhiteSpace(cliInstallDir) ? null : NormalizeGameInstallDir(cliInstallDir);

        // Suite: --suite-dir, --reengine-dir, the suite above a games\ seat, then the boundary of
        // an isolated (relocated --data-dir) run, else the registry hint and per-user default.
        var suite = !string.IsNullOrWhiteSpace(host.SuiteDir) ? host.SuiteDir
            : !string.IsNullOrWhiteSpace(host.ReEngineDir) ? host.ReEngineDir
            : TryExtractSuiteRootFromGameDir(explicitGame)
              ?? (ctx.ShouldSuppressHostMutations && !string.IsNullOrWhiteSpace(ctx.DataDirectory)
                  ? Path.Combine(InstallerArgsAndContainment.ResolveIsolatedBoundary(ctx.DataDirectory), "reEngine")
                  : ReCartSuitePlacementHelper.ResolvePlacement(ctx, null, null, null).SuiteRootDir);

        var game = explicitGame ?? Path.Combine(suite, "games", InstallerArgsAndContainment.ProductName);
        var reEngine = !string.IsNullOrWhiteSpace(host.ReEngineDir) ? host.ReEngineDir : suite;
        return new ResolvedInstallPaths(game, suite, reEngine);
    }

    /// <summary>Suite root for a suite, game seat, engines or reEngine app folder.</summary>
    internal static string NormalizeSuiteRoot(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath)) return string.Empty;
        var full = SafeFullTrim(rawPath);
        return TryExtractSuiteRootFromGameDir(full) ?? ReCartSuitePlacementHelper.ResolveSuiteRootFromCandidate(full);
    }

    /// <summary>A suite root or <c>games</c> folder becomes the game seat below it; other folders stay.</summary>
    internal static string NormalizeGameInstallDir(string? rawPath)
    {
        var full = SafeFullTrim(rawPath);
        if (full.Length == 0) return full;
        var leaf = Path.GetFileName(full);
        if (string.Equals(leaf, "games", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(full, InstallerArgsAndContainment.ProductName);
        return !string.Equals(leaf, InstallerArgsAndContainment.ProductName, StringComparison.OrdinalIgnoreCase)
               && ReCartSuitePlacementHelper.IsReEngineDirectory(full)
            ? Path.Combine(full, "games", InstallerArgsAndContainment.ProductName)
            : full;
    }

    internal static string NormalizeWizardGameInstallDir(string? rawPath) => NormalizeGameInstallDir(rawPath);

    /// <summary><c>&lt;suite&gt;\games\&lt;X&gt;</c> gives <c>&lt;suite&gt;</c>; anything else null.</summary>
    internal static string? TryExtractSuiteRootFromGameDir(string? gameDir)
    {
        if (string.IsNullOrWhiteSpace(gameDir)) return null;
        var parent = Directory.GetParent(SafeFullTrim(gameDir));
        return parent is not null && string.Equals(parent.Name, "games", StringComparison.OrdinalIgnoreCase)
               && parent.Parent is { } suite
            ? SafeFullTrim(suite.FullName)
            : null;
    }

    internal static string SafeFullTrim(string? raw) => ReCartSuitePlacementHelper.NormalizeTrimmedFullPath(raw ?? string.Empty);

    internal static bool PathsEqual(string a, string b)
        => string.Equals(SafeFullTrim(a), SafeFullTrim(b), StringComparison.OrdinalIgnoreCase);

    internal static string DeriveCanonicalSuiteRoot(SandboxResolution? sandbox)
        => ReCartSuitePlacementHelper.ResolveDefaultSuiteInstallDir(sandbox);

    /// <summary>Saves the base of the actual game seat as <c>LastInstallBaseDir</c> (never when suppressed).</summary>
    internal static bool TryRepairLastInstallBaseDir(IPlatformRegistry registry, string installDir, SandboxResolution sandbox, bool suppressHostMutations)
        => InstallerEngine.TrySaveLastInstallBaseDir(registry, installDir, InstallerArgsAndContainment.UmbrellaSubpath, sandbox, suppressHostMutations);
}
