using Foundation.Core;
using reEngine.Core.Manifests;
using reEngine.Core.Resolution;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;

namespace reEngine.Core.Decomp
{
    /// <summary>
    /// Resolves a .decomp manifest, picks a compatible installed engine and dispatches to the matching platform provider.
    /// </summary>
    public sealed class DecompPipelineCoordinator
    {
        /// <summary>
        /// Checked first by PlatformId, before any assembly probing; ToList copies the passed
        /// sequence, so later changes to it are not seen.
        /// </summary>
        private readonly IReadOnlyList<IDecompPlatformProvider> _registeredProviders;
        /// <summary>
        /// Used only by ResolveEngine to list installed engines under the engines root.
        /// </summary>
        private readonly EngineVersionResolver _resolver = new();

        public DecompPipelineCoordinator(IEnumerable<IDecompPlatformProvider>? providers = null)
        {
            // With no providers given the list is empty and every platform is found only by
            // probing assemblies.
            _registeredProviders = providers?.ToList() ?? new List<IDecompPlatformProvider>();
        }

        /// <summary>
        /// Parses a .decomp manifest from a filesystem path or a ZIP archive.
        /// </summary>
        public static DecompPackageManifest ParseManifest(string packagePath)
        {
            // Throws for null, empty or whitespace-only paths.
            ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
            string fullPath = Path.GetFullPath(packagePath);

            if (!File.Exists(fullPath))
                throw new FileNotFoundException($"Decompilation package not found: '{fullPath}'.", fullPath);

            // The ZIP case is detected by the file's first bytes, not its extension, so a renamed
            // archive still parses.
            string json = IsZipArchive(fullPath)
                ? ReadManifestJsonFromZip(fullPath)
                : File.ReadAllText(fullPath);

            // Deserialize yields null for a JSON literal null; that case is turned into
            // InvalidDataException.
            DecompPackageManifest manifest = JsonSerializer.Deserialize<DecompPackageManifest>(json, JsonOptions)
                ?? throw new InvalidDataException($"Unable to deserialize .decomp manifest '{fullPath}'.");

            if (string.IsNullOrWhiteSpace(manifest.EngineId))
                throw new InvalidDataException($"Manifest '{fullPath}' is missing required 'engineId'.");

            // Only the last extension is stripped: "mygame.decomp" gives "mygame", but
            // "mygame.decomp.zip" gives "mygame.decomp".
            if (string.IsNullOrWhiteSpace(manifest.ModuleId))
                manifest.ModuleId = Path.GetFileNameWithoutExtension(fullPath);

            return manifest;
        }

