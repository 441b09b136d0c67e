/*
 * Decodes the 16-byte iNES or NES 2.0 header of a cartridge image into a CartRomHeader. Parse
 * checks length and magic, picks the layout from flags 7, then derives mapper, sizes, region,
 * trainer, battery and mirroring, with private helpers decoding NES 2.0 sizes. Bad input raises
 * InvalidDataException.
 */
using System;
using System.IO;

namespace reCart.Contracts;

/// <summary>
/// Shared, platform-neutral NES 2.0/iNES header parser.
/// </summary>
public static class CartRomHeaderParser
{
    public const int HeaderSizeBytes = 16;
    public const int TrainerSizeBytes = 512;

    public static CartRomHeader Parse(ReadOnlySpan<byte> romBytes)
    {
        if (romBytes.Length < HeaderSizeBytes)
        {
            throw new InvalidDataException($"Cartridge image is shorter than {HeaderSizeBytes}-byte iNES header.");
        }

        if (romBytes[0] != 0x4E || romBytes[1] != 0x45 || romBytes[2] != 0x53 || romBytes[3] != 0x1A)
        {
            throw new InvalidDataException("Missing iNES 'NES\\x1A' header magic.");
        }

        byte flags6 = romBytes[6];
        byte flags7 = romBytes[7];

        // Only flags 7 bits 2-3 equal to binary 10 select NES 2.0, e.g. 0x08 matches but 0x0C does
        // not; everything else is read as iNES 1.0.
        bool isNes20 = (flags7 & 0x0C) == 0x08;

        int prgBanks = romBytes[4];
        int chrBanks = romBytes[5];

        // Flags 6 bits 4-7 give the low nibble and flags 7 bits 4-7 the next, so flags6 0x41 with
        // flags7 0x10 gives mapper 0x14, or 20.
        ushort mapper = (ushort)((flags7 & 0xF0) | (flags6 >> 4));
        byte submapper = 0;

        int prgRomSize = prgBanks * CartPrgHeaderSynthesizer.PrgBankSizeBytes;
        int chrRomSize = chrBanks * 8192;
        // The iNES 1.0 path reads no RAM size: 8 KiB PRG-RAM is assumed, and 8 KiB CHR-RAM only
        // when there is no CHR-ROM.
        int prgRamSize = 8192;
        int chrRamSize = chrRomSize == 0 ? 8192 : 0;
        // Only the NES 2.0 branch changes this, so iNES 1.0 headers always report NTSC.
        var videoRegionStandard = CartVideoRegionStandard.Ntsc;

        if (isNes20)
        {
            mapper |= (ushort)((romBytes[8] & 0x0F) << 8);
            submapper = (byte)(romBytes[8] >> 4);

            prgRomSize = DecodeNes20Size(prgBanks, romBytes[9] & 0x0F, CartPrgHeaderSynthesizer.PrgBankSizeBytes);
            chrRomSize = DecodeNes20Size(chrBanks, (romBytes[9] >> 4) & 0x0F, 8192);

            prgRamSize = DecodeShiftSize(romBytes[10] & 0x0F) + DecodeShiftSize(romBytes[10] >> 4);
            chrRamSize = DecodeShiftSize(romBytes[11] & 0x0F) + DecodeShiftSize(romBytes[11] >> 4);
            if (chrRamSize == 0 && chrRomSize == 0)
            {
                chrRamSize = 8192;
            }

            // NES 2.0 byte 12 bits 0-1: timing/region. 0=NTSC, 1=PAL, 2=multi-region (prefer NTSC), 3=Dendy.
            videoRegionStandard = (romBytes[12] & 0x03) switch
            {
                1 => CartVideoRegionStandard.Pal,
                3 => CartVideoRegionStandard.Dendy,
                _ => CartVideoRegionStandard.Ntsc
            };
        }
        else if (!romBytes.Slice(12, 4).SequenceEqual(new byte[] { 0, 0, 0, 0 }))
        {
            // Old iNES 1.0 dumps often left garbage in bytes 12-15, which makes
            // flags 7 unreliable; keep only the mapper nibble from flags 6[7:4].
            mapper &= 0x0F;
            mapper |= (ushort)(flags6 >> 4);
        }

        bool hasTrainer = (flags6 & 0x04) != 0;
        bool batteryRam = (flags6 & 0x02) != 0;

        CartMirroringMode mirroring;
        // Flags 6 bit 3 (four-screen) wins over bit 0 (vertical); single-screen modes are never
        // produced here.
        if ((flags6 & 0x08) != 0)
        {
            mirroring = CartMirroringMode.FourScreen;
        }
        else if ((flags6 & 0x01) != 0)
        {
            mirroring = CartMirroringMode.Vertical;
        }
        else
        {
            mirroring = CartMirroringMode.Horizontal;
        }

        return new CartRomHeader(
            MapperId: mapper,
            SubmapperId: submapper,
            PrgRomSizeBytes: prgRomSize,
            ChrRomSizeBytes: chrRomSize,
            PrgRamSizeBytes: prgRamSize,
            ChrRamSizeBytes: chrRamSize,
            HasTrainer: hasTrainer,
            HasBatteryBackedRam: batteryRam,
            IsNes20: isNes20,
            Mirroring: mirroring,
            VideoRegionStandard: videoRegionStandard);
    }

    /// <summary>
    /// Usually a 12-bit count (nibble over byte) times unitBytes. Nibble 0xF switches to
    /// exponent-multiplier form: bits 2-7 are the exponent, capped at 30, and bits 0-1 pick
    /// multiplier 1, 3, 5 or 7, with the result clamped to unitBytes..64 MiB; for CHR, lsb 0x15
    /// gives 3 &lt;&lt; 5 = 96, raised to 8192.
    /// </summary>
    private static int DecodeNes20Size(int lsb, int msbNibble, int unitBytes)
    {
        if (msbNibble == 0xF)
        {
            int exponent = lsb >> 2;
            long multiplier = ((lsb & 0x3) * 2L) + 1L;
            long value = multiplier << Math.Min(30, exponent);
            return (int)Math.Clamp(value, unitBytes, 64L * 1024L * 1024L);
        }

        return ((msbNibble << 8) | lsb) * unitBytes;
    }

    private static int DecodeShiftSize(int shift)
    {
        // Shift 0 means no RAM; otherwise the size is 64 << shift, so 7 gives 8 KiB, and shifts
        // above 20 cap at 64 MiB.
        return shift == 0 ? 0 : 64 << Math.Min(20, shift);
    }
}
