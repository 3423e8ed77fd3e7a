/*
 * Opens a file through V8Model.Load, fills a tree with a general-info node, the grouped modules,
 * the templates and the raw container entries, and shows the selected node in either the code view
 * or the key/value grid. The loaded model is kept in _model. ShowNode stores the selected node's
 * tag in _current, and SaveCurrent reads it, so saving acts on the last selection. The search
 * across all modules inserts a result branch at the top of the tree; its nodes carry SearchHit
 * tags, and selecting one jumps to that line and runs the in-text find. Export writes the modules,
 * the templates and the raw entries under one folder named after the model.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ModuleItem = ObleRio.EpfBaxici.V8Model.ModuleItem;

namespace ObleRio.EpfBaxici
{
    public class MainForm : KyForm
    {
        private const string AboutText = "1C xarici emallarının (.epf), hesabatlarının (.erf), konfiqurasiya (.cf) və genişlənmə (.cfe) fayllarının içinə 1C proqramı olmadan baxmaq üçün.\n\nModulların kodunu rəngli göstərir, bütün modullarda axtarır, maketləri və xam konteyneri açır, hamısını qovluğa çıxarır. Yüklədiyiniz emalın içində nə olduğunu işə salmadan yoxlayın.";

        private readonly TreeView _tree = new TreeView();
        /// <summary>
        /// _code and _info share one fill-docked holder, and ShowNode and ShowInfo switch their
        /// Visible flags so that only one of them is seen.
        /// </summary>
        private readonly KyCodeView _code = new KyCodeView();
        private readonly DataGridView _info = new DataGridView();
        /// <summary>
        /// _saveBin and _right are assigned in the constructor rather than in initializers.
        /// </summary>
        private readonly Button _saveBin;
        private readonly TextBox _find = new TextBox();
        private readonly TextBox _findAll = new TextBox();
        private readonly Label _caption = new Label();
        private readonly Panel _right;

        /// <summary>
        /// Stays null until the first OpenFile whose Load succeeds; PrepareShot, Export and
        /// SearchAll check for null, while BuildTree and ShowInfo expect a model to be set.
        /// </summary>
        private V8Model _model;
        /// <summary>
        /// Holds the Tag of the selected node, which is the string info, a ModuleItem, a V8Entry, a
        /// SearchHit or null; SaveCurrent decides what to write from its type.
        /// </summary>
        private object _current;

        public MainForm(string file) : base("EPF/CF Baxıcı", "1C emal, hesabat və konfiqurasiya fayllarını 1C-siz açın", AboutText)
        {
            // Üst menyu
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 4, 0, 4), BackColor = Ky.Back };
            bar.Controls.Add(Ky.Btn("📂  Fayl aç", true, delegate { OpenDialog(); }));
            bar.Controls.Add(Ky.Btn("Qovluğa çıxar", false, delegate { Export(); }));
            bar.Controls.Add(new Label { Text = "Bütün modullarda axtar:", AutoSize = true, Margin = new Padding(14, 9, 4, 0), ForeColor = Ky.Gray });
            _findAll.Width = 230; _findAll.Margin = new Padding(0, 5, 4, 0); _findAll.Font = Ky.UiFont;
            // Return runs SearchAll, and SuppressKeyPress keeps the key out of the text box.
            _findAll.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { SearchAll(); e.SuppressKeyPress = true; } };
            bar.Controls.Add(_findAll);
            bar.Controls.Add(Ky.Btn("Axtar", false, delegate { SearchAll(); }));

            // Sol ağac
            Ky.StyleTree(_tree);
            _tree.Dock = DockStyle.Fill;
            _caption.AutoEllipsis = true;
            // Every selection change goes through ShowNode, including the programmatic ones in
            // BuildTree, SearchAll and PrepareShot.
            _tree.AfterSelect += delegate(object s, TreeViewEventArgs e) { ShowNode(e.Node); };
            var left = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(6) };
            left.Controls.Add(_tree);

            // Sağ panel
            _right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            var capBar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.White, Padding = new Padding(8, 6, 8, 4) };
            _caption.Dock = DockStyle.Fill; _caption.Font = Ky.UiBold; _caption.ForeColor = Ky.Dark; _caption.TextAlign = ContentAlignment.MiddleLeft;
            var capRight = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Color.White };
            _find.Width = 180; _find.Margin = new Padding(0, 4, 4, 0);
            _find.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { FindNext(); e.SuppressKeyPress = true; } };
            _saveBin = Ky.Btn("Faylı saxla", false, delegate { SaveCurrent(); });
            capRight.Controls.Add(_saveBin);
            capRight.Controls.Add(new Label { Text = "Mətndə tap (Ctrl+F):", AutoSize = true, Margin = new Padding(8, 8, 4, 0), ForeColor = Ky.Gray });
            capRight.Controls.Add(_find);
            capRight.Controls.Add(Ky.Btn("Növbəti", false, delegate { FindNext(); }));
            capBar.Controls.Add(_caption); capBar.Controls.Add(capRight);
            var line = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ky.Line };

            // Kod və ya info cədvəli — ikisi də üst-üstə
            _code.Dock = DockStyle.Fill;
            Ky.StyleGrid(_info);
            _info.Dock = DockStyle.Fill;
            _info.ReadOnly = true; _info.Visible = false;
            _info.Columns.Add("k", "Xüsusiyyət"); _info.Columns.Add("v", "Dəyər");
            _info.Columns[0].Width = 220; _info.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _info.Columns[1].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _info.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 4, 4), BackColor = Color.White };
            // Both controls fill the same panel, so their Visible flags decide which one shows.
            holder.Controls.Add(_code); holder.Controls.Add(_info);
            // Docking runs from the last added control to the first, so capBar takes the top edge,
            // the one-pixel line goes under it and holder fills the rest.
            _right.Controls.Add(holder); _right.Controls.Add(line); _right.Controls.Add(capBar);

            var split = new SplitContainer
            {
                Dock = DockStyle.Fill, SplitterDistance = 330, BackColor = Ky.Line, SplitterWidth = 6,
                FixedPanel = FixedPanel.Panel1,
            };
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(_right);
            // For the same reason bar, added after split, takes the top edge and split fills the
            // remaining body.
            Body.Controls.Add(split);
            Body.Controls.Add(bar);
            // The splitter distance is set again once the form has loaded, which overrides the 330
            // from the initializer.
            Load += delegate { split.SplitterDistance = 340; };

            // Fayl sürüklə və ya Ctrl+O
            AllowDrop = true;
            DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Only the first dropped path is opened; FirstOrDefault covers an empty drop list.
            DragDrop += delegate(object s, DragEventArgs e) { string[] f = (string[])e.Data.GetData(DataFormats.FileDrop); if (f.FirstOrDefault() != null) OpenFile(f.First()); };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Control && e.KeyCode == Keys.O) { OpenDialog(); e.Handled = true; }
                if (e.Control && e.KeyCode == Keys.F) { _find.Focus(); _find.SelectAll(); e.Handled = true; }
                if (e.KeyCode == Keys.F3) { FindNext(); e.Handled = true; }
            };

            ShowWelcome();
            // Loading a file given at startup waits for Shown, so the window appears first; if
            // Load throws, the welcome text stays in place.
            if (file != null) Shown += delegate { OpenFile(file); };
        }

        /// <summary>
        /// Reads an optional --kymode= argument, and Substring(9) drops the nine characters of that
        /// prefix, so --kymode=search yields search. With a model loaded, search runs SearchAll
        /// with a fixed query, info selects the first root node, and any other value selects a
        /// module-tagged node and fills the in-text find box.
        /// </summary>
        protected override void PrepareShot()
        {
            string mode = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--kymode="))?.Substring(9);
            if (_model == null) return;
            if (mode == "search") { _findAll.Text = "Запрос"; SearchAll(); return; }
            if (mode == "info") { _tree.SelectedNode = _tree.Nodes[0]; return; }
            // Only direct children of root nodes are scanned, and the first one tagged with a
            // ModuleItem wins; template nodes also carry ModuleItem tags, so with no module groups
            // a template can be chosen.
            var node = _tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).FirstOrDefault(n => n.Tag is ModuleItem);
            if (node != null) { _tree.SelectedNode = node; _find.Text = "ПриСозданииНаСервере"; }
        }

        private void ShowWelcome()
        {
            _caption.Text = "Başlamaq üçün faylı açın";
            // Resets the panel to the code view and hides the save button, since nothing is
            // selected yet.
            _saveBin.Visible = false; _code.Visible = true; _info.Visible = false;
            _code.ShowCode(
@"// ObleRio EPF/CF Baxıcı
//
// 1. ""Fayl aç"" düyməsini basın (Ctrl+O) və ya faylı bu pəncərəyə sürükləyin.
//    Dəstəklənir: .epf (xarici emal), .erf (xarici hesabat), .cf (konfiqurasiya), .cfe (genişlənmə).
// 2. Soldakı ağacda modulu seçin: kod rəngli göstəriləcək.
// 3. ""Bütün modullarda axtar"" ilə istənilən sözü (məs. HTTPСоединение, УдалитьОбъекты) tapın.
// 4. ""Qovluğa çıxar"" modulları .bsl, maketləri ayrıca fayl kimi saxlayır.
//
// Fayl yalnız oxunur, heç vaxt dəyişdirilmir. 1C platforması tələb olunmur.
// Pulsuz 1C emalları və alətlər: https://oblerio.az
", false);
        }

        // ------------------------------------------------------------------ yüklə

        private void OpenDialog()
        {
            // The filter also lists *.cfu, and a second entry allows any file.
            using (OpenFileDialog d = new OpenFileDialog { Filter = "1C faylları (*.epf;*.erf;*.cf;*.cfe;*.cfu)|*.epf;*.erf;*.cf;*.cfe;*.cfu|Bütün fayllar (*.*)|*.*", Title = "1C faylını seçin" })
                if (d.ShowDialog(this) == DialogResult.OK) OpenFile(d.FileName);
        }

        private void OpenFile(string path)
        {
            try
            {
                // The finally block restores the default cursor whether loading succeeds or the
                // error is reported.
                Cursor = Cursors.WaitCursor;
                Status = "Açılır: " + path;
                // If Load throws, the assignment never happens, so the previous model and tree
                // stay; a failure inside BuildTree happens after _model has already changed.
                _model = V8Model.Load(path);
                BuildTree();
                Text = Path.GetFileName(path) + " – EPF/CF Baxıcı – ObleRio";
                Status = string.Format("{0} · {1} · {2} modul · {3} maket · {4} konteyner elementi",
                    Path.GetFileName(path), Ky.Hr(_model.FileSize), _model.Modules.Count, _model.Templates.Count, _model.EntryCount);
            }
            catch (Exception ex) { Ky.Error(this, ex, "Fayl açılmadı: " + path); Status = "Xəta"; }
            finally { Cursor = Cursors.Default; }
        }

        private void BuildTree()
        {
            // BeginUpdate and EndUpdate wrap the rebuild so the tree does not redraw after each
            // added node.
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            // The string tag info is what ShowNode compares against to show the summary grid.
            TreeNode info = _tree.Nodes.Add("ℹ  Ümumi məlumat");
            info.Tag = "info"; info.NodeFont = Ky.UiBold;

            // Groups are ranked Obyekt modulu 0, Formalar 1 and everything else 2; OrderBy is
            // stable, so groups of equal rank keep the order in which GroupBy first met them.
            foreach (IGrouping<string, ModuleItem> g in _model.Modules.GroupBy(m => m.Group).OrderBy(g => g.Key == "Obyekt modulu" ? 0 : g.Key == "Formalar" ? 1 : 2))
            {
                // Group nodes have no Tag, so selecting one falls through to the last branch of
                // ShowNode.
                TreeNode gn = _tree.Nodes.Add("{ }  " + g.Key + " (" + g.Count() + ")");
                gn.NodeFont = Ky.UiBold;
                foreach (ModuleItem m in g.OrderBy(x => x.Title))
                    gn.Nodes.Add(new TreeNode(m.Title + "  ·  " + m.Lines + " sətir") { Tag = m });
                gn.Expand();
            }
            // The templates branch is added only when templates exist, while the raw container
            // branch below is added in every case.
            if (_model.Templates.Count > 0)
            {
                TreeNode t = _tree.Nodes.Add("▦  Maketlər və digər (" + _model.Templates.Count + ")");
                t.NodeFont = Ky.UiBold;
                foreach (ModuleItem m in _model.Templates.OrderBy(x => x.Title))
                    t.Nodes.Add(new TreeNode(m.Title) { Tag = m });
            }
            TreeNode raw = _tree.Nodes.Add("⧉  Xam konteyner (" + _model.EntryCount + ")");
            raw.NodeFont = Ky.UiBold;
            AddRaw(raw, _model.Entries);

            _tree.EndUpdate();
            // This selection fires AfterSelect, so the summary grid appears right after loading.
            _tree.SelectedNode = info;
        }

        /// <summary>
        /// Adds the entries recursively, sorted by name at each level; containers get a folder
        /// marker and their children, and other entries show the size of Data.
        /// </summary>
        private void AddRaw(TreeNode parent, List<V8Entry> list)
        {
            foreach (V8Entry e in list.OrderBy(x => x.Name))
            {
                TreeNode n = parent.Nodes.Add(e.Name + (e.IsContainer ? "  [qovluq]" : "  ·  " + Ky.Hr(e.Data.Length)));
                n.Tag = e;
                if (e.IsContainer) AddRaw(n, e.Children);
            }
        }

        // ------------------------------------------------------------------ göstər

        private void ShowNode(TreeNode n)
        {
            // _current is updated before the early return, so a null selection also clears what
            // SaveCurrent would write.
            _current = n == null ? null : n.Tag;
            _saveBin.Visible = false;
            if (n == null) return;

            // The static Equals is used because Tag may hold any of several types, and only the
            // info node holds this string.
            if (Equals(n.Tag, "info")) { ShowInfo(); return; }
            _info.Visible = false; _code.Visible = true;

            ModuleItem m = n.Tag as ModuleItem;
            if (m != null)
            {
                _caption.Text = m.Group + " → " + m.Title;
                // A module with Text is shown with its IsXml flag, and one without Text has its
                // Binary shown through HexView; both can be saved.
                if (m.Text != null) { _code.ShowCode(m.Text, m.IsXml); _saveBin.Visible = true; }
                else { _code.ShowCode(HexView(m.Binary), false); _saveBin.Visible = true; }
                return;
            }
            V8Entry e = n.Tag as V8Entry;
            if (e != null)
            {
                // For a compressed entry the caption shows the Raw length and then the Data
                // length.
                _caption.Text = e.Path + (e.Compressed ? "   (sıxılmış: " + Ky.Hr(e.Raw.Length) + " → " + Ky.Hr(e.Data.Length) + ")" : "");
                if (e.IsContainer) _code.ShowCode("// İç-içə konteyner: " + e.Children.Count + " element. Ağacda açın.", false);
                else if (V8.LooksText(e.Data))
                {
                    // Text that starts with < after leading whitespace is passed to ShowCode with
                    // the XML flag set.
                    string t = e.Text; _code.ShowCode(t, t.TrimStart().StartsWith("<"));
                }
                else _code.ShowCode(HexView(e.Data), false);
                // Containers cannot be saved, and SaveCurrent also ignores them.
                _saveBin.Visible = !e.IsContainer;
                return;
            }
            SearchHit h = n.Tag as SearchHit;
            if (h != null)
            {
                _caption.Text = h.Module.Group + " → " + h.Module.Title + "  ·  sətir " + h.Line;
                _code.ShowCode(h.Module.Text, false);
                int off = 0;
                for (int i = 1; i < h.Line; i++) { off = _code.Text.IndexOf('\n', off) + 1; if (off <= 0) break; }
                _code.Select(Math.Max(0, off), 0);
                _code.ScrollToCaret();
                // The global query is copied into the in-text box and FindNext runs with it once
                // the caret has been placed.
                _find.Text = _findAll.Text.Trim();
                FindNext();
                return;
            }
            // Group nodes and the search root end up here, with their trimmed label as the
            // caption.
            _caption.Text = n.Text.Trim();
            _code.ShowCode("// Elementi seçin.", false);
        }

        private void ShowInfo()
        {
            _caption.Text = "Ümumi məlumat";
            _code.Visible = false; _info.Visible = true;
            _info.Rows.Clear();
            Add("Fayl", _model.FileName);
            Add("Növ", _model.Kind);
            Add("Ad", _model.Name);
            Add("Sinonim", _model.Synonym);
            Add("Fayl formatının versiyası", _model.Platform);
            Add("Faylın ölçüsü", Ky.Hr(_model.FileSize));
            Add("Modullar", _model.Modules.Count + " (" + _model.Modules.Sum(m => m.Lines) + " sətir kod)");
            Add("Maketlər və digər", _model.Templates.Count.ToString());
            Add("Konteyner elementləri", _model.EntryCount.ToString());

            // Joins all module texts with newlines; string.Join treats a null Text as an empty
            // string.
            string all = string.Join("\n", _model.Modules.Select(m => m.Text));
            string[] risky = { "УдалитьОбъекты", "Удалить()", "HTTPСоединение", "HTTPConnection", "КомпонентаИзМакета", "ЗапуститьПриложение", "RunApp", "COMОбъект", "COMObject", "ПользователиИнформационнойБазы", "УстановитьПривилегированныйРежим", "Выполнить(", "Execute(", "ЗаписатьЖурналРегистрации", "ФайловаяСистема", "ЗаписьТекста", "УдалитьФайлы", "DeleteFiles", "ИнтернетПочта", "FTPСоединение" };
            // An entry of the list is reported if it appears anywhere in the joined text, ignoring
            // case, so matches inside comments or string literals count too; each entry appears in
            // the report at most once.
            var hits = risky.Where(r => all.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            Add("Diqqət tələb edən çağırışlar", hits.Count == 0 ? "tapılmadı" : string.Join(", ", hits));
            Add("İzah", hits.Count == 0 ? "Kodda fayl, şəbəkə, silmə və ya xarici proqram işə salma çağırışları tapılmadı." :
                "Bu çağırışlar təhlükəli olmaya bilər (məs. emal sayta qoşulur və ya fayla yazır), amma işə salmadan əvvəl həmin yerlərə baxın: \"Bütün modullarda axtar\".");

            // Local helper for every row above; a null value is shown as a dash.
            void Add(string k, string v) { _info.Rows.Add(k, v ?? "—"); }
        }

        /// <summary>
        /// Dumps at most the first 4096 bytes, 16 per row: a six-digit hex offset, the bytes as two
        /// hex digits each, then the printable characters from 32 to 126 with dots for the rest.
        /// For 20 bytes, the second row starts at 000010 and shows 4 bytes plus 12 three-space
        /// gaps, so the text column stays aligned.
        /// </summary>
        private static string HexView(byte[] d)
        {
            // A null array gives an empty string.
            if (d == null) return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("// İkili məlumat: " + Ky.Hr(d.Length) + ". İlk 4 KB göstərilir. Tam faylı \"Faylı saxla\" ilə çıxarın.");
            sb.AppendLine("// Format: " + Sniff(d));
            sb.AppendLine();
            int n = Math.Min(d.Length, 4096);
            for (int i = 0; i < n; i += 16)
            {
                sb.Append(i.ToString("X6")).Append("  ");
                for (int j = 0; j < 16; j++) sb.Append(i + j < n ? d[i + j].ToString("X2") + " " : "   ");
                sb.Append(" ");
                for (int j = 0; j < 16 && i + j < n; j++) { char ch = (char)d[i + j]; sb.Append(ch >= 32 && ch < 127 ? ch : '.'); }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tests the leading bytes in a fixed order and returns the first match; each format needs
        /// more bytes than its signature length, so a 4-byte array never matches the first test.
        /// </summary>
        private static string Sniff(byte[] d)
        {
            if (d.Length > 4 && d[0] == 0x50 && d[1] == 0x4B) return "ZIP arxivi (məs. Office faylı, xarici komponent)";
            if (d.Length > 8 && d[0] == 0x89 && d[1] == 0x50) return "PNG şəkil";
            if (d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8) return "JPEG şəkil";
            if (d.Length > 4 && d[0] == 0x25 && d[1] == 0x50 && d[2] == 0x44 && d[3] == 0x46) return "PDF";
            if (d.Length > 2 && d[0] == 0x4D && d[1] == 0x5A) return "Windows proqramı / DLL (MZ)";
            if (d.Length > 4 && d[0] == 0xD0 && d[1] == 0xCF) return "Köhnə Office / MOXCEL faylı";
            return "naməlum";
        }

        /// <summary>
        /// Maps Sniff's description back to an extension by its wording, so renaming a Sniff result
        /// changes the extension; the xml flag wins over everything, and an unknown format gets
        /// .dat.
        /// </summary>
        private static string Ext(byte[] d, bool xml)
        {
            if (xml) return ".xml";
            string s = Sniff(d);
            if (s.StartsWith("ZIP")) return ".zip";
            if (s.StartsWith("PNG")) return ".png";
            if (s.StartsWith("JPEG")) return ".jpg";
            if (s == "PDF") return ".pdf";
            if (s.StartsWith("Windows")) return ".bin";
            return ".dat";
        }

        private void SaveCurrent()
        {
            byte[] bytes = null; string name = "fayl"; string ext = ".dat";
            ModuleItem m = _current as ModuleItem;
            if (m != null)
            {
                name = Safe(m.Title);
                // Encoding.UTF8.GetBytes emits no byte-order mark, so the preamble is prepended.
                // The extension is .xml for XML, .txt for the Maketlər group and .bsl otherwise.
                if (m.Text != null) { bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(m.Text)).ToArray(); ext = m.IsXml ? ".xml" : (m.Group == "Maketlər" ? ".txt" : ".bsl"); }
                else { bytes = m.Binary; ext = Ext(m.Binary, false); }
            }
            else
            {
                V8Entry e = _current as V8Entry;
                if (e != null && !e.IsContainer) { bytes = e.Data; name = Safe(e.Name); ext = V8.LooksText(e.Data) ? ".txt" : Ext(e.Data, false); }
            }
            // The info node, search hits and containers leave bytes null, so nothing is written
            // for them.
            if (bytes == null) return;
            using (SaveFileDialog d = new SaveFileDialog { FileName = name + ext, Filter = "Bütün fayllar (*.*)|*.*" })
                if (d.ShowDialog(this) == DialogResult.OK) { File.WriteAllBytes(d.FileName, bytes); Status = "Saxlanıldı: " + d.FileName; }
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore and cuts the result to 80
        /// characters, so a 100-character title keeps its first 80.
        /// </summary>
        private static string Safe(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Length > 80 ? s.Substring(0, 80) : s;
        }

        private void Export()
        {
            if (_model == null) { Ky.Info(this, "Əvvəlcə faylı açın."); return; }
            using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Modulların və maketlərin çıxarılacağı qovluğu seçin" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Everything goes under a folder named after the model: one subfolder per module
                // group, Maketler for templates and _xam_konteyner for the raw entries.
                string root = Path.Combine(d.SelectedPath, Safe(_model.Name));
                int count = 0;
                foreach (ModuleItem m in _model.Modules)
                {
                    string dir = Path.Combine(root, Safe(m.Group));
                    Directory.CreateDirectory(dir);
                    // Each module is written as .bsl with a byte-order mark, and a null Text gives
                    // an empty file; two modules in one group with the same sanitized title write
                    // to the same path, so the second replaces the first.
                    File.WriteAllText(Path.Combine(dir, Safe(m.Title) + ".bsl"), m.Text ?? "", new UTF8Encoding(true));
                    count++;
                }
                foreach (ModuleItem m in _model.Templates)
                {
                    string dir = Path.Combine(root, "Maketler");
                    Directory.CreateDirectory(dir);
                    if (m.Text != null) File.WriteAllText(Path.Combine(dir, Safe(m.Title) + (m.IsXml ? ".xml" : ".txt")), m.Text, new UTF8Encoding(true));
                    else File.WriteAllBytes(Path.Combine(dir, Safe(m.Title) + Ext(m.Binary, false)), m.Binary);
                    count++;
                }
                // count ends as the number of files written, adding the raw files counted by
                // DumpRaw to the modules and templates.
                count += DumpRaw(Path.Combine(root, "_xam_konteyner"), _model.Entries);
                Status = count + " fayl çıxarıldı: " + root;
                if (MessageBox.Show(this, count + " fayl çıxarıldı:\n" + root + "\n\nQovluq açılsın?", "Hazırdır", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Ky.OpenUrl(root);
            }
        }

        /// <summary>
        /// Mirrors the entry tree on disk, with containers as sanitized subfolders and other
        /// entries as files holding their Data, and returns how many files were written at this
        /// level and below; unlike AddRaw, it keeps list order.
        /// </summary>
        private static int DumpRaw(string dir, List<V8Entry> list)
        {
            Directory.CreateDirectory(dir);
            int c = 0;
            foreach (V8Entry e in list)
            {
                if (e.IsContainer) c += DumpRaw(Path.Combine(dir, Safe(e.Name)), e.Children);
                else { File.WriteAllBytes(Path.Combine(dir, Safe(e.Name)), e.Data); c++; }
            }
            return c;
        }

        private void FindNext()
        {
            // Does nothing while the grid is shown or the box is empty; a failed search is
            // reported in the status text.
            if (!_code.Visible || string.IsNullOrEmpty(_find.Text)) return;
            if (!_code.FindNext(_find.Text)) Status = "Tapılmadı: " + _find.Text;
        }

        private void SearchAll()
        {
            if (_model == null || string.IsNullOrWhiteSpace(_findAll.Text)) return;
            string q = _findAll.Text.Trim();
            // Any earlier result branch is found by its Name and removed before the new one is
            // built, so at most one exists.
            TreeNode old = _tree.Nodes.Cast<TreeNode>().FirstOrDefault(x => "search".Equals(x.Name));
            if (old != null) _tree.Nodes.Remove(old);
            TreeNode root = new TreeNode { Name = "search", NodeFont = Ky.UiBold };
            int hits = 0, mods = 0;
            foreach (ModuleItem m in _model.Modules)
            {
                // Lines are split on \n only; a trailing \r stays in the line, but Trim removes it
                // from the label.
                string[] lines = (m.Text ?? "").Split('\n');
                TreeNode mn = null;
                int c = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    hits++; c++;
                    // The module node is created at its first matching line and tagged with it, so
                    // selecting the module jumps to its first hit.
                    if (mn == null) { mn = root.Nodes.Add(m.Title); mn.Tag = new SearchHit { Module = m, Line = i + 1 }; mods++; }
                    // Counting goes on past 3000, but line nodes are added only while the running
                    // total over all modules is at most 3000; later modules still get a module
                    // node with their full count.
                    if (hits <= 3000) mn.Nodes.Add(new TreeNode((i + 1).ToString().PadLeft(5) + ":  " + lines[i].Trim().Replace("\t", " ")) { Tag = new SearchHit { Module = m, Line = i + 1 } });
                }
                if (mn != null) mn.Text = m.Title + "  (" + c + ")";
            }
            root.Text = "🔍  \"" + q + "\" – " + hits + " nəticə, " + mods + " modul";
            // Inserted at index 0, so after a search Nodes[0] is this branch rather than the info
            // node.
            _tree.Nodes.Insert(0, root); root.Expand();
            // Selects the first line hit of the first module, or that module node if no line nodes
            // were added under the limit, or the root if nothing matched.
            if (root.Nodes.Count > 0) { root.Nodes[0].Expand(); _tree.SelectedNode = root.Nodes[0].Nodes.Count > 0 ? root.Nodes[0].Nodes[0] : root.Nodes[0]; }
            else _tree.SelectedNode = root;
            Status = hits + " nəticə tapıldı (" + mods + " modulda): " + q;
        }

        /// <summary>
        /// Pairs a module with a 1-based line number, which ShowNode uses to place the caret.
        /// </summary>
        private class SearchHit
        {
            public ModuleItem Module;
            public int Line;
        }
    }
}
