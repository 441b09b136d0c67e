/*
 * Launcher entry point: it parses and checks options, builds the app environment and save folder,
 * finds the player executable, builds its argument list and starts it as a child process. Exit
 * codes are 0 for help, version or a launch that is not waited on, 1 for a missing engine or other
 * failures, 2 for argument errors and the automation flag, 3 for containment violations, and
 * otherwise the child's own code or 130 after Ctrl+C. A static constructor hooks AssemblyResolve
 * so that dependencies load from resources embedded in the launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Foundation.Core;

namespace TaldaTec.Launcher;

internal static class Program
{
    public const bool AllowAutoStart = false;
    /// <summary>
    /// A resource name is this prefix plus the simple assembly name plus ".dll", e.g.
    /// "TaldaTec.Launcher.Assemblies.Foundation.Core.dll".
    /// </summary>
    private const string EmbeddedAssembliesPrefix = "TaldaTec.Launcher.Assemblies.";
    /// <summary>
    /// Passing -1 to AttachConsole selects the parent process's console.
    /// </summary>
    private const int AttachParentProcess = -1;

    /// <summary>
    /// Serializes resolution so concurrent AssemblyResolve callbacks cannot load the same bytes
    /// twice. LoadedAssemblies caches the results by simple name.
    /// </summary>
    private static readonly object ResolveLock = new();
    private static readonly Dictionary<string, Assembly> LoadedAssemblies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only these simple names, compared ignoring case, are served from resources; version and
    /// culture in the request are not checked. For any other name the handler returns null.
    /// </summary>
    private static readonly HashSet<string> EmbeddedAssemblyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Foundation.Core",
        "Foundation.Launcher",
        "Foundation.Retro",
        "reEngine.Core",
        // On .NET Framework and Mono, System.Text.Json and its dependencies are packages, not
        // part of the runtime, so they ship the same way.
        "System.Text.Json",
        "System.Text.Encodings.Web",
        "System.Memory",
        "System.Buffers",
        "System.Runtime.CompilerServices.Unsafe",
        "System.Numerics.Vectors",
        "System.Threading.Tasks.Extensions",
        "Microsoft.Bcl.AsyncInterfaces",
        "System.ValueTuple",
        "reCart.Contracts"
    };

    static Program()
    {
        // Registered before Main runs, so the handler is in place before any embedded assembly is
        // first needed.
        AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
    }

    /// <summary>Test-only: replaces real Process.Start for CLI integration tests.</summary>
    internal static Func<ProcessStartInfo, int>? LaunchSeamForTests { get; set; }

    [STAThread]
    private static int Main(string[] args)
    {
        // The finally flushes both streams, so output written before an exception still reaches a
        // redirected pipe or file.
        try
        {
            return RunLauncher(args ?? Array.Empty<string>());
        }
        finally
        {
            Console.Out.Flush();
            Console.Error.Flush();
        }
    }

    /// <summary>
    /// NoInlining keeps RunLauncher and Run as separate compiled methods. The types they reference
    /// from embedded assemblies are therefore loaded when those methods are compiled, after the
    /// resolve hook exists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int RunLauncher(string[] args) => Run(args, baseDirOverride: null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int Run(string[] args, string? baseDirOverride = null, string? callerWorkingDirOverride = null)
    {
        args ??= Array.Empty<string>();
        // A start with no arguments does not try to attach to a parent console.
        if (args.Length > 0)
        {
            AttachParentConsoleIfInteractive();
        }

        // Checked before parsing, so this flag returns 2 even when other arguments are invalid.
        if (LauncherCliAndContainment.HasAutomationPortFlag(args))
        {
            Console.Error.WriteLine(
                "Automation loopback (--automation-port) is disabled in Release builds (ExitCode=2).");
            return 2;
        }

        LauncherCliOptions options;
        try
        {
            // Relative paths resolve against callerWorkingDirOverride when it is given, otherwise
            // against the process's current directory.
            options = LauncherCliAndContainment.ParseAndNormalize(
                args,
                callerWorkingDirOverride ?? Environment.CurrentDirectory);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine("Launcher argument error: " + ex.Message);
            return 2;
        }

        // Help and version return before any environment or engine work, so they need no writable
        // data folder.
        if (options.ShowHelp)
        {
            Console.WriteLine(
                "SelvoNia OuterFortress (Cart) 01 v0.1.0 — Clean-Room Cartridge Launcher\r\n"
                + "Usage: SelvoNia-OuterFortress-Cart-01.exe [options]\r\n"
                + "\r\n"
                + "Suite & Engine Routing:\r\n"
                + "  --reengine-dir <dir>              Explicit reEngine installation directory override\r\n"
                + "  --suite-dir <dir>                 Explicit StreamItAll\\reEngine suite umbrella directory\r\n"
                + "  --open <path>, --module <path>    Override .recomp package (default: app\\SelvoNia-OuterFortress-Cart-01.recomp)\r\n"
                + "\r\n"
                + "Execution & Media:\r\n"
                + "  --rom <path>, --preload-media     Supply or discover local BYO cartridge image under data\\rom\\\r\n"
                + "  --backend <id>                    opengl | vulkan | directx | parallelCpu | software\r\n"
                + "  --aspect-mode <mode>              nativePar | fourByThree | squareInteger | nativeFit | horPlus16By9\r\n"
                + "  --scale <1|2|4|8>                 Integer viewport scale multiplier (default: 2)\r\n"
                + "  --region <auto|ntsc|pal|dendy>    Target frame/scanline region standard\r\n"
                + "  --execution-tier <tier>           staticAotOnly | aotWithJitFallback | aotWithThreadedIr | jitBringup | interpreterOracle\r\n"
                + "  --lockstep-oracle                 Enable quarantined Tier 4 differential oracle verification\r\n"
                + "  --lockstep-steps <n>              Run N-step AOT vs reference oracle differential lockstep\r\n"
                + "  --fullscreen, --window            Start borderless fullscreen or desktop windowed\r\n"
                + "  --frames <n>                      Run fixed verification frame count and exit\r\n"
                + "  --dump-screenshot <png>           Write deterministic final composite frame PNG\r\n"
                + "  --dump-audio <wav>                Write deterministic stereo PCM WAV capture\r\n"
                + "\r\n"
                + "Environment & Diagnostics:\r\n"
                + "  --data-dir <dir>                  Override writable data, local AOT cache, and save root\r\n"
                + "  --config <path>                   Override core settings JSON file path\r\n"
                + "  --log-dir <dir>                   Override diagnostic log directory\r\n"
                + "  --save-dir <dir>                  Override save and quick-save directory\r\n"
                + "  --port <n>                        Override host service port\r\n"
                + "  --tray-only, --dry-run, --verify  Tray/background mode, preflight dry-run, or cartridge/runtime verify\r\n"
                + "  --wait, --enable-logs             Wait synchronously for player exit or enable verbose logs\r\n"
                + "  --version, --help                 Print launcher version or show this usage help\r\n"
                + "  (Set APP_ISOLATED_TEST=1 to enforce strict --data-dir isolation)");
            return 0;
        }

        if (options.ShowVersion)
        {
            Console.WriteLine(LauncherHelpText.VersionLine);
            return 0;
        }

        var baseDir = string.IsNullOrWhiteSpace(baseDirOverride)
            ? AppContext.BaseDirectory
            : Path.GetFullPath(baseDirOverride);

        AppEnvironment env;
        string saveDir;
        try
        {
            // Built from the sanitized arguments, with the config file given as a path relative to
            // the app layout.
            env = new AppEnvironment(
                "selvonia-outerfortress-cart-01",
                options.SanitizedArgs,
                baseDir,
                Path.Combine("config", "settings.json"));

            // The default is <data dir>/saves. An explicit --save-dir is made absolute first, so
            // ValidateContainment checks a full path.
            saveDir = string.IsNullOrWhiteSpace(options.SaveDir)
                ? Path.Combine(env.DataDirectory, "saves")
                : Path.GetFullPath(options.SaveDir);

            LauncherCliAndContainment.ValidateContainment(options, env, saveDir);
        }
        catch (Exception ex) when (SandboxEnvironmentSeam.IsContainmentViolation(ex))
        {
            // Only containment violations are caught here. Other exceptions from this block leave
            // Run, because crash handlers are registered only after env exists.
            Console.Error.WriteLine(ex.Message);
            return 3;
        }

        try
        {
            // Needs env.LogDirectory, which is why this follows environment setup.
            CrashBundleService.RegisterGlobalHandlers(env.LogDirectory, "selvonia-outerfortress-cart-01", "0.1.0", null, null);
            var openPath = ResolveEffectiveOpenPath(options, baseDir);

            if (!options.DryRun && !options.Verify)
            {
                // Skipped for dry-run and verify, so those modes write no default settings.
                LauncherCliAndContainment.SeedDefaultSettingsIfMissing(env.DataDirectory, env.ConfigFilePath);
            }

            var engineResult = EngineResolver.ResolvePlayerExecutable(
                baseDir,
                options,
                env,
                openPath,
                Environment.ProcessPath);
            var playerExe = engineResult.PlayerExecutablePath;
            // A null player path is reported through ReportMissingEngine and returns 1 without
            // building any arguments.
            if (playerExe is null)
            {
                ReportMissingEngine(engineResult.DiagnosticMessage, options, env);
                return 1;
            }

            var forwarded = BuildPlayerArguments(options, env, saveDir, openPath);
            // The order of these steps fixes the final layout: --open pkg --data-dir D --config C
            // --log-dir L --save-dir S, then the forwarded arguments, then --rom R or
            // --preload-media.
            forwarded = LauncherMediaDiscovery.ApplyPreFlightRomDiscovery(
                options,
                forwarded,
                env,
                baseDir,
                openPath,
                playerExe);
            return LaunchResolvedPlayer(playerExe, forwarded, options.WaitRequested);
        }
        catch (Exception ex) when (SandboxEnvironmentSeam.IsContainmentViolation(ex))
        {
            Console.Error.WriteLine(ex.Message);
            return 3;
        }
        catch (Exception ex)
        {
            // Containment violations are caught first, so only other failures write a crash
            // bundle.
            CrashBundleService.TryWriteCrashBundle(env.LogDirectory, "selvonia-outerfortress-cart-01", "0.1.0", ex, null, null);
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Resolves the cart package path to pass to reCart. An explicit --open/--module path wins;
    /// --dry-run without one passes no package.
    /// </summary>
    internal static string? ResolveEffectiveOpenPath(LauncherCliOptions options, string baseDir)
    {
        // An explicit path is returned exactly as options holds it. Otherwise, outside dry-run,
        // the default is <full base>\app\<package>.recomp.
        if (options.HasExplicitOpenOrModule)
        {
            return options.OpenPath;
        }

        if (options.DryRun)
        {
            return null;
        }

        return Path.Combine(
            Path.GetFullPath(baseDir),
            "app",
            "SelvoNia-OuterFortress-Cart-01.recomp");
    }

    internal static string[] BuildPlayerArguments(LauncherCliOptions options, AppEnvironment env, string saveDir, string? openPath)
    {
        // +10 covers the fixed entries: two for the package flag and eight for the four path
        // flags.
        var forwarded = new List<string>(options.ForwardedArgs.Length + 10);
        if (!string.IsNullOrWhiteSpace(openPath))
        {
            // Keeps whichever spelling the user chose, --module or --open.
            forwarded.Add(options.UsedLegacyModuleFlag ? "--module" : "--open");
            forwarded.Add(openPath);
        }

        forwarded.Add("--data-dir");
        forwarded.Add(env.DataDirectory);
        forwarded.Add("--config");
        forwarded.Add(env.ConfigFilePath);
        forwarded.Add("--log-dir");
        forwarded.Add(env.LogDirectory);
        forwarded.Add("--save-dir");
        forwarded.Add(saveDir);
        foreach (var arg in options.ForwardedArgs)
        {
            forwarded.Add(arg);
        }

        return forwarded.ToArray();
    }

    private static int LaunchResolvedPlayer(string playerExe, string[] forwardedArgs, bool waitForChild)
    {
        var currentProcessPath = Environment.ProcessPath;
        // Comparing full paths, ignoring case, stops the launcher from starting itself when
        // resolution returns its own executable.
        if (!string.IsNullOrWhiteSpace(currentProcessPath)
            && string.Equals(
                Path.GetFullPath(playerExe),
                Path.GetFullPath(currentProcessPath),
                StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("Fail-closed self-spawn guard: refusing to launch '" + playerExe + "' from itself.");
            return 1;
        }

        // Relay child output only when waiting and our own console is redirected.
        var redirectOut = waitForChild && Console.IsOutputRedirected;
        var redirectErr = waitForChild && Console.IsErrorRedirected;

        var startInfo = new ProcessStartInfo
        {
            FileName = playerExe,
            WorkingDirectory = Path.GetDirectoryName(playerExe) ?? AppContext.BaseDirectory,
            UseShellExecute = false,
            // The child shares this console, so its output shows and it gets the same Ctrl+C.
            CreateNoWindow = false,
            RedirectStandardOutput = redirectOut,
            RedirectStandardError = redirectErr
        };
        // ArgumentList passes each element as a separate argument, so paths with spaces need no
        // manual quoting.
        foreach (var arg in forwardedArgs)
        {
            startInfo.ArgumentList.Add(arg);
        }

        // When set, the seam receives the finished start info and its return value becomes the
        // exit code. Process.Start, waiting and Ctrl+C handling are all bypassed.
        var seam = LaunchSeamForTests;
        if (seam is not null)
        {
            return seam(startInfo);
        }

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            Console.Error.WriteLine("Failed to start reCart player at '" + playerExe + "'.");
            return 1;
        }

        if (!waitForChild)
        {
            // After a successful start this returns 0 at once. Disposing the Process object does
            // not end the child, which keeps running.
            return 0;
        }

        if (redirectOut)
        {
            // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no early
            // lines are missed. A null Data marks the end of the stream and is not printed.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    Console.Out.WriteLine(e.Data);
                }
            };
        }

        if (redirectErr)
        {
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    Console.Error.WriteLine(e.Data);
                }
            };
        }

        if (redirectOut)
        {
            process.BeginOutputReadLine();
        }

        if (redirectErr)
        {
            process.BeginErrorReadLine();
        }

        // Set to 1 from the Ctrl+C handler thread with Interlocked and read in this loop with
        // Volatile.Read.
        var cancelled = 0;
        ConsoleCancelEventHandler? cancelHandler = (_, e) =>
        {
            // Cancelling the default action keeps the launcher alive, so it can deal with the
            // child and return 130 instead of being terminated.
            e.Cancel = true;
            Interlocked.Exchange(ref cancelled, 1);
        };

        Console.CancelKeyPress += cancelHandler;
        try
        {
            // Poll so Ctrl+C remains responsive while the child runs.
            while (!process.WaitForExit(100))
            {
                if (Volatile.Read(ref cancelled) == 1)
                {
                    // The child shares the console and received the same Ctrl+C, so it gets up to
                    // 4 s to exit before its whole process tree is killed. For example, Ctrl+C at
                    // 2.0 s is seen at the next 100 ms poll, and a child still running is killed
                    // at about 6.1 s. A failing kill also ends the loop.
                    if (process.WaitForExit(4000) || process.HasExited)
                    {
                        break;
                    }

                    try
                    {
                        process.Kill(entireProcessTree: true);
                        break;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException
                                               or System.ComponentModel.Win32Exception
                                               or NotSupportedException)
                    {
                        break;
                    }
                }
            }

            if (Volatile.Read(ref cancelled) == 0)
            {
                // The untimed WaitForExit also waits for redirected output to be fully read, so
                // the relayed lines are complete before returning.
                process.WaitForExit();
            }

            // A cancelled run returns 130 whatever the child's own exit code was.
            return Volatile.Read(ref cancelled) == 1 ? 130 : process.ExitCode;
        }
        finally
        {
            // Removed in finally so the handler does not keep cancelling Ctrl+C after this method
            // returns.
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    private static void ReportMissingEngine(string message, LauncherCliOptions options, AppEnvironment env)
    {
        // The message always goes to stderr. A dialog is added only for an interactive Windows
        // session with an unredirected console, no --wait, no isolated test mode and no active
        // sandbox, so scripted and sandboxed runs never block on it.
        Console.Error.WriteLine(message);

        var interactive = Environment.UserInteractive
                          && !Console.IsOutputRedirected
                          && !Console.IsErrorRedirected
                          && OperatingSystem.IsWindows()
                          && !options.WaitRequested
                          && !LauncherCliAndContainment.IsIsolatedTestEnabled()
                          && !env.Sandbox.IsSandboxActive;

        if (interactive)
        {
            // 0x30 is the Win32 MB_ICONEXCLAMATION flag with the default MB_OK button: a warning
            // icon and a single OK button.
            MessageBoxW(
                IntPtr.Zero,
                message,
                "SelvoNia OuterFortress (Cart) 01 v0.1.0 — Missing reCart Engine",
                0x00000030);
        }
    }

    private static void AttachParentConsoleIfInteractive()
    {
        // Not done when either stream is redirected, so output already going to a pipe or file
        // stays there.
        if (!OperatingSystem.IsWindows()
            || Console.IsOutputRedirected
            || Console.IsErrorRedirected)
        {
            return;
        }

        // The return value is not checked; the launcher runs on whether or not a parent console
        // was attached.
        AttachConsole(AttachParentProcess);
    }

    private static Assembly? ResolveEmbeddedAssembly(object? sender, ResolveEventArgs args)
    {
        // Only the simple name is used, so any requested version resolves to the same embedded or
        // loaded assembly.
        var assemblyName = new AssemblyName(args.Name).Name;
        if (string.IsNullOrWhiteSpace(assemblyName) || !EmbeddedAssemblyNames.Contains(assemblyName))
        {
            return null;
        }

        lock (ResolveLock)
        {
            if (LoadedAssemblies.TryGetValue(assemblyName, out var existing))
            {
                return existing;
            }

            // An assembly already in the domain is reused and cached, so it is not loaded a second
            // time from the embedded bytes.
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(loaded.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                {
                    LoadedAssemblies[assemblyName] = loaded;
                    return loaded;
                }
            }

            var resourceName = EmbeddedAssembliesPrefix + assemblyName + ".dll";
            using var stream = typeof(Program).Assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                // A missing resource returns null, and the runtime's normal load failure follows.
                return null;
            }

            // The whole resource is read into memory; ReadExactly throws if the stream ends early.
            // An assembly loaded from bytes has no file location on disk.
            var raw = new byte[stream.Length];
            stream.ReadExactly(raw);
            var assembly = Assembly.Load(raw);
            LoadedAssemblies[assemblyName] = assembly;
            return assembly;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// CharSet.Unicode matches the wide-character MessageBoxW entry point.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
