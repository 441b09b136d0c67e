/*
 * Defines the contracts between a host and a recompiled game module (container, execution tier and
 * timing enums, plus manifest, host, module and render backend interfaces), and a static engine
 * that applies IPS, BPS and UPS soft patches to a ROM in memory. Each apply method takes the base
 * bytes and the patch bytes, returns a new array, and throws InvalidDataException when a header,
 * bounds, size or checksum check fails. BPS and UPS share one variable-length number codec and one
 * table-driven CRC-32. The two builder methods use the same codec and CRC, so their output
 * round-trips through the matching apply method.
 */
using System.Security.Cryptography;

namespace Foundation.Retro;

/// <summary>
/// Explicit values fix each member's number, so reordering members does not change stored or
/// compared values.
/// </summary>
public enum MediaContainerFormat
{
    Unknown = 0,
    Iso = 1,
    BinCue = 2,
    Chd = 3,
    SevenZip = 4,
    Zip = 5
}

public enum RecompExecutionTierMode
{
    AotPrimary = 0,
    JitBringup = 1,
    ThreadedIr = 2
}

public enum RecompTimingMode
{
    LockedCap = 0,
    Unlocked = 1
}

public interface IRecompModuleManifest
{
    string ModuleId { get; }
    string DisplayName { get; }
    string PlatformId { get; }
    string Version { get; }
    IReadOnlyList<DiscChecksumEntry> RequiredDiscChecksums { get; }
}

public interface IDecompPackageManifest
{
    string ModuleId { get; }
    string PlatformId { get; }
    string DecompSchemaVersion { get; }
    string TargetDecompTier { get; }
    string GoalDecompTier { get; }
    string PackageVersion { get; }
    string UpstreamResearchPath { get; }
}

public interface IRecompHost
{
    RecompHostOptions Options { get; }
    IRecompRenderBackend RenderBackend { get; }
    RecompFrameStats GetFrameStats();
    void SetTargetFps(double targetFps, bool unlock = false);
}

public interface IRecompGameModule
{
    IRecompModuleManifest Manifest { get; }
    IReadOnlyList<RecompPatchDescriptor> TimingPatches { get; }
    Task InitializeAsync(IRecompHost host, CancellationToken ct = default);
    Task StepFrameAsync(CancellationToken ct = default);
    Task LoadSaveStateAsync(string saveStatePath, CancellationToken ct = default);
}

public interface IRecompRenderBackend
{
    string BackendId { get; }
    int ScaleFactor { get; set; }
    void BeginFrame(int width, int height);
    void PresentRgba(int width, int height, ReadOnlySpan<byte> rgba);
}

