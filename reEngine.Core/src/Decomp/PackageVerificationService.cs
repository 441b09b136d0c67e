/*
 * Checks a package (a loose directory, a single manifest file or a zip archive) and returns a
 * report without extracting anything. Verify first confines the input paths to an optional root
 * and decides the package kind. It then loads the manifest and runs the clean-room checks. If
 * those pass, it looks for a compatible installed engine and for the package's media. Each helper
 * appends messages to one shared violations list, and the number of messages in that list at each
 * stage decides whether Verify stops early and which exit code it reports.
 */
using System.Diagnostics;
using Foundation.Core;
using reEngine.Core.Aot;
using reEngine.Core.Manifests;
using reEngine.Core.Resolution;
using reEngine.Core.Updates;

namespace reEngine.Core.Decomp;

/// <summary>
/// Side-effect-minimising verification gate for BYO packages, run before extraction.
/// </summary>
public sealed class PackageVerificationService
{
    /// <summary>
    /// One resolver per service instance, used only by ResolveCompatibleEngine for both recomp
    /// manifests and the recomp-shaped manifests built from decomp data.
    /// </summary>
    private readonly EngineVersionResolver _resolver = new();

    /// <summary>
    /// Verifies the package without extracting it; the caller orchestrates any install afterwards.
    /// </summary>
    public PackageVerificationReport Verify(string packagePath, string enginesRootDir, string? dataDirectory = null, string? suiteRootDir = null, bool requireMedia = false, ReEngineSettings? settings = null, string? containmentRoot = null)
    {
        // These guards run before the try block, so their ArgumentException goes to the caller
        // instead of becoming an exit-2 report.
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(enginesRootDir);
        Stopwatch sw = Stopwatch.StartNew();
        List<string> warnings = [];
        List<string> violations = [];
        string fullPkg = Path.GetFullPath(packagePath);
        string fullEngines = Path.GetFullPath(enginesRootDir);
        // This is a first guess from the file extension only, e.g. "mod.DECOMP" gives "decomp" and
        // "mod.zip" gives "unknown". TryResolveTarget may refine it by looking at the directory or
        // archive contents.
        string kind = InferKindFromPath(fullPkg);
        try
        {
            // The package and engines paths are replaced by the values returned from the
            // containment check. The data and suite directories are only checked, and the caller's
            // strings are still used later.
            if (!string.IsNullOrWhiteSpace(containmentRoot))
            {
                string full = Path.GetFullPath(containmentRoot);
                fullPkg = AppEnvironment.AssertPathContained(fullPkg, full);
                fullEngines = AppEnvironment.AssertPathContained(fullEngines, full);
                if (!string.IsNullOrWhiteSpace(dataDirectory))
                {
                    AppEnvironment.AssertPathContained(Path.GetFullPath(dataDirectory), full);
                }
                if (!string.IsNullOrWhiteSpace(suiteRootDir))
                {
                    AppEnvironment.AssertPathContained(Path.GetFullPath(suiteRootDir), full);
                }
            }

            // The existence check comes after containment, so a path outside the root fails on
            // containment and not with "not found".
            if (!File.Exists(fullPkg) && !Directory.Exists(fullPkg))
            {
                violations.Add($"Package path not found: '{fullPkg}'.");
                return BuildReport(2, violations: violations, warnings: warnings, sw: sw, packageKind: kind, packagePath: fullPkg);
            }

            // On success, kind is always "recomp" or "decomp". The manifest path is a file inside
            // the directory for folder packages, and the package file itself otherwise.
            if (!TryResolveTarget(fullPkg, ref kind, out string manifestPath, out string moduleRootDir, out string? err))
            {
                violations.Add(err ?? $"Unrecognized package target '{fullPkg}'.");
                return BuildReport(2, violations: violations, warnings: warnings, sw: sw, packageKind: kind, packagePath: fullPkg);
            }

            LoadedPackage loaded = LoadAndCleanRoomCheck(fullPkg, manifestPath, moduleRootDir, kind, dataDirectory, violations);
            // Any load or clean-room violation stops here with exit 2, before engine resolution
            // and media discovery. The module and engine ids are still reported.
            if (violations.Count > 0)
            {
                return BuildReport(2, loaded.ModuleId, loaded.EngineId, null, false, null, violations, warnings, sw, kind, fullPkg);
            }

            // Failure to find an engine adds a violation but does not stop the run, so media
            // discovery still runs and its result appears in the same report.
            InstalledEngineCandidate? engine = ResolveCompatibleEngine(fullEngines, kind, loaded, settings, violations);
            string suiteRoot = string.IsNullOrWhiteSpace(suiteRootDir) ? SuiteMediaTreeWalker.DeriveSuiteRootDirectory(fullEngines, dataDirectory, containmentRoot) : suiteRootDir;
            SuiteMediaDiscoveryResult media = SuiteMediaTreeWalker.Discover(moduleRootDir, suiteRoot, loaded.ModuleId, loaded.ExpectedSha, loaded.PreloadRomDir, containmentRoot);
            // Discovery must both succeed and name a primary file. A found result with a blank
            // path counts as missing media.
            bool mediaOk = media.Found && !string.IsNullOrWhiteSpace(media.PrimaryMediaPath);
            if (!mediaOk)
            {
                // When discovery found several candidates, its own diagnostic is used. Otherwise
                // the message names the module, or the package file name if the manifest had no
                // module id.
                string msg = media.IsAmbiguous
                    ? media.DiagnosticMessage
                    : $"No BYO media found for module '{loaded.ModuleId ?? Path.GetFileName(fullPkg)}'.";
                // With requireMedia false, missing media is only a warning and does not change the
                // exit code.
                if (requireMedia)
                {
                    violations.Add(msg);
                }
                else
                {
                    warnings.Add(msg);
                }
            }

            // Exit codes: 0 means no violations, 3 means late violations on a decomp package, 1
            // means late violations on a recomp package. Code 2 is reserved for the early returns
            // and caught exceptions.
            int exit = violations.Count > 0
                ? (kind == "decomp" ? 3 : 1)
                : 0;

            // BuildReport is also used for the success path. It sets Success only when the code is 0, so
            // a run with no violations reports success even when it has warnings.
            return BuildReport(exit, loaded.ModuleId, loaded.EngineId, engine, mediaOk, media.PrimaryMediaPath, violations, warnings, sw, kind, fullPkg);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
        {
            // Only these four exception types become a report. For example, a zip-slip entry
            // raises InvalidDataException and gives exit 2. Other exceptions, such as I/O
            // failures, go to the caller.
            violations.Add(ex.Message);
            return BuildReport(2, violations: violations, warnings: warnings, sw: sw, packageKind: kind, packagePath: fullPkg);
        }
    }

    public Task<PackageVerificationReport> VerifyAsync(string packagePath, string enginesRootDir, string? dataDirectory = null, string? suiteRootDir = null, bool requireMedia = false, ReEngineSettings? settings = null, string? containmentRoot = null, System.Threading.CancellationToken ct = default)
    {
        // Cancellation is checked once, before the start. Verify then runs synchronously on the
        // calling thread, and the task returned is already complete.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Verify(packagePath, enginesRootDir, dataDirectory, suiteRootDir, requireMedia, settings, containmentRoot));
    }

    private static LoadedPackage LoadAndCleanRoomCheck(
        string fullPkg,
        string manifestPath,
        string moduleRootDir,
        string kind,
        string? dataDirectory,
        List<string> violations)
    {
        // This is true only when the manifest path is an existing file that is a zip. Directory
        // packages and plain manifest files skip the archive scan.
        bool isArchive = File.Exists(manifestPath) && DecompPipelineCoordinator.IsZipArchive(manifestPath);
        if (isArchive)
        {
            // The archive scan can throw on an unsafe entry path. It also adds violations from any
            // d4_build_report.json stored in the archive.
            InspectZipSafetyAndD4Report(manifestPath, violations);
        }

        if (kind == "recomp")
        {
            RecompPackageLoadResult load = RecompPackageReader.Load(manifestPath);
            // expectedSha256 is read from extra manifest properties only when it is a JSON string.
            // A number or an object there leaves it null.
            string? expectedSha = load.Manifest.ExtensionData?.TryGetValue("expectedSha256", out System.Text.Json.JsonElement el) == true
                && el.ValueKind == System.Text.Json.JsonValueKind.String
                ? el.GetString()
                : null;

            if (!SemVer.TryParse(load.Manifest.EngineVersion, out _))
            {
                violations.Add($"Manifest '{manifestPath}' has invalid SemVer engineVersion '{load.Manifest.EngineVersion}'.");
            }

            // The AOT cache is rooted at the data directory when one is given, and at the module
            // root otherwise. Any generated assembly it lists as unexpected becomes its own
            // violation.
            AotCacheManager cache = new(dataDirectory ?? moduleRootDir);
            CleanRoomRecompCheckResult clean = cache.ValidateCleanRoomRecompPackage(fullPkg);
            if (!clean.IsClean)
            {
                violations.AddRange(clean.UnexpectedGeneratedAssemblies.Select(a => $"Forbidden generated artifact: {a}"));
            }

            string d4ReportPath = Path.Combine(moduleRootDir, "d4_build_report.json");
            // A report file next to the module is optional. The check adds violations only when
            // the file exists and fails validation.
            CheckD4ReportFile(d4ReportPath, violations);

            return new LoadedPackage(
                ModuleId: load.Manifest.ModuleId,
                EngineId: load.Manifest.EngineId,
                PreloadRomDir: load.Manifest.PreloadRomDir,
                ExpectedSha: expectedSha,
                Recomp: load.Manifest,
                Decomp: null);
        }

        DecompPackageManifest manifest = DecompPipelineCoordinator.ParseManifest(manifestPath);
        // A blank preloadRomDir falls back to "data/rom". The check below still applies to that
        // default.
        string preload = string.IsNullOrWhiteSpace(manifest.PreloadRomDir) ? "data/rom" : manifest.PreloadRomDir!;
        if (!SemVer.TryParse(manifest.EngineVersion, out _))
        {
            violations.Add($"Manifest '{manifestPath}' has invalid SemVer engineVersion '{manifest.EngineVersion}'.");
        }

        if (Path.IsPathRooted(preload))
        {
            violations.Add($"Fail-Closed Containment Violation: preloadRomDir '{preload}' must be relative.");
        }
        else
        {
            // A relative value may still escape, e.g. "../../rom" resolves above the module root
            // and is reported as a violation.
            string? containError = TryContainRelative(moduleRootDir, preload);
            if (containError is not null)
            {
                violations.Add(containError);
            }
        }

        // A file package goes through the archive validator when it is a zip. Otherwise its whole
        // text is scanned for C function bodies, which covers a bare manifest file.
        if (File.Exists(fullPkg))
        {
            if (isArchive)
            {
                D4StrictnessValidationResult? inner = DecompD4StrictnessValidator.ValidateDecompArchiveCleanRoom(fullPkg);
                if (inner is not null && !inner.IsValid)
                {
                    violations.AddRange(inner.Violations);
                }
            }
            else
            {
                if (DecompD4StrictnessValidator.ContainsCFunctionBody(File.ReadAllText(fullPkg)))
                {
                    violations.Add($"Clean-room D4 violation: C function body detected inside '{Path.GetFileName(fullPkg)}'.");
                }
            }

            string d4ReportPath = Path.Combine(moduleRootDir, "d4_build_report.json");
            CheckD4ReportFile(d4ReportPath, violations);
        }
        else if (Directory.Exists(fullPkg))
        {
            // A directory package gets the workspace validation and also a scan of loose .c and
            // .cpp sources.
            D4StrictnessValidationResult? validate = DecompD4StrictnessValidator.ValidateWorkspace(fullPkg);
            if (validate is not null && !validate.IsValid)
            {
                violations.AddRange(validate.Violations);
            }

            CheckLooseDirectorySources(fullPkg, violations);
        }

        return new LoadedPackage(
            ModuleId: manifest.ModuleId,
            EngineId: manifest.EngineId,
            PreloadRomDir: preload,
            ExpectedSha: manifest.ExpectedSha256,
            Recomp: null,
            Decomp: manifest);
    }

    /// <summary>
    /// Returns null when relPath stays under rootDir, and the error message when it does not. Only
    /// an InvalidOperationException from the containment check is turned into a message. Any other
    /// exception propagates to Verify.
    /// </summary>
    private static string? TryContainRelative(string rootDir, string relPath)
    {
        try
        {
            string full = Path.GetFullPath(rootDir);
            string joined = Path.GetFullPath(Path.Combine(full, relPath));
            _ = AppEnvironment.AssertPathContained(joined, full);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            return ex.Message;
        }
    }

    private InstalledEngineCandidate? ResolveCompatibleEngine(
        string enginesRootDir,
        string kind,
        LoadedPackage pkg,
        ReEngineSettings? settings,
        List<string> violations)
    {
        if (kind == "recomp" && pkg.Recomp is not null)
        {
            // For recomp, the resolver's own diagnostic becomes the violation.
            EngineResolutionResult r = _resolver.ResolveForManifest(enginesRootDir, pkg.Recomp, settings);
            if (r.Found && r.SelectedEngine is not null)
            {
                return r.SelectedEngine;
            }

            violations.Add(r.DiagnosticMessage);
            return null;
        }

        DecompPackageManifest? decomp = pkg.Decomp;
        if (decomp is null)
        {
            return null;
        }

        // Track order: SupportedEngineTracks when it is non-empty, else the single
        // CompatibleEngineTrack, else no tracks. For example, ["a","b"] gives
        // CompatibleEngineTrack "a" in the manifest built below.
        IReadOnlyList<string> tracks = decomp.SupportedEngineTracks is { Count: > 0 }
            ? decomp.SupportedEngineTracks
            : string.IsNullOrWhiteSpace(decomp.CompatibleEngineTrack)
                ? Array.Empty<string>()
                : new[] { decomp.CompatibleEngineTrack! };

        if (tracks.Count > 0)
        {
            // This recomp-shaped manifest lets decomp packages reuse the same track-based resolver
            // as recomp packages.
            RecompPackageManifest recompManifest = new()
            {
                ModuleId = decomp.ModuleId,
                EngineId = decomp.EngineId,
                EngineVersion = decomp.EngineVersion,
                CompatibleEngineTrack = tracks[0],
                SupportedEngineTracks = tracks.ToList()
            };
            EngineResolutionResult r = _resolver.ResolveForManifest(enginesRootDir, recompManifest, settings);
            if (r.Found && r.SelectedEngine is not null)
            {
                return r.SelectedEngine;
            }
        }
        else
        {
            // The parse result is ignored, so minVer keeps whatever value TryParse assigns when
            // the version does not parse.
            _ = SemVer.TryParse(decomp.EngineVersion, out SemVer minVer);
            // Engines below the manifest version are dropped. An exact id match (ignoring case) is
            // ranked first, then the highest version wins. For example, with minimum 1.3.0 and
            // installed 1.2.0 and 1.4.0, 1.4.0 is chosen.
            InstalledEngineCandidate? byIdStrictMin = _resolver.DiscoverInstalledEngines(enginesRootDir, decomp.EngineId)
                .Where(c => c.Version.CompareTo(minVer) >= 0)
                .OrderByDescending(c => string.Equals(c.EngineId, decomp.EngineId, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(c => c.Version)
                .FirstOrDefault();
            if (byIdStrictMin is not null)
            {
                return byIdStrictMin;
            }
        }

        // Both decomp branches end here when nothing matched. This includes a track search that
        // found no engine, whose resolver diagnostic is not used.
        violations.Add(DecompUnbuiltEngineError
            .Create(decomp.EngineId, decomp.CompatibleEngineTrack, decomp.EngineVersion, pkg.ModuleId)
            .FormatMessage());
        return null;
    }

    private static bool TryResolveTarget(
        string fullPkg,
        ref string kind,
        out string manifestPath,
        out string moduleRootDir,
        out string? error)
    {
        // Defaults treat the path as both manifest and module root. The directory branch keeps the
        // module root and only moves the manifest path.
        manifestPath = fullPkg;
        moduleRootDir = fullPkg;
        error = null;

        if (Directory.Exists(fullPkg))
        {
            // A decomp manifest takes priority, so a folder holding both kinds is treated as
            // decomp.
            string? decomp = FindTopManifest(fullPkg, "module.decomp.json", ".decomp.json");
            if (decomp is not null)
            {
                kind = "decomp";
                manifestPath = decomp;
                return true;
            }

            string? recomp = FindTopManifest(fullPkg, "module.recomp.json", ".recomp.json");
            if (recomp is not null)
            {
                kind = "recomp";
                manifestPath = recomp;
                return true;
            }

            error = $"Directory '{fullPkg}' contains neither a .decomp.json nor a .recomp.json manifest.";
            return false;
        }

        moduleRootDir = RecompPackageReader.ResolveModuleRootDirectory(fullPkg);
        // A kind inferred from the extension is trusted as is, without opening the file.
        if (kind is "recomp" or "decomp")
        {
            return true;
        }

        if (DecompPipelineCoordinator.IsZipArchive(fullPkg))
        {
            using System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(fullPkg);
            // Archive entries are matched by file name at any depth, and decomp again wins when
            // both kinds are present.
            if (archive.Entries.Any(e => e.Name.Equals("module.decomp.json", StringComparison.OrdinalIgnoreCase)
                || e.Name.EndsWith(".decomp.json", StringComparison.OrdinalIgnoreCase)))
            {
                kind = "decomp";
                return true;
            }

            if (archive.Entries.Any(e => e.Name.Equals("module.recomp.json", StringComparison.OrdinalIgnoreCase)
                || e.Name.EndsWith(".recomp.json", StringComparison.OrdinalIgnoreCase)))
            {
                kind = "recomp";
                return true;
            }
        }

        error = $"Unable to identify package kind (.recomp or .decomp) for '{fullPkg}'.";
        return false;
    }

    /// <summary>
    /// The preferred name wins. Otherwise the first top-level file with the suffix is returned, in
    /// whatever order the file system lists them.
    /// </summary>
    private static string? FindTopManifest(string dir, string preferredName, string suffix)
    {
        string pref = Path.Combine(dir, preferredName);
        if (File.Exists(pref))
        {
            return pref;
        }

        return Directory.EnumerateFiles(dir, "*" + suffix, SearchOption.TopDirectoryOnly).FirstOrDefault();
    }

    private static string InferKindFromPath(string path)
    {
        if (path.EndsWith(".decomp", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".decomp.json", StringComparison.OrdinalIgnoreCase))
        {
            return "decomp";
        }

        if (path.EndsWith(".recomp", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".recomp.json", StringComparison.OrdinalIgnoreCase))
        {
            return "recomp";
        }

        return "unknown";
    }

    private static void InspectZipSafetyAndD4Report(string zipPath, List<string> violations)
    {
        using System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
        // No files are written under this temp folder. It only serves as a base, so that each
        // entry path can be resolved and tested for escaping.
        string tempRoot = Path.Combine(Path.GetTempPath(), "reengine_verify_zip");
        foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
        {
            string safeRel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            // Rooted names and any name containing a colon, such as "C:x", are rejected outright.
            // A relative "../" escape is caught by the containment check that follows.
            if (Path.IsPathRooted(safeRel) || safeRel.Contains(':', StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Zip-Slip Guard: archive entry '{entry.FullName}' contains a rooted path.");
            }

            AppEnvironment.AssertPathContained(Path.GetFullPath(Path.Combine(tempRoot, safeRel)), tempRoot);
            // Every entry named d4_build_report.json is checked, wherever it sits in the archive.
            if (entry.Name.Equals("d4_build_report.json", StringComparison.OrdinalIgnoreCase))
            {
                using StreamReader reader = new(entry.Open());
                CheckD4Json(reader.ReadToEnd(), violations);
            }
        }
    }

    private static void CheckD4ReportFile(string path, List<string> violations)
    {
        // A missing report adds no violation.
        if (!File.Exists(path))
        {
            return;
        }

        CheckD4Json(File.ReadAllText(path), violations);
    }

    private static void CheckD4Json(string json, List<string> violations)
    {
        D4StrictnessValidationResult result = DecompD4StrictnessValidator.ValidateD4BuildReportJson(json);
        if (result is not null && !result.IsValid)
        {
            violations.AddRange(result.Violations);
        }
    }

    private static void CheckLooseDirectorySources(string rootDir, List<string> violations)
    {
        foreach (string file in Directory.EnumerateFiles(rootDir, "*.*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(rootDir, file);
            // Only Corpus and .git directly under the root are skipped. Any other folder with
            // those names deeper in the tree is still scanned.
            if (rel.StartsWith("Corpus" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || rel.StartsWith(".git" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string ext = Path.GetExtension(file);
            // Only .c and .cpp files are read. Headers and other extensions are not checked.
            if (!ext.Equals(".c", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".cpp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (DecompD4StrictnessValidator.ContainsCFunctionBody(File.ReadAllText(file)))
            {
                violations.Add($"Clean-room D4 violation: C function body detected inside '{rel}'.");
            }
        }
    }

    /// <summary>
    /// Carries what the load step found into engine resolution and media discovery. Exactly one of
    /// Recomp or Decomp is set, depending on the kind.
    /// </summary>
    private sealed record LoadedPackage(
        string ModuleId,
        string EngineId,
        string PreloadRomDir,
        string? ExpectedSha,
        RecompPackageManifest? Recomp,
        DecompPackageManifest? Decomp);

    private static PackageVerificationReport BuildReport(
        int code,
        string? moduleId = null,
        string? engineId = null,
        InstalledEngineCandidate? engine = null,
        bool mediaReady = false,
        string? mediaPath = null,
        List<string>? violations = null,
        List<string>? warnings = null,
        Stopwatch? sw = null,
        string? packageKind = null,
        string? packagePath = null)
    {
        // The lists are copied, so later changes to the caller's lists do not reach the report.
        // The time is UTC, formatted with the invariant culture, with milliseconds. The duration
        // is 0 when no stopwatch is given.
        return new(
            IsPassed: code == 0,
            GeneratedAtUtc: DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
            DurationMs: Math.Max(0, sw?.ElapsedMilliseconds ?? 0),
            ExitCode: code,
            PackageKind: packageKind,
            PackagePath: packagePath,
            ModuleId: moduleId,
            EngineId: engineId,
            ResolvedEngine: engine,
            HasMediaReady: mediaReady,
            PrimaryMediaPath: mediaPath,
            Warnings: warnings is null ? Array.Empty<string>() : warnings.ToList(),
            Violations: violations is null ? Array.Empty<string>() : violations.ToList());
    }
}
