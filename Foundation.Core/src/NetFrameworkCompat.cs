// .NET 5+ framework members that the suite's code calls, supplied for net48 as C# 14 extension
// members in the framework's own namespaces, so no caller changes.
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace System
{
    public static class OperatingSystemCompat
    {
        extension(OperatingSystem)
        {
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }
    }

    public static class SystemCompat
    {
        extension(ArgumentException)
        {
            public static void ThrowIfNullOrWhiteSpace(string? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
            {
                if (argument is null) throw new ArgumentNullException(paramName);
                if (string.IsNullOrWhiteSpace(argument)) throw new ArgumentException("The value cannot be an empty string or composed entirely of whitespace.", paramName);
            }
        }

        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
            {
                if (argument is null) throw new ArgumentNullException(paramName);
            }
        }

        extension(Environment)
        {
            public static int ProcessId => Diagnostics.Process.GetCurrentProcess().Id;

            /// <summary>The program's own exe: under Mono the entry assembly, not the mono binary.</summary>
            public static string? ProcessPath => Reflection.Assembly.GetEntryAssembly()?.Location ?? Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(char)
        {
            public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

            public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
        }

        extension(Array)
        {
            public static int MaxLength => 0x7FFFFFC7;
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(int)
        {
            public static bool TryParse(ReadOnlySpan<char> s, Globalization.NumberStyles style, IFormatProvider? provider, out int result) =>
                int.TryParse(s.ToString(), style, provider, out result);
        }

        extension(string s)
        {
            public bool StartsWith(char value) => s.Length > 0 && s[0] == value;

            public bool Contains(char value, StringComparison comparisonType) => s.IndexOf(value.ToString(), comparisonType) >= 0;

            public bool EndsWith(char value) => s.Length > 0 && s[s.Length - 1] == value;

            public string Replace(string oldValue, string? newValue, StringComparison comparisonType) =>
                comparisonType.ToString().EndsWith("IgnoreCase")
                    ? Text.RegularExpressions.Regex.Replace(s, Text.RegularExpressions.Regex.Escape(oldValue), (newValue ?? "").Replace("$", "$$"), Text.RegularExpressions.RegexOptions.IgnoreCase)
                    : s.Replace(oldValue, newValue);

            public string[] Split(char separator, int count, StringSplitOptions options = StringSplitOptions.None) => s.Split([separator], count, options);

            public string[] Split(char separator, StringSplitOptions options = StringSplitOptions.None)
            {
                var parts = s.Split([separator]).Select(p => (options & StringSplitOptions.TrimEntries) != 0 ? p.Trim() : p);
                return ((options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(p => p.Length > 0) : parts).ToArray();
            }
        }

        extension(string)
        {
            public static string Join(char separator, IEnumerable<string?> values) => string.Join(separator.ToString(), values);
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

            public static byte[] FromHexString(string s) => Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}

namespace System.IO
{
    public static class SystemIOCompat
    {
        extension(Path)
        {
            public static string GetFullPath(string path, string basePath) => Path.GetFullPath(Path.Combine(basePath, path));

            public static string TrimEndingDirectorySeparator(string path) =>
                path.Length > 1 && (path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)) && path != Path.GetPathRoot(path)
                    ? path.Substring(0, path.Length - 1)
                    : path;

            public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/")
                : path.StartsWith(@"\\") || path.StartsWith("//") || path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/');

            public static string GetRelativePath(string relativeTo, string path)
            {
                char[] seps = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];
                var cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                var from = Path.GetFullPath(relativeTo).TrimEnd(seps).Split(seps);
                var to = Path.GetFullPath(path).TrimEnd(seps).Split(seps);
                int i = 0;
                while (i < from.Length && i < to.Length && string.Equals(from[i], to[i], cmp)) i++;
                if (i == 0) return Path.GetFullPath(path);
                var rel = string.Join(Path.DirectorySeparatorChar.ToString(), Enumerable.Repeat("..", from.Length - i).Concat(to.Skip(i)));
                return rel.Length == 0 ? "." : rel;
            }
        }

        extension(File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
                File.Move(sourceFileName, destFileName);
            }

            public static Task WriteAllTextAsync(string path, string? contents, Text.Encoding encoding, CancellationToken cancellationToken = default)
            {
                File.WriteAllText(path, contents, encoding);
                return Task.CompletedTask;
            }

            public static Task WriteAllTextAsync(string path, string? contents, CancellationToken cancellationToken = default)
            {
                File.WriteAllText(path, contents);
                return Task.CompletedTask;
            }

            public static Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(File.ReadAllText(path));

            public static Task<string> ReadAllTextAsync(string path, Text.Encoding encoding, CancellationToken cancellationToken = default) => Task.FromResult(File.ReadAllText(path, encoding));

            public static Task<string[]> ReadAllLinesAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(File.ReadAllLines(path));
        }

        extension(Stream stream)
        {
            public Task CopyToAsync(Stream destination, CancellationToken cancellationToken) => stream.CopyToAsync(destination, 81920, cancellationToken);

            public ValueTask DisposeAsync()
            {
                stream.Dispose();
                return default;
            }

            public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                Runtime.InteropServices.MemoryMarshal.TryGetArray<byte>(buffer, out var segment);
                return new ValueTask<int>(stream.ReadAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken));
            }

            public void Write(ReadOnlySpan<byte> buffer) => stream.Write(buffer.ToArray(), 0, buffer.Length);

            public int Read(Span<byte> buffer)
            {
                var array = new byte[buffer.Length];
                var n = stream.Read(array, 0, array.Length);
                array.AsSpan(0, n).CopyTo(buffer);
                return n;
            }

            public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
                new(stream.WriteAsync(buffer.ToArray(), 0, buffer.Length, cancellationToken));
        }

        extension(TextReader reader)
        {
            public Task<string> ReadToEndAsync(CancellationToken cancellationToken) => reader.ReadToEndAsync();
        }
    }
}

