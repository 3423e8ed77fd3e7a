/*
 * Exercises the bases-list window and its edit dialog against temporary v8i files: state checks,
 * filters, CSV and v8i export, import with duplicates skipped, deleting and saving with a backup,
 * saving into a new file, building Connect strings, and launching each kind. Each test builds its
 * own list, drives the form, then checks what was written with V8iFile.Load.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ObleRio.BazaSiyahisi;
using Xunit;

namespace ObleRio.Tests
{
    public class BazaSiyahisiTests
    {
        /// <summary>A list with a file base that exists, one that does not, a server base, a web base and a second entry for the first base.</summary>
        static string List(out string dir)
        {
            dir = Ui.Temp();
            Directory.CreateDirectory(Path.Combine(dir, "b1"));
            // Only b1 exists and holds a file, so Köhnə, which points at b2, is expected as
            // Tapılmadı.
            File.WriteAllText(Path.Combine(dir, "b1", "1Cv8.1CD"), "x");
            var f = Path.Combine(dir, "ibases.v8i");
            // Mühasibat carries an extra key, Xyz, to check that unknown keys survive; Mühasibat 2
            // points at the same folder in upper case with no trailing semicolon and is still
            // expected as a duplicate.
            File.WriteAllText(f, "[Mühasibat]\r\nConnect=File=\"" + dir + "/b1\";\r\nFolder=/Əsas\r\nXyz=saxla\r\n" +
                "[Köhnə]\r\nConnect=File=\"" + dir + "/b2\";\r\nFolder=/\r\n" +
                "[Server]\r\nConnect=Srvr=\"srv01\";Ref=\"acc\";\r\nFolder=/Əsas\r\n" +
                "[Veb]\r\nConnect=ws=\"http://localhost/acc\";\r\nFolder=/\r\n" +
                "[Mühasibat 2]\r\nConnect=File=\"" + dir.ToUpperInvariant() + "/B1\"\r\nFolder=/\r\n", new UTF8Encoding(true));
            return f;
        }

        static string[] States(DataGridView g) { return g.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["state"].Value).ToArray(); }

        static void Select(DataGridView g, params int[] rows)
        {
            g.ClearSelection();
            foreach (int i in rows) g.Rows[i].Selected = true;
        }

        [Fact]
        public void LoadsStatesFiltersAndSavesWithBackup()
        {
            var f = List(out var dir);
            Ui.Run(() => new MainForm(f), async m =>
            {
                var g = (DataGridView)Ui.Get(m, "_grid");
                Assert.Equal(new[] { "Dublikat", "Tapılmadı", "Server bazası", "Veb baza", "Dublikat" }, States(g));
                // Five bases: three file and two server or web, one missing, and the two Mühasibat
                // entries form one duplicate group.
                Assert.StartsWith("5 baza · 3 fayl, 2 server/veb · 1 tapılmayan · 1 dublikat qrupu", m.Status);

                ((TextBox)Ui.Get(m, "_filter")).Text = "srv01";
                Assert.Equal(1, g.Rows.Count);
                ((TextBox)Ui.Get(m, "_filter")).Text = "?tapılmadı";
                // A filter starting with ? is expected to match the state, leaving only Köhnə.
                Assert.Equal("Köhnə", g.Rows[0].Cells["ad"].Value);
                ((TextBox)Ui.Get(m, "_filter")).Text = "";
                ((ComboBox)Ui.Get(m, "_folder")).SelectedItem = "/Əsas";
                // Under /Əsas only Mühasibat and Server remain.
                Assert.Equal(2, g.Rows.Count);

                var csv = Path.Combine(dir, "b.csv");
                Ui.Answers.Enqueue(csv);
                await Ui.Call(m, "ExportCsv");
                Assert.Equal(3, File.ReadAllLines(csv).Length);

                // Under the /Əsas folder row 1 is Server, so Server is the base deleted, as the
                // final name check confirms.
                Select(g, 1);
                Ui.Answers.Enqueue(DialogResult.Yes);
                await Ui.Call(m, "DeleteSelected");
                await Ui.Call(m, "Save");
                // Saving over an existing list leaves exactly one dated backup beside it.
                Assert.Single(Directory.GetFiles(dir, "ibases.v8i.*.bak"));
                Assert.Contains("ehtiyat nüsxə", m.Status);

                // A path that is no valid file name leaves that base unchecked and the rest shown.
                var bad = Path.Combine(dir, "pozuq.v8i");
                File.WriteAllText(bad, "[Pozuq]\r\nConnect=File=\"/x/a\0b\";\r\n[Server]\r\nConnect=Srvr=\"srv01\";Ref=\"acc\";\r\n");
                await Ui.Call(m, "LoadFile", bad);
                // The \0 makes the path invalid; that base is expected as Yoxlanmadı.
                Assert.Equal(new[] { "Yoxlanmadı", "Server bazası" }, States(g));
            });
            var saved = File.ReadAllBytes(f);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, saved.Take(3));
            // The unknown Xyz key stays right after Folder, with CRLF line ends.
            Assert.Contains("Folder=/Əsas\r\nXyz=saxla\r\n", Encoding.UTF8.GetString(saved));
            // Köhnə is still there because Server was deleted; the order of the rest is kept.
            Assert.Equal(new[] { "Mühasibat", "Köhnə", "Veb", "Mühasibat 2" }, V8iFile.Load(f).Select(e => e.Name));
        }

        [Fact]
        public void MissingListStartsEmptyAndANewBaseIsSavedIntoANewFile()
        {
            // The list's folder, yeni, does not exist yet.
            var f = Path.Combine(Ui.Temp(), "yeni", "ibases.v8i");
            Ui.Run(() => new MainForm(f), async m =>
            {
                Assert.Contains("hələ yoxdur", ((Label)Ui.Get(m, "_file")).Text);
                Ui.Answers.Enqueue((Action<Form>)(d => { ((TextBox)Ui.Get(d, "_path")).Text = "/x/anbar"; Ui.Call(d, "Ok"); }));
                await Ui.Call(m, "AddNew");
                // A close whose save fails (a folder stands at the list's path) keeps the form and its changes.
                Directory.CreateDirectory(f);
                Ui.Answers.Enqueue(DialogResult.Yes);
                m.Close();
                Assert.StartsWith("Saxlanmadı", Ui.Messages.Last());
                // The form stays open after the failed save.
                Assert.False(m.IsDisposed);
                Directory.Delete(f);
                await Ui.Call(m, "Save");
                // No backup is expected because no list file existed before this save.
                Assert.DoesNotContain("ehtiyat", m.Status);
            });
            var e = V8iFile.Load(f).Single();
            // Expected values: name Yeni baza, folder /, version 8.3.
            Assert.Equal(new[] { "Yeni baza", "/x/anbar", "/", "8.3" }, new[] { e.Name, e.FilePath, e.Folder, e.Version });
        }

        [Fact]
        public void RemovesDuplicatesImportsAndExports()
        {
            var f = List(out var dir);
            var imp = Path.Combine(dir, "imp.v8i");
            File.WriteAllText(imp, "[Yeni]\r\nConnect=File=\"/x/yeni\";\r\n[Yeni 2]\r\nConnect=File=\"/x/yeni\";\r\n[Server kopya]\r\nConnect=Srvr=\"SRV01\";Ref=\"acc\";\r\n");
            Ui.Run(() => new MainForm(f), async m =>
            {
                var g = (DataGridView)Ui.Get(m, "_grid");
                Ui.Answers.Enqueue(DialogResult.Yes);
                await Ui.Call(m, "ShowDuplicates");
                // After ShowDuplicates four rows remain, and the remaining Mühasibat is expected
                // as Mövcuddur.
                Assert.Equal(4, g.Rows.Count);
                Assert.Equal("Mövcuddur", States(g)[0]);

                Ui.Answers.Enqueue(imp);
                await Ui.Call(m, "Import");
                // Of three imported bases only Yeni is added: Yeni 2 has the same folder, and
                // Server kopya matches srv01 despite the case.
                Assert.StartsWith("1 baza əlavə edildi, 2 baza", Ui.Messages.Last());
                Assert.Equal("Yeni", g.Rows[4].Cells["ad"].Value);

                var exp = Path.Combine(dir, "exp.v8i");
                // Rows 2 and 4 are Server and Yeni; the export is expected to hold only these, in
                // grid order.
                Select(g, 2, 4);
                Ui.Answers.Enqueue(exp);
                await Ui.Call(m, "Export");
                Assert.Equal(new[] { "Server", "Yeni" }, V8iFile.Load(exp).Select(e => e.Name));
            });
        }

        [Fact]
        public void EditFormRefusesAnEmptyNameAndBuildsTheResultFromAClone()
        {
            var e = V8iFile.Load(List(out var dir))[0];
            IbEntry r = null;
            Ui.Run(() => new EditForm(e, new[] { "/", "/Əsas" }), async d =>
            {
                ((TextBox)Ui.Get(d, "_name")).Text = " ";
                await Ui.Call(d, "Ok");
                Assert.Null(d.Result);
                // A blank name gives no Result and exactly one message asking for the name.
                Assert.Contains("adını", Ui.Messages.Single());

                ((TextBox)Ui.Get(d, "_name")).Text = "Anbar";
                ((RadioButton)Ui.Get(d, "_srv")).Checked = true;
                ((TextBox)Ui.Get(d, "_server")).Text = "srv2";
                ((TextBox)Ui.Get(d, "_ref")).Text = "an\"bar";
                await Ui.Call(d, "Ok");
                r = d.Result;
            });
            // The quote in the base name comes back doubled by Q.
            Assert.Equal("Srvr=\"srv2\";Ref=\"an\"\"bar\";", r.Connect);
            Assert.Equal(new[] { "Anbar", "Server", "srv2\\an\"bar", "/Əsas" }, new[] { r.Name, r.Kind, r.Location, r.Folder });
            Assert.Contains(r.Lines, l => l.Key == "Xyz");
            // The loaded entry keeps its old name and kind, since Ok only changed the clone.
            Assert.Equal(new[] { "Mühasibat", "Fayl" }, new[] { e.Name, e.Kind });

            // A new name alone keeps the Connect parts the form does not show and adds no Version; a new URL is written.
            var w = Path.Combine(dir, "ws.v8i");
            File.WriteAllText(w, "[Anbar WS]\r\nConnect=ws=\"http://localhost/anbar\";wsn=\"kassir\";\r\nFolder=/\r\n");
            // The same URL keeps the stored Connect with wsn; a new URL rebuilds Connect with ws
            // only.
            foreach (var (url, connect) in new[] { ("http://localhost/anbar", "ws=\"http://localhost/anbar\";wsn=\"kassir\";"), ("http://localhost/yeni", "ws=\"http://localhost/yeni\";") })
            {
                Ui.Run(() => new EditForm(V8iFile.Load(w)[0], new[] { "/" }), async d =>
                {
                    ((TextBox)Ui.Get(d, "_name")).Text = "Anbar WS 2";
                    ((TextBox)Ui.Get(d, "_ws")).Text = url;
                    await Ui.Call(d, "Ok");
                    r = d.Result;
                });
                V8iFile.Save(w, new[] { r });
                var s = V8iFile.Load(w)[0];
                // Version stays null because the source had none and the field was left empty.
                Assert.Equal(new[] { "Anbar WS 2", connect, null }, new[] { s.Name, s.Connect, s.Version });
            }
        }

        [Fact]
        public void LaunchPassesEachKindToTheStarter()
        {
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            stubs = Path.Combine(stubs, "stubs");
            var log = Path.Combine(stubs, "1cv8", "common", "1cestart.log");
            // Deleted first, so the log's line count starts at zero.
            File.Delete(log);
            var f = List(out var dir);
            var cwd = Environment.CurrentDirectory;
            // The current directory points at stubs during the launches and is restored in finally
            // even when a check fails.
            Environment.CurrentDirectory = stubs;
            try
            {
                Ui.Run(() => new MainForm(f), async m =>
                {
                    var g = (DataGridView)Ui.Get(m, "_grid");
                    // Rows 1 to 3 are Köhnə, Server and Veb, one per mode.
                    foreach (var (row, mode) in new[] { (1, "ENTERPRISE"), (2, "DESIGNER"), (3, "ENTERPRISE") })
                    {
                        Select(g, row);
                        await Ui.Call(m, "Launch", mode);
                        // Waits until the log holds one line per launch so far, so each launch is
                        // checked in order.
                        await Ui.Until(() => File.Exists(log) && File.ReadAllLines(log).Length == row);
                    }
                });
            }
            finally { Environment.CurrentDirectory = cwd; }
            // Each kind is expected as its mode followed by /F, /S or /WS and its location.
            Assert.Equal(new[] { "ENTERPRISE /F" + dir + "/b2", "DESIGNER /Ssrv01\\acc", "ENTERPRISE /WShttp://localhost/acc" }, File.ReadAllLines(log));
        }
    }
}
