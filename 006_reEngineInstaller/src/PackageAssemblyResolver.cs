using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace reEngine.Installer;

/// <summary>
/// On net48, System.Text.Json and the package assemblies it needs are not part of the framework.
/// They ship as "&lt;name&gt;.dll.gz" resources like the suite libraries, so the exe also runs
/// alone. This handler is added after Program's own and serves the names it leaves to probing.
/// </summary>
internal static class PackageAssemblyResolver
{
    private static readonly ConcurrentDictionary<string, Assembly> ResolvedAssemblies = new(StringComparer.OrdinalIgnoreCase);

    [ModuleInitializer]
    internal static void Register()
    {
        RuntimeHelpers.RunClassConstructor(typeof(Program).TypeHandle);
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            string name = new AssemblyName(e.Name).Name ?? string.Empty;
            if (ResolvedAssemblies.TryGetValue(name, out Assembly? cached))
            {
                return cached;
            }

            using Stream? resource = typeof(PackageAssemblyResolver).Assembly.GetManifestResourceStream(name + ".dll.gz");
            if (resource is null)
            {
                return null;
            }

            using var gzip = new GZipStream(resource, CompressionMode.Decompress);
            using var memory = new MemoryStream();
            gzip.CopyTo(memory);
            return ResolvedAssemblies.GetOrAdd(name, Assembly.Load(memory.ToArray()));
        };
    }
}
