/*
 * Parses ROM file names into structured metadata. ParseFilename splits off the extension with
 * GetCompoundExtension and repairs unbalanced tags with HealMalformedTagSyntax. It then sorts each
 * parenthesised or bracketed tag into one of two groups. Provenance, hack, homebrew and serial
 * tags are removed from the DAT correlation name, while disc, region, language and revision tags
 * stay in it. The provenance, region and title-key helpers are also public on their own. The only
 * shared state is the static read-only regexes and the alias table, so calls do not depend on
 * order.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Foundation.Retro;

/// <summary>Utility helpers for normalizing DAT titles and ignoring arbitrary bracket tags.</summary>
public static class DatTitleNormalizer
{
    /// <summary>
    /// Matches only innermost groups, with no nested delimiter of the same kind inside. Group 1
    /// holds the text of a parenthesised tag and group 2 the text of a bracketed one.
    /// </summary>
    private static readonly Regex ParenOrBracketRegex = new(@"\(([^()]+)\)|\[([^\[\]]+)\]", RegexOptions.Compiled);
    private static readonly Regex NestedBrokenParenRegex = new(@"\(([^()]*?)\s+(\([^()]+\))", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the disc number, so "Disc 2 of 3" gives 2 and the total is ignored.
    /// </summary>
    private static readonly Regex DiscRegex = new(@"^(?:Disc|Disk|CD|GD)\s*(\d+)(?:\s*of\s*\d+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Accepts forms such as "Rev A", "v1.2b" and "1.02".
    /// </summary>
    private static readonly Regex RevisionRegex = new(@"^(?:Rev\s*[A-Z0-9.]+|v\d+(?:\.\d+)*[a-z]?|\d+\.\d+(?:\.\d+)*[a-z]?)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Accepts a comma list of the listed two-letter codes, with or without spaces, such as "En,Ja"
    /// or "En, Fr".
    /// </summary>
    private static readonly Regex LanguageListRegex = new(@"^(?:En|Ja|Fr|De|Es|It|Nl|Pt|Sv|No|Da|Fi|Zh|Ko|Pl|Ru)(?:,\s*(?:En|Ja|Fr|De|Es|It|Nl|Pt|Sv|No|Da|Fi|Zh|Ko|Pl|Ru))*$", RegexOptions.Compiled);
    private static readonly Regex SerialRegex = new(@"^(?:BLUS|BCUS|BLES|BCES|BLJM|BCJS|NPUA|NPUB|NPEB|NPJB|CUSA|PPSA|SLUS|SCUS|SLES|SCES|SLPS|SLPM|SCPS|ULUS|ULES|UCUS|UCES|PCSE|PCSA|HAC|CTR|WUP)[-_]?\d{4,6}[A-Z0-9]*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MultiSpaceRegex = new(@"\s{2,}", RegexOptions.Compiled);

    /// <summary>
    /// Lookups ignore case. Each key maps to one canonical name, and comma lists are resolved token
    /// by token in TryParseAndNormalizeRegionTag.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SingleRegionAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["USA"] = "USA", ["US"] = "USA", ["U"] = "USA", ["America"] = "USA", ["North America"] = "USA",
        ["NTSC-U"] = "USA", ["USA/NTSC"] = "USA",
        ["World"] = "World", ["W"] = "World",
        ["Japan"] = "Japan", ["JP"] = "Japan", ["J"] = "Japan", ["NTSC-J"] = "Japan",
        ["Europe"] = "Europe", ["EUR"] = "Europe", ["EU"] = "Europe", ["E"] = "Europe", ["PAL"] = "Europe", ["UK"] = "Europe", ["United Kingdom"] = "Europe",
        ["Australia"] = "Australia", ["AUS"] = "Australia",
        ["Korea"] = "Korea", ["KOR"] = "Korea", ["Asia"] = "Asia",
        ["Brazil"] = "Brazil", ["BRA"] = "Brazil",
        ["Canada"] = "Canada", ["CAN"] = "Canada",
        ["China"] = "China", ["CHN"] = "China",
        ["Taiwan"] = "Taiwan", ["Hong Kong"] = "Hong Kong",
        ["France"] = "France", ["FRA"] = "France",
        ["Germany"] = "Germany", ["GER"] = "Germany",
        ["Italy"] = "Italy", ["ITA"] = "Italy",
        ["Netherlands"] = "Netherlands", ["NED"] = "Netherlands",
        ["Spain"] = "Spain", ["ESP"] = "Spain",
        ["Sweden"] = "Sweden", ["SWE"] = "Sweden",
        ["Russia"] = "Russia", ["RUS"] = "Russia",
        ["Latin America"] = "Latin America", ["Scandinavia"] = "Scandinavia"
    };

    public static ParsedRomFilenameMetadata ParseFilename(string fileNameOrPath, IReadOnlyList<RetroProvenanceTagRule> provenanceRules = null)
    {
        var baseName = Path.GetFileName(fileNameOrPath);
        var ext = GetCompoundExtension(baseName);
        // For "Game (USA).nkit.iso" the extension is ".nkit.iso" and the name is "Game (USA)". If
        // the extension is empty or is the whole name, the platform extension split is used
        // instead.
        var nameNoExt = ext.Length > 0 && baseName.Length > ext.Length ? baseName[..^ext.Length] : Path.GetFileNameWithoutExtension(baseName);
        // A dot followed by spaces or tags ("Dr. Mario (Japan, USA)"), or inside the last tag ("(v1.1)"),
        // is part of the name, not an extension.
        if (ext.IndexOfAny([' ', '(', '[', ')', ']']) >= 0) (ext, nameNoExt) = ("", baseName);

        var meta = new ParsedRomFilenameMetadata
        {
            RawBaseName = nameNoExt
        };

        // 1. Heal Malformed Tag Syntax
        string healedBase = HealMalformedTagSyntax(nameNoExt, out bool modified, out string lintReason);
        // SuggestedFixedFileName and LintReason stay null unless healing changed the name.
        if (modified)
        {
            meta.HasMalformedTags = true;
            meta.LintReason = lintReason;
            meta.SuggestedFixedFileName = healedBase + ext;
        }

        // Tokens are keyed without brackets, so "(XY)" and "[XY]" rules both match the inner text
        // "XY". Two rules that share a token ignoring case make ToDictionary throw.
        var customRulesByToken = (provenanceRules ?? Array.Empty<RetroProvenanceTagRule>())
            .ToDictionary(r => r.TagToken.Trim('(', ')', '[', ']'), r => r, StringComparer.OrdinalIgnoreCase);

        var matchedBracketTags = new List<string>();
        var allMatchedBracketTags = new List<string>();

        // Scanning the healed name lets tags that were repaired be recognised.
        foreach (Match m in ParenOrBracketRegex.Matches(healedBase))
        {
            string tag = m.Value.Trim();
            string inner = (tag.StartsWith('(') ? m.Groups[1].Value : m.Groups[2].Value).Trim();
            allMatchedBracketTags.Add(tag);

            // Custom rules are checked first, so they take over the built-in handling of the same
            // token.
            if (customRulesByToken.TryGetValue(inner, out var customRule))
            {
                // A custom tag is always removed from CleanTitle through allMatchedBracketTags,
                // but it is kept in the correlation name unless the rule asks for stripping.
                if (customRule.StripForDatMatching) matchedBracketTags.Add(tag);

                // The "RH" and "HB" codes set flags instead of competing as provenance.
                if (string.Equals(customRule.Code, "RH", StringComparison.OrdinalIgnoreCase)) meta.IsRomHackTagged = true;
                else if (string.Equals(customRule.Code, "HB", StringComparison.OrdinalIgnoreCase)) meta.IsHomebrewTagged = true;
                else meta.ExplicitProvenanceCode = PickHigherProvenanceCode(meta.ExplicitProvenanceCode, customRule.Code, provenanceRules);
            }
            else if (inner.Equals("PR", StringComparison.OrdinalIgnoreCase) ||
                inner.Equals("Lic", StringComparison.OrdinalIgnoreCase) ||
                inner.Equals("PRt", StringComparison.OrdinalIgnoreCase))
            {
                // When several provenance tags appear, the higher score wins: "(PRt) (PR)" ends as
                // PR, since 100 beats 80.
                meta.ExplicitProvenanceCode = PickHigherProvenanceCode(meta.ExplicitProvenanceCode, inner, provenanceRules);
                matchedBracketTags.Add(tag);
            }
            else if (inner.Equals("RH", StringComparison.OrdinalIgnoreCase))
            {
                meta.IsRomHackTagged = true;
                matchedBracketTags.Add(tag);
            }
            else if (inner.Equals("HB", StringComparison.OrdinalIgnoreCase))
            {
                meta.IsHomebrewTagged = true;
                matchedBracketTags.Add(tag);
            }
            else if (SerialRegex.IsMatch(inner))
            {
                meta.Serial = inner.Trim().ToUpperInvariant().Replace("_", "-");
                matchedBracketTags.Add(tag);
            }
            else
            {
                var discMatch = DiscRegex.Match(inner);
                // A disc number of 0 is rejected, leaving the default of 1. TryParse also rejects
                // digit runs too long for an int.
                if (discMatch.Success && int.TryParse(discMatch.Groups[1].Value, out int discNumber) && discNumber >= 1)
                {
                    meta.DiscNumber = discNumber;
                    meta.HasDiscMarker = true;
                }
                else if (TryParseAndNormalizeRegionTag(inner, out string region))
                {
                    // If several region tags appear, the last one overwrites the earlier ones.
                    meta.Region = region;
                }
                else if (LanguageListRegex.IsMatch(inner))
                {
                    // Region is tested before language, so a tag that matches an alias is treated
                    // as a region. Spaces are removed, so "En, Fr" becomes "En,Fr".
                    meta.Languages = inner.Replace(" ", "");
                }
                else if (RevisionRegex.IsMatch(inner))
                {
                    meta.Revision = inner;
                }
            }
        }

        // 2. Clean title: strip every parenthetical and bracket tag
        var preservedTitle = healedBase;
        // Replace removes every occurrence of the tag text, not only the matched position.
        foreach (string matched in allMatchedBracketTags)
        {
            preservedTitle = preservedTitle.Replace(matched, " ");
        }
        // Removes separators left at the ends, so "Game - (USA)" becomes "Game".
        meta.CleanTitle = MultiSpaceRegex.Replace(preservedTitle, " ").Trim(' ', '-', '_');
        // A name made only of tags, such as "(USA)", keeps the healed name as its title.
        if (string.IsNullOrWhiteSpace(meta.CleanTitle))
        {
            meta.CleanTitle = healedBase.Trim();
        }

        // 3. DAT correlation name: strip only the recognized provenance, hack, homebrew and serial tags
        string strictCorrelationBase = healedBase;
        // Only the recognised tags added to matchedBracketTags are removed here. Disc, region,
        // language, revision and unknown tags stay.
        foreach (string matched in matchedBracketTags)
        {
            strictCorrelationBase = strictCorrelationBase.Replace(matched, " ");
        }

        // Only the literal "(JP)" is rewritten. Other aliases remain as written in the correlation
        // name.
        strictCorrelationBase = Regex.Replace(strictCorrelationBase, @"\(JP\)", "(Japan)", RegexOptions.IgnoreCase);
        meta.DatCorrelationName = MultiSpaceRegex.Replace(strictCorrelationBase, " ").Trim();

        // A default language is set only when there is no language tag and the region is exactly
        // "USA" or "Japan". A combined region such as "Japan, USA" gets none.
        if (string.IsNullOrEmpty(meta.Languages) && string.Equals(meta.Region, "USA", StringComparison.OrdinalIgnoreCase))
        {
            meta.Languages = "En";
        }
        else if (string.IsNullOrEmpty(meta.Languages) && string.Equals(meta.Region, "Japan", StringComparison.OrdinalIgnoreCase))
        {
            meta.Languages = "Ja";
        }

        return meta;
    }

    /// <summary>
    /// Returns the repaired name and reports whether it changed and the first reason found.
    /// </summary>
    public static string HealMalformedTagSyntax(string baseName, out bool wasModified, out string reason)
    {
        wasModified = false;
        reason = null;
        var current = baseName;

        while (NestedBrokenParenRegex.IsMatch(current))
        {
            string next = NestedBrokenParenRegex.Replace(current, @"($1) $2", 1);
            if (next == current) break;
            current = next;
            wasModified = true;
            reason = "Unclosed '(' before subsequent parenthetical tag";
        }

        // Compares only totals and appends the missing closers at the end, so "Game (USA" becomes
        // "Game (USA)".
        int openParens = current.Count(c => c == '(');
        int closeParens = current.Count(c => c == ')');
        if (openParens > closeParens)
        {
            current += new string(')', openParens - closeParens);
            wasModified = true;
            // The ??= operator keeps the reason from an earlier repair.
            reason ??= "Missing closing ')' parenthesis";
        }

        int openBrackets = current.Count(c => c == '[');
        int closeBrackets = current.Count(c => c == ']');
        if (openBrackets > closeBrackets)
        {
            current += new string(']', openBrackets - closeBrackets);
            wasModified = true;
            reason ??= "Missing closing ']' bracket";
        }

        var collapsed = MultiSpaceRegex.Replace(current, " ").Trim();
        if (collapsed != current)
        {
            current = collapsed;
            // A change in whitespace alone counts as a modification only when nothing else changed
            // and the result differs from the input.
            if (!wasModified && collapsed != baseName)
            {
                wasModified = true;
                reason = "Collapsed redundant whitespace";
            }
        }

        return current;
    }

    public static string GetCompoundExtension(string fileName)
    {
        // Fixed compound extensions are checked before the generic split, which would return only
        // ".iso" or ".tsv".
        if (fileName.EndsWith(".nkit.iso", StringComparison.OrdinalIgnoreCase)) return ".nkit.iso";
        if (fileName.EndsWith(".manifest.tsv", StringComparison.OrdinalIgnoreCase)) return ".manifest.tsv";

        // Multipart archives keep the part number, so "Game.part01.rar" gives ".part01.rar".
        var m = Regex.Match(fileName, @"\.part\d+\.rar$", RegexOptions.IgnoreCase);
        if (m.Success) return m.Value;

        // Returns an empty string when there is no extension.
        return Path.GetExtension(fileName);
    }

    /// <summary>
    /// Custom ranks map to 110 − rank×10, floored at 5. Rank 1 gives 100, rank 3 gives 80, and rank
    /// 11 gives 5. Role markers, ranks of 0 or less, and unmatched codes fall through to the fixed
    /// table. Unknown codes score 0.
    /// </summary>
    public static int GetProvenancePriorityScore(string tierCode, IReadOnlyList<RetroProvenanceTagRule> customRules = null)
    {
        if (string.IsNullOrWhiteSpace(tierCode)) return 0;

        if (customRules is { Count: > 0 })
        {
            var rule = customRules.FirstOrDefault(r => !r.IsRoleMarker && string.Equals(r.Code, tierCode, StringComparison.OrdinalIgnoreCase));
            if (rule != null && rule.PriorityRank > 0)
            {
                return Math.Max(5, 110 - rule.PriorityRank * 10);
            }
        }

        return tierCode.Trim().ToUpperInvariant() switch
        {
            "PR" => 100,
            "LIC" => 90,
            "PRT" => 80,
            "UNTAGGED" => 40,
            "MASSSET" => 10,
            _ => 0
        };
    }

    /// <summary>
    /// A matching custom rule decides the result, even when it says false.
    /// </summary>
    public static bool ImpliesPersonalOwnership(string tierCode, IReadOnlyList<RetroProvenanceTagRule> customRules = null)
    {
        if (string.IsNullOrWhiteSpace(tierCode)) return false;

        if (customRules is { Count: > 0 })
        {
            var rule = customRules.FirstOrDefault(r => !r.IsRoleMarker && string.Equals(r.Code, tierCode, StringComparison.OrdinalIgnoreCase));
            if (rule != null)
            {
                return rule.ImpliesPersonalOwnership;
            }
        }

        return tierCode.Equals("PR", StringComparison.OrdinalIgnoreCase) ||
               tierCode.Equals("Lic", StringComparison.OrdinalIgnoreCase) ||
               tierCode.Equals("PRt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On a tie the first code is kept. A blank first code returns the second, even if it is also
    /// blank. With "PRt" (80) and "Lic" (90), "Lic" wins.
    /// </summary>
    public static string PickHigherProvenanceCode(string a, string b, IReadOnlyList<RetroProvenanceTagRule> customRules = null)
    {
        if (string.IsNullOrWhiteSpace(a)) return b;
        if (GetProvenancePriorityScore(a, customRules) < GetProvenancePriorityScore(b, customRules)) return b;
        return a;
    }

    /// <summary>
    /// Returns false if any token is not a known alias. Duplicates collapse after mapping, so "USA,
    /// US, Europe" gives "USA, Europe".
    /// </summary>
    public static bool TryParseAndNormalizeRegionTag(string raw, out string normalizedRegion)
    {
        normalizedRegion = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var trimmed = raw.Trim();

        if (trimmed.Equals("UE", StringComparison.OrdinalIgnoreCase)) { normalizedRegion = "USA, Europe"; return true; }
        if (trimmed.Equals("JU", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("UJ", StringComparison.OrdinalIgnoreCase)) { normalizedRegion = "Japan, USA"; return true; }
        if (trimmed.Equals("JUE", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("UJE", StringComparison.OrdinalIgnoreCase)) { normalizedRegion = "Japan, USA, Europe"; return true; }

        if (!trimmed.Contains(','))
        {
            if (SingleRegionAliases.TryGetValue(trimmed, out string single))
            {
                normalizedRegion = single;
                return true;
            }
            return false;
        }

        // Empty tokens are dropped, so "USA,,Japan" is accepted. "," leaves nothing and returns
        // false.
        var tokens = trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) return false;

        var normalizedList = new List<string>(tokens.Length);
        foreach (var t in tokens)
        {
            if (!SingleRegionAliases.TryGetValue(t, out string normSingle)) return false;
            if (!normalizedList.Contains(normSingle, StringComparer.OrdinalIgnoreCase)) normalizedList.Add(normSingle);
        }

        normalizedRegion = string.Join(", ", normalizedList);
        return true;
    }

    /// <summary>
    /// When strict parsing fails, known aliases are mapped and unknown tokens are kept as written:
    /// "USA, Mars" gives ["USA", "Mars"].
    /// </summary>
    public static IReadOnlyList<string> SplitNormalizedRegions(string rawRegion)
    {
        if (string.IsNullOrWhiteSpace(rawRegion) || string.Equals(rawRegion, "Unknown", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<string>();

        if (TryParseAndNormalizeRegionTag(rawRegion, out string norm))
        {
            return norm.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        return rawRegion.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(tok => SingleRegionAliases.TryGetValue(tok, out string s) ? s : tok)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Keeps only lowercased letters and digits, so "Dr. Mario!" becomes "drmario".
    /// </summary>
    public static string NormalizeTitleKey(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        var sb = new StringBuilder(title.Length);
        foreach (char c in title)
        {
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}
