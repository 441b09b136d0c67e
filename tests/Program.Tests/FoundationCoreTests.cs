/*
 * Checks Foundation.Core's AppEnvironment, its containment seam and its verified download through
 * their public calls. Environment variables belong to the whole process, so the class joins
 * ProcessStateCollection: xUnit runs the tests of one collection one after another. Tests that
 * change data-folder variables do so only inside WithDataDirVariables.
 */
using Foundation.Core;
using Xunit;

namespace Program.Tests;

/// <summary>Foundation.Core: AppEnvironment's argument and environment reading, the containment seam, verified downloads.</summary>
[Collection(ProcessStateCollection.Name)]
public sealed class FoundationCoreTests
{
    private static readonly string[] DataDirVariables = ["DEMO_APP_DATA_DIR", "DATA_DIR", "APP_HOME"];

    /// <summary>
    /// Sets each variable in DataDirVariables to the value at the same index in values (null
    /// removes it), then runs body. The finally block restores the saved values even when an
    /// assertion inside body throws.
    /// </summary>
    private static void WithDataDirVariables(string?[] values, Action body)
    {
        var saved = DataDirVariables.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            for (int i = 0; i < DataDirVariables.Length; i++) Environment.SetEnvironmentVariable(DataDirVariables[i], values[i]);
            body();
        }
        finally
        {
            for (int i = 0; i < DataDirVariables.Length; i++) Environment.SetEnvironmentVariable(DataDirVariables[i], saved[i]);
        }
    }

    [Fact]
    public void AppEnvironment_ReadsBothArgumentForms_DefaultsUnderBase_CreatesNothing()
    {
        using var t = new TempDir();
        WithDataDirVariables([null, null, null], () =>
        {
            // Uses both argument forms, "--data-dir" followed by a separate value and
            // "--name=value" as one token; a bare "--dry-run" sets DryRun.
            var env = new AppEnvironment("demo-app", ["--data-dir", t.Sub("d"), "--config=" + t.Sub("c.json"), "--log-dir=" + t.Sub("l"), "--dry-run"], t.Path);
            Assert.Equal((t.Sub("d"), t.Sub("c.json"), t.Sub("l"), true), (env.DataDirectory, env.ConfigFilePath, env.LogDirectory, env.DryRun));

            // With no arguments and no variables, the data folder is base/data. The fourth
            // argument is a config path taken relative to it, which gives
            // base/data/config/settings.json, and logs go to base/data/logs.
            var defaults = new AppEnvironment("demo-app", [], t.Path, Path.Combine("config", "settings.json"));
            Assert.Equal(t.Sub("data"), defaults.DataDirectory);
            Assert.Equal(t.Sub("data", "config", "settings.json"), defaults.ConfigFilePath);
            Assert.Equal(t.Sub("data", "logs"), defaults.LogDirectory);
            Assert.False(defaults.DryRun);
            Assert.False(defaults.Sandbox.IsSandboxActive);
            // Building either environment only works out paths; the base folder must still be
            // empty.
            Assert.Empty(Directory.GetFileSystemEntries(t.Path));
        });
    }

    [Fact]
    public void AppEnvironment_DataDirectory_ArgumentThenPrefixedThenDataDirThenAppHome()
    {
        using var t = new TempDir();
        // All three variables start set and are cleared one at a time below, so each assertion
        // shows the next source in order: argument, DEMO_APP_DATA_DIR (for app id demo-app),
        // DATA_DIR, then APP_HOME, whose value is used as the data folder itself.
        WithDataDirVariables([t.Sub("prefixed"), t.Sub("data-dir"), t.Sub("app-home")], () =>
        {
            Assert.Equal(t.Sub("arg"), new AppEnvironment("demo-app", ["--data-dir=" + t.Sub("arg")], t.Path).DataDirectory);
            Assert.Equal(t.Sub("prefixed"), new AppEnvironment("demo-app", [], t.Path).DataDirectory);
            Environment.SetEnvironmentVariable("DEMO_APP_DATA_DIR", null);
            Assert.Equal(t.Sub("data-dir"), new AppEnvironment("demo-app", [], t.Path).DataDirectory);
            Environment.SetEnvironmentVariable("DATA_DIR", null);
            Assert.Equal(t.Sub("app-home"), new AppEnvironment("demo-app", [], t.Path).DataDirectory);
        });
    }

    [Fact]
    public void ContainmentViolation_IsRecognisedWrapped_AndIsNoArgumentError()
    {
        var ex = Assert.ThrowsAny<Exception>(() => SandboxEnvironmentSeam.ThrowContainmentViolation("Fail-Closed Containment Violation: x"));
        Assert.IsNotType<ArgumentException>(ex, exactMatch: false);
        // The violation is still recognised when wrapped two levels deep, inside an
        // InvalidOperationException inside an AggregateException; an ordinary IOException is not.
        Assert.True(SandboxEnvironmentSeam.IsContainmentViolation(new AggregateException(new InvalidOperationException("outer", ex))));
        Assert.False(SandboxEnvironmentSeam.IsContainmentViolation(new IOException("disk full")));
    }

    [Fact]
    public async Task DownloadVerified_RefusesPlainHttp_UnlessLoopbackAllowedForTesting()
    {
        using var t = new TempDir();
        // Plain HTTP is refused for a host that is not loopback even when the loopback flag is
        // set. It is refused for localhost when the flag is absent. Neither attempt may leave the
        // target file behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SafeNetworkTransfer.DownloadVerifiedAsync(new Uri("http://example.invalid/p.zip"), t.Sub("p.zip"), "00", null, allowLoopbackHttpForTesting: true));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SafeNetworkTransfer.DownloadVerifiedAsync(new Uri("http://localhost:9/p.zip"), t.Sub("p.zip"), "00", null));
        Assert.False(File.Exists(t.Sub("p.zip")));
    }
}