public static class SoftPatchEngine
{
    /// <summary>
    /// Internal helper to apply an IPS patch purely in-memory.
    /// </summary>
    public static byte[] ApplyIpsPatchInMemory(byte[] baseRom, byte[] ipsPatch)
    {
        // At least 8 bytes are required: the five-byte magic plus the three-byte 'EOF' marker. The
        // smallest accepted patch therefore has no records.
        if (ipsPatch.Length < 8 ||
            ipsPatch[0] != (byte)'P' ||
            ipsPatch[1] != (byte)'A' ||
            ipsPatch[2] != (byte)'T' ||
            ipsPatch[3] != (byte)'C' ||
            ipsPatch[4] != (byte)'H')
        {
            throw new InvalidDataException("Invalid IPS header: expected 'PATCH' magic.");
        }

        // The ROM is copied into a growable list so records can write past its end. The extra 64
        // KiB only pre-sizes the capacity and adds no bytes.
        var working = new List<byte>(baseRom.Length + 65536);
        working.AddRange(baseRom);

        int p = 5;
        while (p + 3 <= ipsPatch.Length)
        {
            // The marker is tested before a record is parsed, so a record whose three offset bytes
            // spell the marker is also taken as the end.
            if (ipsPatch[p] == (byte)'E' && ipsPatch[p + 1] == (byte)'O' && ipsPatch[p + 2] == (byte)'F')
            {
                p += 3;
                // Exactly three bytes after the marker are read as a big-endian truncation length,
                // and any other trailing count is ignored. The cut only shrinks the output:
                // 0x000400 on a 2048-byte result keeps 1024 bytes, and a value at or past the size
                // changes nothing.
                if (p + 3 == ipsPatch.Length)
                {
                    int eofTruncation = (ipsPatch[p] << 16) | (ipsPatch[p + 1] << 8) | ipsPatch[p + 2];
                    if (eofTruncation >= 0 && eofTruncation < working.Count)
                    {
                        working.RemoveRange(eofTruncation, working.Count - eofTruncation);
                    }
                }
                return working.ToArray();
            }

            // A record header is a 3-byte big-endian offset and a 2-byte big-endian size, so a
            // data hunk holds at most 65535 bytes.
            if (p + 5 > ipsPatch.Length)
            {
                throw new InvalidDataException("Unexpected end of IPS patch stream.");
            }

            int offset = (ipsPatch[p] << 16) | (ipsPatch[p + 1] << 8) | ipsPatch[p + 2];
            int size = (ipsPatch[p + 3] << 8) | ipsPatch[p + 4];
            p += 5;

            // Size zero marks a run-length hunk: a 2-byte count and one fill byte follow. For
            // example, count 0x0010 with value 0xFF writes sixteen 0xFF bytes from the offset.
            if (size == 0)
            {
                if (p + 3 > ipsPatch.Length)
                {
                    throw new InvalidDataException("Truncated IPS RLE hunk.");
                }

                int rleCount = (ipsPatch[p] << 8) | ipsPatch[p + 1];
                byte rleValue = ipsPatch[p + 2];
                p += 3;

                // Zero padding lets a hunk start at or beyond the current end. Any gap before the
                // offset is zero-filled, and later records overwrite earlier ones where they
                // overlap.
                EnsureOutputCapacity(working, offset + rleCount);
                for (int r = 0; r < rleCount; r++)
                {
                    working[offset + r] = rleValue;
                }
            }
            else
            {
                if (p + size > ipsPatch.Length)
                {
                    throw new InvalidDataException("Truncated IPS data hunk.");
                }

                EnsureOutputCapacity(working, offset + size);
                for (int b = 0; b < size; b++)
                {
                    working[offset + b] = ipsPatch[p + b];
                }
                p += size;
            }
        }

        throw new InvalidDataException("IPS patch missing 'EOF' marker.");
    }

