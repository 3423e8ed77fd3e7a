/*
 * Checks the EPF viewer on containers built by V8Writer. Epf writes a compressed processing file
 * holding an object module, a form with its module, a text template and a binary picture. The
 * tests open that file in MainForm or V8Model.Load, then read back the tree, the info grid, the
 * code view, search results and exported files. Fixed GUIDs tie each description document to its
 * data entry, which is named by the GUID plus .0, .1 or .2. A file that isn't a container must
 * leave the already open model in place.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObleRio.EpfBaxici;
using Xunit;
using static ObleRio.Tests.V8Writer;

namespace ObleRio.Tests
{
    public class EpfBaxiciTests
    {
        /// <summary>
        /// Fixed GUIDs let the tests find entries by name; each serves both as a description's name
        /// and as the prefix of its data entry.
        /// </summary>
        const string Main = "11111111-1111-1111-1111-111111111111", Form = "22222222-2222-2222-2222-222222222222",
            Tpl = "33333333-3333-3333-3333-333333333333", Pic = "44444444-4444-4444-4444-444444444444";

        /// <summary>
        /// A description document: the GUID as object id and a quoted name, which is what the tree
        /// and the export use for Forma1, Maket and Şəkil.
        /// </summary>
        static (string, byte[]) Desc(string guid, string name) => (guid, Text("{1,{0,0," + guid + "},\"" + name + "\",\r\n{0}}"));

        /// <summary>
        /// Writes with deflate on; Main.0 is itself a container, written without deflate, whose
        /// text entry is the object module, and Form.0 holds the form module.
        /// </summary>
        public static string Epf()
        {
            var f = Path.Combine(Ui.Temp(), "Yoxla.epf");
            File.WriteAllBytes(f, Container(true,
                ("root", Text("{2," + Main + ",}")),
                ("version", Text("{{216,0}}")),
                (Main, Text("{1,{0,0," + Main + "},\"Emal\",{2,\"ru\",\"Обработка\",\"az\",\"Emal\"}}")),
                (Main + ".0", Container(false, ("info", Text("{3,1}")),
                    ("text", Text("Процедура ПриСозданииНаСервере()\r\n\tЗапрос = Новый Запрос;\r\n\tС = Новый HTTPСоединение(\"x\");\r\nКонецПроцедуры\r\n")))),
                Desc(Form, "Forma1"),
                (Form + ".0", Container(false, ("module", Text("&НаКлиенте\r\nПроцедура Запрос1()\r\nКонецПроцедуры")))),
                Desc(Tpl, "Maket"), (Tpl + ".0", Text("<a>maket</a>")),
                Desc(Pic, "Şəkil"), (Pic + ".0", new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 1, 2, 3, 0 })));
            return f;
        }

        [Fact]
        public void OpenShowInfoSearchAndExport()
        {
            var f = Epf();
            var dst = Ui.Temp();
            Ui.Run(() => new MainForm(f), async m =>
            {
                var tree = (TreeView)Ui.Get(m, "_tree");
                var code = (KyCodeView)Ui.Get(m, "_code");
                // The raw container count takes every entry: ten at the top, plus info and text in
                // Main.0 and module in Form.0, giving 13; Maketlər holds the template and the
                // picture.
                Assert.Equal(new[] { "ℹ  Ümumi məlumat", "{ }  Obyekt modulu (1)", "{ }  Formalar (1)", "▦  Maketlər və digər (2)", "⧉  Xam konteyner (13)" },
                    tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                // The object module text has four lines, each ending in a line break, hence 4
                // sətir.
                Assert.Equal("Emal  ·  4 sətir", tree.Nodes[1].Nodes[0].Text);
                Assert.Equal(new[] { "Maket", "Şəkil" }, tree.Nodes[3].Nodes.Cast<TreeNode>().Select(n => n.Text));
                // A nested container shows as a node with its own children, the second of which is
                // its text entry.
                Assert.StartsWith("text  ·  ", tree.Nodes[4].Nodes.Cast<TreeNode>().Single(n => n.Text.StartsWith(Main + ".0")).Nodes[1].Text);

                // Maps the info grid's first cell to its second for each row.
                var info = ((DataGridView)Ui.Get(m, "_info")).Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Cells[0].Value, r => (string)r.Cells[1].Value);
                Assert.Equal("Xarici emal", info["Növ"]);
                Assert.Equal("Emal", info["Ad"]);
                Assert.Equal("Обработка", info["Sinonim"]);
                Assert.Equal("216.0", info["Fayl formatının versiyası"]);
                // Only the HTTPСоединение call in the object module is listed; Новый Запрос is
                // not.
                Assert.Equal("HTTPСоединение", info["Diqqət tələb edən çağırışlar"]);

                ((TextBox)Ui.Get(m, "_findAll")).Text = "запрос";
                // Matching ignores case: запрос hits Запрос in the object module and Запрос1 in
                // the form module, two hits in two modules, and the first hit's module opens with
                // the match selected.
                await Ui.Call(m, "SearchAll");
                Assert.Equal("search", tree.Nodes[0].Name);
                Assert.EndsWith("2 nəticə, 2 modul", tree.Nodes[0].Text);
                Assert.Contains("HTTPСоединение", code.Text);
                Assert.Equal("Запрос", code.SelectedText);
                // A trailing space is trimmed for the in-text find too, so the hit's match is selected.
                ((TextBox)Ui.Get(m, "_findAll")).Text = "HTTP ";
                await Ui.Call(m, "SearchAll");
                Assert.Equal("HTTP", code.SelectedText);
                Assert.DoesNotContain("Tapılmadı", m.Status);

                // The queued folder is the export target, as the paths under dst below show.
                Ui.Answers.Enqueue(dst);
                await Ui.Call(m, "Export");
                // The 15 matches four named files plus the eleven raw entries that aren't
                // containers; nested containers become folders, as the info path under Main.0
                // shows.
                Assert.StartsWith("15 fayl çıxarıldı", Ui.Messages.Single());
                var root = Path.Combine(dst, "Emal");
                Assert.Contains("КонецПроцедуры", File.ReadAllText(Path.Combine(root, "Obyekt modulu", "Emal.bsl")));
                Assert.True(File.Exists(Path.Combine(root, "Formalar", "Forma1.bsl")));
                Assert.Equal("<a>maket</a>", File.ReadAllText(Path.Combine(root, "Maketler", "Maket.xml")));
                // The picture is written with its nine stored bytes under a .png name.
                Assert.Equal(9, File.ReadAllBytes(Path.Combine(root, "Maketler", "Şəkil.png")).Length);
                Assert.Equal("{3,1}", File.ReadAllText(Path.Combine(root, "_xam_konteyner", Main + ".0", "info")));

                // A binary template shows as hex and saves as it is stored.
                tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(n => n.Text.StartsWith("▦")).Nodes[1];
                // The hex view starts at offset 000000 with the stored bytes as they are.
                Assert.Contains("// Format: PNG şəkil", code.Text);
                Assert.Contains("000000  89 50 4E 47", code.Text);
                Ui.Answers.Enqueue(Path.Combine(dst, "s.png"));
                await Ui.Call(m, "SaveCurrent");
                Assert.Equal(9, File.ReadAllBytes(Path.Combine(dst, "s.png")).Length);
            });
        }

        [Fact]
        public void PlainCfNamesModulesOfOtherObjectsAndFallsBackToNames()
        {
            // A plain .cf without deflate; obj gets a description, Pic does not, and their data
            // entries use .2 and .1.
            const string obj = "55555555-5555-5555-5555-555555555555";
            var f = Path.Combine(Ui.Temp(), "Konf.cf");
            File.WriteAllBytes(f, Container(false, ("root", Text("{2," + Main + ",}")), Desc(obj, "Obyekt"),
                (obj + ".2", Container(false, ("text", Text("// bir")))), (Pic + ".1", new byte[] { 0xFF, 0 })));
            var m = V8Model.Load(f);
            // Root points at Main, which has no description here; the name Konf matches the file
            // name without its extension, and with no version entry Platform stays null.
            Assert.Equal("Konfiqurasiya", m.Kind);
            Assert.Equal("Konf", m.Name);
            Assert.Null(m.Platform);
            Assert.False(m.Entries[0].Compressed);
            var mod = m.Modules.Single();
            // The module under obj.2 takes the description's name as group and the name plus .2 as
            // title; its text is one line.
            Assert.Equal(("Obyekt", "Obyekt.2", 1), (mod.Group, mod.Title, mod.Lines));
            var pic = m.Templates.Single();
            // Pic.1 has no description, so the raw entry name is its title; its two bytes give no
            // text and zero lines.
            Assert.Equal((Pic + ".1", 0), (pic.Title, pic.Lines));
            Assert.Null(pic.Text);
        }

        [Fact]
        public void NoContainerShowsAnErrorAndKeepsThePreviousFile()
        {
            var f = Epf();
            var text = Path.Combine(Ui.Temp(), "a.epf");
            var cut = Path.Combine(Ui.Temp(), "b.epf");
            File.WriteAllText(text, "salam, bu emal deyil");
            // Keeping only the first 300 bytes cuts the documents off, and the second error then
            // mentions ünvan.
            File.WriteAllBytes(cut, File.ReadAllBytes(f).Take(300).ToArray());
            Ui.Run(() => new MainForm(f), async m =>
            {
                var model = Ui.Get(m, "_model");
                await Ui.Call(m, "OpenFile", text);
                await Ui.Call(m, "OpenFile", cut);
                Assert.Equal(2, Ui.Messages.Count);
                Assert.All(Ui.Messages, s => Assert.Contains("1C konteyneri deyil", s));
                Assert.Contains("ünvan", Ui.Messages[1]);
                // The failed opens keep the very same model object and set the status to Xəta.
                Assert.Same(model, Ui.Get(m, "_model"));
                Assert.Equal("Xəta", m.Status);
            });
        }
    }
}
