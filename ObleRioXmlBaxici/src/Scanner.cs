/*
 * Reads large XML files as a stream with XmlReader and treats every element at one chosen depth as
 * an object. DetectDepth picks that depth from the start of the file. Scan, Search and Export each
 * make their own full pass at that depth and key objects through Key, so type names match across
 * passes. Scan records per-type counts, sizes and capped samples, plus where the first object
 * starts and which elements enclose it; Export needs those to rebuild a loadable file. Fields and
 * Pretty work on a single object's XML string for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ObleRio.XmlBaxici
{
    /// <summary>
    /// One object type found by Scan, keyed by element name plus an optional marking attribute.
    /// </summary>
    public class ObjType
    {
        public string Name;
        public int Count;
        /// <summary>
        /// The sum of the character lengths of each object's outer XML as returned by ReadOuterXml,
        /// not of raw file bytes.
        /// </summary>
        public long Bytes;
        public List<string> Samples = new List<string>();   // ilk N hissə (tam XML)
    }

    public class ScanResult
    {
        public string File;
        public long Size;
        public int Depth;                        // obyektlərin yerləşdiyi səviyyə (1=birbaşa kök uşaqları)
        public Dictionary<string, ObjType> Types = new Dictionary<string, ObjType>();
        public string Root;                      // kök element adı
        public int FirstLine, FirstPos;          // ilk obyekt hansı sətirdən başlayır (eksport üçün)
        public List<string> Ancestors = new List<string>(); // kökdən obyekt səviyyəsinə qədər validlər
        public string Format;                    // XDTO / EnterpriseData / Universal / XML
        /// <summary>
        /// Recomputed on every access by summing each type's count.
        /// </summary>
        public int Total { get { int s = 0; foreach (var t in Types.Values) s += t.Count; return s; } }
    }

    /// <summary>Böyük XML-lərin (yüzlərlə MB) axınla oxunması – hepsi bir yaddaşda açılmır.</summary>
    public static class Scanner
    {
        public const int SamplesPerType = 3000;       // hər növdən saxlanan hissə (nəmunə üçün)
        private const long SampleBudget = 60L << 20;  // ümumi nəmunə bufer limiti

        /// <summary>
        /// Each call returns a new settings object. DTDs are ignored and no resolver is set, so no
        /// external resource is fetched, and CheckCharacters is off so invalid characters do not
        /// stop reading.
        /// </summary>
        private static XmlReaderSettings Settings
        {
            get
            {
                return new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true,
                    DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, CheckCharacters = false };
            }
        }

        /// <summary>İlk 2 MB-da ən azı 3 uşaqlı elementi olan ilk səviyyə (1-dən başlayaraq) obyekt səviyyəsi sayılır.</summary>
        public static int DetectDepth(string file)
        {
            // cnt[d] counts elements at depth d that have at least one child element. seen[d]
            // records whether the current element at depth d has already been counted.
            var cnt = new int[8];
            var seen = new bool[8];
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var xr = XmlReader.Create(fs, Settings))
                try
                {
                    // Reading stops once the underlying stream has passed 2 MB (2 << 20). The
                    // stream reads ahead in buffers, so the cut-off point is approximate.
                    while (xr.Read() && fs.Position < (2 << 20))
                    {
                        if (xr.NodeType == XmlNodeType.Element && xr.Depth <= 6)
                        {
                            int d = xr.Depth;
                            // A new element at depth d starts uncounted; its first child then sets
                            // seen[d] and adds one to cnt[d].
                            seen[d] = false;
                            if (d > 0 && !seen[d - 1]) { seen[d - 1] = true; cnt[d - 1]++; }
                        }
                    }
                }
                catch (XmlException) { }
            // The first depth from 1 up that has at least three elements with children wins. For
            // example, root > wrapper > 10 documents with fields gives cnt[1]=1 and cnt[2]=10, so
            // the depth is 2. If no depth qualifies, 1 is used. Malformed XML in the part read
            // simply ends the counting.
            for (int d = 1; d < 7; d++) if (cnt[d] >= 3) return d;
            return 1;
        }

        /// <summary>
        /// The key is the local name, extended with the first present of the Тип, Type or
        /// ИмяПравила attributes. Elements with the same name but different markings therefore
        /// count as separate types.
        /// </summary>
        private static string Key(XmlReader r)
        {
            string mark = r.GetAttribute("Тип") ?? r.GetAttribute("Type") ?? r.GetAttribute("ИмяПравила");
            return mark == null ? r.LocalName : r.LocalName + " · " + mark;
        }

        /// <summary>
        /// A single forward pass. The object branch consumes the whole element with ReadOuterXml,
        /// which also advances the reader, so only the other branch calls Read.
        /// </summary>
        public static ScanResult Scan(string file, int depth, Action<double> progress)
        {
            var res = new ScanResult { File = file, Size = new FileInfo(file).Length, Depth = depth };
            long budget = SampleBudget;
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
            using (var xr = XmlReader.Create(fs, Settings))
            {
                var path = new List<string>();
                long n = 0;
                xr.MoveToContent();
                while (!xr.EOF)
                {
                    if (xr.NodeType == XmlNodeType.Element && xr.Depth == depth)
                    {
                        // For the first object only, its line, position and open ancestors are
                        // saved for Export's prefix and closing tags.
                        if (res.FirstLine == 0)
                        {
                            var li = (IXmlLineInfo)xr;
                            res.FirstLine = li.LineNumber; res.FirstPos = li.LinePosition;
                            res.Ancestors = path.Take(depth).ToList();
                        }
                        string key = Key(xr);
                        string xml = xr.ReadOuterXml();          // bütün obyekt
                        if (!res.Types.TryGetValue(key, out var t)) res.Types[key] = t = new ObjType { Name = key };
                        t.Count++; t.Bytes += xml.Length;
                        // Sampling stops per type at SamplesPerType, and for all types once the
                        // budget reaches zero or below. Each sample is charged two bytes per
                        // character, so a 1000-character object costs 2000. Counts and sizes keep
                        // growing either way.
                        if (t.Samples.Count < SamplesPerType && budget > 0) { t.Samples.Add(xml); budget -= xml.Length * 2; }
                        // Progress is reported every 500 objects as the fraction of the file read
                        // so far.
                        if (++n % 500 == 0 && progress != null) progress((double)fs.Position / Math.Max(1, res.Size));
                    }
                    else
                    {
                        // Elements above the object depth form the path. It is trimmed back to the
                        // current depth before the name is added, so it always holds the chain
                        // leading to the current element.
                        if (xr.NodeType == XmlNodeType.Element && xr.Depth < depth)
                        {
                            // The first element met above the object depth becomes Root.
                            if (res.Root == null) res.Root = xr.Name;
                            while (path.Count > xr.Depth) path.RemoveAt(path.Count - 1);
                            path.Add(xr.Name);
                        }
                        xr.Read();
                    }
                }
            }
            // The checks run in order, so a root name matching several patterns gets the first
            // matching label.
            res.Format = res.Root == null ? "XML" :
                res.Root.EndsWith("_1CV8DtUD") ? "1C XDTO yükləməsi (XML-ə köçürmə)" :
                res.Root.Contains("Message") ? "EnterpriseData (məlumat mübadiləsi)" :
                res.Root.Contains("ФайлОбмена") ? "Universal mübadilə (ФайлОбмена)" :
                "XML (" + res.Root + ")";
            if (progress != null) progress(1);
            return res;
        }

        /// <summary>Bütün fayl üzrə məzmun axtarışı.</summary>
        public static List<(string type, string xml)> Search(string file, int depth, string text,
            int max, Action<double> progress)
        {
            // A match is a case-insensitive ordinal substring of the whole outer XML, tag and
            // attribute names included. The pass stops as soon as max hits are collected.
            var hits = new List<(string, string)>();
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
            using (var xr = XmlReader.Create(fs, Settings))
            {
                long n = 0;
                xr.MoveToContent();
                while (!xr.EOF && hits.Count < max)
                {
                    if (xr.NodeType == XmlNodeType.Element && xr.Depth == depth)
                    {
                        string key = Key(xr);
                        string xml = xr.ReadOuterXml();
                        if (xml.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) hits.Add((key, xml));
                        if (++n % 500 == 0 && progress != null) progress((double)fs.Position / fs.Length);
                    }
                    else xr.Read();
                }
            }
            return hits;
        }

        /// <summary>Seçilmiş obyekt növlərini ayrıca, düzgün yüklənən faylda saxlayır.</summary>
        public static int Export(ScanResult s, HashSet<string> types, string dst, Action<double> progress)
        {
            // kök prefiksi – fayl əvvəlindən ilk obyekt başlayana qədər
            string prefix;
            // The prefix is every line before the first object's line, plus that line up to the
            // object's "<". An element's LinePosition points at its name, one column after "<", so
            // the 0-based index of "<" is FirstPos - 2. For example, "  <Doc>" gives FirstPos 4
            // and keeps "  ".
            using (var sr = new StreamReader(s.File, Encoding.UTF8, true))
            {
                var sb = new StringBuilder();
                for (int i = 1; i < s.FirstLine; i++) sb.AppendLine(sr.ReadLine());
                string line = sr.ReadLine() ?? "";
                sb.Append(line.Substring(0, Math.Max(0, Math.Min(line.Length, s.FirstPos - 2))));
                prefix = sb.ToString();
            }
            int written = 0;
            using (var sw = new StreamWriter(dst, false, new UTF8Encoding(false)))
            using (var fs = new FileStream(s.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
            using (var xr = XmlReader.Create(fs, Settings))
            {
                // Objects are written one per line after the prefix, using the same depth and keys
                // that Scan used.
                sw.Write(prefix); sw.Write("\n");
                long n = 0; xr.MoveToContent();
                while (!xr.EOF)
                {
                    if (xr.NodeType == XmlNodeType.Element && xr.Depth == s.Depth)
                    {
                        string key = Key(xr);
                        string xml = xr.ReadOuterXml();
                        if (types.Contains(key)) { sw.Write(xml); sw.Write("\n"); written++; }
                        if (++n % 500 == 0 && progress != null) progress((double)fs.Position / fs.Length);
                    }
                    else xr.Read();
                }
                // Closes the saved ancestors innermost first, so the output ends with the same
                // elements that enclosed the objects.
                for (int i = s.Ancestors.Count - 1; i >= 0; i--) sw.Write("</" + s.Ancestors[i] + ">\n");
            }
            return written;
        }

        /// <summary>Obyekt daxilindən səmərəli oxunan sahələr (cədvəl üçün): birbaşa valid elementləri və atributlar.</summary>
        public static Dictionary<string, string> Fields(string xml)
        {
            // Keeps at most 12 entries. Attributes come first, stored as "@" plus their local name
            // and skipping namespace declarations; child elements follow by local name, and the
            // first child with a repeated name wins.
            var d = new Dictionary<string, string>();
            try
            {
                var root = System.Xml.Linq.XElement.Parse(xml);
                foreach (var a in root.Attributes())
                    if (!a.IsNamespaceDeclaration && d.Count < 12) d["@" + a.Name.LocalName] = a.Value;
                foreach (var e in root.Elements())
                    if (!d.ContainsKey(e.Name.LocalName) && d.Count < 12)
                    {
                        // A leaf child gives its text. A nested child gives the text of its first
                        // leaf child named Значение, Value, Наименование or Description, and is
                        // left out if there is none.
                        if (!e.HasElements) d[e.Name.LocalName] = e.Value;
                        else if (e.Elements().FirstOrDefault(c => !c.HasElements &&
                            (c.Name.LocalName == "Значение" || c.Name.LocalName == "Value" ||
                             c.Name.LocalName == "Наименование" || c.Name.LocalName == "Description")) is var v &&
                             v != null) d[e.Name.LocalName] = v.Value;
                    }
            }
            catch { }
            // A string that does not parse yields an empty dictionary, which shows as blank cells
            // in the grid.
            return d;
        }

        /// <summary>
        /// Reindents the XML through XElement and returns unparseable text unchanged.
        /// </summary>
        public static string Pretty(string xml)
        {
            try { return System.Xml.Linq.XElement.Parse(xml).ToString(); }
            catch { return xml; }
        }
    }
}
