using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObleRio.EpfBaxici
{
    /// <summary>Açılmış 1C faylı: əsas obyekt, modullar, maketlər və xam konteyner.</summary>
    public class V8Model
    {
        public class ModuleItem
        {
            public string Group;
            public string Title;
            public int Lines;
            public string Text;             // ikili maketdə null
            public bool IsXml;
            public byte[] Binary;
        }

        public string FileName;
        public string Kind;
        public string Name;
        public string Synonym;
        public string Platform;
        public long FileSize;
        public List<V8Entry> Entries;
        public int EntryCount;
        public List<ModuleItem> Modules = new List<ModuleItem>();
        public List<ModuleItem> Templates = new List<ModuleItem>();
        private Dictionary<string, V8Entry> _plain;    // top-level non-container entries by name

        public static V8Model Load(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            var m = new V8Model { FileName = path, FileSize = d.Length, Entries = V8.Read(d, "", true) };
            m.EntryCount = Count(m.Entries);
            // Every <guid>.N entry looks up its description, so the names are indexed once.
            m._plain = m.Entries.Where(e => !e.IsContainer).GroupBy(e => e.Name).ToDictionary(g => g.Key, g => g.First());
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".epf": m.Kind = "Xarici emal"; break;
                case ".erf": m.Kind = "Xarici hesabat"; break;
                case ".cf": m.Kind = "Konfiqurasiya"; break;
                case ".cfe": m.Kind = "Genişlənmə"; break;
                case ".cfu": m.Kind = "Konfiqurasiya yeniləməsi"; break;
                default: m.Kind = "1C faylı"; break;
            }

            // root: {2,<əsas obyektin guid-i>,…}; version: {{216,0}…
            string main = (m.Find("root") ?? "").Split(',').Skip(1).FirstOrDefault()?.Trim();
            Match v = Regex.Match(m.Find("version") ?? "", @"^\s*\{\{(\d+),(\d+)\}");
            if (v.Success) m.Platform = v.Groups[1].Value + "." + v.Groups[2].Value;
            string synonym;
            // Export makes a folder of Name, so it falls back to the file's name.
            m.Name = m.Describe(main, out synonym) ?? Path.GetFileNameWithoutExtension(path);
            m.Synonym = synonym;

            // Modullar və maketlər: <guid>.N elementləri
            foreach (V8Entry e in m.Entries)
            {
                Match g = Regex.Match(e.Name, @"^([0-9a-fA-F-]{36})\.(\d+)$");
                if (!g.Success) continue;
                string own = m.Describe(g.Groups[1].Value, out synonym);
                // The .N suffix is kept where it is not 0, so one object's modules differ.
                string title = own == null ? e.Name : own + (g.Groups[2].Value == "0" ? "" : "." + g.Groups[2].Value);
                if (e.IsContainer)
                {
                    V8Entry text = e.Children.FirstOrDefault(c => c.Name == "text");
                    V8Entry form = e.Children.FirstOrDefault(c => c.Name == "module");
                    if (text != null) m.Modules.Add(Item(g.Groups[1].Value == main ? "Obyekt modulu" : own ?? g.Groups[1].Value, title, text.Text, null));
                    if (form != null) m.Modules.Add(Item("Formalar", title, form.Text, null));
                }
                else if (V8.LooksText(e.Data)) m.Templates.Add(Item("Maketlər", title, e.Text, null));
                else m.Templates.Add(Item("Maketlər", title, null, e.Data));
            }
            return m;
        }

        private static ModuleItem Item(string group, string title, string text, byte[] binary)
        {
            return new ModuleItem
            {
                Group = group, Title = title, Text = text, Binary = binary,
                Lines = string.IsNullOrEmpty(text) ? 0 : text.TrimEnd('\r', '\n').Split('\n').Length,
                IsXml = text != null && text.TrimStart().StartsWith("<"),
            };
        }

        private static int Count(List<V8Entry> list)
        {
            return list.Sum(e => 1 + (e.IsContainer ? Count(e.Children) : 0));
        }

        /// <summary>Text of the top-level entry with that name, or null.</summary>
        private string Find(string name)
        {
            V8Entry e;
            return _plain.TryGetValue(name, out e) ? e.Text : null;
        }

        /// <summary>
        /// Name and synonym from the object's description, the entry named by its guid:
        /// {0,0,guid},"Name",{1,"ru","Synonym"}. The first text of the synonym list is taken.
        /// </summary>
        private string Describe(string guid, out string synonym)
        {
            synonym = null;
            if (guid == null) return null;
            Match d = Regex.Match(Find(guid) ?? "", @"\{0,0," + Regex.Escape(guid) + @"\},\s*""((?:[^""]|"""")*)"",\s*\{\d+(?:,\s*""[^""]*"",\s*""((?:[^""]|"""")*)"")?");
            if (!d.Success) return null;
            if (d.Groups[2].Success) synonym = d.Groups[2].Value.Replace("\"\"", "\"");
            return d.Groups[1].Value.Replace("\"\"", "\"");
        }
    }
}
