namespace reCart.Contracts;

/// <summary>
/// Deterministic synthesizer that adds a standard 16-byte iNES header to a
/// headerless raw PRG bank image, preserving identical game behavior while
/// supporting tools that expect a headered image.
/// </summary>
public static class CartPrgHeaderSynthesizer
{
    /// <summary>Standard 16 KiB PRG ROM bank size in bytes.</summary>
    public const int PrgBankSizeBytes = 16384;

    /// <summary>
    /// Determines whether the provided byte span starts with the standard
    /// iNES magic signature ("NES\x1A").
    /// </summary>
    public static bool HasInesMagic(ReadOnlySpan<byte> bytes)
        => bytes.Length >= CartRomHeaderParser.HeaderSizeBytes &&
           bytes[0] == (byte)'N' &&
           bytes[1] == (byte)'E' &&
           bytes[2] == (byte)'S' &&
           bytes[3] == 0x1A;

    /// <summary>
    /// If the byte array is a headerless 16 KiB*N PRG blob, returns a new byte
    /// array with a prepended standard 16-byte iNES header (preserving game
    /// behavior identically).
    /// If it already contains iNES magic, returns it unchanged.
    /// </summary>
    /// <param name="rawBytes">Raw headerless PRG bank file contents.</param>
    /// <param name="mapperId">Mapper discriminator embedded in header bytes 6-8.</param>
    /// <param name="submapperId">NES 2.0 submapper discriminator.</param>
    /// <param name="mirroring">Default mirroring mode flags written to byte 6.</param>
    /// <param name="region">Video standard flags written to byte 9/12.</param>
    /// <exception cref="InvalidDataException">
    /// Thrown when raw bytes are zero-length or not an exact multiple of 16 KiB.
    /// </exception>
    public static byte[] SynthesizeIfHeaderless(
        byte[] rawBytes,
        ushort mapperId = 2, // UxROM default
        byte submapperId = 0,
        CartMirroringMode mirroring = CartMirroringMode.Vertical,
        CartVideoRegionStandard region = CartVideoRegionStandard.Ntsc)
    {
        ArgumentNullException.ThrowIfNull(rawBytes);

        // An image that already has a header is returned as the same array, not a copy. The caller
        // must not assume it got a new buffer.
        if (HasInesMagic(rawBytes))
        {
            return rawBytes;
        }

        // Zero-length input, or input that is not a whole number of 16 KiB banks, is rejected. For
        // example, 40960 bytes is 2.5 banks and throws.
        if (rawBytes.Length == 0 || rawBytes.Length % PrgBankSizeBytes != 0)
        {
            throw new InvalidDataException(
                $"Headerless PRG image length ({rawBytes.Length} bytes) is not a valid positive multiple of {PrgBankSizeBytes} bytes.");
        }

        // For example, 32768 bytes gives 2 banks, and 0x02 is written to byte 4.
        int prgBanks = rawBytes.Length / PrgBankSizeBytes;
        // The bank count must fit in byte 4, so 256 or more banks (4 MiB or more) is rejected.
        if (prgBanks > 0xFF)
        {
            throw new InvalidDataException(
                $"Headerless PRG bank count {prgBanks} exceeds iNES 8-bit header limit.");
        }

        // New buffer with the 16-byte header first and the PRG data after it. Bytes not set below
        // stay zero.
        var synthesized = new byte[CartRomHeaderParser.HeaderSizeBytes + rawBytes.Length];

        // Magic: "NES" + MS-DOS EOF (0x1A)
        synthesized[0] = (byte)'N';
        synthesized[1] = (byte)'E';
        synthesized[2] = (byte)'S';
        synthesized[3] = 0x1A;

        // Byte 4: PRG-ROM bank count (16 KiB each)
        synthesized[4] = (byte)prgBanks;

        // Byte 5: CHR-ROM bank count (0 = CHR-RAM)
        synthesized[5] = 0;

        // Byte 6: Flags 6 — low mapper nibble and mirroring
        byte flags6 = (byte)((mapperId & 0x0F) << 4);
        // Horizontal mirroring leaves bits 0 and 3 clear. Four-screen sets only bit 3 and leaves
        // bit 0 clear.
        if (mirroring == CartMirroringMode.Vertical) flags6 |= 0x01;
        else if (mirroring == CartMirroringMode.FourScreen) flags6 |= 0x08;
        // Battery RAM bit is left cleared here.
        synthesized[6] = flags6;

        // Byte 7: Flags 7 — high mapper nibble + NES 2.0 header signature bits (0x08)
        bool isNes20 = mapperId > 0xFF || submapperId > 0 || region == CartVideoRegionStandard.Dendy;
        // Mapper bits 4-7 go in the high nibble of flags 7. For example, mapper 0x42 sets byte 6
        // to 0x21 for Vertical and byte 7 to 0x40.
        byte flags7 = (byte)(mapperId & 0xF0);
        // The NES 2.0 header form is used only when iNES 1.0 cannot express the values: mapper
        // above 255, a nonzero submapper, or Dendy timing.
        if (isNes20) flags7 |= 0x08;
        synthesized[7] = flags7;

        // Bytes 8-15: NES 2.0 extensions (written when NES 2.0 signature is active)
        if (isNes20)
        {
            // Byte 8: Submapper (high nibble) + mapper bits 11-8 (low nibble)
            synthesized[8] = (byte)(((submapperId & 0x0F) << 4) | ((mapperId >> 8) & 0x0F));
            // Byte 9: PRG/CHR ROM MSB sizes — all zero (banks < 256)
            // Byte 12: CPU / PPU Timing
            // 0x00: RP2A03 NTSC, 0x01: RP2A07 PAL, 0x02: multi-region, 0x03: Dendy
            synthesized[12] = region switch
            {
                CartVideoRegionStandard.Pal => 0x01,
                CartVideoRegionStandard.Dendy => 0x03,
                _ => 0x00
            };
        }
        else if (region == CartVideoRegionStandard.Pal)
        {
            // iNES 1.0 PAL bit
            synthesized[9] = 0x01;
        }

        // Copy exact raw game PRG banks immediately after header
        Buffer.BlockCopy(rawBytes, 0, synthesized, CartRomHeaderParser.HeaderSizeBytes, rawBytes.Length);

        // The caller receives a new array 16 bytes longer than the input, which remains unchanged.
        return synthesized;
    }
}
