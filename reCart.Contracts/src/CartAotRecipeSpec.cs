/*
 * Loads, checks and saves a JSON recipe that lists start addresses for a cartridge module, and
 * turns them into (PRG bank, address) pairs. Deserialize and Serialize share one set of options.
 * Validate parses every address token up front, so bad hex fails before ToSeedTuples runs.
 * ToSeedTuples puts each seed and entry address in a bank and drops repeats. Both methods rely on
 * ParseHexAddress.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace reCart.Contracts;

public sealed record CartAotRecipeSpec
{
    /// <summary>
    /// Reading skips JSON comments, allows trailing commas and ignores property-name case; writing
    /// indents and leaves out null properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("moduleId")]
    public string ModuleId { get; init; } = string.Empty;

    [JsonPropertyName("platformId")]
    public string PlatformId { get; init; } = "nes";

    [JsonPropertyName("mapperId")]
    public ushort MapperId { get; init; }

    [JsonPropertyName("submapperId")]
    public byte SubmapperId { get; init; }

    [JsonPropertyName("entryAddresses")]
    public List<string> EntryAddresses { get; init; } = new();

    [JsonPropertyName("seeds")]
    public List<CartAotRecipeSeed> Seeds { get; init; } = new();

    [JsonPropertyName("jumpTables")]
    public List<CartAotJumpTableHint> JumpTables { get; init; } = new();

    [JsonPropertyName("trampolines")]
    public List<CartAotTrampolineHint> Trampolines { get; init; } = new();

    [JsonPropertyName("memoryWatches")]
    public List<CartAotMemoryWatchHint> MemoryWatches { get; init; } = new();

    /// <summary>
    /// Unknown JSON properties are kept here on read and written back by Serialize, so they survive
    /// a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }

    public static CartAotRecipeSpec Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        // A JSON text of just null deserializes to null, which is turned into InvalidDataException
        // here.
        return JsonSerializer.Deserialize<CartAotRecipeSpec>(json, JsonOptions)
               ?? throw new InvalidDataException("aot-recipe.json deserialized to null.");
    }

    public string Serialize()
    {
        return JsonSerializer.Serialize(this, JsonOptions);
    }

    /// <summary>
    /// Validates minimum metadata requirements. Throws <see cref="InvalidDataException"/> on hard failures.
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion < 1)
            throw new InvalidDataException($"aot-recipe.json has invalid schemaVersion ({SchemaVersion}).");

        if (string.IsNullOrWhiteSpace(ModuleId))
            throw new InvalidDataException("aot-recipe.json is missing required 'moduleId'.");

        if (Seeds.Count == 0 && EntryAddresses.Count == 0)
            throw new InvalidDataException($"aot-recipe.json '{ModuleId}' must declare at least one seed or entryAddress.");

        // Addresses are parsed only so that bad tokens throw; the parsed values are not used.
        foreach (var token in EntryAddresses)
            ParseHexAddress(token);

        foreach (var seed in Seeds)
            ParseHexAddress(seed.Address);
    }

    /// <summary>
    /// Returns seed tuples ((prgBank, address)) built from the declared seeds and entry addresses.
    /// Duplicates are removed while preserving first-seen order.
    /// </summary>
    /// <param name="fixedBankIndex">Resolved fixed-bank index for the loaded data set.</param>
    public IReadOnlyList<(uint PrgBank, ushort Address)> ToSeedTuples(uint fixedBankIndex)
    {
        // The set finds repeats and the list keeps their first order. For example, a seed (7,
        // 0xC000) and the entry "C000" with fixed bank 7 give one tuple.
        var set = new HashSet<(uint, ushort)>();
        var ordered = new List<(uint, ushort)>();

        void Add(uint bank, ushort addr)
        {
            if (set.Add((bank, addr)))
                ordered.Add((bank, addr));
        }

        foreach (var seed in Seeds)
        {
            var address = ParseHexAddress(seed.Address);
            // Addresses at 0xC000 or above always go to the fixed bank, even if prgBank is set.
            // Lower addresses use prgBank, or the fixed bank when it is null. With fixed bank 7,
            // {prgBank:3, "$C010"} gives bank 7, {prgBank:3, "8000"} gives bank 3, and {null,
            // "8000"} gives bank 7.
            var bank = address >= 0xC000 ? fixedBankIndex : seed.PrgBank ?? fixedBankIndex;
            Add(bank, address);
        }

        // entryAddresses are assumed to live in the fixed PRG bank.
        foreach (var token in EntryAddresses)
        {
            var address = ParseHexAddress(token);
            Add(fixedBankIndex, address);
        }

        return ordered;
    }

    /// <summary>
    /// Parses "0xC123", "$C123", "C123", or "c123" into a 16-bit CPU address.
    /// </summary>
    public static ushort ParseHexAddress(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidDataException("Empty address token in aot-recipe.json.");

        var token = raw.Trim();
        if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            token = token[2..];
        else if (token.StartsWith('$'))
            token = token[1..];

        // HexNumber takes only bare hex digits, so values above FFFF overflow and throw. A bare
        // "0x" becomes empty and also throws. For example, "$C123" becomes "C123", which parses to
        // 0xC123 (49443).
        if (!ushort.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed))
            throw new InvalidDataException($"Invalid 16-bit hex address '{raw}' in aot-recipe.json.");

        return parsed;
    }
}

/// <summary>
/// PrgBank may be null, so ToSeedTuples can use the fixed bank instead. Address is a raw token read
/// with ParseHexAddress. Kind and Label default to null.
/// </summary>
public sealed record CartAotRecipeSeed(
    [property: JsonPropertyName("prgBank")] uint? PrgBank,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("kind")] string? Kind = null,
    [property: JsonPropertyName("label")] string? Label = null
);
