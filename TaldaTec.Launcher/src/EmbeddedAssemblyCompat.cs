namespace TaldaTec.Launcher;

/// <summary>
/// <c>Stream.ReadExactly</c> for net48, kept in this assembly: the embedded-assembly resolver runs
/// before Foundation.Core (home of the other compat members) is loaded, and loads it.
/// </summary>
internal static class EmbeddedAssemblyCompat
{
    extension(Stream stream)
    {
        public void ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) throw new EndOfStreamException();
        }
    }
}
