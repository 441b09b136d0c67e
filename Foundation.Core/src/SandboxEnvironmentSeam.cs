using System.Diagnostics.CodeAnalysis;

namespace Foundation.Core;

/// <summary>
/// A containment violation: a path or setting that would leave the sandbox or the isolated test
/// area. Programs exit with code 3 on it.
/// </summary>
public sealed class ContainmentViolationException : InvalidOperationException
{
    public ContainmentViolationException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

/// <summary>
/// Sandbox containment checks shared by the installers, the launcher and the engine.
/// </summary>
public static class SandboxEnvironmentSeam
{
    /// <summary>
    /// True for a containment violation, also when wrapped, and for the code's own
    /// "Fail-Closed ... Violation" <see cref="InvalidOperationException"/>s.
    /// </summary>
    public static bool IsContainmentViolation(Exception? ex)
    {
        for (; ex is not null; ex = ex.InnerException)
        {
            if (ex is ContainmentViolationException
                || ex is InvalidOperationException && ex.Message.StartsWith("Fail-Closed", StringComparison.OrdinalIgnoreCase) && ex.Message.Contains("Violation"))
                return true;
            if (ex is AggregateException agg && agg.InnerExceptions.Any(IsContainmentViolation))
                return true;
        }
        return false;
    }

    [DoesNotReturn]
    public static void ThrowContainmentViolation(string message, Exception? innerException = null)
        => throw new ContainmentViolationException(message, innerException);

    /// <summary>Returns the path when no sandbox is active; else its full path, which must lie inside the sandbox.</summary>
    public static string AssertSandboxPathIfActive(string path, SandboxResolution sandbox)
    {
        if (sandbox is not { IsSandboxActive: true })
            return path;
        var full = Path.GetFullPath(path);
        if (!IsPathWithinSandbox(full, sandbox))
            ThrowContainmentViolation($"Fail-Closed Containment Violation: '{full}' is outside sandbox root '{sandbox.SandboxRoot}'.");
        return full;
    }

    /// <summary>True when the path is the sandbox root or one of its drive roots, or lies below one.</summary>
    public static bool IsPathWithinSandbox(string path, SandboxResolution sandbox)
    {
        if (sandbox is not { IsSandboxActive: true } || string.IsNullOrWhiteSpace(path))
            return false;
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return new[] { sandbox.SandboxRoot, sandbox.SystemDriveRoot, sandbox.StorageDriveRoot, sandbox.RemovableDriveRoot }
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.GetFullPath(r!).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .Any(r => string.Equals(full, r, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Throws a containment violation when an active sandbox has no absolute root below a drive root.</summary>
    public static void ValidateResolution(SandboxResolution sandbox)
    {
        if (sandbox is not { IsSandboxActive: true })
            return;
        var root = sandbox.SandboxRoot!;
        if (!Path.IsPathRooted(root) || string.Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetPathRoot(Path.GetFullPath(root))!.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            ThrowContainmentViolation($"Fail-Closed Containment Violation: invalid sandbox root '{root}'.");
    }
}
