/*
 * Drives the Builder's MainForm through a throwaway setup. The Builder helper points the working
 * folder at the stubs folder, and points XDG_CONFIG_HOME at a temp folder that holds an ibases.v8i
 * with one file base and one server base. Each test then picks an operation with Op, fills its
 * fields, and reads back the command text, run result, log and messages. Controls and methods are
 * reached by their field and method names through Ui.Get and Ui.Call. The last test calls
 * KyOneC.Platforms directly against platform folders it builds itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObleRio.Builder;
using Xunit;

namespace ObleRio.Tests
{
    public class BuilderTests
    {
        /// <summary>Runs the Builder from stubs/, where it finds the designer stand-in, with its own ibases.v8i.</summary>
        static void Builder(Func<MainForm, Task> body)
        {
            // Walks up from the test binaries' folder until a parent holds a stubs folder.
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            var cfg = Ui.Temp();
            Directory.CreateDirectory(Path.Combine(cfg, "1C", "1CEStart"));
            // Two entries in ibases.v8i form: Anbar is a file base and Mərkəz a server base; its
            // Srvr and Ref pair is what the first test expects to see as /S"srv01\acc".
            File.WriteAllText(Path.Combine(cfg, "1C", "1CEStart", "ibases.v8i"),
                "[Anbar]\r\nConnect=File=\"/bazalar/anbar\";\r\n[Mərkəz]\r\nConnect=Srvr=\"srv01\";Ref=\"acc\";\r\n");
            var cwd = Environment.CurrentDirectory;
            // Both settings must be in place before Ui.Run builds the form; finally restores them
            // so later tests see the real working folder and no XDG_CONFIG_HOME.
            Environment.CurrentDirectory = Path.Combine(stubs, "stubs");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg);
            try { Ui.Run(() => new MainForm(), body); }
            finally { Environment.CurrentDirectory = cwd; Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
        }

        /// <summary>
        /// Selects operation i in _ops and writes values, in order, into the inputs of its
        /// non-check parameters; more values than such parameters throw on ps[k], and fewer leave
        /// the rest as they were.
        /// </summary>
        static void Op(MainForm m, int i, params string[] values)
        {
            ((ListBox)Ui.Get(m, "_ops")).SelectedIndex = i;
            var ps = ((Op)((ListBox)Ui.Get(m, "_ops")).SelectedItem).Params.Where(p => p.Kind != ParamKind.Check).ToList();
            for (int k = 0; k < values.Length; k++) ps[k].Input.Text = values[k];
        }

        [Fact]
        public void FindsPlatformAndBasesAndShowsTheCommandWithAMaskedPassword()
        {
            Builder(async m =>
            {
                var platform = (ComboBox)Ui.Get(m, "_platform");
                var bases = (ComboBox)Ui.Get(m, "_base");
                // The only platform found is the one under the stubs folder, which is the working
                // folder here.
                Assert.Equal("8.3.24.1467", platform.Items.Cast<object>().Single().ToString());
                Assert.Equal(new[] { "Anbar", "Mərkəz" }, bases.Items.Cast<object>().Select(b => b.ToString()));
                var cmd = (TextBox)Ui.Get(m, "_cmd");

                bases.SelectedIndex = 1;
                ((TextBox)Ui.Get(m, "_pass")).Text = "gizli";
                Op(m, 2, "/tmp/a.cf");
                // Mərkəz becomes /S with server and ref joined by a backslash, and the visible
                // command shows the password only as asterisks.
                Assert.StartsWith("\"1cv8/8.3.24.1467/bin/1cv8.exe\" DESIGNER /S\"srv01\\acc\" /P\"*****\" /DumpCfg \"/tmp/a.cf\" /Out", cmd.Text);

                // A typed base is a server only with exactly one backslash and no colon.
                bases.Text = "srv02\\acc";
                Assert.Contains(" /S\"srv02\\acc\" ", cmd.Text);
                // Two backslashes and a drive colon make this a file base, so /F is used.
                bases.Text = "C:\\Bazalar\\Acc";
                Assert.Contains(" /F\"C:\\Bazalar\\Acc\" ", cmd.Text);

                // Copying puts exactly the shown command, masked password included, on the
                // clipboard.
                Ui.All(m).OfType<Button>().Single(b => b.Text == "Əmri kopyala").PerformClick();
                Assert.Equal(cmd.Text, Clipboard.GetText());

                var bat = Path.Combine(Ui.Temp(), "a.bat");
                // The queued path is where MakeBat writes, as the read below shows; the batch file
                // carries %KY_PAROL% and %KY_LOG% in place of the password and log path, and the
                // typed password never appears.
                Ui.Answers.Enqueue(bat);
                await Ui.Call(m, "MakeBat");
                var text = File.ReadAllText(bat);
                Assert.Contains("/P\"%KY_PAROL%\" /DumpCfg \"/tmp/a.cf\" /Out \"%KY_LOG%\"", text);
                Assert.DoesNotContain("gizli", text);
            });
        }

        [Fact]
        public void RunsThroughTheDesignerAndShowsResultAndLog()
        {
            var dir = Ui.Temp();
            Builder(async m =>
            {
                var result = (Label)Ui.Get(m, "_result");
                var log = (KyCodeView)Ui.Get(m, "_log");
                ((ComboBox)Ui.Get(m, "_base")).Text = dir;
                Op(m, 9, Path.Combine(dir, "baza.dt"));
                // The temp folder is taken as a file base; the designer run for operation 9 logs
                // its /DumpIB command and creates baza.dt.
                await Ui.Call(m, "Run");
                Assert.StartsWith("✔", result.Text);
                Assert.Contains("Əmr: /DumpIB " + Path.Combine(dir, "baza.dt"), log.Text);
                Assert.True(File.Exists(Path.Combine(dir, "baza.dt")));

                ((ComboBox)Ui.Get(m, "_base")).Text = Path.Combine(dir, "yoxdur");
                // A base folder that doesn't exist ends the designer with code 1, shown as the
                // error result and a log line.
                await Ui.Call(m, "Run");
                Assert.Equal("✖ Xəta ilə bitdi (kod 1)", result.Text);
                Assert.Contains("Baza tapılmadı", log.Text);

                // A change to the base waits for a Yes; this No stops it before the designer runs.
                ((ComboBox)Ui.Get(m, "_base")).Text = dir;
                Op(m, 1, Path.Combine(dir, "xml"));
                await Ui.Call(m, "Run");
                Assert.Equal("", result.Text);
                Assert.False(Directory.Exists(Path.Combine(dir, "xml")));
            });
        }

        [Fact]
        public void ValidationRefusesAnEmptyFolderAndAMissingFileToOpen()
        {
            Builder(async m =>
            {
                ((ComboBox)Ui.Get(m, "_base")).Text = Ui.Temp();
                // Operation 0 gets no value, so its folder field stays empty; operation 3 names a
                // file that isn't there.
                Op(m, 0);
                await Ui.Call(m, "Run");
                Op(m, 3, "/yoxdur/a.cf");
                await Ui.Call(m, "Run");
                // Both refusals arrive as messages, in the order the runs were made.
                Assert.Equal(new[] { "\"Çıxarılacaq qovluq\" doldurulmayıb.", "Fayl tapılmadı: /yoxdur/a.cf" }, Ui.Messages);
            });
        }

        [Fact]
        public void PlatformsAreOrderedByVersionNewestFirst()
        {
            // Under Mono Program Files is "", so the platforms are looked for in the working folder.
            var dir = Ui.Temp();
            // Two versions get bin/1cv8.exe below; common has no bin folder and must not show up.
            foreach (var v in new[] { "8.3.9.2170", "8.3.24.1467", "common" })
                Directory.CreateDirectory(Path.Combine(dir, "1cv8", v, v == "common" ? "" : "bin"));
            File.WriteAllText(Path.Combine(dir, "1cv8", "8.3.9.2170", "bin", "1cv8.exe"), "");
            File.WriteAllText(Path.Combine(dir, "1cv8", "8.3.24.1467", "bin", "1cv8.exe"), "");
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            // Compared as versions, 24 is above 9, so 8.3.24.1467 comes first, whereas plain text
            // order would put 8.3.9.2170 above it.
            try { Assert.Equal(new[] { "8.3.24.1467", "8.3.9.2170" }, KyOneC.Platforms().Select(p => p.ToString())); }
            finally { Environment.CurrentDirectory = cwd; }
        }
    }
}
