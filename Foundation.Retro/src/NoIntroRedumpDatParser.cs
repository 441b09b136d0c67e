/*
 * Turns a DAT file into a catalog header plus a flat list of per-ROM records. ParseDatFile sniffs
 * the first characters to pick the XML path or the text path. The text path reads ClrMamePro game
 * and machine blocks, and falls back to md5sum/sha1sum-style or CRC-per-line lists only when those
 * blocks yield no records. Both paths end in FinalizeCatalog, which resolves one platform ID,
 * derives a catalog ID from it, and stamps both onto every record. The source kind is set last,
 * from the finished header name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Foundation.Retro
{
    /// <summary>
    /// Parses No-Intro, Redump, and similar characterized DAT files.
    /// Supports the standard XML-based DAT format, the ClrMamePro text format and plain checksum lists.
    /// </summary>
    public static class NoIntroRedumpDatParser
    {
        /// <summary>
        /// Parses an entire DAT file and returns the catalog header and all ROM entries.
        /// If a platform cannot be determined from the DAT header, falls back to inferring it
        /// from the filename, or using "Unknown".
        /// </summary>
        /// <param name="datFilePath">The absolute path to the .dat file.</param>
        /// <param name="explicitPlatformId">An optional platform ID override.</param>
        /// <param name="explicitSourceKind">An optional source kind override.</param>
        /// <param name="platformResolver">A callback to validate and resolve raw strings into platform IDs.</param>
        /// <param name="provenanceRules">A list of provenance tag rules for normalizing headers.</param>
        /// <returns>A tuple containing the parsed catalog header and a list of parsed ROM records.</returns>
        public static (ParsedDatCatalogHeader Header, List<ParsedDatRomRecord> Records) ParseDatFile(
            string datFilePath,
            string? explicitPlatformId = null,
            string? explicitSourceKind = null,
            Func<string, string?>? platformResolver = null,
            IReadOnlyList<RetroProvenanceTagRule>? provenanceRules = null)
        {
            // Only the first 512 characters are read to decide the format; a shorter file just
            // yields fewer characters, and an empty file gives an empty header, which takes the
            // text path.
            char[] headerChar = new char[512];
            string fileHeader;
            // Passing true lets the reader honour a byte order mark, so a UTF-16 or BOM-prefixed
            // UTF-8 file still exposes its first real character. The reader is disposed before the
            // format-specific parser reopens the file.
            using (var reader = new StreamReader(datFilePath, Encoding.UTF8, true))
            {
                int read = reader.Read(headerChar, 0, headerChar.Length);
                fileHeader = new string(headerChar, 0, read).TrimStart();
            }

            // TrimStart drops leading whitespace, so an XML declaration or root tag after blank
            // lines is still detected; anything else, including ClrMamePro text and plain checksum
            // lists, takes the text path.
            bool isXml = fileHeader.StartsWith('<');
            var result = isXml 
                ? ParseXmlDatFile(datFilePath, explicitPlatformId, platformResolver, provenanceRules) 
                : ParseClrMameProOrChecksumDat(datFilePath, explicitPlatformId, platformResolver, provenanceRules);
                
            // Detection runs after parsing so it can use the header name found inside the file
            // rather than only the file name.
            result.Header.SourceKind = DetectDatSourceKind(explicitSourceKind, result.Header.Name, datFilePath);
            return result;
        }

        /// <summary>
        /// Detects the originating metadata source type (e.g. RetroAchievements vs Standard).
        /// </summary>
        /// <param name="explicitSourceKind">An overriding source designation string.</param>
        /// <param name="headerName">The extracted name from the DAT file header.</param>
        /// <param name="datFilePath">The local physical path of the DAT file.</param>
        /// <returns>Normalized source kind (e.g., "RetroAchievements", "Standard").</returns>
        public static string DetectDatSourceKind(string? explicitSourceKind, string? headerName, string datFilePath)
        {
            // An explicit kind other than blank or "Auto" wins outright and is mapped to one of
            // three fixed values without looking at the file.
            if (!string.IsNullOrWhiteSpace(explicitSourceKind) &&
                !string.Equals(explicitSourceKind, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                string kind = explicitSourceKind.Trim();
                // Any value beginning with "retro" in any case, such as "retroachievements", or
                // exactly "RA" counts as RetroAchievements.
                if (kind.StartsWith("retro", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kind, "RA", StringComparison.OrdinalIgnoreCase))
                {
                    return "RetroAchievements";
                }
                if (string.Equals(kind, "Custom", StringComparison.OrdinalIgnoreCase))
                    return "Custom";
                // Every other explicit value, for example "NoIntro", collapses to Standard.
                return "Standard";
            }

            // Markers are searched in the header name and file name together. Because the file
            // name follows a space, the "RA - " prefix test only sees the start of the header
            // name; with a null header the combined text begins with a space and that test cannot
            // match.
            string combined = (headerName ?? "") + " " + Path.GetFileName(datFilePath);
            if (combined.Contains("RetroAchievements", StringComparison.OrdinalIgnoreCase) ||
                combined.Contains("Unofficial-RA", StringComparison.OrdinalIgnoreCase) ||
                combined.Contains("RADATool", StringComparison.OrdinalIgnoreCase) ||
                combined.Contains("rcheevos", StringComparison.OrdinalIgnoreCase) ||
                combined.Contains("(RA)", StringComparison.OrdinalIgnoreCase) ||
                combined.Contains("_RA_", StringComparison.OrdinalIgnoreCase) ||
                combined.StartsWith("RA - ", StringComparison.OrdinalIgnoreCase))
            {
                return "RetroAchievements";
            }

            return "Standard";
        }

        /// <summary>
        /// Resolves the target platform ID associated with a DAT file.
        /// </summary>
        /// <param name="explicitPlatformId">Optional platform ID passed manually.</param>
        /// <param name="headerName">The raw header name of the catalog.</param>
        /// <param name="datFilePath">Local path to the .dat file.</param>
        /// <param name="platformResolver">Delegate that maps string queries to canonical platform IDs.</param>
        /// <returns>A canonical platform ID string, or "Unknown".</returns>
        public static string ResolveDatPlatformId(
            string? explicitPlatformId,
            string headerName,
            string datFilePath,
            Func<string, string?>? platformResolver = null)
        {
            // Without a caller-supplied resolver, each hint goes to
            // ConsoleSystemCatalog.ResolvePlatformId with its other two arguments null.
            Func<string, string?> resolve = platformResolver ?? (hint => ConsoleSystemCatalog.ResolvePlatformId(hint, null, null));

            // An explicit ID is tried through the resolver first; if that yields null the trimmed
            // raw value is returned as is, so none of the later fallbacks run.
            if (!string.IsNullOrWhiteSpace(explicitPlatformId))
                return resolve(explicitPlatformId) ?? explicitPlatformId.Trim();

            // Strips a " - Datfile..." suffix, or a parenthesised run of digits and dashes plus
            // everything after it, e.g. "Maker - Console (123-456) extra" becomes "Maker -
            // Console".
            string name = Regex.Replace(headerName, @"\s*-\s*Datfile.*$|\s*\([\d-]+\).*$", "", RegexOptions.IgnoreCase).Trim();
            string? fromHeader = resolve(name);
            if (!string.IsNullOrWhiteSpace(fromHeader))
                return fromHeader;

            // The file stem is cut more aggressively, at the first '(' of any content, so "Maker -
            // Console (Region) (v2)" becomes "Maker - Console".
            string fileStem = Regex.Replace(Path.GetFileNameWithoutExtension(datFilePath), @"\s*-\s*Datfile.*$|\s*\(.*$", "", RegexOptions.IgnoreCase).Trim();
            string? fromFile = resolve(fileStem);
            if (!string.IsNullOrWhiteSpace(fromFile))
                return fromFile;

            // Last resort: the part of the cleaned header name after its first " - ", e.g.
            // "Console" from "Maker - Console". Only the header name is split this way, not the
            // file stem.
            int dash = name.IndexOf(" - ", StringComparison.Ordinal);
            if (dash > 0)
            {
                string? tail = resolve(name[(dash + 3)..].Trim());
                if (!string.IsNullOrWhiteSpace(tail))
                    return tail;
            }
            return "Unknown";
        }

        private static (ParsedDatCatalogHeader Header, List<ParsedDatRomRecord> Records) ParseXmlDatFile(
            string datFilePath,
            string? explicitPlatformId,
            Func<string, string?>? platformResolver,
            IReadOnlyList<RetroProvenanceTagRule>? provenanceRules)
        {
            // The file stem stands in as the header name when the DAT has no name element inside
            // its header.
            string headerName = Path.GetFileNameWithoutExtension(datFilePath);
            string version = "";
            var records = new List<ParsedDatRomRecord>();

            // DtdProcessing.Ignore skips a DOCTYPE instead of throwing as the default Prohibit
            // setting does; comments and whitespace nodes are dropped so the loop only sees
            // elements, text and end tags.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreComments = true,
                IgnoreWhitespace = true
            };

            // Per-game state carried from a game or machine start tag to each nested rom;
            // currentGameName being null means the reader is outside any game, which gates serial
            // and rom handling.
            string? currentGameName = null;
            string currentCloneOf = "";
            bool currentIsBios = false;
            string currentSerial = "";

            using (var reader = XmlReader.Create(datFilePath, settings))
            {
                // True between the header start and end tags, so only name and version elements
                // inside the header set the catalog name and version.
                bool inHeader = false;

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string name = reader.Name;
                        if (name.Equals("header", StringComparison.OrdinalIgnoreCase))
                        {
                            inHeader = true;
                        }
                        else if (inHeader && name.Equals("name", StringComparison.OrdinalIgnoreCase))
                        {
                            // ReadString stops on the element's end tag, so the next Read continues
                            // with the node after it.
                            headerName = reader.ReadString().Trim();
                        }
                        else if (inHeader && name.Equals("version", StringComparison.OrdinalIgnoreCase))
                        {
                            version = reader.ReadString().Trim();
                        }
                        else if (name.Equals("game", StringComparison.OrdinalIgnoreCase) ||
                                 name.Equals("machine", StringComparison.OrdinalIgnoreCase))
                        {
                            // Each new game resets the serial, so a serial element from a previous
                            // game never carries into this one. cloneof is preferred over romof
                            // when both are present.
                            currentGameName = reader.GetAttribute("name") ?? "";
                            currentCloneOf = reader.GetAttribute("cloneof") ?? reader.GetAttribute("romof") ?? "";
                            // A set counts as BIOS when isbios="yes" or when its name contains
                            // "[BIOS]"; the flag is copied onto every rom of the set.
                            currentIsBios = string.Equals(reader.GetAttribute("isbios"), "yes", StringComparison.OrdinalIgnoreCase) ||
                                            currentGameName.Contains("[BIOS]", StringComparison.OrdinalIgnoreCase);
                            currentSerial = "";
                        }
                        else if (currentGameName != null && name.Equals("serial", StringComparison.OrdinalIgnoreCase))
                        {
                            // Stored for the rom elements that follow; a rom listed before the
                            // serial element in the same game keeps the empty value set at the
                            // game's start.
                            currentSerial = reader.ReadString().Trim();
                        }
                        else if (currentGameName != null && name.Equals("rom", StringComparison.OrdinalIgnoreCase))
                        {
                            // A rom without a name attribute takes the game's name.
                            string fileName = reader.GetAttribute("name") ?? currentGameName;
                            // A missing or non-numeric size leaves size at 0, since TryParse sets
                            // its out value to 0 on failure.
                            long.TryParse(reader.GetAttribute("size"), out long size);
                            // Hashes are normalised to uppercase and status to lowercase; missing
                            // attributes become empty strings.
                            string crc32 = (reader.GetAttribute("crc") ?? "").Trim().ToUpperInvariant();
                            string md5 = (reader.GetAttribute("md5") ?? "").Trim().ToUpperInvariant();
                            string sha1 = (reader.GetAttribute("sha1") ?? "").Trim().ToUpperInvariant();
                            // A serial attribute on the rom itself overrides the game-level serial
                            // element.
                            string serial = (reader.GetAttribute("serial") ?? currentSerial).Trim();
                            string status = (reader.GetAttribute("status") ?? "").Trim().ToLowerInvariant();

                            // Region is derived from the game name, not the rom file name, and is
                            // recomputed for each rom of the game.
                            var parsedMetadata = DatTitleNormalizer.ParseFilename(currentGameName, provenanceRules);

                            records.Add(new ParsedDatRomRecord
                            {
                                GameName = currentGameName,
                                RomName = fileName,
                                SizeBytes = size,
                                Crc32 = crc32,
                                Md5 = md5,
                                Sha1 = sha1,
                                Serial = serial,
                                Region = parsedMetadata.Region,
                                IsBios = currentIsBios,
                                ParentName = currentCloneOf,
                                Status = status
                            });
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        if (reader.Name.Equals("header", StringComparison.OrdinalIgnoreCase))
                        {
                            inHeader = false;
                        }
                        else if (reader.Name.Equals("game", StringComparison.OrdinalIgnoreCase) ||
                                 reader.Name.Equals("machine", StringComparison.OrdinalIgnoreCase))
                        {
                            // Clearing the name ends the game scope. A self-closing game element
                            // produces no EndElement node, so its name stays current until the
                            // next game or machine start tag.
                            currentGameName = null;
                        }
                    }
                }
            }

            return FinalizeCatalog(datFilePath, explicitPlatformId, headerName, version, records, platformResolver);
        }

        private static (ParsedDatCatalogHeader Header, List<ParsedDatRomRecord> Records) ParseClrMameProOrChecksumDat(
            string datFilePath,
            string? explicitPlatformId,
            Func<string, string?>? platformResolver,
            IReadOnlyList<RetroProvenanceTagRule>? provenanceRules)
        {
            // The whole file is loaded into memory because block extraction and the checksum-list
            // fallback both scan the full text.
            string content = File.ReadAllText(datFilePath, Encoding.UTF8);
            string headerName = Path.GetFileNameWithoutExtension(datFilePath);
            string version = "";
            var records = new List<ParsedDatRomRecord>();

            // The header block is found with the balanced, quote-aware scan, so a value containing
            // ')' does not cut it short.
            string? innerHeader = ExtractBalancedClrBlocks(content, "clrmamepro").FirstOrDefault();
            if (innerHeader != null)
            {
                // Only a quoted name is taken here; an unquoted header name leaves the file stem
                // in place.
                var nameMatch = Regex.Match(innerHeader, @"name\s+""([^""]+)""", RegexOptions.IgnoreCase);
                if (nameMatch.Success) headerName = nameMatch.Groups[1].Value.Trim();
                
                // Version may be quoted or bare; the capture stops at a quote or line end, so
                // version 1.2 and version "1.2" both give "1.2".
                var verMatch = Regex.Match(innerHeader, @"version\s+""?([^\r\n""]+)""?", RegexOptions.IgnoreCase);
                if (verMatch.Success) version = verMatch.Groups[1].Value.Trim();
            }

            // All game blocks come first, then all machine blocks, so output order follows file
            // order only within each kind.
            var candidateBlocks = ExtractBalancedClrBlocks(content, "game").Concat(ExtractBalancedClrBlocks(content, "machine"));
            foreach (var block in candidateBlocks)
            {
                // Regex.Match takes the leftmost name token in the block text; quoted names may
                // contain spaces, bare ones end at whitespace. A block with no name token is
                // labelled "Unknown".
                var nameMatch = Regex.Match(block, @"name\s+(?:""([^""]+)""|(\S+))", RegexOptions.IgnoreCase);
                string gameName = nameMatch.Success
                    ? (!string.IsNullOrEmpty(nameMatch.Groups[1].Value) ? nameMatch.Groups[1].Value : nameMatch.Groups[2].Value)
                    : "Unknown";

                string serial = MatchClrToken(block, "serial") ?? "";
                // No isbios attribute is read on this path, so BIOS status comes only from a
                // "[BIOS]" marker in the name.
                bool isBios = gameName.Contains("[BIOS]", StringComparison.OrdinalIgnoreCase);

                var parsedMetadata = DatTitleNormalizer.ParseFilename(gameName, provenanceRules);

                // Both rom and disk entries become records; a game with neither adds nothing.
                var romBlocks = ExtractBalancedClrBlocks(block, "rom").Concat(ExtractBalancedClrBlocks(block, "disk"));
                foreach (var romBlock in romBlocks)
                {
                    // Each token is looked up independently with MatchClrToken; a missing name
                    // falls back to the game name, and a missing or unparsable size becomes 0.
                    string? romName = MatchClrToken(romBlock, "name");
                    string fileName = romName ?? gameName;
                    
                    string? sizeText = MatchClrToken(romBlock, "size");
                    long.TryParse(sizeText, out long size);

                    string? crc = MatchClrToken(romBlock, "crc");
                    string? md5 = MatchClrToken(romBlock, "md5");
                    string? sha1 = MatchClrToken(romBlock, "sha1");
                    // A rom-level serial overrides the game-level one.
                    string romSerial = MatchClrToken(romBlock, "serial") ?? serial;

                    // Hashes are uppercased but not trimmed; ParentName and Status keep their
                    // empty defaults on this path.
                    records.Add(new ParsedDatRomRecord
                    {
                        GameName = gameName,
                        RomName = fileName,
                        SizeBytes = size,
                        Crc32 = (crc ?? "").ToUpperInvariant(),
                        Md5 = (md5 ?? "").ToUpperInvariant(),
                        Sha1 = (sha1 ?? "").ToUpperInvariant(),
                        Serial = romSerial,
                        Region = parsedMetadata.Region,
                        IsBios = isBios
                    });
                }
            }

            // Only when no game or machine block produced a record is the text treated as a plain
            // checksum list.
            if (records.Count == 0)
            {
                // Splitting on the newline character and trimming each line handles both LF and
                // CRLF endings.
                string[] lines = content.Split('\n');
                foreach (var line in lines)
                {
                    string trimmed = line.Trim();
                    // Blank lines and lines starting with ';' or '#' are treated as comments.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(';') || trimmed.StartsWith('#')) continue;

                    // Matches md5sum/sha1sum-style lines: 32 hex digits are stored as MD5 and 40
                    // as SHA-1, then whitespace, an optional binary-mode '*', and the file name.
                    // For example 32 hex digits followed by " *Game (USA).bin" gives RomName "Game
                    // (USA).bin" and GameName "Game (USA)".
                    var hashLineMatch = Regex.Match(trimmed, @"^([0-9a-fA-F]{32}|[0-9a-fA-F]{40})\s+\*?(.+)$");
                    if (hashLineMatch.Success)
                    {
                        string hash = hashLineMatch.Groups[1].Value.ToUpperInvariant();
                        string filename = hashLineMatch.Groups[2].Value.Trim();
                        string stem = Path.GetFileNameWithoutExtension(filename);

                        records.Add(new ParsedDatRomRecord
                        {
                            GameName = stem,
                            RomName = filename,
                            Md5 = hash.Length == 32 ? hash : "",
                            Sha1 = hash.Length == 40 ? hash : "",
                            Region = DatTitleNormalizer.ParseFilename(stem, provenanceRules).Region
                        });
                        // A line taken as a hash line is not also tried as a CRC line.
                        continue;
                    }

                    // Otherwise a line ending in whitespace and exactly eight hex digits is read
                    // as name then CRC32; the lazy name group still spans inner spaces because the
                    // pattern is anchored at both ends, so "My Game.nes 1A2B3C4D" gives name "My
                    // Game.nes". Lines matching neither pattern are ignored.
                    var crcLineMatch = Regex.Match(trimmed, @"^(.+?)\s+([0-9a-fA-F]{8})$");
                    if (crcLineMatch.Success)
                    {
                        string filename = crcLineMatch.Groups[1].Value.Trim();
                        string crc = crcLineMatch.Groups[2].Value.ToUpperInvariant();
                        string stem = Path.GetFileNameWithoutExtension(filename);

                        records.Add(new ParsedDatRomRecord
                        {
                            GameName = stem,
                            RomName = filename,
                            Crc32 = crc,
                            Region = DatTitleNormalizer.ParseFilename(stem, provenanceRules).Region
                        });
                    }
                }
            }

            return FinalizeCatalog(datFilePath, explicitPlatformId, headerName, version, records, platformResolver);
        }

        private static (ParsedDatCatalogHeader Header, List<ParsedDatRomRecord> Records) FinalizeCatalog(
            string datFilePath,
            string? explicitPlatformId,
            string headerName,
            string headerVersion,
            List<ParsedDatRomRecord> entries,
            Func<string, string?>? platformResolver)
        {
            // One platform ID is resolved per file and shared by the header and every record.
            string resolvedPlatformId = ResolveDatPlatformId(explicitPlatformId, headerName, datFilePath, platformResolver);
            
            string catalogHashBase = $"{resolvedPlatformId}|{headerName}|{Path.GetFileName(datFilePath)}";
            // The ID is "dat-" plus the first 12 lowercase hex digits of the SHA-256 of
            // "platform|header name|file name". It ignores the directory, the version and the
            // content, so a file with the same name, header and platform imported from another
            // folder gets the same ID, while a renamed file gets a new one.
            string catalogId = "dat-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(catalogHashBase))).ToLowerInvariant()[..12];

            // Records are changed in place, so the returned list is the same instance the parser
            // built.
            foreach (var record in entries)
            {
                record.CatalogId = catalogId;
                record.PlatformId = resolvedPlatformId;
            }

            // EntryCount counts rom records, not games, and the source path is made absolute;
            // SourceKind is not set here, ParseDatFile assigns it afterwards.
            var header = new ParsedDatCatalogHeader
            {
                CatalogId = catalogId,
                PlatformId = resolvedPlatformId,
                Name = headerName,
                Version = headerVersion,
                SourcePath = Path.GetFullPath(datFilePath),
                EntryCount = entries.Count,
                ImportedAtUtc = DateTime.UtcNow
            };

            return (header, entries);
        }

        /// <summary>
        /// Returns the inner text of each top-level keyword ( ... ) block in order, with
        /// parentheses balanced and quoted text ignored. For game ( name "A (B)" rom ( name a.bin )
        /// ) and keyword "game", the single result is everything between the outer parentheses,
        /// spaces included.
        /// </summary>
        private static List<string> ExtractBalancedClrBlocks(string text, string keyword)
        {
            var blocks = new List<string>();
            int offset = 0;

            while (offset < text.Length)
            {
                // The search is case-insensitive and starts after the previous block, so blocks of
                // the same keyword nested inside a found block are not returned separately.
                int keyIndex = text.IndexOf(keyword, offset, StringComparison.OrdinalIgnoreCase);
                if (keyIndex < 0) break;

                // The keyword must stand alone: not preceded by a letter or digit, and followed by
                // whitespace or '('. So "romof" or "bigrom" do not count as "rom".
                bool precededByBoundary = keyIndex == 0 || !char.IsLetterOrDigit(text[keyIndex - 1]);
                int afterKeyword = keyIndex + keyword.Length;
                bool followedByBoundary = afterKeyword < text.Length &&
                                          (char.IsWhiteSpace(text[afterKeyword]) || text[afterKeyword] == '(');

                if (!precededByBoundary || !followedByBoundary)
                {
                    offset = afterKeyword;
                    continue;
                }

                // Whitespace, including line breaks, may separate the keyword from its '('.
                int openParen = afterKeyword;
                while (openParen < text.Length && char.IsWhiteSpace(text[openParen]))
                {
                    openParen++;
                }

                // A standalone keyword not followed by '(' is skipped and the search resumes just
                // after it.
                if (openParen >= text.Length || text[openParen] != '(')
                {
                    offset = afterKeyword;
                    continue;
                }

                // Depth starts at 1 for the opening '('; when the loop exits on a match, i points
                // one past the matching ')'.
                int depth = 1;
                bool inString = false;
                int i = openParen + 1;

                for (; i < text.Length && depth > 0; i++)
                {
                    char c = text[i];
                    // Every double quote toggles string mode, and parentheses inside a quoted
                    // value do not change depth.
                    if (c == '"')
                    {
                        inString = !inString;
                    }
                    else if (!inString)
                    {
                        if (c == '(') depth++;
                        else if (c == ')') depth--;
                    }
                }

                // An unclosed block ends the scan; blocks found before it are still returned.
                if (depth != 0) break;

                // The length i - openParen - 2 excludes both parentheses: with '(' at 5 and ')' at
                // 9, i is 10 and the inner text is the 3 characters at positions 6 to 8.
                blocks.Add(text.Substring(openParen + 1, i - openParen - 2));
                // Scanning resumes after the closing ')'.
                offset = i;
            }

            return blocks;
        }

        private static string? MatchClrToken(string block, string key)
        {
            // The key must start at a word boundary and be followed by whitespace, then either a
            // quoted value with no quotes inside or a run of non-whitespace. The first match in
            // the block wins, so a key that also appears in a nested block resolves to whichever
            // comes first.
            var tokenMatch = Regex.Match(block, @"\b" + Regex.Escape(key) + @"\s+(?:""([^""]+)""|(\S+))", RegexOptions.IgnoreCase);
            if (!tokenMatch.Success) return null;
            
            // Group 1 holds a quoted value and group 2 a bare one; an empty group 1 means the bare
            // form matched.
            return !string.IsNullOrEmpty(tokenMatch.Groups[1].Value) ? tokenMatch.Groups[1].Value : tokenMatch.Groups[2].Value;
        }
    }

    /// <summary>
    /// Represents a single parsed ROM entry within a DAT file.
    /// Contains hash values, sizes, rom names, and region metadata.
    /// </summary>
    public sealed class ParsedDatRomRecord
    {
        /// <summary>The parent catalog ID.</summary>
        public string CatalogId { get; set; } = "";
        /// <summary>The target platform ID this ROM belongs to.</summary>
        public string PlatformId { get; set; } = "";
        /// <summary>The exact game/machine title as defined in the DAT.</summary>
        public string GameName { get; set; } = "";
        /// <summary>The individual ROM entry name within the game container.</summary>
        public string RomName { get; set; } = "";
        /// <summary>File size in bytes.</summary>
        public long SizeBytes { get; set; }
        /// <summary>Uppercase CRC32 hexadecimal hash.</summary>
        public string Crc32 { get; set; } = "";
        /// <summary>Uppercase MD5 hexadecimal hash.</summary>
        public string Md5 { get; set; } = "";
        /// <summary>Uppercase SHA-1 hexadecimal hash.</summary>
        public string Sha1 { get; set; } = "";
        /// <summary>Serial/product code (e.g. SLUS_123.45).</summary>
        public string Serial { get; set; } = "";
        /// <summary>Extracted region designation (USA, JPN, etc.).</summary>
        public string Region { get; set; } = "Unknown";
        /// <summary>True if the entry represents a system firmware/BIOS ROM.</summary>
        public bool IsBios { get; set; }
        /// <summary>The name of the parent game if this is a clone/parent-clone set.</summary>
        public string ParentName { get; set; } = "";
        /// <summary>Validation status tag parsed from XML DATs (e.g. "baddump", "good").</summary>
        public string Status { get; set; } = "";
    }
}
