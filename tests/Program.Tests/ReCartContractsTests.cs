/*
 * Checks the reCart contract types directly, with no process or file state. It covers cartridge
 * header parsing and synthesis, JSON round trips of the package manifest and AOT recipe, region
 * timing profiles, and the string codecs for tier, region and render backend ids. Each round-trip
 * test deserializes hand-written JSON, validates it, serializes it, then deserializes again and
 * compares. Fields and unknown members must therefore survive both directions.
 */
using Foundation.Retro;
using reCart.Contracts;
using Xunit;

namespace Program.Tests;

/// <summary>reCart.Contracts: cartridge headers, package manifest, AOT recipe, timing and id codecs.</summary>
public sealed class ReCartContractsTests
{
    /// <summary>
    /// Builds a 16-byte header: four fixed leading bytes, the tail, then zeros. For example, a
    /// 4-byte tail gives 4 + 4 + 8 = 16. A tail longer than 12 makes the padding size negative and
    /// throws.
    /// </summary>
    private static byte[] Header(params byte[] tail) => [0x4E, 0x45, 0x53, 0x1A, .. tail, .. new byte[12 - tail.Length]];

    [Fact]
    public void InesHeaderIsParsed()
    {
        var h = CartRomHeaderParser.Parse(Header(2, 1, 0x13, 0x00));
        // Record equality requires every field to match.
        Assert.Equal(new CartRomHeader(1, 0, 32768, 8192, 8192, 0, false, true, false, CartMirroringMode.Vertical, CartVideoRegionStandard.Ntsc), h);
    }

    [Fact]
    public void Nes20HeaderIsParsed()
    {
        var h = CartRomHeaderParser.Parse(Header(2, 0, 0x4C, 0x08, 0x21, 0x00, 0x07, 0x00, 0x01));
        Assert.Equal(new CartRomHeader(0x104, 2, 32768, 0, 8192, 8192, true, false, true, CartMirroringMode.FourScreen, CartVideoRegionStandard.Pal), h);
    }

    [Fact]
    public void BadHeaderIsRefused()
    {
        // Fifteen bytes are too short, and sixteen zero bytes lack the leading signature.
        Assert.Throws<InvalidDataException>(() => CartRomHeaderParser.Parse(new byte[15]));
        Assert.Throws<InvalidDataException>(() => CartRomHeaderParser.Parse(new byte[16]));
    }

    [Fact]
    public void SynthesizedPrgHeaderReadsBack()
    {
        // Two raw PRG banks with no header.
        var raw = new byte[2 * CartPrgHeaderSynthesizer.PrgBankSizeBytes];
        raw[0] = 0xA9;
        var rom = CartPrgHeaderSynthesizer.SynthesizeIfHeaderless(raw);
        // A 16-byte header is prepended, so the original first byte moves to index 16.
        Assert.Equal(16 + raw.Length, rom.Length);
        Assert.Equal(0xA9, rom[16]);
        var h = CartRomHeaderParser.Parse(rom);
        // With no options, the defaults are mapper 2, 8192 bytes of CHR RAM, vertical mirroring
        // and no NES 2.0.
        Assert.Equal((2, 32768, 8192, CartMirroringMode.Vertical, false), (h.MapperId, h.PrgRomSizeBytes, h.ChrRamSizeBytes, h.Mirroring, h.IsNes20));

        // Mapper 0x104 with a submapper comes back with IsNes20 set and the Dendy region.
        var dendy = CartRomHeaderParser.Parse(CartPrgHeaderSynthesizer.SynthesizeIfHeaderless(raw, 0x104, 3, CartMirroringMode.Horizontal, CartVideoRegionStandard.Dendy));
        Assert.Equal((0x104, 3, true, CartVideoRegionStandard.Dendy), (dendy.MapperId, dendy.SubmapperId, dendy.IsNes20, dendy.VideoRegionStandard));

        // Input that already has a header comes back as the same array instance.
        Assert.Same(rom, CartPrgHeaderSynthesizer.SynthesizeIfHeaderless(rom));
        // 1000 bytes is not a whole number of PRG banks.
        Assert.Throws<InvalidDataException>(() => CartPrgHeaderSynthesizer.SynthesizeIfHeaderless(new byte[1000]));
    }

