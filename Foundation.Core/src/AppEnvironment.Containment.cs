namespace Foundation.Core;

public sealed partial class AppEnvironment
{
    /// <summary>
    /// Returns the full path of <paramref name="path"/> when it lies inside
    /// <paramref name="boundaryDirectory"/> (the boundary itself counts as inside); throws
    /// <see cref="InvalidOperationException"/> when it escapes.
    /// </summary>
    public static string AssertPathContained(string path, string boundaryDirectory)
    {
        var full = Path.GetFullPath(path);
        var boundary = Path.GetFullPath(boundaryDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), boundary, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(boundary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return full;
        throw new InvalidOperationException($"Fail-Closed Containment Violation: '{full}' escapes '{boundary}'.");
    }
}
