namespace Foundation.Core;

/// <summary>
/// Shell folders of the host, or their stand-ins inside an active sandbox. A folder that does not
/// resolve on this host comes back as an empty path.
/// </summary>
public static class KnownFolderPaths
{
    public static string GetFolderPath(Environment.SpecialFolder folder, SandboxResolution? sandbox = null)
    {
        var host = Environment.GetFolderPath(folder);
        return sandbox is { IsSandboxActive: true } && host.Length > 0 ? MapHostPathToSandbox(host, sandbox) : host;
    }

    public static string GetHostFolderPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

    /// <summary>
    /// Rebases a host path into the sandbox by drive (system drive, <c>D:</c>, removable drives,
    /// others under <c>&lt;SandboxRoot&gt;\&lt;letter&gt;</c>); paths already inside come back unchanged.
    /// </summary>
    public static string MapHostPathToSandbox(string hostPath, SandboxResolution sandbox)
    {
        var full = Path.GetFullPath(hostPath);
        if (sandbox is not { IsSandboxActive: true } || SandboxEnvironmentSeam.IsPathWithinSandbox(full, sandbox))
            return full;
        var root = Path.GetPathRoot(full) ?? "";
        var rest = full.Substring(root.Length);
        var letter = root.Length >= 2 && root[1] == ':' ? char.ToUpperInvariant(root[0]).ToString() : "C";
        var systemLetter = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").Substring(0, 1).ToUpperInvariant();
        string? driveRoot =
            letter == systemLetter ? sandbox.SystemDriveRoot
            : letter == "D" ? sandbox.StorageDriveRoot
            : IsRemovable(root) ? sandbox.RemovableDriveRoot
            : null;
        if (string.IsNullOrWhiteSpace(driveRoot))
            driveRoot = Path.Combine(sandbox.SandboxRoot!, letter);
        return Path.Combine(driveRoot!, rest);
    }

    /// <summary><c>&lt;LocalAppData&gt;\Programs</c>, host or sandboxed.</summary>
    public static string ResolveLocalProgramsDirectory(SandboxResolution? sandbox = null)
    {
        var local = GetFolderPath(Environment.SpecialFolder.LocalApplicationData, sandbox);
        if (string.IsNullOrWhiteSpace(local))
            local = Path.Combine(GetFolderPath(Environment.SpecialFolder.UserProfile, sandbox), "AppData", "Local");
        return Path.Combine(local, "Programs");
    }

    private static bool IsRemovable(string root)
    {
        try { return root.Length > 0 && new DriveInfo(root).DriveType == DriveType.Removable; }
        catch (Exception) { return false; }
    }
}
