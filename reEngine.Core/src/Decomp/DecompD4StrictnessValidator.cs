using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace reEngine.Core.Decomp;

/// <summary>Outcome of a D4 clean-room check.</summary>
public sealed record D4StrictnessValidationResult(bool IsValid, IReadOnlyList<string> Violations);

/// <summary>
/// D4 clean-room rule: a decomp package ships no C function bodies. Checks archives, workspaces and
/// <c>d4_build_report.json</c> (<c>{"cleanRoom": bool, "violations": [string]}</c>).
/// </summary>
public static class DecompD4StrictnessValidator
{
    private static readonly string[] SourceExtensions = [".c", ".cc", ".cpp", ".h", ".hpp"];

    /// <summary>A definition such as <c>int f(void) {</c>; control statements (<c>if (x) {</c>) do not count.</summary>
    private static readonly Regex CFunctionBodyRegex = new(
        @"^[ \t]*(?:[A-Za-z_]\w*[ \t\*]+)+(?!(?:if|for|while|switch|return|else|do|sizeof)\b)[A-Za-z_]\w*[ \t]*\([^;{}()]*\)[ \t\r\n]*\{",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    public static bool ContainsCFunctionBody(string text) => !string.IsNullOrEmpty(text) && CFunctionBodyRegex.IsMatch(text);

    /// <summary>Scans the C/C++ source entries of a <c>.decomp</c> zip.</summary>
    public static D4StrictnessValidationResult? ValidateDecompArchiveCleanRoom(string zipPath)
    {
        var violations = new List<string>();
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries.Where(e => SourceExtensions.Contains(Path.GetExtension(e.Name), StringComparer.OrdinalIgnoreCase)))
        {
            using var reader = new StreamReader(entry.Open());
            if (ContainsCFunctionBody(reader.ReadToEnd()))
                violations.Add($"Clean-room D4 violation: C function body detected inside '{entry.FullName}'.");
        }

        return new D4StrictnessValidationResult(violations.Count == 0, violations);
    }

    /// <summary>Checks a workspace folder's <c>d4_build_report.json</c>; null when it has none.</summary>
    public static D4StrictnessValidationResult? ValidateWorkspace(string workspaceDir)
    {
        var report = Path.Combine(workspaceDir, "d4_build_report.json");
        return File.Exists(report) ? ValidateD4BuildReportJson(File.ReadAllText(report)) : null;
    }

    /// <summary>Throws <see cref="JsonException"/> on malformed JSON.</summary>
    public static D4StrictnessValidationResult ValidateD4BuildReportJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return new D4StrictnessValidationResult(false, ["d4_build_report.json must be a JSON object."]);

        var violations = new List<string>();
        if (root.TryGetProperty("violations", out var list) && list.ValueKind == JsonValueKind.Array)
            violations.AddRange(list.EnumerateArray().Select(v => $"D4 build report violation: {v}"));
        if (root.TryGetProperty("cleanRoom", out var clean) && clean.ValueKind == JsonValueKind.False && violations.Count == 0)
            violations.Add("D4 build report declares a non-clean-room build.");
        return new D4StrictnessValidationResult(violations.Count == 0, violations);
    }
}