        /// <summary>
        /// Dispatches a .decomp package: resolves the engine and provider, runs the decompilation and validates the clean-room output.
        /// </summary>
        public async Task<DecompDispatchResult> DispatchAsync(
            DecompRunOptions options,
            string enginesRootDir,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentException.ThrowIfNullOrWhiteSpace(enginesRootDir);

            // Exceptions from parsing propagate to the caller rather than becoming a failed
            // result.
            DecompPackageManifest manifest = ParseManifest(options.PackagePath);
            InstalledEngineCandidate? engine = ResolveEngine(manifest, enginesRootDir, options.EngineDirectoryOverride);

            // ----------------------------------------------------------------
            // No engine installed → actionable error
            // ----------------------------------------------------------------
            if (engine is null)
            {
                // With no engine, provider resolution is skipped and the diagnostic is the
                // unbuilt-engine error's own message.
                DecompUnbuiltEngineError unbuiltError = DecompUnbuiltEngineError.Create(
                    manifest.EngineId, manifest.CompatibleEngineTrack,
                    manifest.EngineVersion, manifest.ModuleId);
                return new DecompDispatchResult(
                    Success: false,
                    Manifest: manifest,
                    ResolvedEngine: null,
                    UnbuiltEngineError: unbuiltError,
                    StageResult: null,
                    CleanRoomValidation: null,
                    DiagnosticMessage: unbuiltError.FormatMessage());
            }

            // Collects one entry per probed path; it is only shown when no provider is found.
            var probeLog = new List<string>();
            IDecompPlatformProvider? provider = ResolveProvider(manifest, engine, probeLog);

            if (provider is null)
            {
                // Entries hold just the file name, so a root probe and its app/ counterpart look
                // alike, e.g. " Probe trace: miss:X.Decomp.dll | miss:X.Decomp.dll".
                string probe = probeLog.Count > 0
                    ? " Probe trace: " + string.Join(" | ", probeLog)
                    : string.Empty;

                // A dry run counts as success even without a provider: the stage reports
                // TargetStage, no files and zero duration.
                if (options.DryRun)
                {
                    var dryRunStage = new DecompStageResult(
                        options.TargetStage, true,
                        $"[DRY-RUN] Resolved '{engine.EngineId}' v{engine.Version} at '{engine.EngineDirectory}' for '{manifest.ModuleId}'.{probe}",
                        options.OutputDirectory, Array.Empty<string>(), TimeSpan.Zero, null);
                    return new DecompDispatchResult(true, manifest, engine, null, dryRunStage, null, dryRunStage.Message);
                }

                return new DecompDispatchResult(false, manifest, engine, null, null, null,
                    $"Resolved engine '{engine.EngineId}' v{engine.Version} at '{engine.EngineDirectory}', " +
                    $"but no IDecompPlatformProvider for platform '{manifest.PlatformId}' was found.{probe}");
            }

            // Enrich options with discovered media path from the suite tree
            DecompRunOptions enrichedOptions = EnrichOptionsWithSuiteMedia(options, manifest, enginesRootDir);
            // When a provider exists, DryRun is not checked here; the flag travels to the provider
            // inside the enriched options.
            DecompStageResult stage = await provider.RunDecompAsync(enrichedOptions, ct).ConfigureAwait(false);

            // A failed stage skips clean-room validation entirely.
            if (!stage.Success)
                return new DecompDispatchResult(false, manifest, engine, null, stage, null, stage.Message);

            // The directory reported by the provider wins over the requested one.
            string outputDir = stage.OutputDirectory ?? options.OutputDirectory;
            DecompCleanRoomValidationResult? validation = null;

            // If there is no existing output directory, validation stays null and the run still
            // succeeds.
            if (!string.IsNullOrWhiteSpace(outputDir) && Directory.Exists(outputDir))
            {
                DecompCleanRoomValidationResult providerVal = provider.ValidateCleanRoomOutput(outputDir);
                DecompCleanRoomValidationResult coordinatorVal = ValidateCleanRoomOutputDirectory(outputDir);
                // Distinct uses the default case-sensitive comparer, so a path reported by both
                // checks, e.g. "a.iso", appears once.
                List<string> mergedViolations = providerVal.Violations.Concat(coordinatorVal.Violations).Distinct().ToList();
                // Either check saying invalid fails the run even with zero violations, giving a
                // "(0 violation(s))" summary.
                bool mergedValid = providerVal.IsValid && coordinatorVal.IsValid && mergedViolations.Count == 0;
                // On success only the provider's summary is kept.
                string mergedSummary = mergedValid
                    ? providerVal.Summary
                    : $"Clean-room validation failed ({mergedViolations.Count} violation(s)): {string.Join("; ", mergedViolations)}";
                validation = new DecompCleanRoomValidationResult(mergedValid, mergedViolations, mergedSummary);
                if (!mergedValid)
                    return new DecompDispatchResult(false, manifest, engine, null, stage, validation, mergedSummary);
            }

            return new DecompDispatchResult(true, manifest, engine, null, stage, validation, stage.Message);
        }