    /// <summary>
    /// Internal helper to apply a BPS patch purely in-memory.
    /// </summary>
    public static byte[] ApplyBpsPatchInMemory(byte[] sourceRom, byte[] bpsPatch)
    {
        // Nineteen bytes is the magic, three one-byte numbers (source size, target size, metadata
        // length) and the 12-byte footer, which is a patch with no actions.
        if (bpsPatch.Length < 12 + 7 ||
            bpsPatch[0] != (byte)'B' ||
            bpsPatch[1] != (byte)'P' ||
            bpsPatch[2] != (byte)'S' ||
            bpsPatch[3] != (byte)'1')
        {
            throw new InvalidDataException("Invalid BPS header: expected 'BPS1' magic.");
        }

        // The footer holds the source, target and patch CRC-32 values, read with BitConverter in
        // the machine's byte order.
        int footerStart = bpsPatch.Length - 12;
        uint expectedSourceCrc = BitConverter.ToUInt32(bpsPatch, footerStart);
        uint expectedTargetCrc = BitConverter.ToUInt32(bpsPatch, footerStart + 4);
        uint expectedPatchCrc = BitConverter.ToUInt32(bpsPatch, footerStart + 8);

        // The patch CRC covers every byte except its own last four, including the source and
        // target CRCs, and it is checked before the body is parsed.
        uint computedPatchCrc = ComputeCrc32UInt32(bpsPatch.AsSpan(0, bpsPatch.Length - 4));
        if (computedPatchCrc != expectedPatchCrc)
        {
            throw new InvalidDataException($"BPS patch CRC32 mismatch (expected {expectedPatchCrc:X8}, got {computedPatchCrc:X8}).");
        }

        // The source CRC and then its size are checked, so a wrong base ROM is rejected before any
        // output is allocated.
        uint computedSourceCrc = ComputeCrc32UInt32(sourceRom);
        if (computedSourceCrc != expectedSourceCrc)
        {
            throw new InvalidDataException($"BPS source ROM CRC32 mismatch (expected {expectedSourceCrc:X8}, got {computedSourceCrc:X8}).");
        }

        int p = 4;
        ulong sourceSize = DecodeBpsNumber(bpsPatch, ref p);
        if ((long)sourceSize != sourceRom.Length)
        {
            throw new InvalidDataException($"BPS source size mismatch (expected {sourceSize}, got {sourceRom.Length}).");
        }

        ulong targetSize = DecodeBpsNumber(bpsPatch, ref p);
        if (targetSize > (ulong)Array.MaxLength)
        {
            throw new InvalidDataException($"BPS target size {targetSize} exceeds the maximum supported size.");
        }

        ulong metadataLength = DecodeBpsNumber(bpsPatch, ref p);
        if (p > footerStart || metadataLength > (ulong)(footerStart - p))
        {
            throw new InvalidDataException("BPS metadata length exceeds patch bounds.");
        }
        p += (int)metadataLength;

        // Output is fixed at the declared size and starts zeroed. Both relative offsets persist
        // across actions, because each copy encodes only a displacement from where the previous
        // copy of that kind stopped.
        var targetRom = new byte[targetSize];
        int outPos = 0;

        long sourceRelativeOffset = 0;
        long outputRelativeOffset = 0;

        while (p < footerStart)
        {
            // Each action packs (length - 1) << 2 with a 2-bit type; for example, 0x0D is
            // TargetRead with length 4. Comparing length - 1 with the space left, before adding 1,
            // rejects writes past the target without int overflow.
            ulong action = DecodeBpsNumber(bpsPatch, ref p);
            ulong actionType = action & 3;
            if ((action >> 2) >= (ulong)(targetRom.Length - outPos))
            {
                throw new InvalidDataException("BPS action length exceeds target bounds.");
            }
            int length = (int)((action >> 2) + 1);

            switch (actionType)
            {
                case 0: // SourceRead
                    // SourceRead copies from the same position in the source as the write cursor,
                    // so outPos + length must stay within the source.
                    if (outPos + length > sourceRom.Length)
                    {
                        throw new InvalidDataException("BPS SourceRead exceeds source bounds.");
                    }
                    for (int i = 0; i < length; i++)
                    {
                        // The left index is evaluated before outPos++ runs on the right, so both
                        // sides use the same position.
                        targetRom[outPos] = sourceRom[outPos++];
                    }
                    break;

                case 1: // TargetRead
                    if (length > footerStart - p)
                    {
                        throw new InvalidDataException("BPS TargetRead exceeds patch bounds.");
                    }
                    for (int i = 0; i < length; i++)
                    {
                        targetRom[outPos++] = bpsPatch[p++];
                    }
                    break;

                case 2: // SourceCopy
                    // Displacements are sign-magnitude: the low bit is the sign and the rest is
                    // the magnitude. For example, 5 moves the offset back by 2, and 4 moves it
                    // forward by 2.
                    ulong sourceDisplacement = DecodeBpsNumber(bpsPatch, ref p);
                    sourceRelativeOffset += ((sourceDisplacement & 1) != 0 ? -1L : 1L) * (long)(sourceDisplacement >> 1);
                    if (sourceRelativeOffset < 0 || sourceRelativeOffset + length > sourceRom.Length)
                    {
                        throw new InvalidDataException("BPS SourceCopy exceeds source bounds.");
                    }
                    for (int i = 0; i < length; i++)
                    {
                        targetRom[outPos++] = sourceRom[sourceRelativeOffset++];
                    }
                    break;

                case 3: // TargetCopy
                    ulong targetDisplacement = DecodeBpsNumber(bpsPatch, ref p);
                    outputRelativeOffset += ((targetDisplacement & 1) != 0 ? -1L : 1L) * (long)(targetDisplacement >> 1);
                    // The start must lie in bytes already written, but the copy may overlap what
                    // it writes. For example, a start of outPos - 1 with length 8 repeats the last
                    // byte eight times.
                    if (outputRelativeOffset < 0 || outputRelativeOffset >= outPos)
                    {
                        throw new InvalidDataException("BPS TargetCopy exceeds target bounds.");
                    }
                    for (int i = 0; i < length; i++)
                    {
                        targetRom[outPos++] = targetRom[outputRelativeOffset++];
                    }
                    break;
            }
        }

        // Bytes that no action wrote stay zero, and the whole array must match the target CRC from
        // the footer.
        uint computedTargetCrc = ComputeCrc32UInt32(targetRom);
        if (computedTargetCrc != expectedTargetCrc)
        {
            throw new InvalidDataException($"BPS output target CRC32 mismatch (expected {expectedTargetCrc:X8}, got {computedTargetCrc:X8}).");
        }

        return targetRom;
    }

