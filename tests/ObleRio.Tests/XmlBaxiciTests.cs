/*
 * Tests the XML viewer's Scanner and MainForm on a small XDTO exchange file from Exchange and on
 * hand-written files. Scanning yields the depth of object elements, the format name and per-type
 * counts. Search and Export then work from that scan, while Fields and Pretty take single object
 * fragments. The MainForm tests wait with Ui.Until until a scan and status appear before reading
 * the grids.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using ObleRio.XmlBaxici;
using Xunit;

namespace ObleRio.Tests
{
    public class XmlBaxiciTests
    {
        /// <summary>
        /// Three objects of two types sit two levels down, under the root and its Data element.
        /// </summary>
        static string Exchange()
        {
            var f = Path.Combine(Ui.Temp(), "ex.xml");
            File.WriteAllText(f,
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<V8Exch:_1CV8DtUD xmlns:V8Exch=""http://www.1c.ru/V8/1CV8DtUD/"" xmlns:v8=""http://v8.1c.ru/data"">
  <V8Exch:Data>
    <v8:CatalogObject.Mallar><v8:Code>001</v8:Code><v8:Description>Çay</v8:Description></v8:CatalogObject.Mallar>
    <v8:CatalogObject.Mallar><v8:Code>002</v8:Code><v8:Description>Qəhvə</v8:Description></v8:CatalogObject.Mallar>
    <v8:DocumentObject.Satis><v8:Number>0001</v8:Number><v8:Mal><v8:Description>Qəhvə</v8:Description></v8:Mal></v8:DocumentObject.Satis>
  </V8Exch:Data>
</V8Exch:_1CV8DtUD>");
            return f;
        }

        [Fact]
        public void ScanSearchAndExportAnExchangeFile()
        {
            var f = Exchange();
            // DetectDepth finds the level of the object elements, and Scan, Search and Export all
            // take that depth.
            var s = Scanner.Scan(f, Scanner.DetectDepth(f), null);
            Assert.Equal(2, s.Depth);
            Assert.Equal("1C XDTO yükləməsi (XML-ə köçürmə)", s.Format);
            Assert.Equal(2, s.Types["CatalogObject.Mallar"].Count);
            Assert.Equal(1, s.Types["DocumentObject.Satis"].Count);
            Assert.Equal(3, s.Total);

            // Matching ignores case: qəhvə hits the second Mallar item and the Satis document
            // through its nested Mal description.
            var hits = Scanner.Search(f, s.Depth, "qəhvə", 100, null);
            Assert.Equal(new[] { "CatalogObject.Mallar", "DocumentObject.Satis" }, hits.Select(h => h.type));

            var dst = Path.Combine(Path.GetDirectoryName(f), "part.xml");
            // Export returns how many objects it wrote and keeps the root and Data wrapper around
            // them.
            Assert.Equal(1, Scanner.Export(s, new HashSet<string> { "DocumentObject.Satis" }, dst, null));
            var x = XDocument.Load(dst);
            Assert.Equal("_1CV8DtUD", x.Root.Name.LocalName);
            Assert.Equal(new[] { "DocumentObject.Satis" }, x.Root.Elements().Single().Elements().Select(e => e.Name.LocalName));
        }

        [Fact]
        public void MainFormOpensSearchesAndExports()
        {
            var f = Exchange();
            var dst = Path.Combine(Path.GetDirectoryName(f), "ex_hisse.xml");
            Ui.Run(() => new MainForm(f), async m =>
            {
                // Waits until the form holds a scan and its status mentions obyekt, so the grids
                // are filled.
                await Ui.Until(() => Ui.Get(m, "_scan") != null && m.Status.Contains("obyekt"));
                var types = (DataGridView)Ui.Get(m, "_types");
                var objs = (DataGridView)Ui.Get(m, "_objs");
                var xml = (KyCodeView)Ui.Get(m, "_xml");
                Assert.Equal(2, types.Rows.Count);
                // The objects grid lists the first type's two items, with fields such as Code as
                // columns.
                Assert.Equal(2, objs.RowCount);
                Assert.Contains("<v8:Code>001</v8:Code>", xml.Text);
                Assert.Equal("001", objs.Rows[0].Cells["Code"].Value);

                ((TextBox)Ui.Get(m, "_search")).Text = "Qəhvə";
                await Ui.Call(m, "Search");
                Assert.Equal(2, objs.RowCount);
                // The search narrows the objects grid to the two hits and reports the count in the
                // status.
                Assert.StartsWith("\"Qəhvə\" – 2 obyektdə", m.Status);

                // Row 1 is the Satis type, so exactly one object is exported.
                types.ClearSelection(); types.Rows[1].Selected = true;
                Ui.Answers.Enqueue(dst);
                await Ui.Call(m, "Export");
                Assert.Contains("1 obyekt", Ui.Messages.Single());
                Assert.Single(XDocument.Load(dst).Descendants(), e => e.Name.LocalName == "DocumentObject.Satis");
            });
        }

        [Fact]
        public void DepthFallsBackToOneAndTypeAttributesSplitTypes()
        {
            var f = Path.Combine(Ui.Temp(), "flat.xml");
            File.WriteAllText(f, "<ФайлОбмена><Объект Тип=\"А\"><Код>1</Код></Объект>\n<Объект Тип=\"Б\"><Код>2</Код></Объект></ФайлОбмена>");
            var s = Scanner.Scan(f, Scanner.DetectDepth(f), null);
            Assert.Equal(1, s.Depth);
            Assert.Equal("Universal mübadilə (ФайлОбмена)", s.Format);
            // With objects right under the root the depth is 1, and each Тип value gives its own
            // type key, joined with ·.
            Assert.Equal(new[] { "Объект · А", "Объект · Б" }, s.Types.Keys.OrderBy(k => k));

            // The first object stands on the root's line: the prefix keeps only the root tag.
            var dst = f + ".out";
            // Only the Б object is written, so the root holds one Объект whose Код is 2.
            Assert.Equal(1, Scanner.Export(s, new HashSet<string> { "Объект · Б" }, dst, null));
            Assert.Equal("2", XDocument.Load(dst).Root.Element("Объект").Element("Код").Value);
        }

        [Fact]
        public void FieldsReadNestedValuesAndBadXmlStaysAsItIs()
        {
            var d = Scanner.Fields("<O a=\"1\"><Ref>r</Ref><Kontragent><Ref>x</Ref><Description>Bakı</Description></Kontragent></O>");
            // Attributes become keys starting with @; a nested element with a Description yields
            // that value rather than its Ref.
            Assert.Equal("1", d["@a"]);
            Assert.Equal("Bakı", d["Kontragent"]);
            // A fragment that isn't well formed gives no fields, and Pretty returns it unchanged.
            Assert.Empty(Scanner.Fields("<O>"));
            Assert.Equal("<O>", Scanner.Pretty("<O>"));
        }

        [Fact]
        public void BrokenFileShowsAnError()
        {
            var f = Path.Combine(Ui.Temp(), "bad.xml");
            File.WriteAllText(f, "<a><b></a>");
            Ui.Run(() => new MainForm(f), async m =>
            {
                // The read error arrives as a message, and no scan is stored.
                await Ui.Until(() => Ui.Messages.Count > 0);
                Assert.StartsWith("Fayl oxunmadı", Ui.Messages[0]);
                Assert.Null(Ui.Get(m, "_scan"));
            });
        }
    }
}
