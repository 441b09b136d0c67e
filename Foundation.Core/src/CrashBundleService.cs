using System.Runtime.InteropServices;
using System.Text.Json;

namespace Foundation.Core;

/// <summary>
/// Best-effort crash reports as <c>&lt;logDir&gt;/crashes/crash_*.json</c>. Nothing is created until
/// a crash, and no call throws.
/// </summary>
public static class CrashBundleService
{
    private static readonly object Gate = new();
    private static bool _hooked;
    private static (string LogDir, string AppId, string Version, string? DataDir, string? ConfigPath) _target;

    /// <summary>Writes a crash bundle for unhandled exceptions and unobserved task exceptions; the last call's folder wins.</summary>
    public static void RegisterGlobalHandlers(string logDirectory, string appId, string appVersion, string? dataDirectory = null, string? configFilePath = null)
    {
        lock (Gate)
        {
            _target = (logDirectory, appId, appVersion, dataDirectory, configFilePath);
            if (_hooked)
                return;
            _hooked = true;
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                WriteForTarget(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
            TaskScheduler.UnobservedTaskException += (_, e) => WriteForTarget(e.Exception);
        }
    }

    /// <summary>Writes one crash bundle; returns its path, or null when it could not be written.</summary>
    public static string? TryWriteCrashBundle(string logDirectory, string appId, string appVersion, Exception exception, string? dataDirectory = null, string? configFilePath = null)
    {
        try
        {
            var dir = Path.Combine(Path.GetFullPath(logDirectory), "crashes");
            Directory.CreateDirectory(dir);
            var now = DateTime.UtcNow;
            var path = Path.Combine(dir, $"crash_{now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N").Substring(0, 8)}.json");
            var bundle = new
            {
                appId,
                appVersion,
                timestampUtc = now.ToString("o"),
                exceptionType = exception?.GetType().FullName,
                message = exception?.Message,
                details = exception?.ToString(),
                os = RuntimeInformation.OSDescription,
                runtime = RuntimeInformation.FrameworkDescription,
                dataDirectory,
                configFilePath
            };
            File.WriteAllText(path, JsonSerializer.Serialize(bundle, new JsonSerializerOptions { WriteIndented = true }));
            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void WriteForTarget(Exception exception)
    {
        var t = _target;
        TryWriteCrashBundle(t.LogDir, t.AppId, t.Version, exception, t.DataDir, t.ConfigPath);
    }
}