    /// <summary>
    /// Checksum-backed deterministic pseudo-patch creator for testing.
    /// </summary>
    public static byte[] CreateSimpleBpsPatch(byte[] sourceBytes, byte[] targetBytes)
    {
        // Builds the smallest valid patch: no metadata and a single TargetRead carrying the whole
        // target, which depends on the source only through its size and CRC.
        using var ms = new MemoryStream();
        ms.Write("BPS1"u8);

        EncodeBpsNumber(ms, (ulong)sourceBytes.Length);
        EncodeBpsNumber(ms, (ulong)targetBytes.Length);
        EncodeBpsNumber(ms, 0UL);

        // An empty target gets no action, since a stored length - 1 cannot express zero.
        if (targetBytes.Length > 0)
        {
            EncodeBpsNumber(ms, (((ulong)targetBytes.Length - 1) << 2) | 1);
            ms.Write(targetBytes, 0, targetBytes.Length);
        }

        uint sourceCrc = ComputeCrc32UInt32(sourceBytes);
        uint targetCrc = ComputeCrc32UInt32(targetBytes);

        ms.Write(BitConverter.GetBytes(sourceCrc));
        ms.Write(BitConverter.GetBytes(targetCrc));

        // The patch CRC is taken over everything written so far, both CRCs included, which is the
        // span the apply method checks.
        byte[] currentPatchBytes = ms.ToArray();
        uint patchCrc = ComputeCrc32UInt32(currentPatchBytes);
        ms.Write(BitConverter.GetBytes(patchCrc));

        return ms.ToArray();
    }

