/*
 * Shows the entries of a 1C ibases.v8i list in a grid and lets the user add, edit, remove,
 * deduplicate, import, export and launch them. The in-memory _list is the working copy. Each
 * editing action changes it and then calls Changed, which marks the form dirty and rebuilds the
 * folder drop-down and the grid through FillFolders and Fill. Fill recomputes duplicate groups and
 * each entry's state on every call, and it stores each shown IbEntry in its row's Tag, so Selected
 * can map the grid selection back to list entries by reference. Nothing reaches disk until Save,
 * which backs up the current file and then writes _list over it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ObleRio.BazaSiyahisi
{
    /// <summary>1C Bazalar Siyahısı — ibases.v8i redaktoru.</summary>
    public class MainForm : KyForm
    {
        const string AboutText =
            "1C:Müəssisə başlanğıc pəncərəsindəki informasiya bazaları siyahısını (ibases.v8i) rahat idarə etmək üçün.\n\n" +
            "Bütün bazaları bir cədvəldə görün, axtarın, qruplara bölün, tapılmayan və təkrarlanan bazaları aşkar edin, " +
            "siyahını başqa kompüterə köçürün. Hər saxlamadan əvvəl avtomatik ehtiyat nüsxə çıxarılır.";

        /// <summary>
        /// The file being edited. LoadFile sets it, and every Save and backup targets it.
        /// </summary>
        string _path;
        /// <summary>
        /// True once _list differs from the file. Changed sets it, while LoadFile and a successful
        /// Save clear it; FormClosing and the status line read it.
        /// </summary>
        bool _dirty;
        readonly DataGridView _grid = new DataGridView();
        readonly TextBox _filter = new TextBox();
        readonly ComboBox _folder = new ComboBox();
        readonly Label _file = new Label();
        /// <summary>
        /// Entries in file order. Grid rows point to these same objects through Tag, so any removal
        /// or replacement here must be followed by Fill.
        /// </summary>
        List<IbEntry> _list = new List<IbEntry>();

        public MainForm(string file) : base("1C Bazalar Siyahısı", "ibases.v8i redaktoru: 1C bazalarının siyahısını idarə edin", AboutText)
        {
            var tb = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
            tb.Controls.Add(Ky.Btn("💾  Saxla", true, (s, e) => Save()));
            tb.Controls.Add(Ky.Btn("+ Yeni baza", false, (s, e) => AddNew()));
            tb.Controls.Add(Ky.Btn("Redaktə", false, (s, e) => EditSelected()));
            tb.Controls.Add(Ky.Btn("Sil", false, (s, e) => DeleteSelected()));
            tb.Controls.Add(Ky.Btn("▶ 1C-də aç", false, (s, e) => Launch("ENTERPRISE")));
            tb.Controls.Add(Ky.Btn("Konfiqurator", false, (s, e) => Launch("DESIGNER")));
            tb.Controls.Add(Ky.Btn("Qovluğu aç", false, (s, e) => OpenFolder()));

            var tb2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 2, 0, 4) };
            tb2.Controls.Add(new Label { Text = "Axtar:", AutoSize = true, Margin = new Padding(0, 9, 4, 0), ForeColor = Ky.Gray });
            // Every keystroke in the search box rebuilds the grid.
            _filter.Width = 170; _filter.Margin = new Padding(0, 5, 10, 0); _filter.TextChanged += (s, e) => Fill();
            tb2.Controls.Add(_filter);
            tb2.Controls.Add(new Label { Text = "Qovluq:", AutoSize = true, Margin = new Padding(0, 9, 4, 0), ForeColor = Ky.Gray });
            _folder.DropDownStyle = ComboBoxStyle.DropDownList; _folder.Width = 140;
            // Clearing and re-selecting items in FillFolders can also raise this event, so Fill
            // may run more than once during one rebuild.
            _folder.Margin = new Padding(0, 5, 10, 0); _folder.SelectedIndexChanged += (s, e) => Fill();
            tb2.Controls.Add(_folder);
            tb2.Controls.Add(Ky.Btn("Dublikatlar", false, (s, e) => ShowDuplicates()));
            // Puts the marker text ?tapılmadı into the search box. Fill treats that exact text as
            // "only entries whose state is Tapılmadı" instead of as a substring search.
            tb2.Controls.Add(Ky.Btn("Tapılmayanlar", false, (s, e) => { _filter.Text = "?tapılmadı"; }));
            tb2.Controls.Add(Ky.Btn("İdxal (.v8i)", false, (s, e) => Import()));
            tb2.Controls.Add(Ky.Btn("İxrac (.v8i)", false, (s, e) => Export()));
            tb2.Controls.Add(Ky.Btn("CSV", false, (s, e) => ExportCsv()));

            _file.Dock = DockStyle.Top; _file.Height = 24; _file.ForeColor = Ky.Gray;
            _file.TextAlign = ContentAlignment.MiddleLeft;

            Ky.StyleGrid(_grid);
            _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.MultiSelect = true;
            // Fill passes row values to Rows.Add by position in this same column order. Adding or
            // reordering columns here means changing that call too; the names "size" and "state"
            // are also looked up elsewhere.
            Col("n", "№", 46);
            Col("ad", "Ad", 260);
            Col("folder", "Qovluq", 130);
            Col("kind", "Növ", 70);
            Col("loc", "Yer (yol / server)", 300, true);
            Col("ver", "Versiya", 90);
            Col("state", "Vəziyyət", 110);
            Col("size", "Ölçü", 80);
            Col("date", "Son dəyişiklik", 130);
            _grid.Columns["size"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // RowIndex is negative for the header row, so double-clicking a header does not open
            // the editor.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditSelected(); };
            _grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete) { DeleteSelected(); e.Handled = true; }
                if (e.KeyCode == Keys.Return) { EditSelected(); e.Handled = true; }
            };
            // Colours the state column by its text: Tapılmadı red, Dublikat amber, Mövcuddur
            // green, and anything else gray. These literals must match the strings State returns.
            _grid.CellFormatting += (s, e) =>
            {
                if (e.ColumnIndex == _grid.Columns["state"].Index)
                {
                    var st = e.Value as string;
                    if (st != null)
                    {
                        e.CellStyle.ForeColor = st.StartsWith("Tapılmadı") ? Ky.Red :
                            st.StartsWith("Dublikat") ? Color.FromArgb(180, 107, 0) :
                            st == "Mövcuddur" ? Ky.Green : Ky.Gray;
                        e.CellStyle.Font = Ky.UiBold;
                    }
                }
            };
            var gridHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(1) };
            gridHost.Controls.Add(_grid);

            // Docked controls added later are laid out first, so tb ends up topmost, then tb2,
            // then _file, and gridHost fills the rest.
            Body.Controls.Add(gridHost);
            Body.Controls.Add(_file);
            Body.Controls.Add(tb2);
            Body.Controls.Add(tb);

            FormClosing += (s, e) =>
            {
                // Skips the prompt, and closes without asking, when any command-line argument
                // begins with --kyshot.
                if (_dirty && !Environment.GetCommandLineArgs().Any(a => a.StartsWith("--kyshot")))
                {
                    var r = MessageBox.Show(this, "Dəyişikliklər saxlanmayıb. Saxlanılsın?", "1C Bazalar Siyahısı",
                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (r == DialogResult.Cancel) { e.Cancel = true; return; }
                    // No answer simply closes and discards the changes. A failed save leaves the list
                    // unsaved, and the form stays open.
                    if (r == DialogResult.Yes) { Save(); e.Cancel = _dirty; }
                }
            };
            KeyDown += (s, e) =>
            {
                // Ctrl+S saves and Ctrl+N opens the new-entry dialog.
                if (e.Control && e.KeyCode == Keys.S) { Save(); e.Handled = true; }
                if (e.Control && e.KeyCode == Keys.N) { AddNew(); e.Handled = true; }
            };
            // Loading waits for the Load event; a null file argument falls back to
            // V8iFile.DefaultPath.
            Load += (s, e) => LoadFile(file ?? V8iFile.DefaultPath);
        }

        /// <summary>
        /// Adds a column whose name n is its lookup key, with header text h and width w; fill makes
        /// it take up the spare width.
        /// </summary>
        void Col(string n, string h, int w, bool fill = false)
        {
            var c = _grid.Columns[_grid.Columns.Add(n, h)];
            c.Width = w;
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        /// <summary>
        /// A file that does not exist yields an empty list, so the first Save creates it. A read
        /// error is reported and also leaves an empty list. Either way the dirty flag is cleared
        /// afterwards.
        /// </summary>
        void LoadFile(string path)
        {
            _path = path;
            try
            {
                _list = File.Exists(path) ? V8iFile.Load(path) : new List<IbEntry>();
            }
            catch (Exception ex)
            {
                Ky.Error(this, ex, "Fayl oxunmadı: " + path);
                _list = new List<IbEntry>();
            }
            _file.Text = "Fayl: " + path + (File.Exists(path) ? "" : "  (hələ yoxdur, saxlayanda yaradılacaq)");
            _dirty = false;
            FillFolders();
            Fill();
        }

        /// <summary>
        /// Rebuilds the choices as Hamısı followed by the distinct Folder values in sorted order.
        /// The earlier selection is kept if that folder still exists; otherwise the view falls back
        /// to Hamısı, as when the last entry of a folder is deleted.
        /// </summary>
        void FillFolders()
        {
            var cur = _folder.SelectedItem as string;
            _folder.Items.Clear();
            _folder.Items.Add("Hamısı");
            foreach (var f in _list.Select(x => x.Folder).Distinct().OrderBy(x => x)) _folder.Items.Add(f);
            _folder.SelectedItem = cur != null && _folder.Items.Contains(cur) ? cur : "Hamısı";
        }

        /// <summary>
        /// Checks in priority order: duplicate first, then non-file kinds labelled by Kind without
        /// any disk check, then whether the file exists. Two file entries for the same missing path
        /// therefore show Dublikat, not Tapılmadı, so they are neither counted as missing nor shown
        /// by the missing filter.
        /// </summary>
        string State(IbEntry e, HashSet<string> dups)
        {
            if (dups.Contains(Norm(e.Connect))) return "Dublikat";
            if (e.Kind != "Fayl") return e.Kind == "Server" ? "Server bazası" : "Veb baza";
            try { var f = e.DbFile; return f != null && f.Exists ? "Mövcuddur" : "Tapılmadı"; } catch { return "Yoxlanmadı"; }
        }

        /// <summary>
        /// Connection strings are compared after removing every quote and the spaces around = and ;,
        /// dropping trailing semicolons and lowercasing. For example, File = "C:\Base"; and
        /// file="c:\base" both become file=c:\base and count as duplicates; spaces inside a path stay.
        /// </summary>
        static string Norm(string c) => System.Text.RegularExpressions.Regex.Replace((c ?? "").Trim(), @"\s*([=;])\s*", "$1").Replace("\"", "").TrimEnd(';').ToLowerInvariant();

        /// <summary>
        /// Counters and the total size cover the whole list and are taken before the folder and
        /// text filters skip rows. The status line therefore describes every entry, while n numbers
        /// only the rows shown.
        /// </summary>
        void Fill()
        {
            // Holds the keys of Norm groups with more than one member, so dups.Count counts
            // groups, not entries: three entries for one base give 1.
            var dups = new HashSet<string>(_list.GroupBy(x => Norm(x.Connect)).Where(g => g.Count() > 1).Select(g => g.Key));
            string q = _filter.Text.Trim();
            bool missingOnly = q == "?tapılmadı";
            string pick = _folder.SelectedItem as string;
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            int n = 0, miss = 0, files = 0, servers = 0;
            long totSize = 0;
            foreach (var e in _list)
            {
                string st = State(e, dups);
                if (e.Kind == "Fayl") files++; else servers++;
                if (st == "Tapılmadı") miss++;
                System.IO.FileInfo f = null;
                // Size and date exist only for file bases whose file exists. An exception is
                // swallowed and leaves f null, so the row shows empty size and date.
                try { f = e.Kind == "Fayl" ? e.DbFile : null; if (f != null && !f.Exists) f = null; } catch { }
                if (f != null) totSize += f.Length;
                if (pick != null && pick != "Hamısı" && e.Folder != pick) continue;
                // The text search is a case-insensitive substring match over name, connection
                // string and folder joined by spaces, and an empty query keeps every row. The
                // missing filter replaces the text search rather than adding to it.
                if (missingOnly ? st != "Tapılmadı" : (q.Length > 0 && (e.Name + " " + e.Connect + " " + e.Folder).IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)) continue;
                int r = _grid.Rows.Add(++n, e.Name, e.Folder, e.Kind, e.Location, e.Version, st,
                    f != null ? Ky.Hr(f.Length) : "", f != null ? f.LastWriteTime.ToString("dd.MM.yyyy HH:mm") : "");
                _grid.Rows[r].Tag = e;
            }
            _grid.ResumeLayout();
            Status = $"{_list.Count} baza · {files} fayl, {servers} server/veb · {miss} tapılmayan · {dups.Count} dublikat qrupu · " +
                $"fayl bazalarının ümumi ölçüsü {Ky.Hr(totSize)}" + (_dirty ? " · SAXLANMAYIB" : "");
        }

        /// <summary>
        /// Ordered by row index, so results follow grid order rather than click order. Rows without
        /// an IbEntry tag are dropped.
        /// </summary>
        IEnumerable<IbEntry> Selected() => _grid.SelectedRows.Cast<DataGridViewRow>()
            .OrderBy(r => r.Index).Select(r => r.Tag as IbEntry).Where(x => x != null);

        /// <summary>
        /// Every edit to _list ends here so that the dirty flag, the folder list and the grid stay
        /// in step.
        /// </summary>
        void Changed()
        {
            _dirty = true;
            FillFolders();
            Fill();
        }

        void AddNew()
        {
            // Builds a template entry. Its folder is the one chosen in the filter, or "/" when
            // Hamısı is selected.
            var e = new IbEntry { Name = "Yeni baza" };
            e.Set("Connect", IbEntry.MakeFileConnect(""));
            e.Set("ID", Guid.NewGuid().ToString());
            e.Set("OrderInList", "0");
            e.Set("Folder", _folder.SelectedItem is string f && f != "Hamısı" ? f : "/");
            e.Set("External", "0");
            e.Set("ClientConnectionSpeed", "Normal");
            e.Set("App", "Auto");
            e.Set("WA", "1");
            e.Set("Version", "8.3");
            using (var d = new EditForm(e, _list.Select(x => x.Folder).Distinct()))
            {
                // Only d.Result is added, and only when the dialog returns OK; cancelling leaves
                // _list untouched.
                if (d.ShowDialog(this) == DialogResult.OK) { _list.Add(d.Result); Changed(); }
            }
        }

        void EditSelected()
        {
            var e = Selected().FirstOrDefault();
            if (e == null) return;
            using (var d = new EditForm(e, _list.Select(x => x.Folder).Distinct()))
            {
                // Puts the result at the original entry's position, so the order in the list is
                // kept.
                if (d.ShowDialog(this) == DialogResult.OK) { _list[_list.IndexOf(e)] = d.Result; Changed(); }
            }
        }

        void DeleteSelected()
        {
            var sel = Selected().ToList();
            if (sel.Count == 0) return;
            // The confirmation names at most the first ten entries but removes all of those
            // selected.
            if (MessageBox.Show(this, sel.Count + " baza siyahıdan çıxarılsın?\n\n" + string.Join("\n", sel.Take(10).Select(x => "• " + x.Name)) +
                "\n\nBazanın özü (faylları) silinmir, yalnız siyahıdan çıxarılır.", "Siyahıdan çıxar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            foreach (var e in sel) _list.Remove(e);
            Changed();
        }

        /// <summary>
        /// If Backup or Save throws, _dirty stays true, and FormClosing relies on that to keep the
        /// form open. The status mentions the backup only when Backup returns a name.
        /// </summary>
        void Save()
        {
            try
            {
                var bak = V8iFile.Backup(_path);
                V8iFile.Save(_path, _list);
                _dirty = false;
                Fill();
                Status = "Saxlanıldı: " + _path + (bak != null ? " · ehtiyat nüsxə: " + Path.GetFileName(bak) : "");
            }
            catch (Exception ex) { Ky.Error(this, ex, "Saxlanmadı"); }
        }

        void ShowDuplicates()
        {
            // Uses the same Norm key as Fill, so these groups are the ones marked Dublikat in the
            // grid.
            var groups = _list.GroupBy(x => Norm(x.Connect)).Where(g => g.Count() > 1).ToList();
            if (groups.Count == 0) { Ky.Info(this, "Təkrarlanan baza tapılmadı. Hər bazanın qoşulma sətri unikaldır."); return; }
            var sb = new System.Text.StringBuilder(groups.Count + " təkrarlanan qrup tapıldı (eyni bazaya bir neçə qeyd):\n\n");
            // Lists up to 15 groups, each showing its names and the first entry's Location, but
            // the removal below covers every group.
            foreach (var g in groups.Take(15))
                sb.AppendLine("• " + string.Join("  |  ", g.Select(x => x.Name)) + "\n    " + g.First().Location);
            sb.AppendLine("\nHər qrupdan birincini saxlayıb qalanlarını siyahıdan çıxarmaq istəyirsiniz?");
            if (MessageBox.Show(this, sb.ToString(), "Dublikatlar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // GroupBy keeps list order, so the first entry of each group in the list survives.
                // For example, with A, B and C where A and C share a key, C is removed.
                foreach (var g in groups)
                    foreach (var e in g.Skip(1)) _list.Remove(e);
                Changed();
            }
        }

        void Import()
        {
            using (var d = new OpenFileDialog { Filter = "1C bazalar siyahısı (*.v8i)|*.v8i|Bütün fayllar|*.*", Title = "İdxal ediləcək .v8i faylı" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                List<IbEntry> add;
                try { add = V8iFile.Load(d.FileName); }
                catch (Exception ex) { Ky.Error(this, ex, "Fayl oxunmadı: " + d.FileName); return; }
                // Seeded with the existing keys and extended as entries are added, so duplicates
                // inside the imported file are skipped as well. For example, X twice in the file
                // and absent from the list gives n=1 and skip=1.
                var have = new HashSet<string>(_list.Select(x => Norm(x.Connect)));
                int n = 0, skip = 0;
                foreach (var e in add)
                {
                    if (have.Contains(Norm(e.Connect))) { skip++; continue; }
                    // Each imported entry gets a fresh ID.
                    e.Set("ID", Guid.NewGuid().ToString());
                    _list.Add(e);
                    have.Add(Norm(e.Connect));
                    n++;
                }
                Changed();
                Ky.Info(this, n + " baza əlavə edildi, " + skip + " baza artıq siyahıda olduğu üçün buraxıldı.\nDəyişiklikləri yazmaq üçün \"Saxla\" düyməsini basın.");
            }
        }

        void Export()
        {
            var sel = Selected().ToList();
            if (sel.Count == 0) { Ky.Info(this, "Əvvəlcə cədvəldə bazaları seçin (Ctrl və ya Shift ilə bir neçəsini)."); return; }
            using (var d = new SaveFileDialog { Filter = "1C bazalar siyahısı (*.v8i)|*.v8i", FileName = "bazalar.v8i" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Writes clones of the selected entries, not the objects in _list.
                try { V8iFile.Save(d.FileName, sel.Select(x => x.Clone())); }
                catch (Exception ex) { Ky.Error(this, ex, "Saxlanmadı"); return; }
                Status = sel.Count + " baza ixrac edildi: " + d.FileName;
                Ky.Info(this, sel.Count + " baza faylda saxlanıldı.\n\nBu faylı başqa kompüterdə 1C başlanğıc pəncərəsində \"Əlavə et\" əvəzinə bu tətbiqin \"İdxal\" düyməsi ilə və ya 1C-nin \"Siyahını yüklə\" imkanı ilə əlavə edə bilərsiniz.");
            }
        }

        void ExportCsv()
        {
            using (var d = new SaveFileDialog { Filter = "CSV (Excel) (*.csv)|*.csv", FileName = "1C_bazalar.csv" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var sb = new System.Text.StringBuilder();
                // Exports the grid as displayed, so only rows that pass the current filters are
                // written. Headers are used as column titles, fields are separated by semicolons,
                // every cell is quoted with inner quotes doubled, and UTF8Encoding(true) writes a
                // byte-order mark.
                sb.AppendLine(string.Join(";", _grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText)));
                foreach (DataGridViewRow r in _grid.Rows)
                    sb.AppendLine(string.Join(";", r.Cells.Cast<DataGridViewCell>().Select(c => "\"" + (c.Value?.ToString() ?? "").Replace("\"", "\"\"") + "\"")));
                try { File.WriteAllText(d.FileName, sb.ToString(), new System.Text.UTF8Encoding(true)); }
                catch (Exception ex) { Ky.Error(this, ex, "Saxlanmadı"); return; }
                Status = "CSV saxlanıldı: " + d.FileName;
            }
        }

        void OpenFolder()
        {
            var e = Selected().FirstOrDefault();
            if (e == null) return;
            // Opens only the directory of a file base that exists; server and web entries get the
            // message instead.
            if (e.Kind == "Fayl" && Directory.Exists(e.FilePath)) Ky.OpenUrl(e.FilePath);
            else Ky.Info(this, "Qovluq tapılmadı və ya bu fayl bazası deyil:\n" + e.Location);
        }

        /// <summary>
        /// Looks for 1cv8\common\1cestart.exe under Program Files, then Program Files (x86), and
        /// returns the first match or null.
        /// </summary>
        static string Starter()
        {
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                var p = Path.Combine(root, "1cv8", "common", "1cestart.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        void Launch(string mode)
        {
            var e = Selected().FirstOrDefault();
            if (e == null) return;
            var exe = Starter();
            if (exe == null) { Ky.Info(this, "1C:Müəssisə başlanğıc proqramı (1cestart.exe) tapılmadı."); return; }
            // Builds the argument from Kind: Fayl gives /F"path", Server gives /S"server\ref", and
            // any other kind gives /WS"address". For example, server srv with ref buh in
            // ENTERPRISE mode runs with ENTERPRISE /S"srv\buh".
            string arg =
                e.Kind == "Fayl" ? "/F\"" + e.FilePath + "\"" :
                e.Kind == "Server" ? "/S\"" + e.Server + "\\" + e.Ref + "\"" :
                "/WS\"" + e.Ws + "\"";
            try
            {
                System.Diagnostics.Process.Start(exe, mode + " " + arg);
                Status = (mode == "DESIGNER" ? "Konfiqurator" : "1C:Müəssisə") + " açılır: " + e.Name;
            }
            catch (Exception ex) { Ky.Error(this, ex, null); }
        }

        protected override void PrepareShot()
        {
            // Takes whatever follows the 9 characters of --kymode= in the first argument that
            // starts with it, or null if there is none.
            string mode = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--kymode="))?.Substring(9);
            // Selects the third row only when more than two rows exist. Mode edit then opens the
            // editor for that row, and mode missing applies the missing filter.
            if (_grid.Rows.Count > 2) { _grid.ClearSelection(); _grid.Rows[2].Selected = true; }
            if (mode == "edit")
            {
                var e = Selected().FirstOrDefault();
                if (e != null) ShowCentered(new EditForm(e, _list.Select(x => x.Folder).Distinct()));
            }
            if (mode == "missing") _filter.Text = "?tapılmadı";
        }
    }
}
