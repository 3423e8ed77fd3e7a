using System;
using System.Collections.Generic;
using System.IO;

namespace ObleRio
{
    /// <summary>ibases.v8i faylının bir bölməsi: [ad] və ardınca açar=dəyər sətirləri.</summary>
    public class IbEntry
    {
        // Lines keep the file's order, so keys this class does not know survive a round trip.
        private readonly List<KeyValuePair<string, string>> _lines = new List<KeyValuePair<string, string>>();

        public string Name { get; set; }

        public IEnumerable<KeyValuePair<string, string>> Lines { get { return _lines; } }

        /// <summary>Replaces the key's value, or appends the key when it is new.</summary>
        public void Set(string key, string value)
        {
            int i = Find(key);
            if (i >= 0) _lines[i] = new KeyValuePair<string, string>(_lines[i].Key, value);
            else _lines.Add(new KeyValuePair<string, string>(key, value));
        }

        private int Find(string key)
        {
            return _lines.FindIndex(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        private string Get(string key)
        {
            int i = Find(key);
            return i >= 0 ? _lines[i].Value : null;
        }

        public string Connect { get { return Get("Connect"); } }
        // A base with no Folder key stands in the list's root.
        public string Folder { get { return Get("Folder") ?? "/"; } }
        public string Version { get { return Get("Version"); } }

        public string FilePath { get { return Part("File"); } }
        public string Server { get { return Part("Srvr"); } }
        public string Ref { get { return Part("Ref"); } }
        public string Ws { get { return Part("ws"); } }

        /// <summary>File="…" fayl, Srvr="…";Ref="…" server, qalanı (ws="…") veb bazasıdır.</summary>
        public string Kind { get { return FilePath != null ? "Fayl" : Server != null ? "Server" : "Veb"; } }

        /// <summary>Cədvəldə göstərilən yer: yol, server\baza və ya ünvan.</summary>
        public string Location
        {
            get { return Kind == "Fayl" ? FilePath : Kind == "Server" ? Server + "\\" + Ref : Ws; }
        }

        public FileInfo DbFile { get { return FilePath == null ? null : new FileInfo(Path.Combine(FilePath, "1Cv8.1CD")); } }

        public static string MakeFileConnect(string path)
        {
            return "File=\"" + path.Replace("\"", "\"\"") + "\";";
        }

        public IbEntry Clone()
        {
            var c = new IbEntry { Name = Name };
            c._lines.AddRange(_lines);
            return c;
        }

        /// <summary>
        /// One part of Connect, such as File or Srvr. Parts are separated by ';' outside quotes,
        /// and "" inside a quoted value stands for one quote.
        /// </summary>
        private string Part(string key)
        {
            string c = Connect ?? "";
            int i = 0;
            while (i < c.Length)
            {
                int eq = c.IndexOf('=', i);
                if (eq < 0) break;
                string k = c.Substring(i, eq - i).Trim(' ', ';');
                var v = new System.Text.StringBuilder();
                int j = eq + 1;
                bool quoted = j < c.Length && c[j] == '"';
                if (quoted) j++;
                for (; j < c.Length; j++)
                {
                    if (quoted && c[j] == '"')
                    {
                        if (j + 1 < c.Length && c[j + 1] == '"') { v.Append('"'); j++; continue; }
                        j++;
                        break;
                    }
                    if (!quoted && c[j] == ';') break;
                    v.Append(c[j]);
                }
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return v.ToString();
                int semi = j < c.Length ? c.IndexOf(';', j) : -1;
                i = semi < 0 ? c.Length : semi + 1;
            }
            return null;
        }
    }
}