    [Fact]
    public void PackageManifestRoundTripsThroughJson()
    {
        // The input has a comment, a trailing comma, a capitalized Title that lands in
        // DisplayName, and an uppercase region, all of which are accepted.
        var m = CartPackageManifest.Deserialize("""
            {
              // comments and unknown members are kept
              "moduleId": "selvonia",
              "Title": "Outer Fortress",
              "videoRegionStandard": "PAL",
              "defaultFramerateMode": "unlocked",
              "requiredDiscChecksums": [ { "relativePath": "game.nes", "expectedSha256": "ab", "expectedSizeBytes": 40976 } ],
              "custom": { "x": 1 },
            }
            """);
        m.Validate();

        var again = CartPackageManifest.Deserialize(m.Serialize());

        Assert.Equal(("selvonia", "Outer Fortress", CartVideoRegionStandard.Pal, RecompTimingMode.Unlocked), (again.ModuleId, again.DisplayName, again.VideoRegionStandard, again.DefaultFramerateMode));
        Assert.Equal(new DiscChecksumEntry("game.nes", "ab", 40976), Assert.Single(again.RequiredDiscChecksums));
        // The unknown member survives in ExtensionData.
        Assert.Equal(1, again.ExtensionData!["custom"].GetProperty("x").GetInt32());
        // An absent engineId takes the engine constant.
        Assert.Equal(CartEngineConstants.EngineId, again.EngineId);
        // A whitespace-only moduleId fails validation.
        Assert.Throws<InvalidDataException>(() => CartPackageManifest.Deserialize("""{ "moduleId": " " }""").Validate());
    }

    [Fact]
    public void AotRecipeRoundTripsThroughJsonAndYieldsSeeds()
    {
        // Addresses appear in three forms: with a $ prefix, with 0x, and as bare hex.
        var spec = CartAotRecipeSpec.Deserialize("""
            {
              "moduleId": "selvonia",
              "mapperId": 2,
              "entryAddresses": [ "$C000", "0xFFFA" ],
              "seeds": [ { "prgBank": 3, "address": "8000", "kind": "jsr" }, { "address": "0xC000" } ],
              "extra": true
            }
            """);
        spec.Validate();

        var again = CartAotRecipeSpec.Deserialize(spec.Serialize());

        // Seeds without prgBank take the given bank 7. The $C000 entry repeats the second seed and
        // appears only once.
        Assert.Equal([(3u, (ushort)0x8000), (7u, (ushort)0xC000), (7u, (ushort)0xFFFA)], again.ToSeedTuples(7));
        Assert.Equal(("jsr", true), (again.Seeds[0].Kind, again.ExtensionData!["extra"].GetBoolean()));
        // $10000 does not fit in 16 bits.
        Assert.Throws<InvalidDataException>(() => CartAotRecipeSpec.Deserialize("""{ "moduleId": "m", "entryAddresses": [ "$10000" ] }""").Validate());
        // A recipe holding only moduleId fails validation.
        Assert.Throws<InvalidDataException>(() => CartAotRecipeSpec.Deserialize("""{ "moduleId": "m" }""").Validate());
    }

    [Fact]
    public void RegionTimingProfilesFollowTheRegion()
    {
        // Auto falls back to the 262-scanline timing.
        Assert.Equal((262, 60.0988), (CartRegionTimingProfile.ForRegion(CartVideoRegionStandard.Auto).ScanlinesPerFrame, CartRegionTimingProfile.ForRegion(CartVideoRegionStandard.Ntsc).FrameRateHz));
        Assert.Equal((312, 50.007), (CartRegionTimingProfile.ForRegion(CartVideoRegionStandard.Pal).ScanlinesPerFrame, CartRegionTimingProfile.ForRegion(CartVideoRegionStandard.Pal).FrameRateHz));
        Assert.Equal(291, CartRegionTimingProfile.ForRegion(CartVideoRegionStandard.Dendy).VBlankStartScanline);
    }

    [Fact]
    public void TierRegionAndBackendIdsRoundTrip()
    {
        foreach (var tier in Enum.GetValues(typeof(CartExecutionTierMode)).Cast<CartExecutionTierMode>())
            Assert.Equal(tier, CartExecutionTierModeCodec.Parse(CartExecutionTierModeCodec.ToCanonicalId(tier)));
        // An unknown id falls back to StaticAotOnly.
        Assert.Equal(CartExecutionTierMode.StaticAotOnly, CartExecutionTierModeCodec.Parse("bogus"));
        // Parsing trims whitespace and ignores case.
        Assert.Equal("Oracle (Quarantined)", CartExecutionTierModeCodec.ToDisplayLabel(CartExecutionTierModeCodec.Parse(" Oracle ")));

        foreach (var region in Enum.GetValues(typeof(CartVideoRegionStandard)).Cast<CartVideoRegionStandard>())
            Assert.Equal(region, CartVideoRegionCodec.Parse(CartVideoRegionCodec.ToCanonicalId(region)));

        // DX12 maps to DirectX and a blank id to OpenGl. An unknown id comes back trimmed and
        // lowercased.
        Assert.Equal((CartRenderBackendIds.DirectX, CartRenderBackendIds.OpenGl, CartRenderBackendIds.ParallelCpu, "metal"),
            (CartRenderBackendIds.NormalizeCli("DX12"), CartRenderBackendIds.NormalizeCli(" "), CartRenderBackendIds.NormalizeCli("parallelCpu"), CartRenderBackendIds.NormalizeCli(" Metal ")));
    }
}