    public static byte[] ApplyUpsPatchInMemory(byte[] sourceRom, byte[] upsPatch)
    {
        if (upsPatch.Length < 12 + 6 ||
            upsPatch[0] != (byte)'U' ||
            upsPatch[1] != (byte)'P' ||
            upsPatch[2] != (byte)'S' ||
            upsPatch[3] != (byte)'1')
        {
            throw new InvalidDataException("Invalid UPS header: expected 'UPS1' magic.");
        }

        int footerStart = upsPatch.Length - 12;
        uint expectedSourceCrc = BitConverter.ToUInt32(upsPatch, footerStart);
        uint expectedTargetCrc = BitConverter.ToUInt32(upsPatch, footerStart + 4);
        uint expectedPatchCrc = BitConverter.ToUInt32(upsPatch, footerStart + 8);

        uint computedPatchCrc = ComputeCrc32UInt32(upsPatch.AsSpan(0, upsPatch.Length - 4));
        if (computedPatchCrc != expectedPatchCrc)
        {
            throw new InvalidDataException($"UPS patch CRC32 mismatch (expected {expectedPatchCrc:X8}, got {computedPatchCrc:X8}).");
        }

        int p = 4;
        ulong readSize = DecodeBpsNumber(upsPatch, ref p);
        ulong writeSize = DecodeBpsNumber(upsPatch, ref p);

        // UPS is reversible. Input matching the source size and CRC applies forward; input
        // matching the target size and CRC applies backward and yields the source. This works
        // because each hunk stores source XOR target.
        uint matchedSourceCrc = ComputeCrc32UInt32(sourceRom);
        ulong outputSize;
        uint expectedOutputCrc;
        if (sourceRom.Length == (long)readSize && matchedSourceCrc == expectedSourceCrc)
        {
            outputSize = writeSize;
            expectedOutputCrc = expectedTargetCrc;
        }
        else if (sourceRom.Length == (long)writeSize && matchedSourceCrc == expectedTargetCrc)
        {
            outputSize = readSize;
            expectedOutputCrc = expectedSourceCrc;
        }
        else
        {
            throw new InvalidDataException($"UPS source ROM size/CRC32 mismatch (got size {sourceRom.Length}, CRC {matchedSourceCrc:X8}; expected {readSize}/{expectedSourceCrc:X8}).");
        }

        var output = new byte[outputSize];
        // Output starts as the input truncated or zero-extended to the output size, so untouched
        // bytes carry over unchanged.
        Buffer.BlockCopy(sourceRom, 0, output, 0, (int)Math.Min((ulong)sourceRom.Length, outputSize));

        long relativeOffset = 0;
        // Each hunk is a skip count, then XOR bytes ending at a zero byte, and the terminator
        // consumes a position too. For example, skip 3 followed by 0x0F 0x00 changes offset 3 and
        // resumes at offset 5.
        while (p < footerStart)
        {
            relativeOffset += (long)DecodeBpsNumber(upsPatch, ref p);

            while (p < footerStart)
            {
                byte xorByte = upsPatch[p++];
                if (xorByte == 0)
                {
                    relativeOffset++;
                    break;
                }

                // XOR bytes outside the output are consumed but ignored. Positions past the
                // input's end XOR against zero, which is how a growing patch writes its new tail.
                if (relativeOffset >= 0 && (ulong)relativeOffset < outputSize)
                {
                    byte sourceByte = (ulong)relativeOffset < (ulong)sourceRom.Length ? sourceRom[relativeOffset] : (byte)0;
                    output[relativeOffset] = (byte)(sourceByte ^ xorByte);
                }

                relativeOffset++;
            }
        }

        uint computedOutputCrc = ComputeCrc32UInt32(output);
        if (computedOutputCrc != expectedOutputCrc)
        {
            throw new InvalidDataException($"UPS output target CRC32 mismatch (expected {expectedOutputCrc:X8}, got {computedOutputCrc:X8}).");
        }

        return output;
    }

