/*
 * Reads and writes the bases list as an ordered list of entries: a [Name] line starts an entry and
 * the key=value lines below it go to that entry through Set. Save writes the same shape back, and
 * Backup copies the current file beside it, so it must run before Save overwrites that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObleRio
{
    /// <summary>1C başlanğıc pəncərəsinin bazalar siyahısı (ibases.v8i): oxumaq, yazmaq, ehtiyat nüsxə.</summary>
    public static class V8iFile
    {
        public static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "1C", "1CEStart", "ibases.v8i"); }
        }

        public static List<IbEntry> Load(string path)
        {
            var list = new List<IbEntry>();
            IbEntry cur = null;
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Each line is trimmed, so trailing spaces of values are dropped.
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Lines before the first section, without '=', or starting with '=' are skipped;
                // everything after the first '=' is the value, so Connect=File="…"; keeps its
                // inner '='.
                if (line.StartsWith("[") && line.EndsWith("]")) list.Add(cur = new IbEntry { Name = line.Substring(1, line.Length - 2) });
                else if (cur != null && eq > 0) cur.Set(line.Substring(0, eq).Trim(), line.Substring(eq + 1));
            }
            return list;
        }

        /// <summary>1C-nin yazdığı kimi yazır: BOM ilə UTF-8 və CRLF.</summary>
        public static void Save(string path, IEnumerable<IbEntry> entries)
        {
            var sb = new StringBuilder();
            foreach (var e in entries)
            {
                sb.Append('[').Append(e.Name).Append("]\r\n");
                foreach (var l in e.Lines) sb.Append(l.Key).Append('=').Append(l.Value).Append("\r\n");
            }
            // Creates the folder when missing, so a list can be saved to a new location.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Copies the existing file beside it under a dated name; null when there is no file yet.</summary>
        public static string Backup(string path)
        {
            if (!File.Exists(path)) return null;
            // The name has one-second resolution; a second backup within the same second
            // overwrites the first because of the overwrite flag.
            string bak = path + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
            File.Copy(path, bak, true);
            return bak;
        }
    }
}
