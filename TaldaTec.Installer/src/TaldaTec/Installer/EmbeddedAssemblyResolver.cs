using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TaldaTec.Installer;

/// <summary>
/// Serves the setup's libraries from its gzip resources, as the reEngine and reCart setups do, so
/// the setup and its uninstaller copy run alone. Registered as a module initializer rather than in
/// Program's static constructor: Program's test seams are typed with Foundation.Installer types, so
/// loading Program already needs that library.
/// </summary>
internal static class EmbeddedAssemblyResolver
{
    private static readonly string[] EmbeddedAssemblies = ["Foundation.Core", "Foundation.Installer", "Foundation.Retro", "reEngine.Core",
        "reCart.Contracts", "reCart.Installer", "System.Text.Json", "System.Text.Encodings.Web", "System.Memory", "System.Buffers",
        "System.Runtime.CompilerServices.Unsafe", "System.Numerics.Vectors", "System.Threading.Tasks.Extensions", "Microsoft.Bcl.AsyncInterfaces", "System.ValueTuple"];
    private static readonly ConcurrentDictionary<string, Assembly> ResolvedAssemblies =
        new(StringComparer.OrdinalIgnoreCase);

    [ModuleInitializer]
    internal static void Register()
    {
        // Library assemblies ship as gzip-compressed resources named "<name>.dll.gz" and are
        // loaded from memory on demand. Unknown names return null so normal probing continues.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            string name = new AssemblyName(e.Name).Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name) || !EmbeddedAssemblies.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            if (ResolvedAssemblies.TryGetValue(name, out Assembly? cached))
            {
                return cached;
            }

            using Stream? resource = typeof(EmbeddedAssemblyResolver).Assembly.GetManifestResourceStream(name + ".dll.gz");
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
