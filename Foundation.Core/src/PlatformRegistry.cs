using Microsoft.Win32;

namespace Foundation.Core;

public enum PlatformRegistryHive
{
    CurrentUser,
    LocalMachine
}

public enum PlatformRegistryValueKind
{
    String,
    DWord
}

/// <summary>A typed registry value.</summary>
public sealed record PlatformRegistryValue(PlatformRegistryValueKind Kind, object Value)
{
    public string? AsString() => Value?.ToString();
}

/// <summary>The registry as the installers use it: Windows' own, or none.</summary>
public interface IPlatformRegistry
{
    PlatformRegistryValue? GetValue(PlatformRegistryHive hive, string subKeyPath, string valueName);
    void SetValue(PlatformRegistryHive hive, string subKeyPath, string valueName, object value, PlatformRegistryValueKind kind);
    void SetValues(PlatformRegistryHive hive, string subKeyPath, IReadOnlyDictionary<string, PlatformRegistryValue> values);
    void DeleteSubKeyTree(PlatformRegistryHive hive, string subKeyPath, bool throwOnMissingSubKey);
}

/// <summary>Nowhere to write: reads find nothing and writes are dropped.</summary>
public sealed class NoOpPlatformRegistry : IPlatformRegistry
{
    public PlatformRegistryValue? GetValue(PlatformRegistryHive hive, string subKeyPath, string valueName) => null;
    public void SetValue(PlatformRegistryHive hive, string subKeyPath, string valueName, object value, PlatformRegistryValueKind kind) { }
    public void SetValues(PlatformRegistryHive hive, string subKeyPath, IReadOnlyDictionary<string, PlatformRegistryValue> values) { }
    public void DeleteSubKeyTree(PlatformRegistryHive hive, string subKeyPath, bool throwOnMissingSubKey) { }
}

public static class PlatformRegistryFactory
{
    /// <summary>
    /// The no-op registry when host mutations are suppressed, a sandbox is active or the host is not
    /// Windows; else the Windows registry.
    /// </summary>
    public static IPlatformRegistry CreateDefault(SandboxResolution? sandbox, bool suppressHostMutations)
        => suppressHostMutations || sandbox is { IsSandboxActive: true } || !OperatingSystem.IsWindows()
            ? new NoOpPlatformRegistry()
            : new WindowsPlatformRegistry();
}

internal sealed class WindowsPlatformRegistry : IPlatformRegistry
{
    private static RegistryKey Root(PlatformRegistryHive hive)
        => hive == PlatformRegistryHive.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;

    public PlatformRegistryValue? GetValue(PlatformRegistryHive hive, string subKeyPath, string valueName)
    {
        using var key = Root(hive).OpenSubKey(subKeyPath);
        var value = key?.GetValue(valueName);
        return value is null ? null : new(value is int ? PlatformRegistryValueKind.DWord : PlatformRegistryValueKind.String, value);
    }

    public void SetValue(PlatformRegistryHive hive, string subKeyPath, string valueName, object value, PlatformRegistryValueKind kind)
    {
        using var key = Root(hive).CreateSubKey(subKeyPath);
        key.SetValue(valueName, value, kind == PlatformRegistryValueKind.DWord ? RegistryValueKind.DWord : RegistryValueKind.String);
    }

    public void SetValues(PlatformRegistryHive hive, string subKeyPath, IReadOnlyDictionary<string, PlatformRegistryValue> values)
    {
        foreach (var pair in values)
            SetValue(hive, subKeyPath, pair.Key, pair.Value.Value, pair.Value.Kind);
    }

    public void DeleteSubKeyTree(PlatformRegistryHive hive, string subKeyPath, bool throwOnMissingSubKey)
        => Root(hive).DeleteSubKeyTree(subKeyPath, throwOnMissingSubKey);
}