    public static byte[] CreateSimpleUpsPatch(byte[] sourceBytes, byte[] targetBytes)
    {
        using var ms = new MemoryStream();
        ms.Write("UPS1"u8);
        EncodeBpsNumber(ms, (ulong)sourceBytes.Length);
        EncodeBpsNumber(ms, (ulong)targetBytes.Length);

        // Both arrays are compared as if zero-padded to the longer length, the same view the apply
        // method takes.
        int maxLength = Math.Max(sourceBytes.Length, targetBytes.Length);
        int relativeStart = 0;
        int position = 0;
        while (position < maxLength)
        {
            int sourceByte = position < sourceBytes.Length ? sourceBytes[position] : 0;
            byte targetByte = position < targetBytes.Length ? targetBytes[position] : (byte)0;
            if (sourceByte == targetByte)
            {
                position++;
                continue;
            }

            // Skips are measured from just after the previous terminator. For example, single
            // changed bytes at positions 2 and 7 encode skips 2 and 3.
            EncodeBpsNumber(ms, (ulong)(position - relativeStart));
            while (position < maxLength)
            {
                int sourceXorByte = position < sourceBytes.Length ? sourceBytes[position] : 0;
                byte targetXorByte = position < targetBytes.Length ? targetBytes[position] : (byte)0;
                byte xorByte = (byte)(sourceXorByte ^ targetXorByte);
                if (xorByte == 0)
                {
                    break;
                }

                ms.WriteByte(xorByte);
                position++;
            }

            // The zero terminator stands for the first matching position, so that position is
            // consumed too. At the end of the data it steps past maxLength, which ends the loop.
            ms.WriteByte(0);
            position++;
            relativeStart = position;
        }

        uint sourceCrc = ComputeCrc32UInt32(sourceBytes);
        uint targetCrc = ComputeCrc32UInt32(targetBytes);
        ms.Write(BitConverter.GetBytes(sourceCrc));
        ms.Write(BitConverter.GetBytes(targetCrc));

        byte[] currentPatchBytes = ms.ToArray();
        uint patchCrc = ComputeCrc32UInt32(currentPatchBytes);
        ms.Write(BitConverter.GetBytes(patchCrc));

        return ms.ToArray();
    }

    private static readonly uint[] Crc32Table = BuildCrc32Table();

    /// <summary>
    /// Precomputes the CRC of every byte value with the reflected polynomial 0xEDB88320 of standard
    /// CRC-32, so the main loop needs one lookup per byte.
    /// </summary>
    private static uint[] BuildCrc32Table()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint crc = i;
            for (int j = 0; j < 8; j++)
            {
                crc = ((crc & 1) != 0) ? 0xEDB88320 ^ (crc >> 1) : (crc >> 1);
            }
            table[i] = crc;
        }
        return table;
    }

    public static uint ComputeCrc32UInt32(ReadOnlySpan<byte> data)
    {
        // The all-ones initial value and final inversion are those of standard CRC-32, so results
        // match common tools. An empty span returns 0.
        uint crc = 0xFFFFFFFF;
        var table = Crc32Table;
        for (int i = 0; i < data.Length; ++i)
        {
            crc = table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
        }
        return crc ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// Reads a variable-length number: 7 bits per byte, low group first, with the high bit marking
    /// the last byte. Each continuation adds the next shift, so 0x2C 0x81 decodes to 44 + 128 + 128
    /// = 300.
    /// </summary>
    private static ulong DecodeBpsNumber(byte[] data, ref int pos)
    {
        ulong result = 0;
        ulong shift = 1;
        while (true)
        {
            if (pos >= data.Length) throw new InvalidDataException("Truncated BPS variable-length number.");
            byte b = data[pos++];
            result += (ulong)(b & 0x7F) * shift;
            if ((b & 0x80) != 0) break;
            shift <<= 7;
            result += shift;
        }
        return result;
    }

    /// <summary>
    /// This is the inverse of DecodeBpsNumber: decrementing after each non-final byte undoes the
    /// added shift. For example, 128 encodes as 0x00 0x80 and 300 as 0x2C 0x81.
    /// </summary>
    private static void EncodeBpsNumber(Stream stream, ulong data)
    {
        while (true)
        {
            ulong b = data & 0x7F;
            data >>= 7;

            if (data == 0)
            {
                stream.WriteByte((byte)(0x80 | b));
                break;
            }
            else
            {
                stream.WriteByte((byte)b);
                data--;
            }
        }
    }

    /// <summary>
    /// Appends zero bytes one at a time; a required count at or below the current size changes
    /// nothing.
    /// </summary>
    private static void EnsureOutputCapacity(List<byte> buf, int requiredCount)
    {
        while (buf.Count < requiredCount)
        {
            buf.Add(0);
        }
    }
}
