/*
 * Holds the built-in reference data for a retro game library and resolves free text to one of its
 * platforms. The data is header-skip rules, provenance tag rules and a catalog of 82 platforms,
 * each with file extensions, aliases, preferred formats, a core name and expected BIOS files.
 * Every Build method constructs new lists and objects on each call, so callers may change what
 * they get without affecting later calls. ResolvePlatformId maps a hint and an optional file
 * extension to a PlatformId by trying several steps in order: exact names and aliases, emu-drive
 * folder names, punctuation-free tokens from NormalizePlatformToken, the regex patterns in
 * ResolveTier2PlatformId, and last an extension owned by exactly one platform. Platform entries
 * refer to header rules only by their RuleId string, so the two lists have to agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Foundation.Retro
{
    /// <summary>
    /// Has no fields and shares no state, so every method is safe to call in any order. The only
    /// link between calls is that ResolvePlatformId rebuilds the default catalog through
    /// BuildDefaultPlatforms whenever no custom list is passed.
    /// </summary>
    public static class ConsoleSystemCatalog
    {
        // ─── Internal Helpers ───

        private static RetroBiosRequirement B(string file, string desc, string md5, string sha1, long? size = null, bool req = true, bool? verified = null)
        {
            // Builds one BIOS requirement from positional arguments. Required defaults to true and
            // a null size means no expected size is recorded. IsVerifiedReferenceHash follows the
            // hashes unless verified is passed. If either hash is non-empty, as for dsp1b.bin with
            // an MD5 and an empty SHA-1, it becomes true. If both are empty it is false even when
            // verified is omitted. An explicit verified value always wins, which is how entries
            // such as otp.bin with two empty hashes are marked false on purpose.
            return new RetroBiosRequirement
            {
                FileName = file,
                Description = desc,
                ExpectedMd5 = md5,
                ExpectedSha1 = sha1,
                ExpectedSize = size,
                Required = req,
                IsVerifiedReferenceHash = verified ?? (!string.IsNullOrEmpty(md5) || !string.IsNullOrEmpty(sha1))
            };
        }

        /// <summary>
        /// Builds one platform entry. The long optional parameter list is why most catalog lines
        /// repeat "7z", "7z", null, false, "" positionally. Those lines need those values to reach
        /// the core and bios arguments that come after them.
        /// </summary>
        private static RetroPlatformCatalogEntry P(
            string id, string shortName, string fullName, string mfr, string cat, string[] exts,
            string[]? aliases = null, string? header = null, string archiveFmt = "7z", string emuFmt = "7z",
            string? emuFolder = null, bool m3u = false, string core = "", RetroBiosRequirement[]? bios = null)
        {
            // A null emuFolder falls back to shortName, so the SegaCD entry with short name CD
            // gets folder SegaCD only because it passes one explicitly. Null aliases and null bios
            // become empty lists, which lets ResolvePlatformId call Aliases.Any without null
            // checks. The extension and alias arrays are copied into new lists, so later edits to
            // an entry do not touch the array literals.
            return new RetroPlatformCatalogEntry
            {
                PlatformId = id,
                ShortName = shortName,
                FullName = fullName,
                EmuDriveFolderName = emuFolder ?? shortName,
                Manufacturer = mfr,
                Category = cat,
                Extensions = exts.ToList(),
                Aliases = aliases?.ToList() ?? new(),
                HeaderRuleId = header,
                PreferredArchiveFormat = archiveFmt,
                PreferredEmuDriveFormat = emuFmt,
                SupportsMultiDiscM3u = m3u,
                PreferredCore = core,
                RequiredBiosFiles = bios?.ToList() ?? new()
            };
        }

        // ─── Default Header Skip Rules ───

        public static List<RetroHeaderSkipRule> BuildDefaultHeaderSkipRules()
        {
            // Each rule pairs a header length with a test that identifies the header. Four rules
            // use magic bytes at an offset. The SNES copier rule uses a size remainder instead of
            // a magic value. For example, a 1,049,088-byte file gives 1,049,088 mod 1024 = 512,
            // which equals ExpectedRemainder. Dropping the 512-byte HeaderByteLength leaves
            // 1,048,576 bytes, an exact multiple of 1024.
            return new List<RetroHeaderSkipRule>
            {
                new RetroHeaderSkipRule
                {
                    // RuleId values are the keys that platform entries store in HeaderRuleId:
                    // ines-16 for NES, fds-16 for FDS, snes-copier-512 for SNES, a7800-128 for
                    // Atari7800 and lynx-64 for Lynx. Renaming one here breaks that link unless
                    // the matching P call changes too. The magic strings hold two hex characters
                    // per byte, so the a7800 value covers nine bytes starting at offset 1 rather
                    // than 0.
                    RuleId = "ines-16",
                    Name = "NES iNES / NES 2.0 16-Byte Header",
                    HeaderByteLength = 16,
                    MagicByteOffset = 0,
                    MagicHex = "4E45531A",
                    ApplicableExtensions = new() { ".nes" }
                },
                new RetroHeaderSkipRule
                {
                    RuleId = "fds-16",
                    Name = "Famicom Disk System fwNES 16-Byte Header",
                    HeaderByteLength = 16,
                    MagicByteOffset = 0,
                    MagicHex = "4644531A",
                    ApplicableExtensions = new() { ".fds" }
                },
                new RetroHeaderSkipRule
                {
                    RuleId = "snes-copier-512",
                    Name = "SNES SWC/SMC 512-Byte Copier Header",
                    HeaderByteLength = 512,
                    SizeModulo = 1024,
                    ExpectedRemainder = 512,
                    ApplicableExtensions = new() { ".sfc", ".smc", ".fig" }
                },
                new RetroHeaderSkipRule
                {
                    RuleId = "a7800-128",
                    Name = "Atari 7800 128-Byte A78 Header",
                    HeaderByteLength = 128,
                    MagicByteOffset = 1,
                    MagicHex = "415441524937383030",
                    ApplicableExtensions = new() { ".a78" }
                },
                new RetroHeaderSkipRule
                {
                    RuleId = "lynx-64",
                    Name = "Atari Lynx 64-Byte LNX Header",
                    HeaderByteLength = 64,
                    MagicByteOffset = 0,
                    MagicHex = "4C594E58",
                    ApplicableExtensions = new() { ".lnx" }
                }
            };
        }

        // ─── Default Provenance Tags ───

        public static List<RetroProvenanceTagRule> BuildDefaultProvenanceTags()
        {
            // Five tags are defined. PriorityRank runs 1 to 4, and RH and HB share rank 4, so
            // ordering by rank alone cannot separate those two. StripForDatMatching is true on
            // every tag. IsRoleMarker is set only on RH and HB. RH is the only tag with
            // ImpliesPersonalOwnership set to false.
            return new List<RetroProvenanceTagRule>
            {
                new RetroProvenanceTagRule
                {
                    // TagToken is the Code wrapped in parentheses, with the same letter case. The
                    // closing parenthesis keeps the tokens distinct: a plain substring test for
                    // "(PR)" does not fire on "(PRt)", because the fourth character is ")" in one
                    // and "t" in the other.
                    TagToken = "(PR)",
                    Code = "PR",
                    DisplayName = "Personal Direct Rip",
                    Description = "Dumped directly from your own physical disc or cartridge.",
                    PriorityRank = 1,
                    ImpliesPersonalOwnership = true,
                    StripForDatMatching = true
                },
                new RetroProvenanceTagRule
                {
                    TagToken = "(Lic)",
                    Code = "Lic",
                    DisplayName = "Licensed Official Digital Backup",
                    Description = "Extracted from a legally purchased digital release or licensed ROM pack.",
                    PriorityRank = 2,
                    ImpliesPersonalOwnership = true,
                    StripForDatMatching = true
                },
                new RetroProvenanceTagRule
                {
                    TagToken = "(PRt)",
                    Code = "PRt",
                    DisplayName = "Physically Owned Backup Proxy",
                    Description = "Physically owned on shelf (sealed, damaged, or hardware-unrippable copy backed up via proxy).",
                    PriorityRank = 3,
                    ImpliesPersonalOwnership = true,
                    StripForDatMatching = true
                },
                new RetroProvenanceTagRule
                {
                    TagToken = "(RH)",
                    Code = "RH",
                    DisplayName = "ROM Hack / Fan Translation",
                    Description = "Modified ROM hack or translation payload.",
                    PriorityRank = 4,
                    ImpliesPersonalOwnership = false,
                    StripForDatMatching = true,
                    IsRoleMarker = true
                },
                new RetroProvenanceTagRule
                {
                    TagToken = "(HB)",
                    Code = "HB",
                    DisplayName = "Homebrew / Public-Domain",
                    Description = "Community homebrew, indie freeware, or public-domain release.",
                    PriorityRank = 4,
                    ImpliesPersonalOwnership = true,
                    StripForDatMatching = true,
                    IsRoleMarker = true
                }
            };
        }

        // ─── Factory Default Platforms ───

        public static List<RetroPlatformCatalogEntry> BuildDefaultPlatforms()
        {
            // List order matters. The resolver returns the first entry that matches, so an alias
            // that appears on two entries resolves to the earlier one. Several extensions are
            // shared, such as .chd, .iso, .st and .bin.
            // Those extensions never resolve through the extension fallback.
            var platforms = new List<RetroPlatformCatalogEntry>();

            // 1. Nintendo NES
            platforms.Add(P("NES", "NES", "Nintendo Entertainment System", "Nintendo", "Console", new[] { ".nes", ".unf" },
                new[] { "Nintendo", "Famicom", "Nintendo - Nintendo Entertainment System" }, "ines-16", "7z", "7z", null, false, "fceumm",
                new[] {
                    B("NstDatabase.xml", "NES Hardware Database (Optional)", "a4bd83878958a991c7d85cfebfc03693", "ef9f9fb4f85fa01d5e373a55f688081e7f6f99f6", 1327574L, false)
                }));

            // 2. Nintendo Famicom Disk System (FDS)
            platforms.Add(P("FDS", "FDS", "Famicom Disk System", "Nintendo", "Console", new[] { ".fds" },
                new[] { "Family Computer Disk System" }, "fds-16", "7z", "7z", null, false, "",
                new[] {
                    B("disksys.rom", "FDS BIOS", "ca30b50f880eb660a320674ed365ef7a", "57fe1bdee955bb48d357e463ccbf129496930b62", 8192L, true)
                }));

            // 3. Nintendo SNES
            platforms.Add(P("SNES", "SNES", "Super Nintendo Entertainment System", "Nintendo", "Console", new[] { ".sfc", ".smc", ".fig" },
                new[] { "Super Nintendo", "Super Famicom", "Nintendo - Super Nintendo Entertainment System" }, "snes-copier-512", "7z", "7z", null, false, "snes9x",
                new[] {
                    B("dsp1b.bin", "SNES DSP-1B Coprocessor Firmware", "d789bfe4efaa5a60b07232c191ecbf05", "", 8192L, false)
                }));

            // 4. Nintendo Satellaview
            platforms.Add(P("Satellaview", "Satellaview", "Nintendo Satellaview", "Nintendo", "Console", new[] { ".bs" },
                null, null, "7z", "7z", null, false, "",
                new[] {
                    B("BS-X.bin", "BS-X Satellaview Town Cartridge BIOS", "fed4d8242cfbed61343d53d48432cede", "52950275f9c2cae23b8c0cad202f7a32fe2c3f6e", 1048576L, true)
                }));

            // 5. Sufami Turbo
            platforms.Add(P("SufamiTurbo", "SufamiTurbo", "Bandai Sufami Turbo", "Nintendo", "Console", new[] { ".st" },
                null, null, "7z", "7z", null, false, "",
                new[] {
                    B("STBIOS.bin", "Bandai Sufami Turbo Base BIOS", "d3a44ba7d42a74d3ac58cb9c14c6a5ca", "b3bf0bb1b379ed2f4fc9a1fd4eb196c6b17f6e78", 262144L, true)
                }));

            // 6. Nintendo 64
            platforms.Add(P("N64", "N64", "Nintendo 64", "Nintendo", "Console", new[] { ".z64", ".n64", ".v64" },
                new[] { "Nintendo - Nintendo 64" }, null, "7z", "7z", null, false, "parallel",
                new[] {
                    B("pifdata.bin", "N64 PIF Boot ROM (NTSC)", "57fd21e9af06760b60adb3fd0b1c120d", "9174eadc0f0ea2654c95fd941406a26b9fc9bd62", 2048L, false)
                }));

            // 7. Nintendo 64DD
            platforms.Add(P("N64DD", "N64DD", "Nintendo 64DD", "Nintendo", "Console", new[] { ".ndd" },
                null, null, "7z", "7z", null, false, "",
                new[] {
                    B("64DD_IPL.bin", "Nintendo 64DD Retail IPL BIOS", "8d3d9f294b6e174bc7b1d2fd1c727530", "bf9de19f2eedc4c1f40b50f7f29b4d47c1f2e0f6", 4194304L, true)
                }));

            // 8. Nintendo GameCube
            platforms.Add(P("GC", "GC", "Nintendo GameCube", "Nintendo", "Console", new[] { ".rvz", ".gcm", ".gcz", ".nkit.iso" },
                new[] { "GameCube", "Gamecube", "Nintendo - GameCube" }, null, "rvz", "rvz", "GameCube", true, "dolphin",
                new[] {
                    B("IPL.bin", "GameCube NTSC-U Mainline IPL Boot ROM", "fa92cb6f5b9c5f200fa9b5e67d0bc803", "64b56c2a0f6dc6f2027a57b2eb0de3d69b8ca7c5", 2097152L, false)
                }));

            // 9. Nintendo Wii
            platforms.Add(P("Wii", "Wii", "Nintendo Wii", "Nintendo", "Console", new[] { ".rvz", ".wbfs", ".wad" },
                new[] { "Nintendo - Wii" }, null, "rvz", "rvz", "Wii", false, "dolphin",
                new[] {
                    B("sysmenu.wad", "Wii System Menu 4.3U WAD (Optional)", "a7215b0c9b183a098c934ff4f14fc8f1", "114d6033b42a7bf23eb91f20eb163f2a30a82d93", 4194304L, false)
                }));

            // 10. Nintendo Wii U
            platforms.Add(P("WiiU", "WiiU", "Nintendo Wii U", "Nintendo", "ModernConsole", new[] { ".wua", ".wux", ".wud", ".rpx" },
                new[] { "Wii U", "Nintendo - Wii U" }, null, "7z", "7z", null, false, "",
                new[] { B("otp.bin", "Wii U Console OTP Key Dump (Optional)", "", "", 1024L, false, false) }));

            // 11. Nintendo Switch
            platforms.Add(P("Switch", "Switch", "Nintendo Switch", "Nintendo", "ModernConsole", new[] { ".nsp", ".xci", ".nsz", ".xcz" },
                new[] { "Nintendo - Nintendo Switch" }, null, "7z", "7z", null, false, "",
                new[] { B("prod.keys", "Switch Decryption Keyring (Optional)", "", "", 16384L, false, false) }));

            // 12. Game Boy (DMG)
            platforms.Add(P("GB", "GB", "Nintendo Game Boy", "Nintendo", "Handheld", new[] { ".gb" },
                new[] { "GameBoy", "Game Boy", "Nintendo - Game Boy" }, null, "7z", "7z", null, false, "gambatte",
                new[] {
                    B("gb_bios.bin", "Game Boy DMG Boot ROM", "32fbbd84168d3482956eb3c5051637f5", "4ed31ec6b0b175bb109c0eb5fd3d193da823339f", 256L, false)
                }));

            // 13. Game Boy Color (GBC)
            platforms.Add(P("GBC", "GBC", "Nintendo Game Boy Color", "Nintendo", "Handheld", new[] { ".gbc" },
                new[] { "GameBoy Color", "Game Boy Color", "Nintendo - Game Boy Color" }, null, "7z", "7z", null, false, "gambatte",
                new[] {
                    B("gbc_bios.bin", "Game Boy Color CGB Boot ROM", "dbfce9db9deaa2567f6a84fde55f9680", "1293d68bf9643bc4f36954c1e80e38f39864528d", 2304L, false)
                }));

            // 14. Super Game Boy (SGB)
            platforms.Add(P("SGB", "SGB", "Nintendo Super Game Boy", "Nintendo", "Console", new[] { ".sgb" },
                new[] { "Super Game Boy", "Nintendo - Super Game Boy" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("sgb_bios.bin", "Super Game Boy Boot ROM", "d574d4f9c12f305074798f54c091a8b4", "ec8a83b99ef27cd8786b7f7c0b2e13c3fb4138a4", 256L, false)
                }));

            // 15. Game Boy Advance (GBA)
            platforms.Add(P("GBA", "GBA", "Nintendo Game Boy Advance", "Nintendo", "Handheld", new[] { ".gba" },
                new[] { "GameBoy Advanced", "Game Boy Advance", "GBA - Romhacks", "Nintendo - Game Boy Advance" }, null, "7z", "7z", null, false, "mgba",
                new[] {
                    B("gba_bios.bin", "GBA Official ARM7 BIOS", "a860e8c0b6d573d191e4ec7db1b1e4f6", "300c20df6731a33952ded8c436f7f186d25d3492", 16384L, true)
                }));

            // 16. Nintendo DS (NDS)
            platforms.Add(P("NDS", "NDS", "Nintendo DS", "Nintendo", "Handheld", new[] { ".nds", ".dsi" },
                new[] { "DS", "Nintendo - Nintendo DS" }, null, "7z", "7z", null, false, "desmume",
                new[] {
                    B("bios7.bin", "NDS ARM7 BIOS", "df692a80a5b1bc90728bc3dfc76cd948", "24f67bdea115a2c847c8813a262502ee1607b7df", 16384L, true),
                    B("bios9.bin", "NDS ARM9 BIOS", "a392174eb3e572fed6447e956bde4b25", "bfaac75f101c135e32e2aaf541de6b1be4c8c62d", 4096L, true),
                    B("firmware.bin", "NDS SPI Flash Firmware", "e45033d9b0fa6b0de071292bba7c9d13", "94bc5094607c5e6598d50472c52f27f20439f754", 262144L, true)
                }));

            // 17. Nintendo 3DS
            platforms.Add(P("3DS", "3DS", "Nintendo 3DS", "Nintendo", "Handheld", new[] { ".3ds", ".cia", ".3dsx", ".cci" },
                new[] { "Nintendo - Nintendo 3DS" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("boot9.bin", "Nintendo 3DS ARM9 Boot ROM", "db9400e185b88a8732a346e100023e65", "c58a9923d131a18976315d9590927bc4a82a31b4", 65536L, false)
                }));

            // 18. Virtual Boy (VB)
            platforms.Add(P("VirtualBoy", "VirtualBoy", "Nintendo Virtual Boy", "Nintendo", "Handheld", new[] { ".vb", ".vboy" },
                new[] { "Virtual Boy" }));

            // 19. Pokemon Mini (PokeMini)
            platforms.Add(P("PokemonMini", "PokemonMini", "Nintendo Pokemon Mini", "Nintendo", "Handheld", new[] { ".min" },
                new[] { "Pokemon Mini" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("bios.min", "Pokemon Mini Internal BIOS", "1e4fb124a3a886865acb574f388c803d", "7c607b2b81f29a2f0284c0495238eb797a3b1450", 4096L, true)
                }));

            // 20. PlayStation (PS1 / PSX)
            platforms.Add(P("PS1", "PSX", "Sony PlayStation", "Sony", "Console", new[] { ".chd", ".cue", ".ccd", ".ecm" },
                new[] { "PlayStation", "PS1", "PSXMerged", "Sony - PlayStation" }, null, "chd", "chd", "PS1", true, "swanstation",
                new[] {
                    B("scph5501.bin", "PS1 NTSC-U BIOS (v3.0)", "490f666e1afb15b7362b406ed1cea246", "0555c6fae8906f3f09baf5988f00e55f88e9f30b", 524288L, true),
                    B("scph5500.bin", "PS1 NTSC-J BIOS (v3.0)", "8dd7d5296a650fac7319bce665a6a53c", "b05def971d8ec59f346f2d9ac21fb742e3eb6917", 524288L, false),
                    B("scph5502.bin", "PS1 PAL BIOS (v3.0)", "32736f17079d0b2b7024407c39bd3050", "f6bc2d1f5eb6593de7d089c425ac681d6fffd3f0", 524288L, false),
                    B("scph1001.bin", "PS1 Legacy USA BIOS (v2.2)", "924e392ed05558ffdb115408c263dccf", "10155d8d6e6e832d6ea66db9bc098321fb5e8ebf", 524288L, false)
                }));

            // 21. PlayStation Portable EBOOTs (PSX2PSP)
            platforms.Add(P("PSX2PSP", "PSX2PSP", "PlayStation EBOOT for PSP", "Sony", "Handheld", new[] { ".pbp" },
                null, null, "7z", "pbp", "PSP", false));

            // 22. PlayStation 2 (PS2)
            platforms.Add(P("PS2", "PS2", "Sony PlayStation 2", "Sony", "Console", new[] { ".chd", ".iso", ".cso", ".gz" },
                new[] { "PlayStation 2", "Sony - PlayStation 2" }, null, "chd", "chd", "PS2", true, "pcsx2",
                new[] {
                    B("SCPH-70012.bin", "PS2 Slim USA BIOS (v2.00)", "d33b55f422b32b8f0915c9e15c827b2b", "", 4194304L, true),
                    B("scph39001.bin", "PS2 Fat USA BIOS (v1.60)", "d5ce2c7d119f563ce04bc04dbc3a323e", "849b17f6b47e14492f9119d79647bc63473f29d1", 4194304L, false)
                }));

            // 23. PlayStation 3 (PS3)
            platforms.Add(P("PS3", "PS3", "Sony PlayStation 3", "Sony", "ModernConsole", new[] { ".iso", ".pkg", ".pup", ".sfb" },
                new[] { "PlayStation 3", "Sony - PlayStation 3" }, null, "7z", "7z", null, false, "RPCS3",
                new[] {
                    B("PS3UPDAT.PUP", "PS3 Official System Firmware 4.91", "", "", 205936640L, true, false)
                }));

            // 24. PlayStation 4 (PS4)
            platforms.Add(P("PS4", "PS4", "Sony PlayStation 4", "Sony", "ModernConsole", new[] { ".pkg", ".pup" },
                new[] { "PlayStation 4", "Sony - PlayStation 4" }, null, "7z", "7z", null, false, "",
                new[] { B("PS4UPDATE.PUP", "PS4 System Recovery Firmware (Optional)", "", "", null, false, false) }));

            // 25. PlayStation 5 (PS5)
            platforms.Add(P("PS5", "PS5", "Sony PlayStation 5", "Sony", "ModernConsole", new[] { ".pkg" },
                new[] { "PlayStation 5" }, null, "7z", "7z", null));

            // 26. PlayStation Portable (PSP)
            platforms.Add(P("PSP", "PSP", "Sony PlayStation Portable", "Sony", "Handheld", new[] { ".chd", ".iso", ".cso" },
                new[] { "PlayStation Portable", "Sony - PlayStation Portable" }, null, "chd", "chd", "PSP", false, "ppsspp",
                new[] { B("psp_bios.bin", "PSP IPL & Flash0 Firmware Dump (Optional)", "", "", null, false, false) }));

            // 27. PlayStation Vita (PSV)
            platforms.Add(P("PSV", "PSV", "Sony PlayStation Vita", "Sony", "Handheld", new[] { ".vpk" },
                new[] { "PS Vita", "PlayStation Vita" }, null, "7z", "7z", null, false, "",
                new[] { B("PSP2UPDAT.PUP", "PS Vita System Update Package (Optional)", "", "", null, false, false) }));

            // 28. Sega SG-1000
            platforms.Add(P("SG1000", "SG-1000", "Sega SG-1000", "Sega", "Console", new[] { ".sg" }));

            // 29. Sega Master System (SMS)
            platforms.Add(P("MasterSystem", "MasterSystem", "Sega Master System", "Sega", "Console", new[] { ".sms" },
                new[] { "Master System", "Sega - Master System - Mark III" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("bios_U.sms", "Master System USA Boot ROM", "840481177270d5642a14ca71ee72844c", "bf7b2282d69f61e0c4f8f2e1717b92c7a495c504", 8192L, false),
                    B("bios_E.sms", "Master System Europe Boot ROM", "840481177270d5642a14ca71ee72844c", "bf7b2282d69f61e0c4f8f2e1717b92c7a495c504", 8192L, false),
                    B("bios_J.sms", "Master System Japan Boot ROM", "24a519c53f67b00640d0048ef7089105", "4b30106200462e1e0f20013d928f7f73a927b9d5", 8192L, false)
                }));

            // 30. Sega Genesis / Mega Drive (MD)
            platforms.Add(P("Genesis", "Genesis", "Sega Genesis / Mega Drive", "Sega", "Console", new[] { ".md", ".gen", ".smd" },
                new[] { "MD", "GEN", "Mega Drive", "MegaDrive", "Genesis - Megadrive", "Sega - Mega Drive - Genesis" }, null, "7z", "7z", "Genesis", false, "genesis plus gx",
                new[] {
                    B("bios_MD.bin", "Genesis TMSS Boot ROM", "45e298905a08f9cfb38fd504cd6dbc84", "72ca3c4fb2ef83a966c68f5bf93a47db007f4f42", 2048L, false)
                }));

            // 31. Sega CD / Mega CD (SegaCD)
            platforms.Add(P("SegaCD", "CD", "Sega CD / Mega-CD", "Sega", "Console", new[] { ".chd", ".cue" },
                new[] { "Sega CD", "Mega-CD", "Sega - Mega CD & Sega CD" }, null, "chd", "chd", "SegaCD", true, "picodrive",
                new[] {
                    B("bios_CD_U.bin", "Sega CD Model 1 USA BIOS", "2efd74e3232ff260e371b99f84024f7f", "f4f315adcef9b8feb0364c21ab7f0eaf5457f3ed", 131072L, true),
                    B("bios_CD_E.bin", "Mega-CD Model 1 Europe BIOS", "e66fa1dc5820d254611fdcdba0662372", "", 131072L, false),
                    B("bios_CD_J.bin", "Mega-CD Model 1 Japan BIOS", "278a9397d192149e84e820ac621a8edd", "", 131072L, false)
                }));

            // 32. Sega 32X (Sega32x)
            platforms.Add(P("32X", "32X", "Sega 32X", "Sega", "Console", new[] { ".32x" },
                new[] { "Sega 32x", "Sega32x", "Sega - 32X" }, null, "7z", "7z", "Sega32x", false, "picodrive",
                new[] {
                    B("32X_G_BIOS.BIN", "Sega 32X 68000 BIOS", "f8dc1b1297a2d2f2b740bf70a7f6c9a2", "", 256L, false),
                    B("32X_M_BIOS.BIN", "Sega 32X Master SH2 BIOS", "7f041b6a55cd7423a6c08a219335269e", "", 2048L, false),
                    B("32X_S_BIOS.BIN", "Sega 32X Slave SH2 BIOS", "", "", 1024L, false, false)
                }));

            // 33. Sega Saturn (Saturn)
            platforms.Add(P("Saturn", "Saturn", "Sega Saturn", "Sega", "Console", new[] { ".chd", ".cue" },
                new[] { "Sega - Saturn" }, null, "chd", "chd", "Saturn", true, "",
                new[] {
                    B("sega_101.bin", "Sega Saturn Japan BIOS (v1.01)", "85ec9ca47d8f6807718151cbcca8b964", "df94c5b4d47eb3cc404d88b33a8fda237eaf4720", 524288L, true),
                    B("mpr-17933.bin", "Sega Saturn USA/Europe BIOS (v1.00a)", "3240872c70984b6cbfda1586cab68dbe", "96e106f740ab448cf89f0dd49dfbac7fe5391cb6", 524288L, true),
                    B("saturn_bios.bin", "Sega Saturn Generic BIOS Alias", "af5828fdff51384f99b3c4926be27762", "df94c5b4d47eb3cc404d88b33a8fda237eaf4720", 524288L, false)
                }));

            // 34. Sega Dreamcast (Dreamcast)
            platforms.Add(P("Dreamcast", "Dreamcast", "Sega Dreamcast", "Sega", "Console", new[] { ".chd", ".gdi", ".cdi" },
                new[] { "Dreamcast (CDI)", "Sega - Dreamcast" }, null, "chd", "chd", "Dreamcast", true, "flycast",
                new[] {
                    B("dc_boot.bin", "Dreamcast Boot ROM (v1.01d)", "e10c53c2f8b90bab96ead2d368858623", "", 2097152L, true),
                    B("dc_flash.bin", "Dreamcast Non-Volatile Flash ROM", "0a93f7940c455905bea6e392dfde92a4", "", 131072L, true)
                }));

            // 35. Sega NAOMI (Naomi)
            platforms.Add(P("Naomi", "Naomi", "Sega NAOMI Arcade", "Sega", "Arcade", new[] { ".zip", ".chd", ".lst" },
                new[] { "Sega - Naomi" }, null, "zip", "zip", null, false, "flycast",
                new[] {
                    B("naomi.zip", "Sega NAOMI System BIOS Pack", "eb4099aeb42ef089cfe94f8fe95e51f6", "33f2eb762e6a7c823bc7bd5b1c2640269ca36018", null, true)
                }));

            // 36. Sega Atomiswave (Atomiswave)
            platforms.Add(P("Atomiswave", "Atomiswave", "Sammy Atomiswave Arcade", "Sega", "Arcade", new[] { ".zip", ".lst" },
                new[] { "Sammy - Atomiswave" }, null, "zip", "zip", null, false, "flycast",
                new[] {
                    B("awbios.zip", "Sammy Atomiswave BIOS Pack", "0ec5ae5b5a5c4959fa8b43fcf8687f7c", "be3f9bf5989b44cf26f6c4ae29ef7dc8d8cb8eb8", null, true)
                }));

            // 37. Sega Game Gear (GameGear)
            platforms.Add(P("GameGear", "GameGear", "Sega Game Gear", "Sega", "Handheld", new[] { ".gg" },
                new[] { "Game Gear", "Sega - Game Gear" }, null, "7z", "7z", "GameGear", false, "",
                new[] {
                    B("bios.gg", "Game Gear Twin ASIC Boot ROM", "672e104c3be3a238301aceffc3b23fd6", "32f04f67bf0c06f1eb602d06262a2a47a43a5111", 1024L, false)
                }));

            // 38. Sega Pico
            platforms.Add(P("PICO", "PICO", "Sega Pico", "Sega", "Console", new[] { ".md" }));

            // 39. Microsoft Xbox
            platforms.Add(P("Xbox", "Xbox", "Microsoft Xbox", "Microsoft", "Console", new[] { ".xiso", ".iso", ".xbe" },
                new[] { "Microsoft - Xbox" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("mcpx_1.0.bin", "Xbox MCPX 1.0 Boot ROM", "d49c52a4102f6df7bcf8d0617ac475ed", "", 512L, true),
                    B("Complex_4627.bin", "Xbox Modified Retail Kernel BIOS", "", "", 262144L, true, false)
                }));

            // 40. Microsoft Xbox 360
            platforms.Add(P("Xbox360", "Xbox360", "Microsoft Xbox 360", "Microsoft", "ModernConsole", new[] { ".iso", ".xex", ".god" },
                new[] { "Xbox 360" }));

            // 41. Microsoft Xbox One
            platforms.Add(P("XboxOne", "XboxOne", "Microsoft Xbox One", "Microsoft", "ModernConsole", new[] { ".xvd" },
                new[] { "Xbox One" }));

            // 42. Microsoft MSX1
            platforms.Add(P("MSX", "MSX", "Microsoft MSX", "Microsoft", "Computer", new[] { ".mx1", ".rom" }, null, null, "7z", "7z", null, false, "",
                new[] {
                    B("MSX.ROM", "MSX1 Standard System BIOS", "aa95ae27bcecfb8f8fd603518961fd5b", "94ee12f3eed3e9f6c74f133b417eb1f2a707e8c4", 32768L, true)
                }));

            // 43. Microsoft MSX2
            platforms.Add(P("MSX2", "MSX2", "Microsoft MSX2", "Microsoft", "Computer", new[] { ".mx2" }, null, null, "7z", "7z", null, false, "",
                new[] {
                    B("MSX2.ROM", "MSX2 Main System BIOS", "ec3a01c91f24fbddcbcab0ad301bc9ef", "", 32768L, true),
                    B("MSX2EXT.ROM", "MSX2 SubROM Extension BIOS", "2183c2aff17cf4297bdb496de78c2e8a", "", 16384L, true)
                }));

            // 44. PC / Windows / DOS
            platforms.Add(P("PC", "PC", "PC / Windows / DOS", "PC", "PC", new[] { ".exe", ".msi", ".gog", ".dosz", ".bat" },
                new[] { "Windows", "Windows XP", "DOS" }));

            // 45. Atari 2600
            platforms.Add(P("Atari2600", "2600", "Atari 2600", "Atari", "Console", new[] { ".a26" },
                new[] { "Atari - 2600", "Good2600" }));

            // 46. Atari 5200
            platforms.Add(P("Atari5200", "5200", "Atari 5200", "Atari", "Console", new[] { ".a52" },
                new[] { "Atari - 5200", "Good5200" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("5200.rom", "Atari 5200 4-Port System BIOS", "281f20ea4320404ec820fb7ec0693b38", "6ad7a1e8c9a486b210b844ed26b6267d62a504e5", 2048L, true)
                }));

            // 47. Atari 7800
            platforms.Add(P("Atari7800", "7800", "Atari 7800", "Atari", "Console", new[] { ".a78" },
                new[] { "Atari - 7800", "Good7800" }, "a7800-128", "7z", "7z", null, false, "",
                new[] {
                    B("7800 BIOS (U).rom", "Atari 7800 NTSC Encryption BIOS", "0763f1ffb006ddbe32e52d497ee848ae", "a0e10d5d420737906035f8129b769d6a0b942b8e", 4096L, true)
                }));

            // 48. Atari Jaguar
            platforms.Add(P("Jaguar", "Jaguar", "Atari Jaguar", "Atari", "Console", new[] { ".j64", ".jag" },
                new[] { "Atari - Jaguar" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("jagboot.rom", "Atari Jaguar Boot ROM", "fb731bbb3a6badfc32b8f07e4142de8f", "f62f262279b9c074a77b3982297e9a31ce649495", 131072L, false)
                }));

            // 49. Atari Lynx
            platforms.Add(P("Lynx", "Lynx", "Atari Lynx", "Atari", "Handheld", new[] { ".lnx" },
                new[] { "Atari - Lynx", "GoodLynx" }, "lynx-64", "7z", "7z", null, false, "",
                new[] {
                    B("lynxboot.img", "Atari Lynx Mikey Boot ROM", "fcd403db69f54290b51035d82f835e7b", "0d973c9d7e9f4b3e5b3f8d8c5a1a9e7f3b5c7d9e", 512L, true)
                }));

            // 50. Atari ST
            platforms.Add(P("AtariST", "ST", "Atari ST", "Atari", "Computer", new[] { ".st", ".stx", ".msa" },
                new[] { "Atari - ST" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("tos.img", "Atari ST TOS 1.02 Operating System ROM", "c1c57ce48e8ee4135885cee9e63a68a2", "25789a562d9f489f7887a7a8858b257407f99e83", 196608L, true)
                }));

            // 51. Atari 800
            platforms.Add(P("Atari800", "Atari800", "Atari 8-Bit (400/800/XL/XE)", "Atari", "Computer", new[] { ".atr", ".xex", ".car" },
                new[] { "Atari - 8-bit" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("ATARIXL.ROM", "Atari 800XL OS ROM", "06daac977823773a3eea3422fd26a703", "", 16384L, true)
                }));

            // 52. WonderSwan (WS)
            platforms.Add(P("WonderSwan", "WonderSwan", "Bandai WonderSwan", "Bandai", "Handheld", new[] { ".ws" },
                new[] { "Bandai - WonderSwan" }, null, "7z", "7z", null, false, "",
                new[] { B("ws_bios.bin", "WonderSwan Internal Boot ROM", "", "", 4096L, false, false) }));

            // 53. WonderSwan Color (WSC)
            platforms.Add(P("WonderSwanColor", "WonderSwanColor", "Bandai WonderSwan Color", "Bandai", "Handheld", new[] { ".wsc" },
                new[] { "Bandai - WonderSwan Color" }, null, "7z", "7z", null, false, "",
                new[] { B("wsc_bios.bin", "WonderSwan Color Internal Boot ROM", "", "", 8192L, false, false) }));

            // 54. ColecoVision (Coleco)
            platforms.Add(P("ColecoVision", "ColecoVision", "Coleco ColecoVision", "Coleco", "Console", new[] { ".col" },
                new[] { "Coleco - ColecoVision" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("coleco.rom", "ColecoVision System BIOS", "2c66f5911e5b42b8ebe113403548eee7", "3a933a1031d6b8075c24a889937e723d62b26e81", 8192L, true)
                }));

            // 55. Mattel Intellivision (Intellivision)
            platforms.Add(P("Intellivision", "Intellivision", "Mattel Intellivision", "Mattel", "Console", new[] { ".int", ".bin" },
                new[] { "Mattel - Intellivision" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("exec.bin", "Intellivision Executive ROM", "62e761035cb657903761800f4437b8af", "", 8192L, true),
                    B("grom.bin", "Intellivision Graphics GROM", "0cd5946c6473e42e8e4c2137785e427f", "", 2048L, true)
                }));

            // 56. GCE Vectrex (Vectrex)
            platforms.Add(P("Vectrex", "Vectrex", "GCE Vectrex", "GCE", "Console", new[] { ".vec" },
                new[] { "GCE - Vectrex" }, null, "7z", "7z", null, false, "",
                new[] { B("bios.vec", "Vectrex Mine Storm Executive ROM", "", "", 8192L, false, false) }));

            // 57. Fairchild Channel F (ChannelF)
            platforms.Add(P("ChannelF", "ChannelF", "Fairchild Channel F", "Fairchild", "Console", new[] { ".chf" },
                new[] { "Fairchild - Channel F" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("sl31253.bin", "Channel F PSUROM 1 (SL31253)", "ac9804d4c0e9d07e33472e3726ed15c3", "3e5463b9b24e3554b7a3875498f888b2a8406119", 1024L, true),
                    B("sl31254.bin", "Channel F PSUROM 2 (SL31254)", "da98f4bb3242ab80d76629021bb27585", "", 1024L, true)
                }));

            // 58. Magnavox Odyssey 2 (Odyssey2)
            platforms.Add(P("Odyssey2", "Odyssey2", "Magnavox Odyssey 2", "Magnavox", "Console", new[] { ".bin" },
                new[] { "Magnavox - Odyssey2" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("o2rom.bin", "Magnavox Odyssey 2 Intel 8048 BIOS", "562d5ebf9e030a40d6fabfc2f33139fd", "8016a315c1031c9c02e4b0c9d89c2e838e0b2e1d", 1024L, true)
                }));

            // 59. Commodore 64 (C64)
            platforms.Add(P("C64", "C64", "Commodore 64", "Commodore", "Computer", new[] { ".d64", ".g64", ".t64", ".tap", ".prg", ".crt" },
                new[] { "Commodore - 64", "C64(PP)", "C64(Tapes)" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("kernal.901227-03.bin", "C64 Kernal ROM Rev 3", "", "1d503e56df85a62fee696e7618dc5b4e781df1bb", 8192L, false)
                }));

            // 60. Commodore Amiga (Amiga / Fullset)
            platforms.Add(P("Amiga", "Amiga", "Commodore Amiga", "Commodore", "Computer", new[] { ".adf", ".ipf", ".lha", ".hdf" },
                new[] { "Commodore - Amiga", "Amiga-Fullset" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("kick34005.A500", "Amiga 500 Kickstart v1.3 rev 34.5", "82a21c1890cae844b3df741f2762d48d", "c39bd9094d4e5f4e28c1411f3086950406062e87", 262144L, true),
                    B("kick40068.A1200", "Amiga 1200 Kickstart v3.1 rev 40.68", "646773759326fbac3b2311fd8c8793ee", "e21545723fe8374e91342617604f1b3d703094f1", 524288L, true)
                }));

            // 61. Commodore VIC-20 (VIC20)
            platforms.Add(P("VIC20", "VIC-20", "Commodore VIC-20", "Commodore", "Computer", new[] { ".20", ".a0" },
                new[] { "Commodore - VIC-20" }));

            // 62. Commodore Plus/4 (Plus4)
            platforms.Add(P("Plus4", "Plus-4", "Commodore Plus/4", "Commodore", "Computer", new[] { ".p00" },
                new[] { "Commodore - Plus-4" }));

            // 63. Sharp X68000
            platforms.Add(P("X68000", "X68000", "Sharp X68000", "Sharp", "Computer", new[] { ".dim", ".xdf", ".hdm" },
                new[] { "Sharp - X68000" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("iplrom.dat", "Sharp X68000 IPL ROM v1.0", "7fd4caabac1d9169e289f0f7bbf71d8e", "", 131072L, true),
                    B("cgrom.dat", "Sharp X68000 Character Generator ROM", "cb0a5cfcf7247a7eab74bb2716260269", "", 786432L, true)
                }));

            // 64. NEC PC-98
            platforms.Add(P("PC98", "PC98", "NEC PC-9801", "NEC", "Computer", new[] { ".fdi", ".hdi", ".d88" },
                new[] { "NEC - PC-98" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("bios.rom", "NEC PC-9801VX System BIOS", "", "", 98304L, true, false)
                }));

            // 65. NEC PC Engine / TurboGrafx-16 (PCEngine)
            platforms.Add(P("PCEngine", "TurboGrafx16", "NEC PC Engine / TurboGrafx-16", "NEC-PCEngine", "Console", new[] { ".pce" },
                new[] { "PC Engine", "TurboGrafx-16" }, null, "7z", "7z", null, false, "",
                new[] {
                    B("syscard3.pce", "PC Engine CD Super System Card 3.0", "38179df8f4ac870017db21ebcbf53114", "eef1f3b8f918d710c849f813bf4b904a625874f6", 262144L, true)
                }));

            // 66. NEC PC Engine SuperGrafx (SuperGrafx)
            platforms.Add(P("SuperGrafx", "SuperGrafx", "NEC PC Engine SuperGrafx", "NEC-PCEngine", "Console", new[] { ".sgx" }));

            // 67. NEC PC-FX (PCFX)
            platforms.Add(P("PCFX", "PCFX", "NEC PC-FX", "NEC", "Console", new[] { ".chd", ".cue" },
                new[] { "NEC - PC-FX" }, null, "chd", "chd", null, true, "",
                new[] {
                    B("pcfx.rom", "NEC PC-FX BIOS v1.00", "08e36edbea28a017f79f8d4f7ff9b6d7", "", 1048576L, true)
                }));

            // 68. SNK Neo Geo (NeoGeo)
            platforms.Add(P("NeoGeo", "NeoGeo", "SNK Neo Geo AES / MVS", "SNK", "Arcade", new[] { ".zip" },
                new[] { "SNK - Neo Geo" }, null, "zip", "zip", null, false, "",
                new[] {
                    B("neogeo.zip", "SNK Neo Geo AES/MVS System BIOS Pack", "", "", null, true, false)
                }));

            // 69. SNK Neo Geo CD (NeoGeoCD)
            platforms.Add(P("NeoGeoCD", "NeoGeoCD", "SNK Neo Geo CD", "SNK", "Console", new[] { ".chd", ".cue" },
                new[] { "SNK - Neo Geo CD" }, null, "chd", "chd", null, true, "",
                new[] {
                    B("neocd_f.rom", "Neo Geo CD Front Loader BIOS", "f39572af7584cb5b3f70ae8cc848aba2", "", 524288L, true),
                    B("000-lo.lo", "Neo Geo Y-Zoom LUT ROM", "", "", 131072L, true, false)
                }));

            // 70. SNK Neo Geo Pocket (NGP)
            platforms.Add(P("NGP", "NGP", "SNK Neo Geo Pocket", "SNK", "Handheld", new[] { ".ngp" }, null, null, "7z", "7z", null, false, "",
                new[] { B("ngp_bios.ngp", "Neo Geo Pocket Monochrome Boot ROM", "", "", 65536L, false, false) }));

            // 71. SNK Neo Geo Pocket Color (NGPC)
            platforms.Add(P("NGPC", "NGPC", "SNK Neo Geo Pocket Color", "SNK", "Handheld", new[] { ".ngc" }, null, null, "7z", "7z", null, false, "",
                new[] { B("ngpc_bios.ngc", "Neo Geo Pocket Color Boot ROM", "", "", 65536L, false, false) }));

            // 72. 3DO Interactive Multiplayer (3DO)
            platforms.Add(P("3DO", "3DO", "Panasonic 3DO Interactive Multiplayer", "Panasonic", "Console", new[] { ".chd", ".iso", ".cue" },
                new[] { "The 3DO Company - 3DO" }, null, "chd", "chd", null, true, "",
                new[] {
                    B("panafz10.bin", "Panasonic FZ-10 3DO BIOS", "51f2f43ae2f3508a14d9f56597e2d3ce", "79333a1031d6b8075c24a889937e723d62b26e81", 1048576L, true),
                    B("panafz1.bin", "Panasonic FZ-1 3DO BIOS", "f47264dd47fe30f73ab3c010015c155b", "", 1048576L, false)
                }));

            // 73. Philips CD-i (CDi)
            platforms.Add(P("CDi", "CDi", "Philips CD-i", "Philips", "Console", new[] { ".chd", ".cue" },
                new[] { "Philips - CD-i" }, null, "chd", "chd", null, false, "",
                new[] {
                    B("cdimono1.zip", "Philips CD-i Mono-I System BIOS", "", "", null, true, false)
                }));

            // 74. ZX Spectrum (ZXSpectrum)
            platforms.Add(P("ZXSpectrum", "ZXSpectrum", "Sinclair ZX Spectrum", "Sinclair", "Computer", new[] { ".tzx", ".z80", ".tap" }, null, null, "7z", "7z", null, false, "",
                new[] { B("48.rom", "ZX Spectrum 48K BASIC ROM", "", "", 16384L, false, false) }));

            // 75. Amstrad CPC (CPC)
            platforms.Add(P("CPC", "CPC", "Amstrad CPC", "Amstrad", "Computer", new[] { ".dsk", ".cdt" },
                new[] { "Amstrad - CPC" }, null, "7z", "7z", null, false, "",
                new[] { B("cpc6128.rom", "Amstrad CPC 6128 OS & BASIC ROM", "", "", 32768L, false, false) }));

            // 76. Arcade Multi-Hardware (FBNeo / MAME ZIP)
            platforms.Add(P("Arcade", "Arcade", "Arcade (MAME / FBNeo)", "Arcade", "Arcade", new[] { ".zip" }, null, null, "zip", "zip", null, false, "",
                new[] { B("pgm.zip", "IGS PolyGame Master Arcade BIOS", "", "", null, false, false) }));

            // 77. NEC PC Engine CD (Tier 2)
            platforms.Add(P("PCEngineCD", "PCE-CD", "NEC PC Engine CD / TurboGrafx-CD", "NEC-PCEngine", "Console", new[] { ".chd", ".cue", ".iso" },
                new[] { "PC Engine CD", "TurboGrafx-CD", "PCECD", "TGCD", "NEC - PC Engine CD - TurboGrafx-CD" }, null, "chd", "chd", "PCEngineCD", true));

            // 78. Acorn BBC Micro (BBCMicro)
            platforms.Add(P("BBCMicro", "BBCMicro", "Acorn BBC Micro", "Acorn", "Computer", new[] { ".ssd", ".dsd", ".uef" },
                new[] { "BBC Micro", "Acorn - BBC Micro", "BBC" }, null, "7z", "7z", null, false, "",
                null));

            // 79. Acorn Electron (Electron)
            platforms.Add(P("Electron", "Electron", "Acorn Electron", "Acorn", "Computer", new[] { ".ssd", ".uef" },
                new[] { "Acorn - Electron", "Acorn Electron" }, null, "7z", "7z", null, false, "",
                null));

            // 80. Acorn Archimedes (Archimedes)
            platforms.Add(P("Archimedes", "Archimedes", "Acorn Archimedes", "Acorn", "Computer", new[] { ".adf", ".apd", ".jfd" },
                new[] { "Acorn - Archimedes", "Acorn Archimedes" }, null, "7z", "7z", null, false, "",
                null));

            // 81. Apple II (AppleII)
            platforms.Add(P("AppleII", "AppleII", "Apple II", "Apple", "Computer", new[] { ".dsk", ".do", ".po", ".2mg", ".nib" },
                new[] { "Apple II", "Apple //", "Apple2", "Apple - II" }, null, "7z", "7z", null, false, "",
                null));

            // 82. Casio PV-1000 (PV1000)
            platforms.Add(P("PV1000", "PV1000", "Casio PV-1000", "Casio", "Console", new[] { ".bin" },
                new[] { "Casio - PV-1000", "PV-1000" }, null, "7z", "7z", null, false, "",
                null));

            // The list holds 82 entries, numbered in the comments above. It is rebuilt in full on
            // every call, and ResolvePlatformId calls this method on each lookup that passes no
            // custom list. Entries given no bios argument end up with an empty RequiredBiosFiles
            // list through P. Besides the extensions named at the top, others are shared and so
            // cannot be resolved from the extension alone, for example .md (Genesis and PICO),
            // .rvz (GC and Wii), .zip (Naomi, Atomiswave, NeoGeo, Arcade), .pkg, .xex, .tap, .dsk,
            // .adf and .uef.
            return platforms;
        }

        // ─── Alias Matcher ───

        public static string? ResolvePlatformId(string? hintOrAlias, string? fileExtension = null, IReadOnlyList<RetroPlatformCatalogEntry>? customPlatforms = null)
        {
            // An empty custom list makes every step fail, so the method returns null. The tier-2
            // step and the extension step both check only the list in use, so a custom list
            // without a given id can never return that id.
            var platforms = customPlatforms ?? BuildDefaultPlatforms();

            // A hint that resolves always wins over the extension, which is then never read. For
            // example, a hint of "SNES" with ".nes" returns SNES. A null, empty or whitespace-only
            // hint skips straight to the extension fallback.
            if (!string.IsNullOrWhiteSpace(hintOrAlias))
            {
                // Trimming lets a hint such as "  snes " compare equal to PlatformId SNES in the
                // case-insensitive checks below.
                var clean = hintOrAlias.Trim();

                // 1. Exact Platform ID / Name / Alias
                var match = platforms.FirstOrDefault(p => string.Equals(p.PlatformId, clean, StringComparison.OrdinalIgnoreCase) ||
                                                          string.Equals(p.ShortName, clean, StringComparison.OrdinalIgnoreCase) ||
                                                          string.Equals(p.FullName, clean, StringComparison.OrdinalIgnoreCase) ||
                                                          p.Aliases.Any(a => string.Equals(a, clean, StringComparison.OrdinalIgnoreCase)));
                // Step 1 compared the hint with PlatformId, ShortName, FullName and every alias,
                // ignoring case, and kept the first entry in list order. "psx" equals the PS1
                // entry's ShortName and "Sega - Mega CD & Sega CD" equals a SegaCD alias. Either
                // way the entry's PlatformId is returned, never the text that matched.
                if (match != null) return match.PlatformId;

                // 2. EmuDrive Folder Name
                match = platforms.FirstOrDefault(p => string.Equals(p.EmuDriveFolderName, clean, StringComparison.OrdinalIgnoreCase));
                // P sets the folder to ShortName when none is given, so this step only adds
                // matches for entries whose folder was set explicitly. An example is PSX2PSP with
                // folder PSP. Even so, a hint of "PSP" has already returned the PSP entry in step
                // 1, because its PlatformId matches.
                if (match != null) return match.PlatformId;

                // 3. Normalized Token Match
                var norm = NormalizePlatformToken(clean);
                // A hint made only of punctuation or spaces, such as "---", normalizes to an empty
                // string. This check stops it being compared with catalog names and sends it on to
                // the tier-2 patterns.
                if (!string.IsNullOrEmpty(norm))
                {
                    // Both sides are reduced to lowercase letters and digits before comparing.
                    // "super_nintendo" becomes "supernintendo", which equals the normalized alias
                    // "Super Nintendo", so SNES is found. Likewise "Mega-Drive" reaches Genesis
                    // through "MegaDrive". Every name of every entry is normalized again on each
                    // call.
                    match = platforms.FirstOrDefault(p => NormalizePlatformToken(p.PlatformId) == norm ||
                                                          NormalizePlatformToken(p.ShortName) == norm ||
                                                          NormalizePlatformToken(p.FullName) == norm ||
                                                          p.Aliases.Any(a => NormalizePlatformToken(a) == norm));
                    // As in step 1, list order decides when two entries normalize to the same
                    // token. For example, "PC Engine" and the PlatformId PCEngine both become
                    // "pcengine".
                    if (match != null) return match.PlatformId;
                }

                // 4. Tier 2 Patterns
                var tier2 = ResolveTier2PlatformId(clean);
                // ResolveTier2PlatformId returns fixed ids. The Any check accepts one only when
                // the platform list in use contains that id, compared without case. With a custom
                // list that lacks GC, a GameCube hint falls through to the extension step.
                if (tier2 != null && platforms.Any(p => string.Equals(p.PlatformId, tier2, StringComparison.OrdinalIgnoreCase)))
                {
                    // The id is returned in the casing written in ResolveTier2PlatformId. So a
                    // custom entry stored as "gc" still yields "GC" here, unlike steps 1 to 3,
                    // which return the entry's own PlatformId.
                    return tier2;
                }
            }

            // 5. Extension Fallback
            if (!string.IsNullOrWhiteSpace(fileExtension))
            {
                // Brings the extension to lowercase with one leading dot, so "CHD" and ".chd" both
                // become ".chd". The comparison on the next line also ignores case, so catalog
                // extensions in any case still match.
                var ext = fileExtension.StartsWith('.') ? fileExtension.ToLowerInvariant() : "." + fileExtension.ToLowerInvariant();
                // Collects every entry that lists the extension, rather than the first, so the
                // count below can tell a unique owner from a shared one.
                var extMatches = platforms.Where(p => p.Extensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase))).ToList();
                // Only an extension owned by exactly one platform resolves. ".unf" returns NES.
                // ".chd" is listed by twelve entries and ".md" by two, so both give null rather
                // than a guess.
                if (extMatches.Count == 1)
                {
                    // This is the only path where the extension decides. It is reached when the
                    // hint is blank or when all four hint steps failed.
                    return extMatches[0].PlatformId;
                }
            }

            // Null means neither the hint nor the extension identified a single platform. Callers
            // must handle it, since every path above can fail.
            return null;
        }

        /// <summary>
        /// Tries each pattern in the order written and returns the first hit, so the order settles
        /// texts that fit several patterns. Every returned value has to match a PlatformId in
        /// BuildDefaultPlatforms for ResolvePlatformId to accept it. The text must not be null,
        /// because Regex.IsMatch throws on a null input. ResolvePlatformId passes only trimmed,
        /// non-blank hints.
        /// </summary>
        public static string? ResolveTier2PlatformId(string text)
        {
            // Matches "GameCube" as a whole word in any casing, or NKit followed by RVZ with any
            // spacing between, so "Some Title (NKit RVZ)" returns GC. Because this check runs
            // first, a text that also fits a later pattern still resolves to GC.
            if (Regex.IsMatch(text, @"(?i)\b(GameCube|NKit\s*RVZ)\b")) return "GC";
            // "TurboGrafx-16\s*CD" is a separate alternative because "TurboGrafx\s*CD" cannot
            // cross the "-16" between the words. "PCECD" and "TGCD" catch short labels inside
            // longer text, such as "Rips - TGCD".
            if (Regex.IsMatch(text, @"(?i)\b(PC-Engine\s*CD|TurboGrafx-16\s*CD|TurboGrafx\s*CD|PCECD|TGCD)\b")) return "PCEngineCD";
            // The hyphen is required while the spaces around it are optional, so "Sega-Genesis"
            // and "Sega - Genesis" match here but "Sega Genesis" does not. GoodGen matches as its
            // own word.
            if (Regex.IsMatch(text, @"(?i)\b(GoodGen|Sega\s*-\s*Mega\s*Drive|Sega\s*-\s*Genesis)\b")) return "Genesis";
            // "Atari\s*2600" makes the hyphen optional, so "Atari 2600", "Atari2600" and "Atari -
            // 2600" all return Atari2600. A text such as "Good2600 v3" matches too, because a
            // space follows the token.
            if (Regex.IsMatch(text, @"(?i)\b(Good2600|Atari\s*-\s*2600|Atari\s*2600)\b")) return "Atari2600";
            // A bare "Amiga" is not covered here. That case never reaches this line in
            // ResolvePlatformId, because step 1 matches it against the PlatformId.
            if (Regex.IsMatch(text, @"(?i)\b(Commodore\s*-\s*Amiga|Amiga-Fullset)\b")) return "Amiga";
            // This line ends with (?!\w) instead of \b because two alternatives end in ")". A \b
            // after ")" would need a word character to follow, so "C64(PP)" at the end of the text
            // would fail. The lookahead only forbids a following letter or digit, so "Commodore -
            // 640" still does not match.
            if (Regex.IsMatch(text, @"(?i)\b(Commodore\s*-\s*64|C64\(PP\)|C64\(Tapes\))(?!\w)")) return "C64";
            // Matches "BBC Micro" with any spacing, or "BBCMicro". A lone "BBC" does not match
            // here. It is an alias of the BBCMicro entry and resolves in step 1.
            if (Regex.IsMatch(text, @"(?i)\b(BBC\s*Micro|BBCMicro)\b")) return "BBCMicro";
            // Without RegexOptions.Multiline, ^ and $ tie that alternative to the whole text. It
            // fires only when the entire text is "Electron" in any case, so "Electron Games" does
            // not match. "Acorn - Electron" can still appear inside longer text.
            if (Regex.IsMatch(text, @"(?i)\b(Acorn\s*-\s*Electron|^Electron$)\b")) return "Electron";
            // Same shape as the Electron line: "Acorn - Archimedes" anywhere, or a text that is
            // exactly "Archimedes".
            if (Regex.IsMatch(text, @"(?i)\b(Acorn\s*-\s*Archimedes|^Archimedes$)\b")) return "Archimedes";
            // The closing \b needs a non-word character after "II", so "Apple II" and "AppleII"
            // match but "Apple IIgs" does not. "Apple2" is matched as a whole word.
            if (Regex.IsMatch(text, @"(?i)\b(Apple\s*II|Apple2|Apple\s*//)\b")) return "AppleII";
            // "PV-1000" and "PV1000" match as whole words anywhere in the text, so "Casio -
            // PV-1000 Set" returns PV1000.
            if (Regex.IsMatch(text, @"(?i)\b(Casio\s*-\s*PV-1000|PV-1000|PV1000)\b")) return "PV1000";
            // This line runs before the plain Bandai pattern below. A text such as "Bandai -
            // WonderSwan Color Pack" fits both, but returns WonderSwanColor rather than
            // WonderSwan.
            if (Regex.IsMatch(text, @"(?i)\b(GoodWSx|WonderSwan\s*Color)\b")) return "WonderSwanColor";
            // Needs the "Bandai -" prefix, spaces optional, so a text such as "WonderSwan Games"
            // matches nothing in this method.
            if (Regex.IsMatch(text, @"(?i)\b(Bandai\s*-\s*WonderSwan)\b")) return "WonderSwan";
            // No pattern fitted. ResolvePlatformId then moves on to the extension fallback.
            return null;
        }

        /// <summary>
        /// Reduces text to its letters and digits in invariant lowercase. For example, "Sega - Mega
        /// CD &amp; Sega CD" becomes "segamegacdsegacd". Spaces, hyphens, slashes and brackets are
        /// dropped, so "Apple //" becomes "apple". The input must not be null, because its Length
        /// is read first. An input with no letters or digits returns an empty string.
        /// </summary>
        public static string NormalizePlatformToken(string input)
        {
            // The output can never be longer than the input, so input.Length is a capacity that
            // avoids regrowing the builder.
            var sb = new System.Text.StringBuilder(input.Length);
            // Reads the string one UTF-16 char at a time. A character outside the Basic
            // Multilingual Plane arrives as two surrogates, which IsLetterOrDigit rejects one by
            // one.
            foreach (var c in input)
            {
                // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII, so
                // accented names keep their letters.
                if (char.IsLetterOrDigit(c))
                {
                    // ToLowerInvariant keeps the result independent of the current culture, so "I"
                    // always becomes "i" and tokens compare the same on every machine.
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            // Returns a new string each call. ResolvePlatformId compares these results with ==,
            // which in C# compares string contents, not references.
            return sb.ToString();
        }
    }
}