        /// <summary>
        /// Validates that a decompilation output directory contains only clean-room artifacts.
        /// </summary>
        public static DecompCleanRoomValidationResult ValidateCleanRoomOutputDirectory(string outputDirectory)
        {
            // Throws for null or blank input.
            ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
            string fullOutput = Path.GetFullPath(outputDirectory);

            // A directory that does not exist yet is treated as valid.
            if (!Directory.Exists(fullOutput))
                return new DecompCleanRoomValidationResult(true, Array.Empty<string>(), "Output directory does not exist yet.");

            var violations = new List<string>();
            // Walks every file in all subdirectories.
            foreach (string filePath in Directory.EnumerateFiles(fullOutput, "*", SearchOption.AllDirectories))
            {
                string fileName = Path.GetFileName(filePath);
                // GetExtension returns only the last extension, so "disc.bin" matches while
                // "game.iso.txt" does not; multi-part suffixes like ".g.cs" need their own
                // EndsWith checks.
                if (ForbiddenCleanRoomExtensions.Contains(Path.GetExtension(filePath)) ||
                    fileName.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase) ||
                    fileName.EndsWith(".Generated.dll", StringComparison.OrdinalIgnoreCase))
                    violations.Add(Path.GetRelativePath(fullOutput, filePath));
            }

            if (violations.Count == 0)
                return new DecompCleanRoomValidationResult(true, Array.Empty<string>(), "Clean-room output verified.");

            return new DecompCleanRoomValidationResult(false, violations,
                $"Found {violations.Count} non-clean-room artifact(s).");
        }

        // -----------------------------------------------------------------
        // Private — suite media discovery
        // -----------------------------------------------------------------

        private static DecompRunOptions EnrichOptionsWithSuiteMedia(
            DecompRunOptions options,
            DecompPackageManifest manifest,
            string enginesRootDir)
        {
            IReadOnlyDictionary<string, string>? args = options.PlatformArguments;

            // A non-blank value under any of these three keys means the caller supplied media, and
            // options come back unchanged.
            bool hasMedia = !string.IsNullOrWhiteSpace(GetPlatformArg(args, "discPath")) ||
                            !string.IsNullOrWhiteSpace(GetPlatformArg(args, "exePath")) ||
                            !string.IsNullOrWhiteSpace(GetPlatformArg(args, "gamedataDir"));

            if (hasMedia)
                return options;

            // Passed both to suite-root derivation and to discovery, so the search is bounded by
            // it when set.
            string? containmentRoot = GetPlatformArg(args, "containmentRoot");
            string fullPackage = Path.GetFullPath(options.PackagePath);
            // A directory path is used as the module root directly; a file path is mapped to its
            // module root by the package reader.
            string moduleRoot = Directory.Exists(fullPackage)
                ? fullPackage
                : RecompPackageReader.ResolveModuleRootDirectory(fullPackage);

            // May be null when no suite root can be derived.
            string? suiteRoot = SuiteMediaTreeWalker.DeriveSuiteRootDirectory(enginesRootDir, options.DataDirectory, containmentRoot);
            SuiteMediaDiscoveryResult discovery = SuiteMediaTreeWalker.Discover(
                moduleRoot, suiteRoot, manifest.ModuleId, manifest.ExpectedSha256, manifest.PreloadRomDir, containmentRoot);

            // Fallback: retry with the data-dir if different from the suite root
            if (!discovery.Found && !discovery.IsAmbiguous &&
                !string.IsNullOrWhiteSpace(options.DataDirectory) &&
                !string.Equals(Path.GetFullPath(options.DataDirectory), suiteRoot, StringComparison.OrdinalIgnoreCase))
            {
                // Runs only when nothing was found and the result was not ambiguous, so an
                // ambiguous match is kept rather than overridden; a null suiteRoot never equals
                // the data dir, so the retry happens then too.
                discovery = SuiteMediaTreeWalker.Discover(
                    moduleRoot, options.DataDirectory, manifest.ModuleId, manifest.ExpectedSha256, manifest.PreloadRomDir, containmentRoot);
            }

            // Without a selected candidate the caller's options are returned untouched.
            if (!discovery.Found || discovery.SelectedCandidate is null)
                return options;

            // Copies into a new case-insensitive dictionary so the caller's arguments are not
            // modified; keys that differ only by case make ToDictionary throw.
            Dictionary<string, string> enriched = args is not null
                ? args.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A PSX executable goes under exePath and anything else under discPath, replacing any
            // blank value already there.
            string mediaKey = discovery.SelectedCandidate.IsPsxExecutable ? "exePath" : "discPath";
            enriched[mediaKey] = discovery.SelectedCandidate.FilePath;

            // The record with-expression yields a new options instance; the original is unchanged.
            return options with { PlatformArguments = enriched };
        }

