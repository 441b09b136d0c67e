// Stand-in for the outside engine reEngine.exe and the cartridge player reCart.exe, which are not
// rebuilt here. The setups install it under those names and the launcher starts it. It records the
// arguments it was started with in <name>.args.txt (in the --log-dir it is given, else beside
// itself) and exits 0. It renders nothing and checks nothing.
using System;
using System.IO;

namespace EngineStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        string self = typeof(Program).Assembly.Location;
        int i = Array.FindIndex(args, a => a.Equals("--log-dir", StringComparison.OrdinalIgnoreCase));
        string dir = i >= 0 && i + 1 < args.Length ? args[i + 1] : Path.GetDirectoryName(self)!;
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, Path.GetFileNameWithoutExtension(self) + ".args.txt"), args);
        return 0;
    }
}
