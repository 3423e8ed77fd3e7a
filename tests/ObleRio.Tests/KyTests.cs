/*
 * Exercises the shared Ky pieces. KyCodeView is checked for colouring, round-tripping its text,
 * finding with wrap and speed. KyForm is checked for its About button and bottom status line. The
 * --kyshot mode of the XML viewer is run as a separate mono process. The UI tests run inside
 * Ui.Run; the shot test needs ObleRioXmlBaxici.exe next to the test binaries.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObleRio.Tests
{
    public class KyTests
    {
        [Fact]
        public void CodeViewColoursCodeKeepsTextAndFindsWithWrap()
        {
            Ui.Run(() => { var f = new Form(); f.Controls.Add(new KyCodeView()); return f; }, async f =>
            {
                var view = (KyCodeView)f.Controls[0];
                string code = "&НаСервере\nПроцедура Тест() Экспорт\n\tА = \"Привет \"\"мир\"\"\"; // şərh {x}\nКонецПроцедуры";
                view.ShowCode(code, false);
                Assert.Equal(code, view.Text);
                // Find ignores case: the first Процедура starts at 11, after the ten-character
                // directive and its newline; the next hit lies inside КонецПроцедуры, and a third
                // call wraps back to 11.
                Assert.True(view.FindNext("процедур"));
                Assert.Equal(11, view.SelectionStart);
                Assert.True(view.FindNext("процедур"));
                Assert.Equal(code.LastIndexOf("Процедур"), view.SelectionStart);
                Assert.True(view.FindNext("процедур"));
                Assert.Equal(11, view.SelectionStart);
                Assert.False(view.FindNext("yoxdur"));

                // Directive, keyword, plain word, string and comment each get their own colour.
                var colours = new[] { "&НаСервере", "Процедура", "Тест", "\"Привет", "// şərh" }
                    .Select(w => { view.Select(code.IndexOf(w) + 1, 1); return view.SelectionColor; });
                // Each colour is read one character into its token, away from its edges, so the
                // five tokens must give five different colours.
                Assert.Equal(5, colours.Distinct().Count());

                // With the second argument true, XML text is shown and handed back unchanged.
                view.ShowCode("<a b=\"1\">t</a>", true);
                Assert.Equal("<a b=\"1\">t</a>", view.Text);

                var sw = Stopwatch.StartNew();
                // 1250 copies of the four-line sample, about 5000 lines, must be coloured in under
                // five seconds.
                view.ShowCode(string.Join("\n", Enumerable.Repeat(code, 1250)), false);
                Assert.True(sw.ElapsedMilliseconds < 5000, sw.ElapsedMilliseconds + " ms");
            });
        }

        [Fact]
        public void HeaderShowsTheAboutTextAndStatusGoesToTheBottomLine()
        {
            Ui.Run(() => new KyForm("Başlıq", "Alt başlıq", "Proqram haqqında"), async f =>
            {
                f.Status = "Hazır";
                var all = Ui.All(f).ToList();
                // The status is a control docked at the bottom.
                Assert.Contains(all, c => c.Text == "Hazır" && c.Dock == DockStyle.Bottom);
                all.OfType<Button>().Single(b => b.Text == "Haqqında").PerformClick();
                Assert.Equal("Proqram haqqında", Ui.Messages.Single());
            });
        }

        [Fact]
        public void ShotModeSavesAPictureOfTheWindowAndCloses()
        {
            var dir = Ui.Temp();
            var xml = Path.Combine(dir, "a.xml");
            File.WriteAllText(xml, "<a><b><c>1</c></b><b><c>2</c></b><b><c>3</c></b></a>");
            var png = Path.Combine(dir, "a.png");
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObleRioXmlBaxici.exe");
            // Runs the viewer on a three-object XML with --kyshot naming the picture and
            // --kysearch=2; the process must quit within 60 seconds and leave an image more than
            // 300 pixels wide.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + xml + "\" --kyshot=\"" + png + "\" --kysearch=2") { UseShellExecute = false }))
                Assert.True(p.WaitForExit(60000));
            using (var img = Image.FromFile(png)) Assert.True(img.Width > 300);
        }
    }
}
