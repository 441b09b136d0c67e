namespace TaldaTec.Installer;

/// <summary>
/// ROMs and settings copied to <see cref="TempRoot"/> before an install; disposing deletes the copy.
/// </summary>
internal sealed record PreUpgradePreservationSnapshot(
    string DataDirectory,
    string TempRoot,
    int RomFileCount,
    int SettingsFileCount) : IDisposable
{
    public void Dispose()
    {
        try
        {
            if (Directory.Exists(TempRoot))
                Directory.Delete(TempRoot, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a leftover temp copy does not fail the install.
        }
    }
}
