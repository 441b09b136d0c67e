using System.Buffers;

namespace Foundation.Retro;

/// <summary>
/// Binary analyzer that inspects leading byte streams to detect prepended emulator metadata headers (e.g., 512-byte SNES copier headers).
/// </summary>
public static class HeaderlessRomStripper
{
    /// <summary>
    /// Analyzes a leading byte buffer and returns the exact number of bytes to skip when extracting raw ROM media.
    /// </summary>
    /// <param name="leadingBytes">Bytes from the start of the source file.</param>
    /// <param name="totalFileSize">Total size of the source file.</param>
    /// <param name="fileExtension">File extension (e.g., ".sfc", ".gb").</param>
    /// <param name="rules">Active header detection rule catalog.</param>
    /// <param name="matchedRuleId">Returns the ID of the matched rule if found.</param>
    /// <returns>Number of bytes to skip (0 if no match).</returns>
    public static int DetectHeaderSkipLength(
        ReadOnlySpan<byte> leadingBytes,
        long totalFileSize,
        string fileExtension,
        IReadOnlyList<RetroHeaderSkipRule> rules,
        out string matchedRuleId)
    {
        matchedRuleId = null;
        // A null rule list uses the default catalog; an empty list disables detection.
        var activeRules = rules ?? ConsoleSystemCatalog.BuildDefaultHeaderSkipRules();
        if (activeRules.Count == 0 || totalFileSize <= 0L) return 0;

        // The extension is compared with a leading dot added when it is missing, e.g. "sfc"
        // becomes ".sfc".
        string normExt = fileExtension.StartsWith('.') ? fileExtension.ToLowerInvariant() : "." + fileExtension.ToLowerInvariant();

        // Rules are tried in order and the first match wins, so more specific rules must come
        // first.
        foreach (var rule in activeRules)
        {
            if (rule.HeaderByteLength <= 0) continue;
            // A file no larger than the header cannot have a header followed by data.
            if (totalFileSize <= rule.HeaderByteLength) continue;

            // 1. Extension Match
            if (rule.ApplicableExtensions.Count > 0)
            {
                bool extMatched = rule.ApplicableExtensions.Any(e => string.Equals(e, normExt, StringComparison.OrdinalIgnoreCase));
                if (!extMatched) continue;
            }

            // 2. Size Modulo Heuristic (e.g., file size modulo 1024 == 512)
            if (rule.SizeModulo.HasValue && rule.SizeModulo.Value > 0 && rule.ExpectedRemainder.HasValue)
            {
                // Example: a 1024 modulo with remainder 512 matches a 1,049,088-byte file, which
                // is 1 MiB plus a 512-byte header.
                if (totalFileSize % rule.SizeModulo.Value != rule.ExpectedRemainder.Value) continue;
            }

            // 3. Magic / Signature Match
            if (!string.IsNullOrWhiteSpace(rule.MagicHex))
            {
                byte[] magicBytes = Convert.FromHexString(rule.MagicHex);
                // Rules whose signature lies past the supplied bytes are skipped rather than
                // failing.
                if (leadingBytes.Length < rule.MagicByteOffset + magicBytes.Length) continue;
                var slice = leadingBytes.Slice(rule.MagicByteOffset, magicBytes.Length);
                if (!slice.SequenceEqual(magicBytes)) continue;
            }

            matchedRuleId = rule.RuleId;
            return rule.HeaderByteLength;
        }

        return 0;
    }
}
