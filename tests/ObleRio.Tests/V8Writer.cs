/*
 * Builds byte images of 1C containers for the tests. Container lays out a 16-byte header, a table
 * of contents, and a header document and a data document for each item. Every document is split
 * into 64-byte pages chained by address. Text adds the UTF-8 byte-order mark, and Deflate
 * compresses data when the container is marked compressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ObleRio.Tests
{
    /// <summary>Writes a 1C container in pages of 64 bytes, so documents span chained blocks.</summary>
    static class V8Writer
    {
        const int Page = 64;

        public static byte[] Text(string s) => Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(s)).ToArray();

        public static byte[] Container(bool deflate, params (string name, byte[] data)[] items)
        {
            var docs = new List<byte[]>();
            foreach (var it in items)
            {
                // Item header: 20 zero bytes, then the name in UTF-16 followed by two NUL
                // characters, four bytes.
                docs.Add(new byte[20].Concat(Encoding.Unicode.GetBytes(it.name + "\0\0")).ToArray());
                docs.Add(deflate ? Deflate(it.data) : it.data);
            }
            var toc = new MemoryStream();
            // Documents begin after the header and the table, which takes 12 bytes per item, that
            // is six per document.
            int addr = 16 + Size(docs.Count * 6);
            foreach (var d in docs)
            {
                toc.Write(BitConverter.GetBytes(addr), 0, 4);
                // After each header and data address pair, 0x7FFFFFFF closes the 12-byte entry.
                if (toc.Length % 12 == 8) toc.Write(BitConverter.GetBytes(0x7FFFFFFF), 0, 4);
                addr += Size(d.Length);
            }
            var f = new MemoryStream();
            foreach (int v in new[] { 0x7FFFFFFF, 512, 0, 0 }) f.Write(BitConverter.GetBytes(v), 0, 4);
            foreach (var d in new[] { toc.ToArray() }.Concat(docs))
            {
                // n is the page count; every block is 31 header bytes plus one 64-byte page.
                int n = Size(d.Length) / (31 + Page);
                for (int i = 0; i < n; i++)
                {
                    // Block header: the document length on the first block only, the page size,
                    // then the next block's address, or 0x7FFFFFFF on the last.
                    var head = string.Format("\r\n{0:x8} {1:x8} {2:x8} \r\n", i == 0 ? d.Length : 0, Page, i == n - 1 ? 0x7FFFFFFF : f.Length + 31 + Page);
                    f.Write(Encoding.ASCII.GetBytes(head), 0, 31);
                    var page = new byte[Page];
                    Array.Copy(d, i * Page, page, 0, Math.Min(Page, d.Length - i * Page));
                    f.Write(page, 0, Page);
                }
            }
            return f.ToArray();
        }

        /// <summary>
        /// Rounds up to whole pages, at least one: 100 bytes take two pages, 190 bytes, and an
        /// empty document still takes 95.
        /// </summary>
        static int Size(int len) => Math.Max(1, (len + Page - 1) / Page) * (31 + Page);

        static byte[] Deflate(byte[] d)
        {
            var ms = new MemoryStream();
            // Disposing the deflate stream flushes it before ToArray; leaveOpen keeps ms open for
            // that.
            using (var z = new DeflateStream(ms, CompressionMode.Compress, true)) z.Write(d, 0, d.Length);
            return ms.ToArray();
        }
    }
}
