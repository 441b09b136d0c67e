/*
 * Checks Foundation.Retro's platform catalog, DAT parsing, filename tags, copier-header detection,
 * media extraction, cache layout and soft patching, plus AppEnvironment containment and
 * ToolResolver from Foundation.Core. Each instance writes its inputs into its own temporary folder
 * through Write and removes it in Dispose. The 7z tests start a real external tool found by
 * ToolResolver. The second class empties PATH, so it joins ProcessStateCollection and restores
 * PATH itself.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Foundation.Core;
using Foundation.Retro;
using Xunit;

namespace Program.Tests;

/// <summary>Foundation.Retro jobs, and the Foundation.Core containment and tool lookup they rest on.</summary>
public sealed class FoundationRetroTests : IDisposable
{
    private readonly TempDir _t = new();

    public void Dispose() => _t.Dispose();

    private string Write(string name, string text) => Write(name, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Creates the parent folders first, so nested names such as "cd/track02.bin" can be written
    /// directly.
    /// </summary>
    private string Write(string name, byte[] bytes)
    {
        var path = _t.Sub(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Lowercase hex without dashes, the form in which results report hashes in
    /// Sha256ByRelativePath.
    /// </summary>
    private static string Sha(byte[] b) => BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant();

    [Fact]
    public void CatalogResolvesIdsAliasesExtensionsBiosAndHeaderRules()
    {
        // Lookup ignores surrounding spaces and case and accepts aliases; a DAT-style name with a
        // dated suffix still resolves.
        Assert.Equal("SNES", ConsoleSystemCatalog.ResolvePlatformId(" snes "));
        Assert.Equal("SNES", ConsoleSystemCatalog.ResolvePlatformId("Super Famicom"));
        Assert.Equal("Genesis", ConsoleSystemCatalog.ResolvePlatformId("Sega - Mega Drive - Genesis (20240101)"));
        // With no id, the second argument is an extension, here given without its dot.
        Assert.Equal("SNES", ConsoleSystemCatalog.ResolvePlatformId(null, "SFC"));
        Assert.Null(ConsoleSystemCatalog.ResolvePlatformId(null, ".chd")); // shared extension is never guessed
        Assert.Equal("PCEngineCD", ConsoleSystemCatalog.ResolvePlatformId("PCEngineCD"));
        Assert.Equal("PCEngineCD", ConsoleSystemCatalog.ResolvePlatformId("TurboGrafx-CD"));

        var ps1 = ConsoleSystemCatalog.BuildDefaultPlatforms().Single(p => p.PlatformId == "PS1");
        // PS1's default list includes scph5501.bin, marked required and carrying a verified
        // reference hash.
        Assert.Contains(ps1.RequiredBiosFiles, b => b.FileName == "scph5501.bin" && b.Required && b.IsVerifiedReferenceHash);
        var nes = ConsoleSystemCatalog.BuildDefaultPlatforms().Single(p => p.PlatformId == "NES");
        // NES names a header rule by id, and that rule's header is 16 bytes long.
        Assert.Contains(ConsoleSystemCatalog.BuildDefaultHeaderSkipRules(), r => r.RuleId == nes.HeaderRuleId && r.HeaderByteLength == 16);
    }

    [Fact]
    public void XmlDatKeepsEveryRomHeaderVersionAndDottedTitleRegion()
    {
        // A small XML DAT with two games: one has a serial and SHA-1, the other is a clone with a
        // status attribute.
        var dat = Write("gb.dat", """
            <?xml version="1.0"?>
            <datafile>
              <header><name>Nintendo - Game Boy</name><version>20240101-000000</version></header>
              <game name="Dr. Mario (World)"><serial>DMG-VUA</serial><rom name="Dr. Mario (World).gb" size="32768" crc="aabbccdd" sha1="0123456789abcdef0123456789abcdef01234567"/></game>
              <game name="Tetris (Japan)" cloneof="Tetris (World)"><rom name="Tetris (Japan).gb" size="32768" crc="11223344" status="verified"/></game>
            </datafile>
            """);

        var (header, records) = NoIntroRedumpDatParser.ParseDatFile(dat);

        // The platform comes from the header name, and the entry count equals the number of games,
        // 2.
        Assert.Equal(("GB", "20240101-000000", 2), (header.PlatformId, header.Version, header.EntryCount));
        // CRC is uppercased to AABBCCDD, and the region is read from the last tag, so the dot in
        // "Dr. Mario" does not cut the title.
        Assert.Equal(("Dr. Mario (World).gb", "DMG-VUA", "AABBCCDD", "World"), (records[0].RomName, records[0].Serial, records[0].Crc32, records[0].Region));
        // cloneof becomes ParentName and the status attribute is kept as given.
        Assert.Equal(("Japan", "Tetris (World)", "verified"), (records[1].Region, records[1].ParentName, records[1].Status));
        Assert.All(records, r => Assert.Equal(header.CatalogId, r.CatalogId));
    }

    [Fact]
    public void ClrMameProDatReadsHeaderPastParenthesesAndDatedNameResolves()
    {
        // A clrmamepro DAT whose header name has parentheses inside quotes, so the reader must not
        // end the header at those characters.
        var dat = Write("export.dat", """
            clrmamepro (
            	name "Nintendo - Super Nintendo Entertainment System (20240101-000000)"
            	description "Nintendo - Super Nintendo Entertainment System (20240101-000000)"
            	version 20240101-000000
            )

            game (
            	name "Super Mario World (USA)"
            	rom ( name "Super Mario World (USA).sfc" size 524288 crc B19ED489 md5 cdd3c8c37322978ca8669b34bc89c804 )
            )
            """);

        var (header, records) = NoIntroRedumpDatParser.ParseDatFile(dat);

        Assert.Equal(("SNES", "20240101-000000"), (header.PlatformId, header.Version));
        var rom = Assert.Single(records);
        // Size is read as a long, and the region comes from "(USA)" in the ROM name.
        Assert.Equal(("Super Mario World (USA).sfc", 524288L, "B19ED489", "USA"), (rom.RomName, rom.SizeBytes, rom.Crc32, rom.Region));
    }

    [Fact]
    public void ChecksumListDatReadsMd5Sha1AndCrcLines()
    {
        // A checksum list: the ";" line is a comment, and three line shapes follow. They are a
        // 32-digit hash before "*name", a 40-digit hash before two spaces and a name, and a name
        // followed by an 8-digit CRC.
        var dat = Write("Nintendo - Game Boy.txt", """
            ; comment
            0123456789abcdef0123456789abcdef *Tetris (World).gb
            0123456789abcdef0123456789abcdef01234567  Dr. Mario (Europe).gb
            Kirby (USA).gb 1a2b3c4d
            """);

        var (header, records) = NoIntroRedumpDatParser.ParseDatFile(dat);

        // The platform comes from the file name, since a list like this has no header.
        Assert.Equal("GB", header.PlatformId);
        Assert.Equal(3, records.Count);
        // The hash length picks the field: 32 digits land in Md5, 40 in Sha1, and the trailing 8
        // digits become the uppercased Crc32.
        Assert.Equal(("Tetris (World).gb", 32, "World"), (records[0].RomName, records[0].Md5.Length, records[0].Region));
        Assert.Equal((40, "Europe"), (records[1].Sha1.Length, records[1].Region));
        Assert.Equal(("Kirby (USA).gb", "1A2B3C4D"), (records[2].RomName, records[2].Crc32));
    }

    [Fact]
    public void FilenameMetadataAndTitleNormalization()
    {
        // The folder and extension are dropped; region, revision and a provenance code known to
        // the default tags are taken from the parentheses.
        var meta = DatTitleNormalizer.ParseFilename("roms/Super Mario Bros. 3 (USA) (Rev 1) (PR).nes", ConsoleSystemCatalog.BuildDefaultProvenanceTags());
        Assert.Equal(("Super Mario Bros. 3", "USA", "Rev 1", "PR"), (meta.CleanTitle, meta.Region, meta.Revision, meta.ExplicitProvenanceCode));

        // With no extension, "(Disc 2)" gives DiscNumber 2.
        var noExt = DatTitleNormalizer.ParseFilename("Dr. Mario (Japan) (Disc 2)");
        Assert.Equal(("Dr. Mario", "Japan", 2), (noExt.CleanTitle, noExt.Region, noExt.DiscNumber));
        // A dot inside the last tag is no extension.
        var dotted = DatTitleNormalizer.ParseFilename("Final Fantasy VII (USA) (Disc 1) (v1.1)");
        Assert.Equal(("v1.1", false), (dotted.Revision, dotted.HasMalformedTags));

        // Title keys ignore case and punctuation, so "Dr. Mario" and "dr mario" give the same key.
        Assert.Equal(DatTitleNormalizer.NormalizeTitleKey("Dr. Mario"), DatTitleNormalizer.NormalizeTitleKey("dr mario"));
    }

    [Fact]
    public void CopierHeadersAreDetectedByMagicAndBySize()
    {
        // 64 bytes starting with the iNES magic; the remaining bytes stay zero.
        var ines = new byte[64];
        "NES\x1A"u8.CopyTo(ines);
        // The magic alone selects the 16-byte rule, here for a 16 + 16384 byte file.
        Assert.Equal(16, HeaderlessRomStripper.DetectHeaderSkipLength(ines, 16 + 16384, "nes", null, out var rule));
        Assert.Equal("ines-16", rule);

        // With no magic, size decides: 512 KiB plus 512 extra bytes gives the 512-byte copier
        // rule, while exactly 512 KiB gives 0 and no rule.
        Assert.Equal(512, HeaderlessRomStripper.DetectHeaderSkipLength(new byte[64], 512 * 1024 + 512, ".smc", null, out rule));
        Assert.Equal("snes-copier-512", rule);
        Assert.Equal(0, HeaderlessRomStripper.DetectHeaderSkipLength(new byte[64], 512 * 1024, ".smc", null, out rule));
        Assert.Null(rule);
    }

    [Fact]
    public async Task ZipIsExtractedWithHashesAndCueSheet()
    {
        var bin = new byte[] { 1, 2, 3, 4 };
        var zipPath = _t.Sub("game.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // 23 bytes is the full length of the cue line written here, newline included.
            using (var s = zip.CreateEntry("disc/game.cue").Open()) s.Write(Encoding.ASCII.GetBytes("FILE \"game.bin\" BINARY\n"), 0, 23);
            using (var s = zip.CreateEntry("disc/game.bin").Open()) s.Write(bin, 0, bin.Length);
        }
        var dest = _t.Sub("out");

        // The expected entry uses a backslash path and an uppercase hash, and it still matches the
        // forward-slash key and lowercase hash checked below.
        var result = await MediaContainerExtractor.ExtractOrVerifyAsync(zipPath, dest,
            new MediaExtractionOptions(ExpectedChecksums: [new DiscChecksumEntry("disc\\game.bin", Sha(bin).ToUpperInvariant(), 4)]));

        Assert.True(result.Success, result.DiagnosticMessage);
        Assert.Equal(Path.Combine(dest, "disc", "game.bin"), result.PrimaryMediaPath);
        // The .bin becomes the primary media, and the .cue is reported separately.
        Assert.Equal(Path.Combine(dest, "disc", "game.cue"), result.CueSheetPath);
        Assert.Equal(Sha(bin), result.Sha256ByRelativePath["disc/game.bin"]);

        // An expected hash computed from different bytes makes extraction fail with a SHA-256
        // mismatch message instead of throwing.
        var bad = await MediaContainerExtractor.ExtractOrVerifyAsync(zipPath, _t.Sub("out2"),
            new MediaExtractionOptions(ExpectedChecksums: [new DiscChecksumEntry("disc/game.bin", Sha([9]))]));
        Assert.False(bad.Success);
        Assert.Contains("SHA-256 mismatch", bad.DiagnosticMessage);
    }

    [Fact]
    public async Task ZipEntryEscapingTheDestinationIsRefused()
    {
        var zipPath = _t.Sub("evil.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        using (var s = zip.CreateEntry("../escaped.bin").Open()) s.WriteByte(1);

        // An entry whose path climbs out of the destination raises InvalidOperationException, and
        // nothing is written beside the destination.
        await Assert.ThrowsAsync<InvalidOperationException>(() => MediaContainerExtractor.ExtractOrVerifyAsync(zipPath, _t.Sub("out")));
        Assert.False(File.Exists(_t.Sub("escaped.bin")));
    }

    [Fact]
    public async Task IsoAndBinCueAreVerifiedOrCopied()
    {
        var iso = Write("game.iso", [5, 6, 7]);
        // A plain ISO is only verified: the result points at the source file, and the destination
        // folder is never created.
        var isoResult = await MediaContainerExtractor.ExtractOrVerifyAsync(iso, _t.Sub("unused"));
        Assert.True(isoResult.Success);
        Assert.Equal((MediaContainerFormat.Iso, iso), (isoResult.Format, isoResult.PrimaryMediaPath));
        Assert.False(Directory.Exists(_t.Sub("unused")));

        Write("cd/Track 01.bin", [1]);
        Write("cd/track02.bin", [2]);
        // The cue names one track in quotes with a space and one without quotes; both must resolve
        // beside the cue.
        var cue = Write("cd/game.cue", "FILE \"Track 01.bin\" BINARY\n  TRACK 01 MODE2/2352\nFILE track02.bin BINARY\n");
        // CopyDirectMediaToDestination copies the cue set into ws, so the result paths point into
        // ws, with the first track as primary.
        var cueResult = await MediaContainerExtractor.ExtractOrVerifyAsync(cue, _t.Sub("ws"), new MediaExtractionOptions(CopyDirectMediaToDestination: true));
        Assert.True(cueResult.Success, cueResult.DiagnosticMessage);
        Assert.Equal((_t.Sub("ws", "Track 01.bin"), _t.Sub("ws", "game.cue")), (cueResult.PrimaryMediaPath, cueResult.CueSheetPath));
        // Three hashes: the cue sheet and both tracks.
        Assert.Equal(3, cueResult.Sha256ByRelativePath.Count);

        var missing = Write("cd/broken.cue", "FILE \"gone.bin\" BINARY\n");
        // A cue naming an absent file gives a diagnostic with "missing track".
        Assert.Contains("missing track", (await MediaContainerExtractor.ExtractOrVerifyAsync(missing, _t.Sub("ws2"))).DiagnosticMessage);
        // A FILE line climbing out of the cue's folder throws instead of reading the file.
        var escaping = Write("cd/evil.cue", "FILE \"../game.iso\" BINARY\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() => MediaContainerExtractor.ExtractOrVerifyAsync(escaping, _t.Sub("ws3")));
    }

    [Fact]
    public async Task SevenZipIsExtractedThroughTheExternalTool()
    {
        // With no folders given, 7zz or 7z has to be found elsewhere, such as on PATH; without it
        // this test fails at this assertion.
        var sevenZip = ToolResolver.ResolveTool("7zz", ["7zz", "7z"], null, null, null);
        Assert.True(sevenZip.IsAvailable, sevenZip.DiagnosticMessage);
        Write("src/game.iso", [1, 2, 3]);
        var archive = _t.Sub("game.7z");
        // Archiving from inside src stores game.iso at the archive root, which is why the result
        // path is out dir/game.iso.
        using (var p = Process.Start(new ProcessStartInfo(sevenZip.ResolvedPath, $"a \"{archive}\" game.iso") { WorkingDirectory = _t.Sub("src"), UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // the tool.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }

        // The destination name contains a space, so the tool must be given a quoted path.
        var result = await MediaContainerExtractor.ExtractOrVerifyAsync(archive, _t.Sub("out dir"), new MediaExtractionOptions(SevenZipOverridePath: sevenZip.ResolvedPath));

        Assert.True(result.Success, result.DiagnosticMessage);
        Assert.Equal(_t.Sub("out dir", "game.iso"), result.PrimaryMediaPath);
        Assert.Equal(Sha([1, 2, 3]), result.Sha256ByRelativePath["game.iso"]);

        // Cancelling stops a tool that is still extracting, so it writes nothing more.
        var slowTool = Write("slow/7z", "#!/bin/sh\nsleep 1\necho late > late.txt\n");
        Process.Start("chmod", $"+x \"{slowTool}\"")!.WaitForExit();
        // The token fires after 200 ms, well before the script would write. The two-second wait
        // after that gives a tool left running time to write before the check.
        using var cts = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            MediaContainerExtractor.ExtractOrVerifyAsync(archive, _t.Sub("cancelled"), new MediaExtractionOptions(SevenZipOverridePath: slowTool), cts.Token));
        await Task.Delay(2000);
        Assert.False(File.Exists(_t.Sub("cancelled", "late.txt")));
    }

    [Fact]
    public void AotCacheLayoutNestsUnderDataDirAndRefusesEscapingSegments()
    {
        // Spaces around the module id are trimmed, and files go under cache/<id>/<version>/ below
        // the given data folder.
        Assert.Equal(_t.Sub("cache", "game", "1.0", "game.Generated.dll"), AotCacheLayoutHelper.ResolveGeneratedAssemblyPath(_t.Path, " game ", "1.0"));
        Assert.Equal(_t.Sub("cache", "game", "1.0", "bringup.profile.json"), AotCacheLayoutHelper.ResolveBringupProfilePath(_t.Path, "game", "1.0"));
        // A ".." id or a version holding a separator would leave that layout, so both throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => AotCacheLayoutHelper.ResolveModuleCacheRoot(_t.Path, "..", "1.0"));
        Assert.Throws<ArgumentException>(() => AotCacheLayoutHelper.ResolveModuleCacheRoot(_t.Path, "game", "a/b"));
    }

    [Fact]
    public void IpsBpsAndUpsPatchesApply()
    {
        byte[] source = [0, 1, 2, 3, 4, 5, 6, 7];
        byte[] target = [0, 9, 9, 3, 4, 5, 6, 7, 8];
        // Read as IPS: record at offset 1 with 2 bytes (9, 9), then record at offset 8 with 1 byte
        // (8). This overwrites indexes 1 and 2 and grows the file to 9 bytes, which gives target.
        byte[] ips = [.. "PATCH"u8.ToArray(), 0, 0, 1, 0, 2, 9, 9, 0, 0, 8, 0, 1, 8, .. "EOF"u8.ToArray()];
        Assert.Equal(target, SoftPatchEngine.ApplyIpsPatchInMemory(source, ips));
        // The BPS and UPS patches are generated from the same pair and must rebuild the same
        // target.
        Assert.Equal(target, SoftPatchEngine.ApplyBpsPatchInMemory(source, SoftPatchEngine.CreateSimpleBpsPatch(source, target)));
        Assert.Equal(target, SoftPatchEngine.ApplyUpsPatchInMemory(source, SoftPatchEngine.CreateSimpleUpsPatch(source, target)));
    }

    [Fact]
    public void PatchesWithBadHeaderOrWrongSourceAreRefused()
    {
        byte[] source = [1, 2, 3];
        // The magic must be exactly PATCH.
        Assert.Throws<InvalidDataException>(() => SoftPatchEngine.ApplyIpsPatchInMemory(source, "PATCX00000EOF"u8.ToArray()));
        // Offset 0 and size 1 are given, but the data byte and EOF are missing, so the record is
        // cut short.
        Assert.Throws<InvalidDataException>(() => SoftPatchEngine.ApplyIpsPatchInMemory(source, "PATCH\0\0\0\0\x01"u8.ToArray()));
        var bps = SoftPatchEngine.CreateSimpleBpsPatch(source, [4]);
        // Applying a patch made for [1, 2, 3] to a different source of the same length is refused.
        Assert.Throws<InvalidDataException>(() => SoftPatchEngine.ApplyBpsPatchInMemory([1, 2, 4], bps));
        var ups = SoftPatchEngine.CreateSimpleUpsPatch(source, [4]);
        // Flipping every bit of one byte inside the UPS patch must make applying it fail.
        ups[5] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => SoftPatchEngine.ApplyUpsPatchInMemory(source, ups));
    }

    [Fact]
    public void ContainmentAcceptsTheBoundaryAndRefusesSiblingsAndClimbs()
    {
        var root = _t.Sub("App");
        // The root itself counts as contained, and "." segments are folded out of the returned
        // path.
        Assert.Equal(root, AppEnvironment.AssertPathContained(root, root));
        Assert.Equal(_t.Sub("App", "x", "y.bin"), AppEnvironment.AssertPathContained(Path.Combine(root, "x", ".", "y.bin"), root));
        // AppData starts with the same characters as App but is a sibling, so a plain prefix test
        // would wrongly pass it; it throws.
        Assert.Throws<InvalidOperationException>(() => AppEnvironment.AssertPathContained(_t.Sub("AppData", "y.bin"), root));
        // Climbing out of the root with ".." also throws.
        Assert.Throws<InvalidOperationException>(() => AppEnvironment.AssertPathContained(Path.Combine(root, "..", "y.bin"), root));
    }

    [Fact]
    public void ToolResolverPrefersOverrideThenBaseDirAndReportsMissingTool()
    {
        var overrideTool = Write("override/tool", [0]);
        var baseTool = Write("base/tool", [0]);
        // The override folder wins when it holds a candidate.
        Assert.Equal(overrideTool, ToolResolver.ResolveTool("t", ["tool"], _t.Sub("override"), _t.Sub("base"), null).ResolvedPath);
        // The override folder is missing and tool.exe exists nowhere, so "tool" from the base
        // folder is chosen ahead of the extra folder that also holds it.
        Assert.Equal(baseTool, ToolResolver.ResolveTool("t", ["tool.exe", "tool"], _t.Sub("nothing"), _t.Sub("base"), [_t.Sub("override")]).ResolvedPath);

        // A missing tool gives IsAvailable false and a diagnostic naming the candidate searched
        // for.
        var missing = ToolResolver.ResolveTool("t", ["no-such-tool-3f1c"], _t.Sub("nothing"), null, null);
        Assert.False(missing.IsAvailable);
        Assert.Contains("no-such-tool-3f1c", missing.DiagnosticMessage);
    }
}

/// <summary>A missing external tool, with PATH emptied for the test.</summary>
[Collection(ProcessStateCollection.Name)]
public sealed class FoundationRetroMissingToolTests : IDisposable
{
    private readonly TempDir _t = new();
    /// <summary>
    /// PATH belongs to the whole process, so it is saved here, restored in Dispose, and the class
    /// shares ProcessStateCollection.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        _t.Dispose();
    }

    [Fact]
    public async Task MissingSevenZipGivesToolMissingResult()
    {
        var archive = _t.Sub("game.7z");
        File.WriteAllBytes(archive, [0]);
        // PATH now holds only the temporary folder, which contains no 7z, so the tool cannot be
        // found there either.
        Environment.SetEnvironmentVariable("PATH", _t.Path);

        // The override path does not exist and the base folder holds no tool, so no candidate is
        // left.
        var result = await MediaContainerExtractor.ExtractOrVerifyAsync(archive, _t.Sub("out"), new MediaExtractionOptions(SevenZipOverridePath: _t.Sub("none", "7z"), ToolsBaseDirectory: _t.Path));

        Assert.False(result.Success);
        // A missing tool is reported through the result, marked IsToolMissingFallback, instead of
        // as an exception.
        Assert.True(result.IsToolMissingFallback);
        Assert.Contains("7z", result.DiagnosticMessage);
    }
}
