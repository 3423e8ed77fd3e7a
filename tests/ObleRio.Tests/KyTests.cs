using System.Diagnostics;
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
                Assert.Equal(5, colours.Distinct().Count());

                view.ShowCode("<a b=\"1\">t</a>", true);
                Assert.Equal("<a b=\"1\">t</a>", view.Text);

                var sw = Stopwatch.StartNew();
                view.ShowCode(string.Join("\n", Enumerable.Repeat(code, 1250)), false);
                Assert.True(sw.ElapsedMilliseconds < 5000, sw.ElapsedMilliseconds + " ms");
            });
        }
    }
}
