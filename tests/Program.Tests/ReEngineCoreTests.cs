/*
 * Runs reEngine.Core in-process, one test per job of the library: AOT cache, association stores,
 * decomp pipeline, offline toolchain lookup, package verification, suite media, version rules,
 * render backend ids, settings, update check, download and apply, and the bootstrap helper. Shared
 * helpers build fixtures: Zip writes text entries into a new archive, InstallEngine lays out an
 * engine folder with its .ready marker, Sha256Hex hashes bytes in the lowercase hex the update
 * records use, and FakeHandler answers HTTP requests from a function. Each test makes its own
 * TempDir and disposes it at the end, so tests share no files. The Windows store test changes an
 * environment variable, so it sits in a separate class inside the process-state collection.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Foundation.Core;
using reEngine.Core.Aot;
using reEngine.Core.Associations;
using reEngine.Core.Bootstrap;
using reEngine.Core.Decomp;
using reEngine.Core.Resolution;
using reEngine.Core.Updates;
using Xunit;

namespace Program.Tests;

/// <summary>reEngine.Core: one test per job of the library, then the rules they rest on.</summary>
public sealed class ReEngineCoreTests
{
    /// <summary>
    /// ZipArchiveMode.Create makes a new archive, so each zip path in a test is used once; entry
    /// text is written as UTF-8 by the StreamWriter.
    /// </summary>
    private static void Zip(string zipPath, params (string Name, string Text)[] entries)
    {
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // Each entry's writer is disposed before the next entry is created, since an archive
            // in Create mode allows only one open entry stream at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
    }

    /// <summary>A ready engine folder <c>engines/&lt;id&gt;/v&lt;version&gt;</c>, as the update applier leaves it.</summary>
    private static string InstallEngine(string enginesRoot, string id, string version)
    {
        // The version folder gets a "v" prefix, e.g. ("engines", "reCart", "0.1.3") gives
        // engines/reCart/v0.1.3.
        var dir = Path.Combine(enginesRoot, id, "v" + version);
        Directory.CreateDirectory(dir);
        // An empty JSON object is enough for the marker; the folder counts as ready by its
        // presence alone.
        File.WriteAllText(Path.Combine(dir, ".ready"), "{}");
        File.WriteAllText(Path.Combine(dir, id + ".exe"), "stand-in");
        return dir;
    }

    private static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // BitConverter gives dash-separated uppercase pairs; removing the dashes and lowering the
        // case yields the 64-character lowercase form that is compared to feed and part records.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Serves fixed answers by URL, so no test touches the network.</summary>
    private sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The answer function runs synchronously inside SendAsync, so an exception it throws comes
        /// out of the send itself, which is how the offline case is simulated.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }

    private static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    // ---- 1. AOT cache ----

    [Fact]
    public async Task AotCache_StoresLooksUpEvictsAndChecksCleanRoom()
    {
        using var tmp = new TempDir();
        var cache = new AotCacheManager(tmp.Sub("data"));
        var dll = tmp.Sub("game.dll");
        File.WriteAllText(dll, "compiled module");
        // The key holds the module id, a 64-character hash, the engine id and two versions;
        // changing any part, as with the newer engine version below, makes a separate entry.
        var key = new AotCacheKey("game", new string('a', 64), "reCart", "0.1.3", "1.0.0");

        var stored = await cache.StoreCompiledAssemblyAsync(key, dll);
        Assert.True(stored.Success);
        var hit = await cache.TryGetEntryAsync(key);
        Assert.NotNull(hit);
        // The cached copy lives under the key's own cache folder, not at the source path.
        Assert.StartsWith(cache.ResolveCacheDirectory(key), hit!.GeneratedAssemblyPath);

        // A file changed after storing no longer counts as a hit.
        File.AppendAllText(hit.GeneratedAssemblyPath, "tampered");
        // Lookup checks the stored file's content, so the changed copy is treated as a miss rather
        // than returned.
        Assert.Null(await cache.TryGetEntryAsync(key));

        // A record copy that differs only in engine version, standing for the same module built by
        // a newer engine.
        var newer = key with { EngineVersion = "0.1.4" };
        Assert.True((await cache.StoreCompiledAssemblyAsync(newer, dll)).Success);
        // Eviction keeps the entry for the given key and removes the other entry for the same
        // module, so one entry is removed and its folder is gone.
        Assert.Equal(1, await cache.EvictStaleEntriesAsync("game", newer));
        Assert.False(Directory.Exists(cache.ResolveCacheDirectory(key)));
        Assert.NotNull(await cache.TryGetEntryAsync(newer));

        var recomp = tmp.Sub("game.recomp");
        Zip(recomp, ("module.recomp.json", "{}"), ("bin/game.Generated.dll", "x"));
        // A .recomp that ships a generated assembly fails the clean-room check, and the offending
        // entry name is reported.
        var clean = cache.ValidateCleanRoomRecompPackage(recomp);
        Assert.False(clean.IsClean);
        Assert.Equal(["bin/game.Generated.dll"], clean.UnexpectedGeneratedAssemblies);

        var missing = await cache.StoreCompiledAssemblyAsync(key, tmp.Sub("absent.dll"));
        // A missing source file gives an error code instead of an exception.
        Assert.Equal("AOT_SOURCE_MISSING", missing.ErrorCode);
    }

    // ---- 2. File associations ----

    [Fact]
    public void VirtualRegistry_RegistersReadsAndUnregistersAssociations()
    {
        using var tmp = new TempDir();
        var store = new VirtualRegistryAssociationStore(tmp.Sub("data"));
        var exe = tmp.Sub("reEngine.exe");

        // The returned record is what a later read gives back, checked by the equality below.
        var recomp = store.RegisterRecompAssociation(exe);
        store.RegisterDecompAssociation(exe);
        Assert.Equal(".recomp", recomp.Extension);
        Assert.Equal(recomp, store.ReadRecompAssociation());
        Assert.Contains("decomp --module", store.ReadDecompAssociation()!.CommandTemplate);
        // The registry is a JSON file on disk, written indented (note the space after the colon).
        Assert.Contains("\"extension\": \".recomp\"", File.ReadAllText(store.RegistryFilePath));

        // Unregistering reports whether something was removed: true the first time, false when
        // nothing is left.
        Assert.True(store.UnregisterRecompAssociation());
        Assert.Null(store.ReadRecompAssociation());
        Assert.False(store.UnregisterRecompAssociation());
        // Removing the .recomp association leaves the decomp one in place.
        Assert.NotNull(store.ReadDecompAssociation());

        // The data folder must lie inside the allowed root.
        Assert.Throws<InvalidOperationException>(() => new VirtualRegistryAssociationStore(tmp.Sub("elsewhere"), tmp.Sub("data")));
    }

    [Fact]
    public void VirtualRegistry_ReadsALegacySingleRecordFile()
    {
        using var tmp = new TempDir();
        Directory.CreateDirectory(tmp.Sub("data"));
        // An older schemaVersion 1 file holds a single flat record, which is still read as the
        // .recomp association.
        File.WriteAllText(tmp.Sub("data", "virtual_registry.json"),
            """{"schemaVersion":1,"extension":".recomp","progId":"reEngine.RecompModule","commandTemplate":"x","iconPath":"i","installedAt":"t"}""");
        Assert.Equal("reEngine.RecompModule", new VirtualRegistryAssociationStore(tmp.Sub("data")).ReadRecompAssociation()!.ProgId);
    }

    // ---- 3. Decomp pipeline ----

    private const string DecompManifest =
        """{"engineId":"reCart","moduleId":"game","engineVersion":"0.1.0","compatibleEngineTrack":"0.1.x","platformId":"standin","decompProviderAssembly":"app/provider.dll"}""";

    [Fact]
    public async Task DecompPipeline_ParsesPicksEngineLoadsProviderRunsAndValidates()
    {
        using var tmp = new TempDir();
        var plain = tmp.Sub("game.decomp.json");
        // A leading comment line does not stop the plain manifest from parsing.
        File.WriteAllText(plain, "// hand-edited\n" + DecompManifest);
        Assert.Equal("standin", DecompPipelineCoordinator.ParseManifest(plain).PlatformId);

        var package = tmp.Sub("game.decomp");
        Zip(package, ("module.decomp.json", DecompManifest));
        var engines = tmp.Sub("engines");
        // Three versions are installed; the manifest's track 0.1.x rules out 0.2.0, and the newer
        // of 0.1.2 and 0.1.3 is chosen, as the assertion below expects.
        InstallEngine(engines, "reCart", "0.1.2");
        var chosen = InstallEngine(engines, "reCart", "0.1.3");
        InstallEngine(engines, "reCart", "0.2.0");
        Directory.CreateDirectory(Path.Combine(chosen, "app"));
        // The provider assembly is placed at the path the manifest names (app/provider.dll) inside
        // the chosen engine folder only.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "DecompProviderStandIn.dll"), Path.Combine(chosen, "app", "provider.dll"));

        var output = tmp.Sub("out");
        // Options carry the package, the output folder and a data folder; the engines root is
        // given separately.
        var result = await new DecompPipelineCoordinator().DispatchAsync(new DecompRunOptions(package, output, tmp.Sub("data")), engines);

        Assert.True(result.Success, result.DiagnosticMessage);
        Assert.Equal("0.1.3", result.ResolvedEngine!.Version.ToString());
        Assert.True(result.StageResult!.Success);
        Assert.True(Directory.Exists(output));
        // The output produced by the provider passes the clean-room check of the output folder.
        Assert.True(result.CleanRoomValidation!.IsValid);
    }

    [Fact]
    public async Task DecompPipeline_ReportsMissingEngineProviderAndDirtyOutput()
    {
        using var tmp = new TempDir();
        var package = tmp.Sub("game.decomp");
        Zip(package, ("module.decomp.json", DecompManifest));
        var engines = tmp.Sub("engines");
        var coordinator = new DecompPipelineCoordinator();

        // With no engine installed the dispatch fails with an unbuilt-engine error whose message
        // quotes the engine id.
        var noEngine = await coordinator.DispatchAsync(new DecompRunOptions(package, tmp.Sub("out"), tmp.Sub("data")), engines);
        Assert.False(noEngine.Success);
        Assert.NotNull(noEngine.UnbuiltEngineError);
        Assert.Contains("'reCart'", noEngine.DiagnosticMessage);

        InstallEngine(engines, "reCart", "0.1.3");
        // With an engine present but no provider assembly in it, the failure message names the
        // missing file.
        var noProvider = await coordinator.DispatchAsync(new DecompRunOptions(package, tmp.Sub("out"), tmp.Sub("data")), engines);
        Assert.False(noProvider.Success);
        Assert.Contains("miss:provider.dll", noProvider.DiagnosticMessage);

        Directory.CreateDirectory(tmp.Sub("dirty"));
        File.WriteAllText(tmp.Sub("dirty", "disc.iso"), "x");
        // An output folder holding a disc image breaks the clean-room rule, and the file is listed
        // by name.
        var dirty = DecompPipelineCoordinator.ValidateCleanRoomOutputDirectory(tmp.Sub("dirty"));
        Assert.False(dirty.IsValid);
        Assert.Equal(["disc.iso"], dirty.Violations);

        var noEngineId = tmp.Sub("bad.decomp.json");
        File.WriteAllText(noEngineId, """{"moduleId":"x"}""");
        // A manifest without engineId is rejected when parsed, before any engine is looked for.
        Assert.Throws<InvalidDataException>(() => DecompPipelineCoordinator.ParseManifest(noEngineId));
    }

    // ---- 4. Offline toolchain ----

    [Fact]
    public void OfflineToolchain_IsLocatedOnlyWhenCompleteAndGplStripped()
    {
        using var tmp = new TempDir();
        var install = tmp.Sub("reEngine");
        Directory.CreateDirectory(install);
        // An install folder with no toolchain beside it is reported unavailable for the
        // lightweight profile.
        Assert.False(OfflineToolchainLocator.Locate(install, ReEngineInstallProfile.Lightweight).IsAvailable);

        var toolchain = tmp.Sub("toolchain");
        // The toolchain is laid out in a "toolchain" folder next to the install folder, with the
        // Ghidra headless launcher and a JDK java binary.
        Directory.CreateDirectory(Path.Combine(toolchain, "ghidra", "support"));
        Directory.CreateDirectory(Path.Combine(toolchain, "jdk", "bin"));
        File.WriteAllText(Path.Combine(toolchain, "ghidra", "support", "analyzeHeadless"), "");
        File.WriteAllText(Path.Combine(toolchain, "jdk", "bin", "java"), "");
        var incomplete = OfflineToolchainLocator.Locate(install);
        Assert.False(incomplete.IsAvailable);
        // Even with both binaries present, a missing third-party licenses file keeps it
        // unavailable, and the diagnostic names that file.
        Assert.Contains(OfflineToolchainLocator.ThirdPartyLicensesFileName, incomplete.DiagnosticMessage);

        File.WriteAllText(Path.Combine(toolchain, OfflineToolchainLocator.ThirdPartyLicensesFileName), "");
        var found = OfflineToolchainLocator.Locate(install);
        Assert.True(found.IsAvailable, found.DiagnosticMessage);
        // The found folder is the sibling "toolchain" folder, located from the install folder.
        Assert.Equal(toolchain, found.ToolchainDirectory);

        // A GPL folder inside ghidra marks the toolchain as not stripped, which makes it
        // unavailable again.
        Directory.CreateDirectory(Path.Combine(toolchain, "ghidra", "GPL"));
        Assert.False(OfflineToolchainLocator.Locate(install).GplDirectoryStripped);
        Assert.False(OfflineToolchainLocator.Locate(install).IsAvailable);
    }

    // ---- 5. Package verification ----

    [Fact]
    public void PackageVerification_PassesARecompAndReportsJson()
    {
        using var tmp = new TempDir();
        var engines = tmp.Sub("suite", "engines");
        InstallEngine(engines, "reCart", "0.1.3");
        var package = tmp.Sub("suite", "game.recomp");
        // The manifest names reNes, yet the installed reCart engine resolves for it, so the two
        // ids are treated as one engine.
        Zip(package, ("module.recomp.json",
            """{"moduleId":"game","engineId":"reNes","engineVersion":"0.1.0","compatibleEngineTrack":"0.1.x","expectedSha256":"00"}"""));

        var report = new PackageVerificationService().Verify(package, engines, dataDirectory: tmp.Sub("suite", "data"));

        // The violations are joined into the failure message so a failing run shows why.
        Assert.True(report.IsPassed, string.Join("; ", report.Violations));
        Assert.Equal(0, report.ExitCode);
        Assert.Equal("recomp", report.PackageKind);
        Assert.Equal("reCart", report.ResolvedEngine.EngineId);
        Assert.False(report.HasMediaReady);
        // The package passes with warnings; passing and warning are tracked separately.
        Assert.NotEmpty(report.Warnings);
        Assert.Contains("\"isPassed\": true", report.ToJson());
        // The compact form has no line breaks, while the default form is indented.
        Assert.DoesNotContain("\n", report.ToJson(indented: false));
    }

    [Fact]
    public void PackageVerification_FailsWithItsExitCodes()
    {
        using var tmp = new TempDir();
        var engines = tmp.Sub("engines");
        var service = new PackageVerificationService();

        // A package file that does not exist ends with exit code 2.
        Assert.Equal(2, service.Verify(tmp.Sub("absent.decomp"), engines).ExitCode);

        // A C function body shipped in a .decomp breaks the D4 clean-room rule.
        var dirty = tmp.Sub("dirty.decomp");
        // A .c file with a function body fails the clean-room rule with exit code 2, and the
        // violation names the file.
        Zip(dirty, ("module.decomp.json", DecompManifest), ("src/main.c", "static int main(void)\n{\n  return 0;\n}\n"));
        var d4 = service.Verify(dirty, engines);
        Assert.Equal(2, d4.ExitCode);
        Assert.Contains(d4.Violations, v => v.Contains("src/main.c"));

        var report = tmp.Sub("report.decomp");
        // A build report that declares cleanRoom false also fails with exit code 2.
        Zip(report, ("module.decomp.json", DecompManifest), ("d4_build_report.json", """{"cleanRoom":false}"""));
        Assert.Equal(2, service.Verify(report, engines).ExitCode);

        var headersOnly = tmp.Sub("clean.decomp");
        // A header with only a prototype and a braced if block is not counted as a function body,
        // so this package gets past the clean-room checks.
        Zip(headersOnly, ("module.decomp.json", DecompManifest), ("src/game.h", "int main(void);\nif (x) {\n}\n"));
        var noEngine = service.Verify(headersOnly, engines);
        // It then fails on the missing engine with exit code 3.
        Assert.Equal(3, noEngine.ExitCode);
        Assert.Contains(noEngine.Violations, v => v.StartsWith("No installed engine 'reCart'"));

        // Asking for media on the same package still ends with the engine error's code 3.
        var media = service.Verify(headersOnly, engines, requireMedia: true);
        Assert.Equal(3, media.ExitCode);

        InstallEngine(engines, "reCart", "0.1.3");
        var recomp = tmp.Sub("game.recomp");
        // The manifest asks for track 0.2.x while only 0.1.3 is installed.
        Zip(recomp, ("module.recomp.json", """{"moduleId":"game","engineId":"reCart","engineVersion":"0.1.0","compatibleEngineTrack":"0.2.x"}"""));
        var offTrack = service.Verify(recomp, engines);
        // An installed engine off the requested track gives exit code 1, and the violation names
        // the track.
        Assert.Equal(1, offTrack.ExitCode);
        Assert.Contains(offTrack.Violations, v => v.Contains("0.2.x"));
    }

    // ---- 6. Suite media ----

    [Fact]
    public async Task SuiteMedia_DiscoversAndStagesARomAndABinCueSet()
    {
        using var tmp = new TempDir();
        var suite = tmp.Sub("suite");
        // Media is searched for under games/<module>/data/rom inside the suite.
        var romDir = Path.Combine(suite, "games", "game", "data", "rom");
        Directory.CreateDirectory(romDir);
        File.WriteAllText(Path.Combine(romDir, "game.nes"), "rom");
        File.WriteAllText(Path.Combine(romDir, "notes.txt"), "not media");

        // The text file in the same folder is not counted as media, so the .nes file is the single
        // primary match.
        var found = SuiteMediaTreeWalker.Discover(null, suite, "game");
        Assert.True(found.Found, found.DiagnosticMessage);
        Assert.Equal(Path.Combine(romDir, "game.nes"), found.PrimaryMediaPath);
        // A module id that differs from its folder only in case still finds the folder's media.
        Assert.Equal(Path.Combine(romDir, "game.nes"), SuiteMediaTreeWalker.Discover(null, suite, "Game").PrimaryMediaPath);
        // The suite root is derived from the engines folder as its parent.
        Assert.Equal(suite, SuiteMediaTreeWalker.DeriveSuiteRootDirectory(Path.Combine(suite, "engines"), null));

        var staged = await SuiteMediaTreeWalker.StageMediaIntoRomDirectoryAsync(found.PrimaryMediaPath!, tmp.Sub("module", "rom"));
        // Staging copies the file into the target rom folder with its content unchanged.
        Assert.Equal("rom", File.ReadAllText(staged.PrimaryTargetPath));

        var disc = tmp.Sub("disc");
        Directory.CreateDirectory(disc);
        // The cue sheet names one track in quotes with a space in its name and one without quotes;
        // both forms are resolved beside the sheet.
        File.WriteAllText(Path.Combine(disc, "game.cue"), "FILE \"track 01.bin\" BINARY\n  TRACK 01 MODE2/2352\nFILE track02.bin BINARY\n");
        File.WriteAllText(Path.Combine(disc, "track 01.bin"), "t1");
        File.WriteAllText(Path.Combine(disc, "track02.bin"), "t2");
        var set = await SuiteMediaTreeWalker.StageMediaIntoRomDirectoryAsync(Path.Combine(disc, "game.cue"), tmp.Sub("module2", "rom"));
        // Staging a cue copies the sheet and every track it names; names are sorted ordinally so
        // the comparison does not depend on copy order.
        Assert.Equal(["game.cue", "track 01.bin", "track02.bin"], set.StagedFiles.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public async Task SuiteMedia_RefusesAmbiguityAndEscapes()
    {
        using var tmp = new TempDir();
        var suite = tmp.Sub("suite");
        Directory.CreateDirectory(Path.Combine(suite, "data", "rom", "a"));
        Directory.CreateDirectory(Path.Combine(suite, "data", "rom", "b"));
        File.WriteAllText(Path.Combine(suite, "data", "rom", "a", "one.nes"), "1");
        File.WriteAllText(Path.Combine(suite, "data", "rom", "b", "two.nes"), "2");
        // Two rom subfolders each hold media and the module id matches neither, so no single
        // choice exists.
        var ambiguous = SuiteMediaTreeWalker.Discover(null, suite, "other");
        Assert.False(ambiguous.Found);
        // The result is marked ambiguous instead of picking one.
        Assert.True(ambiguous.IsAmbiguous);

        // Missing folders give a not-found result, not an exception.
        Assert.False(SuiteMediaTreeWalker.Discover(tmp.Sub("empty"), tmp.Sub("nothing")).Found);
        // A preload rom folder that climbs out of the suite with ".." throws.
        Assert.Throws<InvalidOperationException>(() => SuiteMediaTreeWalker.Discover(suite, null, preloadRomDir: "../outside"));

        Directory.CreateDirectory(tmp.Sub("sheet"));
        // A cue that points at a track above its own folder is refused while staging, and the
        // outside file is not copied.
        File.WriteAllText(tmp.Sub("sheet", "evil.cue"), "FILE \"../secret.bin\" BINARY\n");
        File.WriteAllText(tmp.Sub("secret.bin"), "x");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SuiteMediaTreeWalker.StageMediaIntoRomDirectoryAsync(tmp.Sub("sheet", "evil.cue"), tmp.Sub("rom")));
        Assert.False(File.Exists(tmp.Sub("rom", "secret.bin")));
    }

    // ---- 7. Aliases, tracks, compatibility rules, SemVer ----

    [Fact]
    public void EngineRules_AliasesTracksRulesAndSemVerOrder()
    {
        // Aliases are matched without regard to case: "reNes" and "RECART" count as one engine.
        Assert.True(EngineAliasCatalog.AreEquivalent("reNes", "RECART"));
        Assert.False(EngineAliasCatalog.AreEquivalent("reNes", "reStation"));
        // TryGetAlias returns the other name of an aliased pair.
        Assert.True(EngineAliasCatalog.TryGetAlias("reSlate", out var alias) && alias == "reStation");

        SemVer.TryParse("0.1.5", out var v015);
        // A leading "v" is accepted when parsing.
        SemVer.TryParse("v1.5.0", out var v150);
        Assert.True(EngineTrackMatcher.IsTrackCompatible("0.1.x", v015));
        Assert.False(EngineTrackMatcher.IsTrackCompatible("0.2.x", v015));
        // A rule holds space-separated bounds that must all hold: 1.5.0 lies within, 0.1.5 does
        // not.
        Assert.True(EngineCompatibilityEvaluator.EvaluateRule(v150, ">=1.0 <2.0"));
        Assert.False(EngineCompatibilityEvaluator.EvaluateRule(v015, ">=1.0 <2.0"));
        // This returns true for 0.1.5 against ["0.1.x"]: matching a listed track counts as
        // incompatible.
        Assert.True(EngineCompatibilityEvaluator.IsVersionIncompatible(v015, ["0.1.x"]));

        var ordered = new[] { "1.0.0", "1.0.0-hf.2", "1.0.0-beta.1", "1.0.0-hf.1", "0.9.9" }
            .Select(s => SemVer.TryParse(s, out var v) ? v : throw new Exception(s))
            .OrderBy(v => v).Select(v => v.ToString());
        // A beta pre-release sorts before its release, while hf suffixes sort after it in numeric
        // order.
        Assert.Equal(["0.9.9", "1.0.0-beta.1", "1.0.0", "1.0.0-hf.1", "1.0.0-hf.2"], ordered);
        // A two-part version is not accepted.
        Assert.False(SemVer.TryParse("1.0", out _));
    }

    // ---- 8. Render backends ----

    [Fact]
    public void RenderBackendIds_NormalizeAliasesAndRefuseUnknown()
    {
        // Input is trimmed and matched without regard to case, and "DX12" maps to the DirectX id.
        Assert.True(HostRenderBackendIds.TryNormalize(" DX12 ", out var dx) && dx == HostRenderBackendIds.DirectX);
        Assert.True(HostRenderBackendIds.TryNormalize("cpu", out var cpu) && cpu == HostRenderBackendIds.Software);
        Assert.True(HostRenderBackendIds.TryNormalize("parallel_cpu", out var par) && par == HostRenderBackendIds.ParallelCpu);
        // An unknown backend name is refused rather than mapped to a default.
        Assert.False(HostRenderBackendIds.TryNormalize("glide", out _));
        // The exception message quotes the backend id that could not be used.
        Assert.Contains("'vulkan'", new BackendUnavailableException("vulkan", "no driver").Message);
    }

    // ---- 9. Settings store ----

    [Fact]
    public void SettingsStore_MigratesV1AndRoundTrips()
    {
        using var tmp = new TempDir();
        var data = tmp.Sub("data");
        Directory.CreateDirectory(Path.Combine(data, "config"));
        // The v1 file keeps every domain's keys in one settings.json.
        File.WriteAllText(Path.Combine(data, "config", "settings.json"),
            """{"schemaVersion":1,"backendId":"vulkan","preferredResolutionScale":4,"masterVolume":0.5,"executionTierMode":"interpreterOracle","jitBringup":true}""");

        var store = new SettingsDomainStore(data);
        var bundle = store.LoadOrMigrate();
        Assert.True(bundle.WasMigratedFromV1);
        Assert.Equal("vulkan", bundle.Video.BackendId);
        Assert.Equal(4, bundle.Video.ResolutionScale);
        Assert.Equal(0.5, bundle.Audio.MasterVolume);
        // The old jitBringup flag turns into the execution tier mode of the same name, and JIT
        // then reports enabled.
        Assert.Equal("jitBringup", bundle.Core.ExecutionTierMode);
        Assert.True(bundle.Core.IsJitEnabled);
        // After migration the video keys leave settings.json for their own settings.video.json,
        // and a v1 snapshot is kept in config_history.
        Assert.DoesNotContain("backendId", File.ReadAllText(Path.Combine(data, "config", "settings.json")));
        Assert.True(File.Exists(Path.Combine(data, "config", "settings.video.json")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "config_history"), "settings_*_v1.json"));

        bundle.Core.ExecutionTierMode = "INTERPRETERORACLE";
        bundle.Video.BackendId = "directx";
        store.SaveAll(bundle);
        var again = new SettingsDomainStore(data).LoadOrMigrate();
        // The second load reads the split files, so it is not a migration.
        Assert.False(again.WasMigratedFromV1);
        Assert.Equal("directx", again.Video.BackendId);
        Assert.Equal("staticAotOnly", again.Core.ExecutionTierMode);
    }

    [Fact]
    public void SettingsStore_KeepsCommentsRecoversAndQuarantines()
    {
        using var tmp = new TempDir();
        var data = tmp.Sub("data");
        var store = new SettingsDomainStore(data);
        // Loading from an empty data folder gives defaults, which the two saves below then write.
        var first = store.LoadOrMigrate();
        first.Core.LastUpdateFeedUrl = "https://feed.example.invalid/a.json";
        store.SaveCore(first.Core);
        first.Core.LastUpdateFeedUrl = "https://feed.example.invalid/b.json";
        // The second save holds b.json; the earlier file content is what backups and snapshots can
        // hold.
        store.SaveCore(first.Core);
        var core = Path.Combine(data, "config", "settings.json");

        // A hand-edited file with a comment and a trailing comma is read, not quarantined.
        var text = File.ReadAllText(core).TrimEnd();
        // Cutting the last character (the closing brace) and adding ",}" leaves a trailing comma
        // after the last member, plus a leading comment line.
        File.WriteAllText(core, "// edited by hand\n" + text.Substring(0, text.Length - 1) + ",}");
        var edited = new SettingsDomainStore(data).LoadOrMigrate();
        Assert.Equal("https://feed.example.invalid/b.json", edited.Core.LastUpdateFeedUrl);
        // The edited file is read and nothing is moved aside.
        Assert.False(Directory.Exists(Path.Combine(data, "quarantine")));

        File.WriteAllText(core, "{ not json");
        // Unparsable text is replaced from the .bak file, the diagnostics say so, and the bad file
        // goes to quarantine as one file.
        var fromBak = new SettingsDomainStore(data).LoadOrMigrate();
        Assert.Contains(fromBak.Diagnostics!, d => d.Contains(".bak"));
        Assert.Single(Directory.GetFiles(Path.Combine(data, "quarantine")));

        // "[]" parses as JSON but is not an object, and the backup is unreadable too, so recovery
        // falls back to a history snapshot.
        File.WriteAllText(core, "[]");
        File.WriteAllText(core + ".bak", "garbage");
        var fromHistory = new SettingsDomainStore(data).LoadOrMigrate();
        Assert.Contains(fromHistory.Diagnostics!, d => d.Contains("history snapshot"));
        // Only the prefix is checked, because the snapshot may hold either feed URL saved earlier.
        Assert.StartsWith("https://feed.example.invalid/", fromHistory.Core.LastUpdateFeedUrl);
    }

    [Fact]
    public void UpdateCoordinatorSettings_SaveAndSelfHealFromBackup()
    {
        using var tmp = new TempDir();
        var coordinator = new UpdateCoordinator(tmp.Sub("data"));
        var settings = coordinator.LoadSettings().Value;
        settings.LastUpdateFeedUrl = "https://feed.example.invalid/one.json";
        coordinator.SaveSettings(settings);
        settings.LastUpdateFeedUrl = "https://feed.example.invalid/two.json";
        // Two saves leave the first value in the backup and the second in the main file.
        coordinator.SaveSettings(settings);
        Assert.Equal("https://feed.example.invalid/two.json", coordinator.LoadSettings().Value.LastUpdateFeedUrl);

        var path = tmp.Sub("data", "config", "settings.json");
        // Broken JSON in the main file makes the next load restore from the backup, so the earlier
        // one.json value returns.
        File.WriteAllText(path, "{ broken");
        var healed = coordinator.LoadSettings();
        Assert.Equal("https://feed.example.invalid/one.json", healed.Value.LastUpdateFeedUrl);
        // The restored value is written back to the main file, not only returned.
        Assert.Contains("one.json", File.ReadAllText(path));
    }

    // ---- 10. Update check and stage ----

    [Fact]
    public async Task UpdateCheck_StagesTheNewestCompatiblePatchFromALocalFeed()
    {
        using var tmp = new TempDir();
        var patch = Encoding.UTF8.GetBytes("patch archive bytes");
        var feed = tmp.Sub("feed", "feed.json");
        Directory.CreateDirectory(tmp.Sub("feed"));
        // The feed offers a patch for reNes 0.1.5 with a real hash and size, reCart 0.1.4 with an
        // empty hash, and reCart 0.2.0 outside the 0.1.x track.
        File.WriteAllText(feed, $$"""
            {"schemaVersion":1,"updatedAtUtc":"2026-01-01T00:00:00.000Z","engines":[
              {"engineId":"reNes","version":"0.1.5","downloadUrl":"https://updates.example.invalid/reCart-0.1.5.zip","sha256Hex":"{{Sha256Hex(patch)}}","fileSizeBytes":{{patch.Length}}},
              {"engineId":"reCart","version":"0.1.4","downloadUrl":"https://updates.example.invalid/reCart-0.1.4.zip","sha256Hex":"","fileSizeBytes":1},
              {"engineId":"reCart","version":"0.2.0","downloadUrl":"https://updates.example.invalid/reCart-0.2.0.zip","sha256Hex":"","fileSizeBytes":1}]}
            """);
        // Only the 0.1.5 archive can be downloaded; any other URL gets 404.
        var handler = new FakeHandler(req => req.RequestUri!.AbsolutePath.EndsWith("0.1.5.zip") ? Ok(patch) : new HttpResponseMessage(HttpStatusCode.NotFound));
        var settings = new ReEngineSettings();
        SemVer.TryParse("0.1.3", out var installed);

        var outcome = await new UpdateCoordinator(tmp.Sub("data")).CheckAndStageAsync(
            settings, "reCart", installed, "0.1.x", feed, handler, allowedLocalFeedRoot: tmp.Sub("feed"));

        // 0.1.5 is the newest version on the 0.1.x track and is staged; StatusMessage explains any
        // failure.
        Assert.True(outcome.CompatiblePatchStaged, outcome.StatusMessage);
        // 0.2.0 is reported as a breaking version, not staged.
        Assert.Equal("0.2.0", outcome.BreakingVersion);
        Assert.Equal(patch, File.ReadAllBytes(outcome.StagedPatchPath!));
        // The staged path is also stored in the settings passed in.
        Assert.Equal(outcome.StagedPatchPath, settings.StagedUpdatePath);
        // The staging folder uses the engine id and version from the feed entry, under
        // staged_updates.
        Assert.Contains(Path.Combine("staged_updates", "reNes", ".staging-0.1.5"), outcome.StagedPatchPath);

        // The same feed is refused when the allowed local feed root is a folder it does not lie
        // in.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new UpdateCoordinator(tmp.Sub("data")).CheckAndStageAsync(
            settings, "reCart", installed, "0.1.x", feed, handler, allowedLocalFeedRoot: tmp.Sub("data")));
    }

    [Fact]
    public async Task UpdateSweep_ReadsARemoteFeedAndSortsItsFailures()
    {
        using var tmp = new TempDir();
        var feed = Encoding.UTF8.GetBytes("""{"schemaVersion":1,"updatedAtUtc":"x","engines":[{"engineId":"reStation","version":"0.1.9","downloadUrl":"https://u.example.invalid/p.zip","sha256Hex":"","fileSizeBytes":1}]}""");
        // Auto-staging is off, so a newer patch is only reported as available.
        var settings = new ReEngineSettings { ShouldAutoStagePatches = false };
        var coordinator = new UpdateCoordinator(tmp.Sub("data"));
        const string url = "https://feed.example.invalid/feed.json";

        // With no installed engines passed, the feed's reStation entry still yields one outcome,
        // and the feed is cached in the data folder.
        var ok = await coordinator.CheckAllInstalledEnginesAsync(settings, [], url, new FakeHandler(_ => Ok(feed)));
        Assert.True(ok.SweepExecuted);
        Assert.True(ok.Outcomes.Single().CompatiblePatchAvailable);
        Assert.True(File.Exists(tmp.Sub("data", "cache", "update_feed.json")));

        // A leftover .part longer than the feed gets 416 for its Range; it is dropped and the feed fetched whole.
        File.WriteAllBytes(tmp.Sub("data", "cache", "update_feed.json.part"), new byte[500]);
        var resumed = await coordinator.CheckAllInstalledEnginesAsync(settings, [], url,
            new FakeHandler(req => req.Headers.Range is null ? Ok(feed) : new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable)));
        Assert.True(resumed.Outcomes.Single().CompatiblePatchAvailable, resumed.SummaryMessage);

        // An HTTP error still counts as a sweep that ran, with the status code in the summary, and
        // is not read as going offline.
        var notFound = await coordinator.CheckAllInstalledEnginesAsync(settings, [], url, new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        Assert.True(notFound.SweepExecuted);
        Assert.False(notFound.NetworkUnavailable);
        Assert.Contains("(404)", notFound.SummaryMessage);

        // An exception from the send marks the network as unavailable and the sweep as not run.
        var offline = await coordinator.CheckAllInstalledEnginesAsync(settings, [], url, new FakeHandler(_ => throw new HttpRequestException("unreachable")));
        Assert.False(offline.SweepExecuted);
        Assert.True(offline.NetworkUnavailable);

        // With update checks turned off nothing runs, and no handler is given.
        Assert.False((await coordinator.CheckAllInstalledEnginesAsync(new ReEngineSettings { ShouldCheckUpdates = false }, [], url)).SweepExecuted);
    }

    [Fact]
    public void SsrfGuard_RefusesPrivateLoopbackAndLocalTargets()
    {
        // Private IPv4 ranges, the link-local address, an IPv6 unique-local address, localhost,
        // .local and .internal hosts, and a non-HTTP scheme are all refused.
        foreach (var blocked in new[] { "http://10.1.2.3/x", "http://192.168.0.1/", "http://169.254.169.254/meta", "http://[fd00::1]/",
                     "http://localhost/", "http://printer.local/", "http://metadata.google.internal/", "ftp://example.com/x" })
            Assert.Throws<InvalidOperationException>(() => UpdatePackageApplier.AssertSafeRemoteUrl(new Uri(blocked)));

        UpdatePackageApplier.AssertSafeRemoteUrl(new Uri("https://updates.example.com/feed.json"));
        // allowLoopback lets localhost through, but a .local name is still refused.
        UpdatePackageApplier.AssertSafeRemoteUrl(new Uri("http://localhost:8080/"), allowLoopback: true);
        Assert.Throws<InvalidOperationException>(() => UpdatePackageApplier.AssertSafeRemoteUrl(new Uri("http://dev.local/"), allowLoopback: true));
    }

    [Fact]
    public async Task ResumablePart_ResumesWithRangeAndRejectsABadHash()
    {
        using var tmp = new TempDir();
        var body = Encoding.UTF8.GetBytes("0123456789");
        var url = new Uri("https://u.example.invalid/p.zip");
        var part = tmp.Sub("p.zip.part");
        // The .part file holds the first 4 of 10 bytes, and its meta record says 4 bytes are done.
        File.WriteAllBytes(part, body.Take(4).ToArray());
        var meta = new UpdatePartMeta("reCart", "0.1.5", url.ToString(), Sha256Hex(body), body.Length, 4, "t");
        File.WriteAllText(part + ".meta.json", System.Text.Json.JsonSerializer.Serialize(meta));
        long? rangeFrom = null;
        // The handler records where the requested range starts and answers 206 with the remaining
        // 6 bytes.
        var handler = new FakeHandler(req =>
        {
            rangeFrom = req.Headers.Range?.Ranges.Single().From;
            return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body.Skip(4).ToArray()) };
        });

        await UpdatePackageApplier.DownloadResumablePartAsync(url, part, meta, handler);
        // The request resumed at byte 4, and the joined file equals the whole body.
        Assert.Equal(4, rangeFrom);
        Assert.Equal(body, File.ReadAllBytes(part));

        File.Delete(part);
        // With the part deleted the download starts fresh, and a hash that does not match the body
        // ends in InvalidDataException.
        var wrong = meta with { Sha256Hex = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdatePackageApplier.DownloadResumablePartAsync(url, part, wrong, new FakeHandler(_ => Ok(body))));

        // A redirect to a blocked host is refused before it is followed.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // The request is read once, then a 302 to a blocked host is sent.
            await stream.ReadAsync(new byte[4096], 0, 4096);
            var answer = Encoding.ASCII.GetBytes("HTTP/1.1 302 Found\r\nLocation: http://metadata.google.internal/p.zip\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(answer, 0, answer.Length);
        });
        var local = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/p.zip");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UpdatePackageApplier.DownloadResumablePartAsync(local, tmp.Sub("r.zip.part"), meta, allowLoopback: true));
        // The refusal message names the host of the redirect, proving the redirect was checked.
        Assert.Contains("metadata.google.internal", refused.Message);
        listener.Stop();
    }

    // ---- 11. Update apply ----

    [Fact]
    public void StageAndPromote_ExtractsIntoAReadyVersionFolderAndRefusesZipSlip()
    {
        using var tmp = new TempDir();
        var archive = tmp.Sub("patch.zip");
        Zip(archive, ("reCart.exe", "engine"), ("app/readme.txt", "r"));
        var engines = tmp.Sub("engines");

        // The version string "v0.1.5" gives the folder v0.1.5 while .ready records 0.1.5 without
        // the prefix.
        var dir = UpdatePackageApplier.StageAndPromoteArchive(engines, "reCart", "v0.1.5", archive);
        Assert.Equal(Path.Combine(engines, "reCart", "v0.1.5"), dir);
        Assert.Contains("\"version\": \"0.1.5\"", File.ReadAllText(Path.Combine(dir, ".ready")));
        Assert.True(File.Exists(Path.Combine(dir, "app", "readme.txt")));
        // Asking the resolver for reNes finds this reCart install through the alias.
        Assert.Equal("0.1.5", new EngineVersionResolver().DiscoverInstalledEngines(engines, "reNes").Single().Version.ToString());

        var evil = tmp.Sub("evil.zip");
        Zip(evil, ("../../escaped.txt", "x"));
        // An entry whose path climbs out of the target throws, nothing is written outside, and no
        // v0.1.6 folder is left behind.
        Assert.Throws<InvalidOperationException>(() => UpdatePackageApplier.StageAndPromoteArchive(engines, "reCart", "0.1.6", evil));
        Assert.False(File.Exists(tmp.Sub("escaped.txt")));
        Assert.False(Directory.Exists(Path.Combine(engines, "reCart", "v0.1.6")));
        // An engine id with ".." is rejected as an argument before any extraction.
        Assert.Throws<ArgumentException>(() => UpdatePackageApplier.StageAndPromoteArchive(engines, "../x", "0.1.6", archive));
    }

    // ---- 12. Bootstrap helper ----

    [Fact]
    public async Task Bootstrap_ResolvesDefaultFoldersAndReportsAFailedSetup()
    {
        using var tmp = new TempDir();
        // An isolated run puts the default suite under the data folder, at Programs/.../reEngine.
        var suite = ReEngineBootstrapHelper.ResolveDefaultSuiteInstallDir(appFolderName: null, dataDir: tmp.Path, isIsolatedTest: true);
        Assert.Equal(Path.Combine(tmp.Path, "Programs", "IxriDor", "reEngine"), suite);
        // Without arguments the default ends in the same relative path, under a per-user base.
        Assert.EndsWith(Path.Combine("Programs", "IxriDor", "reEngine"), ReEngineBootstrapHelper.ResolveDefaultSuiteInstallDir());

        // The reEngine folder is the suite folder plus "reEngine", and the reverse call below
        // gives the suite back.
        var reEngineDir = ReEngineBootstrapHelper.ResolveDefaultReEngineInstallDir(explicitReEngineDir: null, explicitSuiteDir: suite, allowSharedSuiteBootstrap: false);
        Assert.Equal(Path.Combine(suite, "reEngine"), reEngineDir);
        Assert.Equal(suite, ReEngineBootstrapHelper.ResolveDefaultSuiteInstallDir(explicitSuiteDir: null, reEngineDir: reEngineDir, allowSharedSuiteBootstrap: false));
        Assert.Equal(Path.Combine(suite, "engines", "reCart", "v0.1.3"), ReEngineBootstrapHelper.BuildEngineVersionInstallDir(reEngineDir, "reCart", "0.1.3"));
        // Starting from the reEngine folder or from the suite yields the same engine version
        // folder, since the engines folder lives in the suite.
        Assert.Equal(Path.Combine(suite, "engines", "reCart", "v0.1.3"), ReEngineBootstrapHelper.BuildEngineVersionInstallDir(suite, "reCart", "0.1.3"));

        // A setup exe that does not exist gives a failed result that still reports the intended
        // reEngine folder.
        var failed = await ReEngineBootstrapHelper.EnsureReEngineInstalledAsync(tmp.Sub("missing-setup.exe"), reEngineDir, false, true, tmp.Path);
        Assert.False(failed.Success);
        Assert.Equal(reEngineDir, failed.ReEngineInstallDir);
    }
}

/// <summary>The Windows association store reads APP_ISOLATED_TEST, so these tests share the process-state collection.</summary>
[Collection(ProcessStateCollection.Name)]
public sealed class ReEngineCoreWindowsStoreTests
{
    [Fact]
    public void WindowsStore_StaysOffOutsideWindowsAndRefusesIsolatedRuns()
    {
        // The previous value is kept so the finally block can restore it for other tests in the
        // process.
        var before = Environment.GetEnvironmentVariable("APP_ISOLATED_TEST");
        try
        {
            Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", "1");
            // In an isolated run the Windows store refuses to be created at all.
            Assert.Throws<InvalidOperationException>(() => new WindowsRegistryAssociationStore());

            Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", null);
            // The remaining checks cover the store's behaviour off Windows only.
            if (OperatingSystem.IsWindows())
                return;
            var store = new WindowsRegistryAssociationStore();
            // Off Windows reads give nothing and unregistering removes nothing, while registering
            // throws PlatformNotSupportedException.
            Assert.Null(store.ReadRecompAssociation());
            Assert.False(store.UnregisterDecompAssociation());
            Assert.Throws<PlatformNotSupportedException>(() => store.RegisterRecompAssociation("/opt/reEngine.exe"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", before);
        }
    }
}
