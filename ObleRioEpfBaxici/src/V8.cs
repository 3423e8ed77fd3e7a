using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ObleRio.EpfBaxici
{
    /// <summary>1C:Enterprise 8 konteynerinin (.epf, .erf, .cf, .cfe, .cfu) bir elementi.</summary>
    public class V8Entry
    {
        public string Name;
        public string Path;                 // kökdən: "a/b"
        public byte[] Raw;                  // faylda saxlandığı kimi
        public byte[] Data;                 // açılmış
        public bool Compressed;
        public List<V8Entry> Children;      // yalnız iç-içə konteynerdə

        public bool IsContainer
        {
            get { return Children != null; }
        }

        /// <summary>Data as UTF-8, without the BOM.</summary>
        public string Text
        {
            get
            {
                string s = Encoding.UTF8.GetString(Data);
                return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
            }
        }
    }

    /// <summary>1C konteynerini oxuyur: 16 baytlıq başlıq, ofset 16-da mündəricat, blok zəncirləri.</summary>
    public static class V8
    {
        private const int None = 0x7FFFFFFF;

        /// <summary>
        /// Reads the entries of container f. Top-level entries are raw deflate (deflated), the
        /// ones inside nested containers are stored plain.
        /// </summary>
        public static List<V8Entry> Read(byte[] f, string parent, bool deflated)
        {
            if (!Header(f)) throw Bad("faylın başlığı yanlışdır");
            byte[] toc = Doc(f, 16);
            var list = new List<V8Entry>();
            // Mündəricat: 12 baytlıq yazılar – başlığın ünvanı, məlumatın ünvanı, 7FFFFFFF.
            for (int i = 0; i + 12 <= toc.Length; i += 12)
            {
                // The entry header: two 8-byte times and a zero int, then the name in UTF-16LE.
                byte[] head = Doc(f, BitConverter.ToInt32(toc, i));
                string name = head.Length > 20 ? Encoding.Unicode.GetString(head, 20, (head.Length - 20) & ~1) : "";
                if (name.IndexOf('\0') >= 0) name = name.Substring(0, name.IndexOf('\0'));
                var e = new V8Entry { Name = name, Path = parent + name, Raw = Doc(f, BitConverter.ToInt32(toc, i + 4)) };
                e.Data = e.Raw;
                // An entry that does not inflate is stored plain. Mono throws IOException here,
                // .NET InvalidDataException.
                if (deflated) try { e.Data = Inflate(e.Raw); e.Compressed = true; } catch (Exception) { }
                if (Header(e.Data)) e.Children = Read(e.Data, e.Path + "/", false);
                list.Add(e);
            }
            return list;
        }

        /// <summary>True for a UTF-8 BOM, or when the first 4 KB hold no control bytes but tab and line ends.</summary>
        public static bool LooksText(byte[] d)
        {
            if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF) return true;
            for (int i = 0; i < d.Length && i < 4096; i++)
                if (d[i] < 32 && d[i] != 9 && d[i] != 10 && d[i] != 13) return false;
            return true;
        }

        private static bool Header(byte[] d)
        {
            return d.Length >= 47 && BitConverter.ToInt32(d, 0) == None && d[16] == '\r' && d[17] == '\n';
        }

        /// <summary>
        /// Gathers a document from its chain of blocks. A block header is "\r\n", the document's
        /// size, the page size and the next block's address (8 hex digits each, ending in a
        /// space), then "\r\n". Only the first block's size counts.
        /// </summary>
        private static byte[] Doc(byte[] f, int addr)
        {
            var ms = new MemoryStream();
            int size = -1;
            while (addr != None && ms.Length != size)
            {
                if (addr < 0 || addr > f.Length - 31 || f[addr] != '\r' || f[addr + 1] != '\n') throw Bad("ünvan faylın xaricindədir (" + addr + ")");
                string h = Encoding.ASCII.GetString(f, addr + 2, 27);
                if (size < 0) size = Hex(h, 0);
                int n = Math.Min(Hex(h, 9), size - (int)ms.Length);
                if (n < 0 || n > f.Length - addr - 31) throw Bad("blok faylın xaricindədir (" + addr + ")");
                ms.Write(f, addr + 31, n);
                addr = Hex(h, 18);
            }
            return ms.ToArray();
        }

        private static int Hex(string h, int at)
        {
            int v;
            return int.TryParse(h.Substring(at, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        private static byte[] Inflate(byte[] raw)
        {
            using (var z = new DeflateStream(new MemoryStream(raw), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                z.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static Exception Bad(string why)
        {
            return new InvalidDataException("1C konteyneri deyil: " + why);
        }
    }
}