        private static string? GetPlatformArg(IReadOnlyDictionary<string, string>? args, string key)
        {
            if (args is null) return null;
            // An exact key lookup comes first, then a case-insensitive scan; when nothing matches,
            // the default pair's Value is null.
            return args.TryGetValue(key, out string? v)
                ? v
                : args.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
        }

        // -----------------------------------------------------------------
        // Private — engine / provider resolution
        // -----------------------------------------------------------------

        private InstalledEngineCandidate? ResolveEngine(
            DecompPackageManifest manifest, string enginesRootDir, string? engineDirOverride)
        {
            // An override bypasses discovery and all version and track checks.
            if (!string.IsNullOrWhiteSpace(engineDirOverride))
            {
                string overrideDir = Path.GetFullPath(engineDirOverride.Trim());
                // A missing override directory yields null, which DispatchAsync reports as an
                // unbuilt engine.
                if (!Directory.Exists(overrideDir)) return null;
                // The candidate's version is whatever TryParse leaves in the out value; the return
                // value is not checked.
                SemVer.TryParse(manifest.EngineVersion, out SemVer overrideVersion);
                string candidateExe = Path.Combine(overrideDir, manifest.EngineId + ".exe");
                // The root is tried first, then app/; the app/ path is used even if it does not
                // exist.
                if (!File.Exists(candidateExe))
                    candidateExe = Path.Combine(overrideDir, "app", manifest.EngineId + ".exe");
                return new InstalledEngineCandidate(manifest.EngineId, overrideVersion, Path.GetFileName(overrideDir), overrideDir, candidateExe);
            }

            IReadOnlyList<InstalledEngineCandidate> candidates = _resolver.DiscoverInstalledEngines(enginesRootDir, manifest.EngineId);
            // No installed engine means null.
            if (candidates.Count == 0) return null;

            // The manifest version acts as a minimum; candidates below it are dropped.
            SemVer.TryParse(manifest.EngineVersion, out SemVer minVer);

            // Track precedence: a non-empty SupportedEngineTracks list, else the single
            // CompatibleEngineTrack, else no track filter.
            IReadOnlyList<string> wantedTracks =
                manifest.SupportedEngineTracks is { Count: > 0 }
                    ? manifest.SupportedEngineTracks
                    : string.IsNullOrWhiteSpace(manifest.CompatibleEngineTrack)
                        ? Array.Empty<string>()
                        : new[] { manifest.CompatibleEngineTrack };

            if (wantedTracks.Count > 0)
            {
                // The highest version across all tracks wins, not the first track's match: if 1.4
                // matches the first track and 2.1 the second, 2.1 is returned.
                return wantedTracks
                    .SelectMany(track => candidates.Where(c =>
                        c.Version.CompareTo(minVer) >= 0 &&
                        EngineTrackMatcher.IsTrackCompatible(track, c.Version)))
                    .OrderByDescending(c => c.Version)
                    .FirstOrDefault();
            }

            // Without tracks, the highest installed version at or above the minimum is chosen.
            return candidates
                .Where(c => c.Version.CompareTo(minVer) >= 0)
                .OrderByDescending(c => c.Version)
                .FirstOrDefault();
        }

