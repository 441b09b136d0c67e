/*
 * Holds the outcome of checking a built package as an immutable record and turns it into JSON.
 * Each property has a fixed JSON name, and ToJson picks one of two shared serializer settings that
 * differ only in indentation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using reEngine.Core.Resolution;

namespace reEngine.Core.Decomp;

public sealed record PackageVerificationReport(
    [property: JsonPropertyName("isPassed")] bool IsPassed,
    [property: JsonPropertyName("generatedAtUtc")] string GeneratedAtUtc,
    [property: JsonPropertyName("durationMs")] long DurationMs,
    [property: JsonPropertyName("exitCode")] int ExitCode,
    [property: JsonPropertyName("packageKind")] string PackageKind,
    [property: JsonPropertyName("packagePath")] string PackagePath,
    [property: JsonPropertyName("moduleId")] string ModuleId,
    [property: JsonPropertyName("engineId")] string EngineId,
    [property: JsonPropertyName("resolvedEngine")] InstalledEngineCandidate ResolvedEngine,
    [property: JsonPropertyName("hasMediaReady")] bool HasMediaReady,
    [property: JsonPropertyName("primaryMediaPath")] string? PrimaryMediaPath,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings,
    [property: JsonPropertyName("violations")] IReadOnlyList<string> Violations)
{
    /// <summary>
    /// Both option sets are built once and reused for every call. The camel-case policy affects
    /// only properties without their own JsonPropertyName, such as those on nested types, since the
    /// attribute overrides the policy.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static readonly JsonSerializerOptions CompactOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Defaults to indented output; pass false for a single-line form, e.g. for logs or piping.
    /// </summary>
    public string ToJson(bool indented = true)
    {
        return JsonSerializer.Serialize(this, indented ? IndentedOptions : CompactOptions);
    }
}
