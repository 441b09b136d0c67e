namespace reEngine.Core.Decomp;

public sealed record OfflineToolchainStatus(
    bool IsAvailable,
    ReEngineInstallProfile Profile,
    string ToolchainDirectory,
    string? GhidraDirectory,
    string? AnalyzeHeadlessPath,
    string? JdkDirectory,
    string? JavaExecutablePath,
    string? ThirdPartyLicensesPath,
    bool LicensesPresent,
    bool GplDirectoryStripped,
    string DiagnosticMessage);

public static class OfflineToolchainLocator
{
    public const int MaxToolchainBudgetMb = 160;
    public const string ThirdPartyLicensesFileName = "THIRDPARTY_LICENSES.txt";

    public static string ResolveToolchainDirectory(string baseOrInstallDir, string? explicitToolchainDir = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitToolchainDir))
        {
            // An explicit directory is only trimmed and made absolute, never checked for
            // existence; Locate reports it as missing later if needed.
            return Path.GetFullPath(explicitToolchainDir.Trim());
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(baseOrInstallDir);
        var normalizedBase = Path.GetFullPath(baseOrInstallDir.Trim());
        // Trailing separators are trimmed first so GetFileName returns the last folder name, e.g.
        // "D:\x\toolchain\" yields "toolchain" instead of an empty string.
        var leaf = Path.GetFileName(normalizedBase.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.Equals(leaf, "toolchain", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedBase;
        }

        var trimmedBase = normalizedBase.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var preferredToolchain = Path.Combine(trimmedBase, "toolchain");
        var parent = Path.GetDirectoryName(trimmedBase);
        // Example: base "C:\app\bin" gives preferred "C:\app\bin\toolchain" and parent candidate
        // "C:\app\toolchain"; base "C:\app" has parent "C:\", which equals its root, so the
        // candidate is null.
        var candidateParentToolchain = !string.IsNullOrWhiteSpace(parent) &&
                                       !string.Equals(parent, Path.GetPathRoot(parent), StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(parent, "toolchain")
            : null;

        // The sibling folder under the parent wins over the nested one whenever it exists.
        if (!string.IsNullOrWhiteSpace(candidateParentToolchain) && Directory.Exists(candidateParentToolchain))
        {
            return candidateParentToolchain;
        }

        if (Directory.Exists(preferredToolchain))
        {
            return preferredToolchain;
        }

        // When neither folder exists, the parent candidate is still returned if it could be
        // formed, so the "missing" diagnostic names that path.
        return candidateParentToolchain ?? preferredToolchain;
    }

    public static OfflineToolchainStatus Locate(
        string baseOrInstallDir,
        ReEngineInstallProfile profile = ReEngineInstallProfile.Full,
        string? explicitToolchainDir = null,
        reEngine.Core.Manifests.DecompToolchainRequirements? requirements = null)
    {
        var toolchainDir = ResolveToolchainDirectory(baseOrInstallDir, explicitToolchainDir);
        var toolchainExists = Directory.Exists(toolchainDir);

        // Lightweight installs with no explicit path and no folder return early with a hint
        // message; GplDirectoryStripped is reported true here since nothing was probed.
        if (profile == ReEngineInstallProfile.Lightweight && string.IsNullOrWhiteSpace(explicitToolchainDir) && !toolchainExists)
        {
            return new OfflineToolchainStatus(
                IsAvailable: false,
                Profile: profile,
                ToolchainDirectory: toolchainDir,
                GhidraDirectory: null,
                AnalyzeHeadlessPath: null,
                JdkDirectory: null,
                JavaExecutablePath: null,
                ThirdPartyLicensesPath: null,
                LicensesPresent: false,
                GplDirectoryStripped: true,
                DiagnosticMessage:
                    "Lightweight profile active: offline Ghidra + OpenJDK toolchain is not bundled. Re-run installer with --profile Full or pass --toolchain-dir <path> for offline D2 decompilation.");
        }

        var ghidraDir = Path.Combine(toolchainDir, "ghidra");
        var jdkDir = Path.Combine(toolchainDir, "jdk");
        var licensePath = Path.Combine(toolchainDir, ThirdPartyLicensesFileName);

        var analyzeHeadlessPath = FindFirstExisting(
            Path.Combine(ghidraDir, "support", "analyzeHeadless.bat"),
            Path.Combine(ghidraDir, "support", "analyzeHeadless"));

        var javaPath = FindFirstExisting(
            Path.Combine(jdkDir, "bin", "java.exe"),
            Path.Combine(jdkDir, "bin", "java"));

        var licensesPresent = File.Exists(licensePath);
        var gplPath = Path.Combine(ghidraDir, "GPL");
        var gplStripped = !Directory.Exists(gplPath);
        // Without requirements the Java executable is treated as required.
        var requiresHeadlessJdk = requirements?.RequiresHeadlessJdk ?? true;

        var missing = new List<string>();
        if (!toolchainExists)
        {
            missing.Add($"toolchain directory '{toolchainDir}'");
        }

        if (analyzeHeadlessPath is null)
        {
            missing.Add("ghidra\\support\\analyzeHeadless(.bat)");
        }

        if (requiresHeadlessJdk && javaPath is null)
        {
            missing.Add("jdk\\bin\\java(.exe)");
        }

        if (!licensesPresent)
        {
            missing.Add(ThirdPartyLicensesFileName);
        }

        // An existing ghidra\GPL folder alone makes the toolchain unavailable, even when every
        // required file is present.
        if (missing.Count > 0 || !gplStripped)
        {
            var gplReason = gplStripped ? string.Empty : " Detected unstripped ghidra\\GPL\\ directory.";
            // With nothing missing, only the GPL reason is appended, so the message ends right
            // after the colon plus that reason.
            var diagnostic = missing.Count > 0
                ? $"Offline toolchain incomplete under '{toolchainDir}'; missing: {string.Join(", ", missing)}.{gplReason}"
                : $"Offline toolchain failed clean Apache-2.0 check under '{toolchainDir}':{gplReason}";

            return new OfflineToolchainStatus(
                IsAvailable: false,
                Profile: profile,
                ToolchainDirectory: toolchainDir,
                GhidraDirectory: Directory.Exists(ghidraDir) ? ghidraDir : null,
                AnalyzeHeadlessPath: analyzeHeadlessPath,
                JdkDirectory: Directory.Exists(jdkDir) ? jdkDir : null,
                JavaExecutablePath: javaPath,
                ThirdPartyLicensesPath: licensesPresent ? licensePath : null,
                LicensesPresent: licensesPresent,
                GplDirectoryStripped: gplStripped,
                DiagnosticMessage: diagnostic);
        }

        return new OfflineToolchainStatus(
            IsAvailable: true,
            Profile: profile,
            ToolchainDirectory: toolchainDir,
            GhidraDirectory: ghidraDir,
            AnalyzeHeadlessPath: analyzeHeadlessPath,
            JdkDirectory: Directory.Exists(jdkDir) ? jdkDir : null,
            JavaExecutablePath: javaPath,
            ThirdPartyLicensesPath: licensePath,
            LicensesPresent: true,
            GplDirectoryStripped: true,
            DiagnosticMessage: $"Offline toolchain verified at '{toolchainDir}' (Ghidra headless + jlink OpenJDK + {ThirdPartyLicensesFileName}).");
    }

    /// <summary>
    /// Candidates are checked in the given order, so the Windows ".bat"/".exe" form is preferred
    /// when both files exist; returns null when none exist.
    /// </summary>
    private static string? FindFirstExisting(params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