        private IDecompPlatformProvider? ResolveProvider(
            DecompPackageManifest manifest,
            InstalledEngineCandidate engine,
            List<string> diagnostics)
        {
            // Registered providers take priority, and the first one in registration order with a
            // matching PlatformId is used.
            IDecompPlatformProvider? bridged = _registeredProviders.FirstOrDefault(
                p => string.Equals(p.PlatformId, manifest.PlatformId, StringComparison.OrdinalIgnoreCase));

            if (bridged is not null) return bridged;

            // Paths are tried in probe-list order; the first assembly holding a matching provider
            // wins.
            foreach (string probe in BuildProviderProbeList(manifest, engine))
            {
                if (!File.Exists(probe))
                {
                    diagnostics.Add($"miss:{Path.GetFileName(probe)}");
                    continue;
                }

                try
                {
                    // A fresh context per file, non-collectible, so loaded assemblies cannot be
                    // unloaded later.
                    var ctx = new ProviderLoadContext(probe);
                    Assembly assembly = ctx.LoadFromAssemblyPath(probe);

                    // GetTypes can throw on unresolvable types; that lands in the catch below and
                    // the next probe is tried.
                    foreach (Type type in assembly.GetTypes())
                    {
                        if (type.IsInterface || type.IsAbstract) continue;
                        if (!typeof(IDecompPlatformProvider).IsAssignableFrom(type)) continue;
                        // GetConstructor with EmptyTypes finds only a public parameterless
                        // constructor.
                        if (type.GetConstructor(Type.EmptyTypes) is null) continue;
                        // An instance is created just to read PlatformId; non-matching instances
                        // are discarded.
                        if (Activator.CreateInstance(type) is not IDecompPlatformProvider provider) continue;
                        if (string.Equals(provider.PlatformId, manifest.PlatformId, StringComparison.OrdinalIgnoreCase))
                            return provider;
                    }

                    // The assembly loaded but held no provider for this platform.
                    diagnostics.Add($"no-provider-type:{Path.GetFileName(probe)}");
                }
                catch (Exception ex)
                {
                    // Load, reflection and constructor failures are recorded, and probing
                    // continues.
                    diagnostics.Add($"load-error({Path.GetFileName(probe)}): {ex.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Order is the manifest-named assembly, then every alias's Decomp assembly (root, then
        /// app/), then every alias's plain assembly; if the aliases resolve to just X, that is
        /// X.Decomp.dll, app/X.Decomp.dll, X.dll, app/X.dll.
        /// </summary>
        internal static IReadOnlyList<string> BuildProviderProbeList(
            DecompPackageManifest manifest,
            InstalledEngineCandidate engine)
        {
            var paths = new List<string>();

            void AddContained(string relOrName)
            {
                // Each name is resolved against the engine directory and passed through the
                // containment check; the path returned by that check is what gets stored.
                string contained = AppEnvironment.AssertPathContained(
                    Path.GetFullPath(Path.Combine(engine.EngineDirectory, relOrName)),
                    engine.EngineDirectory);
                // Duplicates are dropped case-insensitively, keeping the earliest position.
                if (!paths.Contains(contained, StringComparer.OrdinalIgnoreCase))
                    paths.Add(contained);
            }

            // Relative values such as "app/X.dll" resolve under the engine directory.
            if (!string.IsNullOrWhiteSpace(manifest.DecompProviderAssembly))
                AddContained(manifest.DecompProviderAssembly.Trim());

            // The installed engine's aliases come before the manifest's, and Distinct keeps first
            // occurrences.
            string[] aliases = EngineAliasCatalog
                .GetEquivalentIds(engine.EngineId)
                .Concat(EngineAliasCatalog.GetEquivalentIds(manifest.EngineId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            foreach (string id in aliases)
            {
                AddContained($"{id}.Decomp.dll");
                AddContained(Path.Combine("app", $"{id}.Decomp.dll"));
            }
            // This runs after the previous loop, so all Decomp-specific names are probed before
            // any plain engine assembly.
            foreach (string id in aliases)
            {
                AddContained($"{id}.dll");
                AddContained(Path.Combine("app", $"{id}.dll"));
            }

            return paths;
        }

        // -----------------------------------------------------------------
        // Private — I/O helpers
        // -----------------------------------------------------------------

        internal static bool IsZipArchive(string path)
        {
            using FileStream fs = File.OpenRead(path);
            // Checks the ZIP "PK" signature; files shorter than two bytes read -1 and count as
            // plain JSON.
            return fs.ReadByte() == 0x50 && fs.ReadByte() == 0x4B;
        }

        private static string ReadManifestJsonFromZip(string zipPath)
        {
            using ZipArchive archive = ZipFile.OpenRead(zipPath);
            // Name excludes the directory, so an exact "module.decomp.json" anywhere is preferred
            // over the first other "*.decomp.json" entry.
            ZipArchiveEntry entry = archive.Entries.FirstOrDefault(
                    e => string.Equals(e.Name, "module.decomp.json", StringComparison.OrdinalIgnoreCase))
                ?? archive.Entries.FirstOrDefault(
                    e => e.Name.EndsWith(".decomp.json", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException(
                    $"ZIP .decomp archive '{zipPath}' contains no module.decomp.json entry.");

            // Validate entry path containment via AppEnvironment
            string fakeBase = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "reengine_decomp_check"));
            // The entry's full name is resolved against a temp-based base only to check that it
            // stays inside, e.g. rejecting "../x"; nothing is extracted there.
            AppEnvironment.AssertPathContained(Path.GetFullPath(Path.Combine(fakeBase, entry.FullName)), fakeBase);

            using var reader = new StreamReader(entry.Open());
            return reader.ReadToEnd();
        }

        // -----------------------------------------------------------------
        // Fields
        // -----------------------------------------------------------------

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Compared case-insensitively against the last extension only.
        /// </summary>
        private static readonly HashSet<string> ForbiddenCleanRoomExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".bin", ".iso", ".cue", ".chd", ".img", ".n64", ".z64", ".v64",
            ".nes", ".fds", ".sfc", ".smc", ".gb", ".gbc", ".gba", ".gcm", ".rvz",
            ".sav", ".srm", ".state", ".rom"
        };

        /// <summary>
        /// Loads a provider assembly along with its own dependencies.
        /// </summary>
        private sealed class ProviderLoadContext : AssemblyLoadContext
        {
            /// <summary>
            /// These names are left to the default context so the provider's
            /// IDecompPlatformProvider is the host's type; otherwise IsAssignableFrom would reject
            /// every provider.
            /// </summary>
            private static readonly HashSet<string> HostSharedAssemblies = new(StringComparer.OrdinalIgnoreCase)
            {
                "reEngine.Core", "reEngine.Host", "Foundation.Core", "Foundation.Retro"
            };

            private readonly AssemblyDependencyResolver _resolver;
            private readonly string _pluginDirectory;

            public ProviderLoadContext(string pluginPath) : base(isCollectible: false)
            {
                // Resolves dependencies from the plugin's .deps.json.
                _resolver = new AssemblyDependencyResolver(pluginPath);
                // The plugin's folder is used as a fallback search location for dependencies.
                _pluginDirectory = Path.GetDirectoryName(Path.GetFullPath(pluginPath)) ?? string.Empty;
            }

            protected override Assembly? Load(AssemblyName assemblyName)
            {
                // Returning null hands the name to the default load context.
                if (string.IsNullOrWhiteSpace(assemblyName.Name) ||
                    HostSharedAssemblies.Contains(assemblyName.Name))
                    return null;

                // Dependency-manifest resolution is tried before the plain sibling-file lookup.
                string? resolved = _resolver.ResolveAssemblyToPath(assemblyName);
                if (resolved is not null) return LoadFromAssemblyPath(resolved);

                string sibling = Path.Combine(_pluginDirectory, assemblyName.Name + ".dll");
                // A DLL next to the plugin is the last resort; otherwise null defers to the
                // default context.
                return File.Exists(sibling) ? LoadFromAssemblyPath(sibling) : null;
            }
        }
    }
}
