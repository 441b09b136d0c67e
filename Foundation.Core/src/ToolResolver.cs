namespace Foundation.Core;

/// <summary>
/// Outcome of <see cref="ToolResolver.ResolveTool"/>: a missing tool is a result, not an exception.
/// </summary>
public sealed record ToolResolution(bool IsAvailable, string? ResolvedPath, string DiagnosticMessage);

/// <summary>
/// Finds an external tool (7z, chdman...) by its candidate file names.
/// </summary>
public static class ToolResolver
{
    /// <summary>
    /// Looks in the override (a file, or a folder holding a candidate), then the tools base folder
    /// and the well-known folders, then PATH.
    /// </summary>
    public static ToolResolution ResolveTool(
        string toolId, IReadOnlyList<string> candidateFileNames, string? overridePath,
        string? toolsBaseDirectory, IReadOnlyList<string>? wellKnownDirectories)
    {
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
            return new ToolResolution(true, Path.GetFullPath(overridePath), $"Using '{toolId}' override '{overridePath}'.");

        var dirs = new List<string>();
        if (!string.IsNullOrWhiteSpace(overridePath)) dirs.Add(overridePath!);
        if (!string.IsNullOrWhiteSpace(toolsBaseDirectory)) dirs.Add(toolsBaseDirectory!);
        dirs.AddRange(wellKnownDirectories ?? []);
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split([Path.PathSeparator], StringSplitOptions.RemoveEmptyEntries));

        foreach (var dir in dirs)
            foreach (var name in candidateFileNames)
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate))
                    return new ToolResolution(true, Path.GetFullPath(candidate), $"Found '{toolId}' at '{candidate}'.");
            }

        return new ToolResolution(false, null,
            $"Tool '{toolId}' ({string.Join(", ", candidateFileNames)}) was not found in: {string.Join("; ", dirs)}.");
    }
}
