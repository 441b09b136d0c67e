using System.Diagnostics;
using Xunit;

namespace Program.Tests;

/// <summary>Tests that set process-wide state (environment variables, current directory, static seams) share this collection.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessStateCollection
{
    public const string Name = "process-state";
}

/// <summary>A temp folder that each test works in and that is removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public TempDir()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "suite-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Sub(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Base of the tests that run a program in process: clears the given environment variables (then sets
/// APP_ISOLATED_TEST=1), captures the console and gives a TempDir; all are restored afterwards.
/// </summary>
public abstract class ProgramRunTests : IDisposable
{
    private readonly Dictionary<string, string?> _savedEnv;
    private readonly TextWriter _out = Console.Out, _err = Console.Error;
    protected readonly StringWriter _stdout = new(), _stderr = new();
    protected readonly TempDir _t = new();

    protected ProgramRunTests(params string[] envNames)
    {
        _savedEnv = envNames.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        foreach (var n in envNames) Environment.SetEnvironmentVariable(n, null);
        Environment.SetEnvironmentVariable("APP_ISOLATED_TEST", "1");
        Console.SetOut(_stdout);
        Console.SetError(_stderr);
    }

    protected string Data => _t.Sub("data");

    public virtual void Dispose()
    {
        Console.SetOut(_out);
        Console.SetError(_err);
        foreach (var kv in _savedEnv) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        _t.Dispose();
    }

    /// <summary>Copies a built program alone into a new folder of the TempDir (as <paramref name="name"/>, else its own name).</summary>
    protected string CopyAlone(string exe, string folder, string? name = null)
    {
        Directory.CreateDirectory(_t.Sub(folder));
        var copy = _t.Sub(folder, name ?? exe);
        File.Copy(Path.Combine(AppContext.BaseDirectory, exe), copy);
        return copy;
    }

    /// <summary>Runs an exe under mono as an isolated test run; its output goes to the captured stdout.</summary>
    protected int Mono(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["APP_ISOLATED_TEST"] = "1";
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.Arguments = string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""));
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        _stdout.Write(output.Result + error);
        return p.ExitCode;
    }
}

/// <summary>
/// Runs form code on one STA thread kept for the whole test run: under Mono, once a form has run on
/// one thread, a form on another thread no longer gets the work posted to it (async continuations).
/// </summary>
public static class UiThread
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Queue = new();

    static UiThread()
    {
        var thread = new Thread(() => { foreach (var work in Queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Runs <paramref name="action"/> there, waiting at most <paramref name="timeout"/>, and rethrows what it throws.</summary>
    public static void Run(Action action, TimeSpan timeout)
    {
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? error = null;
        var done = new ManualResetEventSlim();
        Queue.Add(() =>
        {
            try { action(); }
            catch (Exception ex) { error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        Assert.True(done.Wait(timeout), "The UI work did not finish in time.");
        error?.Throw();
    }
}
