/*
 * Opens an embedded resource of this assembly by name and, when its first two bytes are the gzip
 * signature 0x1F 0x8B, returns it fully decompressed into memory; other resources come back as the
 * raw stream, and a missing one gives null.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Schedule2
{
    internal static class Res
    {
        static readonly Assembly Asm = typeof(Res).Assembly;

        public static Stream Open(string name)
        {
            var s = Asm.GetManifestResourceStream(name);
            if (s == null) { return null; }
            int a = s.ReadByte(), b = s.ReadByte();
            // Rewinding after peeking at the two bytes lets both the raw stream and the gzip
            // reader start at the real beginning.
            s.Position = 0;
            if (a != 0x1F || b != 0x8B) { return s; }
            var ms = new MemoryStream();
            using (var gz = new GZipStream(s, CompressionMode.Decompress)) { gz.CopyTo(ms); }
            ms.Position = 0;
            return ms;
        }
    }
}
