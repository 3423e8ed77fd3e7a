/*
 * Drives the viewer window. A file chosen by dialog, by drag-and-drop or through the constructor
 * argument is scanned on a worker thread by Scanner, and the object types it finds fill the left
 * grid with count, size and share. Selecting a type lists its stored sample objects in a
 * virtual-mode grid whose columns are the most common fields, and the selected object's XML is
 * shown pretty-printed below. Search and export re-read the whole file through Scanner at the
 * depth found when the file was opened, so both need a completed scan in _scan. Progress from
 * background work is marshalled back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObleRio.XmlBaxici
{
    public class MainForm : KyForm
    {
        private const string AboutText =
@"1C mübadilə fayllarını (XML-ə köçürmə / XDTO, EnterpriseData, universal mübadilə ""ФайлОбмена"") və istənilən böyük XML faylını açmaq üçün.

Fayl axınla oxunur, yüzlərlə MB-lıq fayllar da açılır: obyekt növləri və sayları, hər obyektin XML-i, bütün faylda axtarış, seçilmiş növləri ayrıca XML faylına çıxarmaq.";

        /// <summary>
        /// Holds the result of the last successful open. Search and Export read its file path,
        /// depth, first-object position and ancestors, and do nothing while it is null.
        /// </summary>
        private ScanResult _scan;
        private readonly DataGridView _types = new DataGridView(), _objs = new DataGridView();
        private readonly KyCodeView _xml = new KyCodeView();
        private readonly TextBox _search = new TextBox();
        private readonly ProgressBar _prog = new ProgressBar { Width = 160, Height = 18, Visible = false };
        private readonly Label _info = new Label();
        /// <summary>
        /// Raw XML of the objects currently listed in _objs. Index i here matches row i of the grid
        /// and entry i of _rows.
        /// </summary>
        private List<string> _current = new List<string>();
        /// <summary>
        /// Field dictionaries parsed from _current by Scanner.Fields. The virtual grid reads them
        /// on demand instead of storing them in cells.
        /// </summary>
        private List<Dictionary<string, string>> _rows = new List<Dictionary<string, string>>();

        public MainForm(string file) : base("Mübadilə XML Baxıcısı",
            "1C mübadilə və böyük XML fayllarını açın, obyektləri sayın, axtarın, bölün", AboutText)
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false,
                Padding = new Padding(0, 4, 0, 4) };
            bar.Controls.Add(Ky.Btn("📂  XML aç", true, (s, e) => OpenDialog()));
            bar.Controls.Add(new Label { Text = "Bütün faylda axtar:", AutoSize = true, ForeColor = Ky.Gray,
                Margin = new Padding(14, 9, 4, 0) });
            _search.Width = 220;
            _search.Margin = new Padding(0, 5, 4, 0);
            // Enter runs the search, and SuppressKeyPress stops the key from also being handled by
            // the text box.
            _search.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await Search(); } };
            bar.Controls.Add(_search);
            bar.Controls.Add(Ky.Btn("Axtar", false, async (s, e) => await Search()));
            bar.Controls.Add(Ky.Btn("Seçilmiş növləri ayrıca XML-ə çıxar", false, async (s, e) => await Export()));
            _prog.Margin = new Padding(12, 12, 0, 0);
            bar.Controls.Add(_prog);

            _info.Dock = DockStyle.Top; _info.Height = 24; _info.ForeColor = Ky.Gray;
            _info.TextAlign = ContentAlignment.MiddleLeft;
            _info.Text = "Faylı açın və ya pəncərəyə sürükləyin.";

            // obyekt növləri
            Ky.StyleGrid(_types);
            _types.ReadOnly = true; _types.Dock = DockStyle.Fill; _types.MultiSelect = true;
            _types.Columns.Add("n", "Obyekt növü");
            _types.Columns.Add("c", "Say");
            _types.Columns.Add("b", "Ölçü");
            _types.Columns.Add("p", "%");
            _types.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _types.Columns[1].Width = 70; _types.Columns[2].Width = 80; _types.Columns[3].Width = 50;
            foreach (int i in new[] { 1, 2, 3 })
                _types.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _types.SelectionChanged += (s, e) => ShowType();

            // obyektlər (virtual rejim)
            Ky.StyleGrid(_objs);
            _objs.ReadOnly = true; _objs.Dock = DockStyle.Fill; _objs.VirtualMode = true; _objs.MultiSelect = false;
            // In virtual mode the grid holds no values, so each visible cell is filled here from
            // _rows. The "#" column shows the 1-based row number and a missing field shows an
            // empty string. The index guard covers rows requested while _rows is being replaced.
            _objs.CellValueNeeded += (s, e) =>
            {
                if (e.RowIndex < _rows.Count)
                {
                    var col = _objs.Columns[e.ColumnIndex].Name;
                    e.Value = col == "#" ? (e.RowIndex + 1).ToString()
                        : (_rows[e.RowIndex].TryGetValue(col, out var v) ? v : "");
                }
            };
            _objs.SelectionChanged += (s, e) =>
            {
                // Shows the selected object's stored raw XML reformatted by Scanner.Pretty. The
                // bound check keeps a row index from reaching past the end of _current.
                if (_objs.CurrentCell != null && _objs.CurrentCell.RowIndex < _current.Count)
                    _xml.ShowCode(Scanner.Pretty(_current[_objs.CurrentCell.RowIndex]), true);
            };

            _xml.Dock = DockStyle.Fill;

            // bölmələr
            var split1 = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 6, BackColor = Ky.Line };
            var split2 = new SplitContainer
            { Dock = DockStyle.Fill, SplitterWidth = 6, BackColor = Ky.Line, Orientation = Orientation.Horizontal };
            split1.Panel1.Controls.Add(Wrap(_types, "Obyekt növləri"));
            split2.Panel1.Controls.Add(Wrap(_objs, "Obyektlər (ilk " + Scanner.SamplesPerType + ")"));
            split2.Panel2.Controls.Add(Wrap(_xml, "Seçilmiş obyektin XML-i"));
            split1.Panel2.Controls.Add(split2);
            // Splitter distances are set once the form has loaded, when the containers have their
            // real sizes.
            Load += (s, e) => { split1.SplitterDistance = 400; split2.SplitterDistance = 280; };

            // The Fill container is added before the two Top-docked controls, so those claim their
            // strips first and the splitters fill what remains.
            Body.Controls.Add(split1);
            Body.Controls.Add(_info);
            Body.Controls.Add(bar);

            AllowDrop = true;
            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            DragDrop += async (s, e) =>
            {
                // Only the first dropped file is opened.
                var f = ((string[])e.Data.GetData(DataFormats.FileDrop)).FirstOrDefault();
                if (f != null) await OpenFile(f);
            };

            // Puts a titled header above a control. The label is added after the control so it
            // docks at the top and the control fills the rest.
            Panel Wrap(Control c, string title)
            {
                var p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(1) };
                var l = new Label { Text = title, Dock = DockStyle.Top, Height = 26, Font = Ky.UiBold,
                    ForeColor = Ky.Dark, Padding = new Padding(6, 4, 0, 0), BackColor = Color.White };
                p.Controls.Add(c); p.Controls.Add(l);
                return p;
            }

            // A file passed in is opened only after the form is first shown, so the progress bar
            // and status are visible during the scan.
            if (file != null) Shown += async (s, e) => await OpenFile(file);
        }

        private void OpenDialog()
        {
            using (var dlg = new OpenFileDialog { Filter = "XML faylları (*.xml)|*.xml|Bütün fayllar (*.*)|*.*" })
                if (dlg.ShowDialog(this) == DialogResult.OK) OpenFile(dlg.FileName);
        }

        /// <summary>
        /// Scanner calls this from a worker thread with a fraction from 0 to 1. BeginInvoke moves
        /// the update to the UI thread without blocking the scan, and anything above 1 is clamped
        /// to 100 percent.
        /// </summary>
        private void Progress(double v)
        {
            BeginInvoke(new Action(() => _prog.Value = (int)Math.Min(100, v * 100)));
        }

        /// <summary>
        /// DetectDepth and Scan run together inside one Task.Run so the window stays responsive. If
        /// either throws, _scan and the grids keep the previous file's contents.
        /// </summary>
        private async Task OpenFile(string f)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                _prog.Visible = true; _prog.Value = 0;
                Status = "Oxunur: " + f;
                var sw = Stopwatch.StartNew();
                _scan = await Task.Run(() => Scanner.Scan(f, Scanner.DetectDepth(f), Progress));
                _types.Rows.Clear();
                // Types are listed by object count, largest first. Each row's Tag keeps its
                // ObjType for ShowType and Export.
                foreach (var t in _scan.Types.Values.OrderByDescending(t => t.Count))
                {
                    // The last column is the type's share of all objects' summed sizes, and
                    // Math.Max(1, …) avoids division by zero. For example, a type of 250 out of a
                    // total of 1000 shows "25.0".
                    int i = _types.Rows.Add(t.Name, t.Count.ToString("N0"), Ky.Hr(t.Bytes),
                        (100.0 * t.Bytes / Math.Max(1, _scan.Types.Values.Sum(x => x.Bytes))).ToString("0.0"));
                    _types.Rows[i].Tag = t;
                }
                Text = Path.GetFileName(f) + " – Mübadilə XML Baxıcısı – ObleRio";
                _info.Text = $"{f}  ·  {Ky.Hr(_scan.Size)}  ·  format: {_scan.Format}  ·  obyekt səviyyəsi: {_scan.Depth}";
                Status = $"{_scan.Total:N0} obyekt, {_scan.Types.Count} növ · {sw.Elapsed.TotalSeconds:0.0} saniyəyə oxundu";
                // Selecting the first row and calling ShowType fills the objects grid at once, so
                // it is not left empty after a new file opens.
                if (_types.Rows.Count > 0) { _types.ClearSelection(); _types.Rows[0].Selected = true; ShowType(); }
            }
            catch (Exception ex) { Ky.Error(this, ex, "Fayl oxunmadı (XML xətası ola bilər)"); }
            finally { Cursor = Cursors.Default; _prog.Visible = false; }
        }

        /// <summary>
        /// When several types are selected, only the first selected row is listed in the objects
        /// grid.
        /// </summary>
        private void ShowType()
        {
            if (_types.SelectedRows.Count == 0 || !(_types.SelectedRows[0].Tag is ObjType t)) return;
            ShowObjects(t.Samples);
        }

        /// <summary>
        /// Replaces the object list shown in the grid. It is called both for a type's samples and
        /// for search hits.
        /// </summary>
        private void ShowObjects(List<string> list)
        {
            _current = list;
            // Fields are parsed once for every object up front, but columns are picked from the
            // first 200 rows only.
            _rows = list.Select(Scanner.Fields).ToList();
            // sütunlar: nömrə, sonra ən çox rast gəlinən sahələr
            var cols = _rows.Take(200).SelectMany(r => r.Keys).GroupBy(k => k).OrderByDescending(g => g.Count())
                .Select(g => g.Key).Take(8).ToList();
            // Among the eight most frequent field names, those in this list come first in list
            // order. The rest get rank 99 and keep their frequency order, because OrderBy is
            // stable. For example, Ref, Date, Number become Number, Date, Ref.
            var pref = new[] { "Number", "Номер", "Date", "Дата", "Code", "Код", "Description", "Наименование" };
            cols = cols.OrderBy(c => { int i = Array.IndexOf(pref, c); return i < 0 ? 99 : i; }).ToList();
            // The row count drops to zero before the columns are rebuilt and is restored only
            // afterwards, so no cell is requested while the column set changes.
            _objs.RowCount = 0;
            _objs.Columns.Clear();
            _objs.Columns.Add("#", "№"); _objs.Columns[0].Width = 55;
            foreach (var c in cols)
            {
                int i = _objs.Columns.Add(c, c);
                // Columns whose names contain Ref or Ссылка get the wider 260-pixel width.
                _objs.Columns[i].Width = c.Contains("Ref") || c.Contains("Ссылка") ? 260 : 140;
            }
            if (_objs.Columns.Count > 1)
                _objs.Columns[_objs.Columns.Count - 1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _objs.RowCount = _rows.Count;
            // The first object is selected and its XML shown directly. With an empty list the code
            // view is cleared instead.
            if (_rows.Count > 0) { _objs.CurrentCell = _objs.Rows[0].Cells[0]; _xml.ShowCode(Scanner.Pretty(_current[0]), true); }
            else _xml.ShowCode("", false);
        }

        /// <summary>
        /// Needs an opened file and non-blank text. It scans the whole file again at the detected
        /// depth, not only the stored samples, and stops at 2000 matches.
        /// </summary>
        private async Task Search()
        {
            if (_scan == null || _search.Text.Trim().Length == 0) return;
            string q = _search.Text.Trim();
            Cursor = Cursors.WaitCursor; _prog.Visible = true;
            try
            {
                var hits = await Task.Run(() => Scanner.Search(_scan.File, _scan.Depth, q, 2000, Progress));
                // Clearing the type selection makes ShowType return early, so a type's samples do
                // not overwrite the hit list.
                _types.ClearSelection();
                ShowObjects(hits.Select(h => h.xml).ToList());
                // A "+" marks that the 2000 cap was reached. At most five matching types are
                // named, each with its hit count.
                Status = $"\"{q}\" – {hits.Count}{(hits.Count >= 2000 ? "+" : "")} obyektdə tapıldı · növlər: " +
                    string.Join(", ", hits.GroupBy(h => h.type).Select(g => g.Key + " (" + g.Count() + ")").Take(5));
                _xml.FindNext(q);
            }
            catch (Exception ex) { Ky.Error(this, ex, null); }
            finally { Cursor = Cursors.Default; _prog.Visible = false; }
        }

        /// <summary>
        /// Writes every object of the selected types, not only the sampled ones, by streaming the
        /// source file again.
        /// </summary>
        private async Task Export()
        {
            if (_scan == null) { Ky.Info(this, "Əvvəlcə faylı açın."); return; }
            // Type names come from each row's Tag, which holds the same keys Scanner.Key produced,
            // so Export can match them while streaming.
            var sel = new HashSet<string>(_types.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => ((ObjType)r.Tag).Name));
            if (sel.Count == 0) { Ky.Info(this, "Soldakı cədvəldə bir və ya bir neçə növ seçin (Ctrl ilə)."); return; }
            using (var dlg = new SaveFileDialog { Filter = "XML (*.xml)|*.xml",
                FileName = Path.GetFileNameWithoutExtension(_scan.File) + "_hisse.xml" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Cursor = Cursors.WaitCursor; _prog.Visible = true;
                try
                {
                    // The returned count is the number of objects actually written.
                    int n = await Task.Run(() => Scanner.Export(_scan, sel, dlg.FileName, Progress));
                    Status = n + " obyekt yazıldı: " + dlg.FileName;
                    Ky.Info(this, $"{n} obyekt ({string.Join(", ", sel)}) ayrıca fayla yazıldı:\n{dlg.FileName}\n\nFayl orijinalın kök elementlərini saxlayır və eyni üsulla yüklənə bilər.");
                }
                catch (Exception ex) { Ky.Error(this, ex, null); }
                finally { Cursor = Cursors.Default; _prog.Visible = false; }
            }
        }

        /// <summary>
        /// Waits up to 120 × 500 ms, which is 60 seconds, for a scan to finish. It then runs the
        /// search given by a "--kysearch=" argument, or otherwise selects a row whose name contains
        /// "Satis", falling back to the first row.
        /// </summary>
        protected override async Task PrepareShotAsync()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < 120 && _scan == null; i++) await Task.Delay(500);
            // 11 is the length of the "--kysearch=" prefix, so what remains is the query.
            string search = args.FirstOrDefault(a => a.StartsWith("--kysearch="))?.Substring(11);
            if (search != null) { _search.Text = search; await Search(); return; }
            if (_types.Rows.Count > 1)
            {
                _types.ClearSelection();
                (_types.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells[0].Value.ToString().Contains("Satis"))
                    ?? _types.Rows[0]).Selected = true;
                ShowType();
            }
        }
    }
}
