using System.Text.Json.Serialization;

namespace reEngine.Core.Associations;

/// <summary>One registered file association, as both stores persist it.</summary>
public sealed record FileAssociationRecord(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("extension")] string Extension,
    [property: JsonPropertyName("progId")] string ProgId,
    [property: JsonPropertyName("commandTemplate")] string CommandTemplate,
    [property: JsonPropertyName("iconPath")] string IconPath,
    [property: JsonPropertyName("installedAt")] string InstalledAt);
