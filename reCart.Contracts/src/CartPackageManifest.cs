/*
 * Holds a reCart package manifest that is read from and written to JSON. Deserialize parses text
 * with the shared options, Validate then checks the required fields, and Serialize writes the
 * object back. Fields missing from the JSON keep their initializer defaults, most of them taken
 * from CartEngineConstants. Unknown properties are kept in ExtensionData so they survive a
 * read-write round trip, while DisplayName and VideoRegionStandard are computed from stored fields
 * and never serialized.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Foundation.Retro;

namespace reCart.Contracts;

/// <summary>
/// reCart-side projection of the canonical module manifest schema — extends
/// the cross-engine manifest with NES-specific mapper / region hints and the
/// rendering backend selection.
/// </summary>
public sealed class CartPackageManifest : ICartModuleManifest, IRecompModuleManifest
{
  [JsonPropertyName("schemaVersion")]
  public int SchemaVersion { get; set; } = 1;

  [JsonPropertyName("moduleId")]
  public string ModuleId { get; set; } = string.Empty;

  /// <summary>DisplayName is an alias for Title for Studio launcher consumption.</summary>
  [JsonIgnore]
  public string DisplayName => !string.IsNullOrWhiteSpace(Title) ? Title! : ModuleId;

  [JsonPropertyName("title")]
  public string Title { get; set; } = string.Empty;

  [JsonPropertyName("platformId")]
  public string PlatformId { get; set; } = CartEngineConstants.PlatformId;

  [JsonPropertyName("version")]
  public string Version { get; set; } = CartEngineConstants.Version;

  [JsonPropertyName("engineId")]
  public string EngineId { get; set; } = CartEngineConstants.EngineId;

  [JsonPropertyName("engineVersion")]
  public string EngineVersion { get; set; } = CartEngineConstants.Version;

  [JsonPropertyName("compatibleEngineTrack")]
  public string CompatibleEngineTrack { get; set; } = CartEngineConstants.CompatibleEngineTrack;

  /// <summary>
  /// ToList gives each manifest its own list, so edits to it leave the shared constant list
  /// unchanged.
  /// </summary>
  [JsonPropertyName("supportedEngineTracks")]
  public List<string> SupportedEngineTracks { get; set; } = CartEngineConstants.SupportedEngineTracks.ToList();

  /// <summary>Retail serial number of the game.</summary>
  [JsonPropertyName("serialNumber")]
  public string? SerialNumber { get; set; }

  [JsonPropertyName("preloadRomDir")]
  public string PreloadRomDir { get; set; } = "data/rom";

  [JsonPropertyName("moduleTypeName")]
  public string ModuleTypeName { get; set; } = string.Empty;

  /// <summary>
  /// Stored as given; nothing here normalizes it through CartRenderBackendIds.NormalizeCli.
  /// </summary>
  [JsonPropertyName("backendId")]
  public string BackendId { get; set; } = CartRenderBackendIds.OpenGl;

  [JsonPropertyName("aspectRatioMode")]
  public string AspectRatioMode { get; set; } = "nativePar";

  /// <summary>
  /// Default emulation timing mode for this package.
  /// </summary>
  [JsonPropertyName("defaultFramerateMode")]
  public RecompTimingMode DefaultFramerateMode { get; set; }

  /// <summary>Video region standard parsed from <see cref="VideoRegionStandardName"/>.</summary>
  [JsonIgnore]
  public CartVideoRegionStandard VideoRegionStandard =>
      CartVideoRegionCodec.Parse(VideoRegionStandardName);

  /// <summary>
  /// Kept as text; CartExecutionTierModeCodec.Parse turns unknown values into StaticAotOnly.
  /// </summary>
  [JsonPropertyName("executionTierMode")]
  public string ExecutionTierMode { get; set; } = "staticAotOnly";

  /// <summary>
  /// Values other than "ntsc", "pal" or "dendy", including this "auto" default, parse to Auto.
  /// </summary>
  [JsonPropertyName("videoRegionStandard")]
  public string VideoRegionStandardName { get; set; } = "auto";

  [JsonPropertyName("mapperId")]
  public ushort MapperId { get; set; }

  [JsonPropertyName("submapperId")]
  public byte SubmapperId { get; set; }

  [JsonPropertyName("entryAssembly")]
  public string? EntryAssembly { get; set; }

  /// <summary>
  /// The explicit interface member exposes the same mutable list through a read-only view.
  /// </summary>
  [JsonIgnore]
  IReadOnlyList<string> ICartModuleManifest.SupportedEngineTracks => SupportedEngineTracks;

  [JsonPropertyName("requiredDiscChecksums")]
  public List<DiscChecksumEntry> RequiredDiscChecksums { get; set; } = new();

  [JsonIgnore]
  IReadOnlyList<DiscChecksumEntry> IRecompModuleManifest.RequiredDiscChecksums => RequiredDiscChecksums;

  /// <summary>
  /// JsonIgnore keeps this path out of the JSON in both directions, so it must be set after
  /// loading.
  /// </summary>
  [JsonIgnore]
  public string? ResolvedPackagePath { get; set; }

  /// <summary>
  /// Properties that match no member are stored here.
  /// </summary>
  [JsonExtensionData]
  public IDictionary<string, JsonElement>? ExtensionData { get; set; }

  /// <summary>
  /// Property names match regardless of case, comments and trailing commas are accepted, and enums
  /// such as DefaultFramerateMode read and write as camelCase strings.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNameCaseInsensitive = true,
    WriteIndented = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
  };

  public static CartPackageManifest Deserialize(string json)
  {
    // Null, empty or whitespace text throws ArgumentException before parsing.
    ArgumentException.ThrowIfNullOrWhiteSpace(json);
    var deserialized = JsonSerializer.Deserialize<CartPackageManifest>(json, JsonOptions);
    // A JSON document that is just the literal null deserializes to null and is reported here.
    return deserialized ?? throw new InvalidDataException("Unable to deserialize reCart package manifest JSON.");
  }

  public string Serialize() => JsonSerializer.Serialize(this, JsonOptions);

  public void Validate()
  {
    // Checks run in order and the first missing field throws; Version and EngineId have defaults,
    // so they fail only when the JSON sets them to blank.
    if (string.IsNullOrWhiteSpace(ModuleId))
    {
      throw new InvalidDataException("Package manifest missing required 'moduleId'.");
    }

    if (string.IsNullOrWhiteSpace(EngineId))
    {
      throw new InvalidDataException($"Package manifest '{ModuleId}' missing required 'engineId'.");
    }

    if (string.IsNullOrWhiteSpace(Version))
    {
      throw new InvalidDataException($"Package manifest '{ModuleId}' missing required 'version'.");
    }
  }
}