namespace System.Security.Cryptography
{
    public static class SystemSecurityCryptographyCompat
    {
        extension(SHA256)
        {
            public static byte[] HashData(byte[] source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }

            public static byte[] HashData(IO.Stream source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }

            public static Task<byte[]> HashDataAsync(IO.Stream source, CancellationToken cancellationToken = default)
            {
                using var sha = SHA256.Create();
                return Task.FromResult(sha.ComputeHash(source));
            }
        }
    }
}

namespace System.Diagnostics
{
    public static class SystemDiagnosticsCompat
    {
        extension(ProcessStartInfo psi)
        {
            /// <summary>Each added argument is appended, quoted where needed, to <see cref="ProcessStartInfo.Arguments"/>.</summary>
            public Collection<string> ArgumentList => new ArgumentListAppender(psi);
        }

        extension(Process process)
        {
            /// <summary>net48 has no process-tree kill: ends the process itself.</summary>
            public void Kill(bool entireProcessTree) => process.Kill();

            /// <summary>Polls, so a token cancelled during the wait ends it with an OperationCanceledException.</summary>
            public Task WaitForExitAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
            {
                while (!process.WaitForExit(50)) cancellationToken.ThrowIfCancellationRequested();
            }, cancellationToken);
        }

        private sealed class ArgumentListAppender(ProcessStartInfo psi) : Collection<string>
        {
            protected override void InsertItem(int index, string item)
            {
                var quoted = item.Length > 0 && item.IndexOfAny([' ', '\t', '"', '\'', '\\']) < 0 ? item : "\"" + item.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                psi.Arguments = string.IsNullOrEmpty(psi.Arguments) ? quoted : psi.Arguments + " " + quoted;
            }
        }
    }
}

namespace System.Threading.Tasks
{
    public static class SystemThreadingTasksCompat
    {
        extension(ValueTask)
        {
            public static ValueTask CompletedTask => default;
        }
    }
}

namespace System.Runtime.Loader
{
    /// <summary>
    /// net48 stand-in for the .NET Core load context: assemblies load with <see cref="Reflection.Assembly.LoadFrom(string)"/>,
    /// and a dependency the AppDomain cannot find is asked of <see cref="Load"/>.
    /// </summary>
    public abstract class AssemblyLoadContext
    {
        protected AssemblyLoadContext(bool isCollectible = false) =>
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) => Load(new Reflection.AssemblyName(e.Name));

        protected virtual Reflection.Assembly? Load(Reflection.AssemblyName assemblyName) => null;

        public Reflection.Assembly LoadFromAssemblyPath(string assemblyPath) => Reflection.Assembly.LoadFrom(assemblyPath);
    }

    /// <summary>net48 plug-ins ship no <c>.deps.json</c>, so nothing resolves through one.</summary>
    public sealed class AssemblyDependencyResolver(string componentAssemblyPath)
    {
        public string? ResolveAssemblyToPath(Reflection.AssemblyName assemblyName) => null;
    }
}

namespace System.Net
{
    public static class SystemNetCompat
    {
        extension(DecompressionMethods)
        {
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }
    }
}

namespace System.Net.Http
{
    public static class SystemNetHttpCompat
    {
        extension(HttpContent content)
        {
            public Task<IO.Stream> ReadAsStreamAsync(CancellationToken cancellationToken) => content.ReadAsStreamAsync();
        }

        extension(HttpRequestException ex)
        {
            /// <summary>net48 keeps the status code only in the message ("... 404 (Not Found)").</summary>
            public HttpStatusCode? StatusCode =>
                Text.RegularExpressions.Regex.Match(ex.Message, @"\b([1-5]\d\d) \(") is { Success: true } m ? (HttpStatusCode)int.Parse(m.Groups[1].Value) : null;
        }
    }
}
