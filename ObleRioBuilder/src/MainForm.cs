/*
 * Builds a two-pane window that turns a chosen operation, an infobase and credentials into a
 * batch-mode command line for the 1C platform executable. The command can be previewed with the
 * password masked, run, or written to a .bat file. BuildOps registers the entries in _list once,
 * and the constructor copies them into the left list. Selecting an entry calls ShowOp, which
 * rebuilds the parameter grid. Every edit to the platform, base, user, password or a parameter
 * reruns UpdateCmd, which builds the text through BuildArgs and BaseArg. Run validates the input,
 * confirms destructive entries, starts the process off the UI thread, then shows the exit code and
 * the log file the process was told to write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObleRio.Builder
{
    public class MainForm : KyForm
    {
        const string AboutText =
            "1C Konfiqurator-un toplu (batch) rejim əmrlərini düymələrlə icra etmək üçün: " +
            "konfiqurasiyanı XML-ə çıxarmaq və geri yükləmək, .cf və .dt faylları, " +
            "sintaksis yoxlaması, xarici emalları XML-dən yığmaq.\n\n" +
            "Hər əməliyyatın hazır əmr sətrini göstərir və avtomatlaşdırma üçün .bat faylı yaradır.";

        readonly ComboBox _platform = new ComboBox();
        readonly ComboBox _base = new ComboBox();
        readonly TextBox _user = new TextBox();
        readonly TextBox _pass = new TextBox();
        readonly TextBox _cmd = new TextBox();
        readonly ListBox _ops = new ListBox();
        readonly Label _opTitle = new Label();
        readonly Label _opDesc = new Label();
        readonly Label _result = new Label();
        readonly TableLayoutPanel _params = new TableLayoutPanel();
        readonly KyCodeView _log = new KyCodeView();
        /// <summary>
        /// Created in the constructor so that Run can disable it while a process is running.
        /// </summary>
        readonly Button _run;
        /// <summary>
        /// Filled by BuildOps before the list box is populated. Order matters, because
        /// PrepareShotAsync selects entries by index.
        /// </summary>
        readonly List<Op> _list = new List<Op>();
        /// <summary>
        /// Set only while Run waits for the process. A second click during that time returns at
        /// once.
        /// </summary>
        bool _busy;

        public MainForm()
            : base("ObleRio 1C Builder", "Konfiqurator əmrləri düymə ilə: XML, CF, DT, yoxlama, emal yığımı", AboutText)
        {
            // Must run before _list is copied into _ops further down, otherwise the operation list
            // would be empty.
            BuildOps();

            // ---- sol panel: baza və əməliyyatlar ----
            var left = new TableLayoutPanel { Dock = DockStyle.Left, Width = 330, ColumnCount = 1, BackColor = Color.White, Padding = new Padding(12) };
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var conn = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
            conn.Controls.Add(H("Qoşulma"));
            conn.Controls.Add(S("1C platforması"));
            _platform.DropDownStyle = ComboBoxStyle.DropDownList;
            _platform.Dock = DockStyle.Top;
            _platform.Width = 300;
            foreach (var p in KyOneC.Platforms()) _platform.Items.Add(p);
            // Selecting here already raises SelectedIndexChanged, but UpdateCmd returns early
            // because no operation is selected yet.
            if (_platform.Items.Count > 0) _platform.SelectedIndex = 0;
            _platform.SelectedIndexChanged += (s, e) => UpdateCmd();
            conn.Controls.Add(_platform);

            conn.Controls.Add(S("İnformasiya bazası (siyahıdan və ya qovluq)"));
            // DropDown rather than DropDownList, so a folder path or a Server\base string can be
            // typed freely; BaseArg decides how to read that text.
            _base.DropDownStyle = ComboBoxStyle.DropDown;
            _base.Width = 300;
            foreach (var b in KyOneC.Bases()) _base.Items.Add(b);
            _base.TextChanged += (s, e) => UpdateCmd();
            conn.Controls.Add(_base);
            var pick = Ky.Btn("Bazanın qovluğunu seç...", false, (s, e) =>
            {
                // Writing the chosen folder into the combo text fires TextChanged, which refreshes
                // the command preview.
                using (var d = new FolderBrowserDialog()) if (d.ShowDialog(this) == DialogResult.OK) _base.Text = d.SelectedPath;
            });
            pick.Margin = new Padding(0, 4, 0, 0);
            conn.Controls.Add(pick);

            var cred = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
            cred.Controls.Add(S("İstifadəçi"), 0, 0); cred.Controls.Add(S("Parol"), 1, 0);
            _user.Width = 145; _pass.Width = 145; _pass.UseSystemPasswordChar = true;
            _user.TextChanged += (s, e) => UpdateCmd();
            _pass.TextChanged += (s, e) => UpdateCmd();
            cred.Controls.Add(_user, 0, 1); cred.Controls.Add(_pass, 1, 1);
            conn.Controls.Add(cred);
            left.Controls.Add(conn);

            left.Controls.Add(H("Əməliyyatlar"));
            _ops.Dock = DockStyle.Fill;
            _ops.BorderStyle = BorderStyle.None;
            // Rows are painted by DrawOp at the fixed 34-pixel height set below.
            _ops.DrawMode = DrawMode.OwnerDrawFixed;
            _ops.ItemHeight = 34;
            _ops.IntegralHeight = false;
            foreach (var o in _list) _ops.Items.Add(o);
            _ops.DrawItem += DrawOp;
            _ops.SelectedIndexChanged += (s, e) => ShowOp();
            left.Controls.Add(_ops);

            // ---- sağ: parametrlər və əmr ----
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Ky.Back, Padding = new Padding(12, 0, 0, 0) };
            var box = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Color.White, Padding = new Padding(14) };
            _opTitle.Font = Ky.TitleFont; _opTitle.ForeColor = Ky.Dark; _opTitle.AutoSize = true;
            _opDesc.ForeColor = Ky.Gray; _opDesc.AutoSize = true; _opDesc.MaximumSize = new Size(760, 0);
            _opDesc.Margin = new Padding(2, 2, 0, 8);

            _params.AutoSize = true;
            _params.ColumnCount = 3;
            _params.Dock = DockStyle.Top;
            _params.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            _params.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 470));
            _params.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var act = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
            _run = Ky.Btn("▶  İcra et", true, async (s, e) => await Run());
            act.Controls.Add(_run);
            act.Controls.Add(Ky.Btn("Əmri kopyala", false, (s, e) =>
            {
                // Refreshes first so the copied text matches the current inputs. Because it copies
                // the preview, the password stays masked.
                UpdateCmd();
                if (_cmd.Text.Length > 0) Clipboard.SetText(_cmd.Text);
                Status = "Əmr buferə kopyalandı";
            }));
            act.Controls.Add(Ky.Btn(".bat faylı yarat", false, (s, e) => MakeBat()));
            _result.AutoSize = true; _result.Font = Ky.UiBold; _result.Margin = new Padding(12, 16, 0, 0);
            act.Controls.Add(_result);

            box.Controls.Add(_opTitle); box.Controls.Add(_opDesc); box.Controls.Add(_params); box.Controls.Add(act);

            var cmdPanel = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(0, 10, 0, 0) };
            var cmdLbl = new Label { Text = "Əmr sətri (parol gizlədilib):", Dock = DockStyle.Top, Height = 20, ForeColor = Ky.Gray };
            _cmd.Dock = DockStyle.Top; _cmd.ReadOnly = true; _cmd.Font = Ky.Mono; _cmd.BackColor = Color.White;
            // The label is added after the text box so that, docking in reverse order, it sits
            // above it.
            cmdPanel.Controls.Add(_cmd); cmdPanel.Controls.Add(cmdLbl);

            var logLbl = new Label { Text = "Jurnal (1C-nin cavabı)", Dock = DockStyle.Top, Height = 26, Font = Ky.UiBold, ForeColor = Ky.Dark, TextAlign = ContentAlignment.BottomLeft };
            var logPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(8) };
            _log.Dock = DockStyle.Fill;
            logPanel.Controls.Add(_log);

            // Docked children are laid out from the last added to the first. So box lands at the
            // very top, then the command panel and the log caption, and logPanel, added first,
            // fills what remains.
            right.Controls.Add(logPanel);
            right.Controls.Add(logLbl);
            right.Controls.Add(cmdPanel);
            right.Controls.Add(box);

            // The Fill panel is added before the left panel so that the left panel claims its 330
            // pixels first.
            Body.Controls.Add(right);
            Body.Controls.Add(left);

            _log.ShowCode(
                "// Soldan bazanı və əməliyyatı seçin, parametrləri doldurun və \"İcra et\" düyməsini basın.\r\n" +
                "// 1C Konfiqurator toplu rejimdə (pəncərəsiz) işə salınacaq, nəticə burada göstəriləcək.\r\n" +
                "// Diqqət: əməliyyat zamanı bazada başqa istifadəçi olmamalıdır (eksklüziv rejim).", false);
            // Raises ShowOp for the first entry, which builds the parameter grid and the first
            // command preview.
            _ops.SelectedIndex = 0;
            if (_platform.Items.Count == 0)
                Status = "1C platforması tapılmadı (Program Files\\1cv8). Əmrləri .bat kimi yaratmaq mümkündür.";
        }

        /// <summary>
        /// H makes red section headings and S makes gray field captions; both size themselves to
        /// their text.
        /// </summary>
        Label H(string t) { return new Label { Text = t, Font = Ky.UiBold, ForeColor = Ky.Red, AutoSize = true, Margin = new Padding(0, 4, 0, 4) }; }
        Label S(string t) { return new Label { Text = t, ForeColor = Ky.Gray, AutoSize = true, Margin = new Padding(0, 6, 0, 2) }; }

        // ------------------------------------------------ əməliyyatların qeydiyyatı
        void BuildOps()
        {
            // Each Args lambda receives its own entry and looks parameters up by the same string
            // keys that the chained Folder, Check, Open and Save calls register. A key renamed in
            // one place but not the other breaks that entry.
            _list.Add(new Op
            {
                Title = "Konfiqurasiyanı XML-ə çıxar",
                Desc = "Konfiqurasiyanı XML fayllarına çıxarır (Git-də saxlamaq, müqayisə etmək, kodu redaktorda oxumaq üçün).",
                Args = o => "/DumpConfigToFiles \"" + o.P("dir").Text + "\" -Format Hierarchical"
            }.Folder("dir", "Çıxarılacaq qovluq"));

            // With dir set to C:\x and the check box left on, the arguments become
            // /LoadConfigFromFiles "C:\x" /UpdateDBCfg.
            _list.Add(new Op
            {
                Title = "XML-dən konfiqurasiyanı yüklə", Danger = true,
                Desc = "XML fayllarından konfiqurasiyanı bazaya yükləyir. Mövcud konfiqurasiya əvəz olunur.",
                Args = o => "/LoadConfigFromFiles \"" + o.P("dir").Text + "\"" + (o.P("upd").Checked ? " /UpdateDBCfg" : "")
            }.Folder("dir", "XML qovluğu").Check("upd", "Sonra bazanın konfiqurasiyasını yenilə", true));

            _list.Add(new Op
            {
                Title = "Konfiqurasiyanı .cf faylına saxla",
                Desc = "Konfiqurasiyanı tək .cf faylına çıxarır (ehtiyat nüsxə və ya başqa bazaya köçürmək üçün).",
                Args = o => "/DumpCfg \"" + o.P("f").Text + "\""
            }.Save("f", ".cf faylı", "Konfiqurasiya faylı (*.cf)|*.cf"));

            _list.Add(new Op
            {
                Title = ".cf faylından konfiqurasiya yüklə", Danger = true,
                Desc = "Konfiqurasiyanı .cf faylından yükləyir. Mövcud konfiqurasiya əvəz olunur.",
                Args = o => "/LoadCfg \"" + o.P("f").Text + "\"" + (o.P("upd").Checked ? " /UpdateDBCfg" : "")
            }.Open("f", ".cf faylı", "Konfiqurasiya faylı (*.cf)|*.cf").Check("upd", "Sonra bazanın konfiqurasiyasını yenilə", true));

            // Has no parameters, so ValidationError checks only the base and the grid stays empty.
            _list.Add(new Op
            {
                Title = "Bazanın konfiqurasiyasını yenilə", Danger = true,
                Desc = "Əsas konfiqurasiyadakı dəyişiklikləri bazaya tətbiq edir (Konfiqurator-da F7 əməliyyatı).",
                Args = o => "/UpdateDBCfg"
            });

            // With the registered defaults, the arguments are /CheckModules -ThinClient -Server
            // -ExtendedModulesCheck.
            _list.Add(new Op
            {
                Title = "Modulların sintaksis yoxlaması",
                Desc = "Bütün modulları seçilmiş rejimlərdə sintaksis xətalarına yoxlayır. Xətalar sətir nömrəsi ilə jurnala yazılır.",
                Args = o => "/CheckModules" +
                    (o.P("thin").Checked ? " -ThinClient" : "") + (o.P("srv").Checked ? " -Server" : "") +
                    (o.P("web").Checked ? " -WebClient" : "") + (o.P("ext").Checked ? " -ExternalConnection" : "") +
                    (o.P("extd").Checked ? " -ExtendedModulesCheck" : "")
            }.Check("thin", "Nazik kliyent", true).Check("srv", "Server", true).Check("web", "Veb kliyent", false).Check("ext", "Xarici birləşmə", false).Check("extd", "Genişləndirilmiş yoxlama", true));

            // The integrity, reference, thin-client and server checks are always passed; only the
            // unused-procedure search is optional.
            _list.Add(new Op
            {
                Title = "Konfiqurasiyanın tam yoxlanması",
                Desc = "Konfiqurasiyanın məntiqi bütövlüyünü, səhv istinadları və istifadə olunmayan prosedurları yoxlayır.",
                Args = o => "/CheckConfig -ConfigLogIntegrity -IncorrectReferences -ThinClient -Server" +
                    (o.P("unref").Checked ? " -UnreferenceProcedures" : "")
            }.Check("unref", "İstifadə olunmayan prosedurları da axtar", false));

            // The target is the folder plus the source name with .xml. For example, f
            // D:\w\Report.epf with dir D:\out gives "D:\out\Report.xml" "D:\w\Report.epf".
            _list.Add(new Op
            {
                Title = "Xarici emalı XML-ə çıxar",
                Desc = ".epf/.erf faylını XML fayllarına (modullar, formalar) açır. Git-də saxlamaq və müqayisə üçün.",
                Args = o => "/DumpExternalDataProcessorOrReportToFiles \"" +
                    Path.Combine(o.P("dir").Text, Path.GetFileNameWithoutExtension(o.P("f").Text) + ".xml") + "\" \"" + o.P("f").Text + "\" -Format Hierarchical"
            }.Open("f", "Emal faylı", "Xarici emal/hesabat (*.epf;*.erf)|*.epf;*.erf").Folder("dir", "Çıxarılacaq qovluq"));

            // x is the source XML and f the output. Only x must already exist, because
            // ValidationError checks existence for open-file parameters only.
            _list.Add(new Op
            {
                Title = "XML-dən xarici emal yığ",
                Desc = "XML fayllarından .epf/.erf yığır (əsas XML faylını seçin).",
                Args = o => "/LoadExternalDataProcessorOrReportFromFiles \"" + o.P("x").Text + "\" \"" + o.P("f").Text + "\""
            }.Open("x", "Əsas XML faylı", "XML (*.xml)|*.xml").Save("f", "Yaradılacaq emal", "Xarici emal/hesabat (*.epf;*.erf)|*.epf;*.erf"));

            _list.Add(new Op
            {
                Title = "Bazanı .dt faylına çıxar",
                Desc = "Bazanın tam yükləməsi (.dt): bütün məlumatlar və konfiqurasiya. Ehtiyat nüsxə üçün.",
                Args = o => "/DumpIB \"" + o.P("f").Text + "\""
            }.Save("f", ".dt faylı", "Baza yükləmə faylı (*.dt)|*.dt"));

            // Its title holds the substring that Run looks for before asking a second, final
            // confirmation.
            _list.Add(new Op
            {
                Title = "Bazanı .dt faylından bərpa et", Danger = true,
                Desc = "DİQQƏT: bazadakı BÜTÜN məlumatlar silinir və .dt faylındakı ilə əvəz olunur.",
                Args = o => "/RestoreIB \"" + o.P("f").Text + "\""
            }.Open("f", ".dt faylı", "Baza yükləmə faylı (*.dt)|*.dt"));
        }

        // ------------------------------------------------ sol siyahının çəkilməsi
        void DrawOp(object sender, DrawItemEventArgs e)
        {
            // The index can be negative, for example when an empty list is painted; nothing is
            // drawn then.
            if (e.Index < 0) return;
            var o = (Op)_ops.Items[e.Index];
            var sel = (e.State & DrawItemState.Selected) != 0;
            using (var b = new SolidBrush(sel ? Ky.RedLight : Color.White)) e.Graphics.FillRectangle(b, e.Bounds);
            // A 4-pixel red bar marks the selection, inset 4 pixels from the row's top and bottom.
            if (sel)
                using (var b = new SolidBrush(Ky.Red)) e.Graphics.FillRectangle(b, e.Bounds.X, e.Bounds.Y + 4, 4, e.Bounds.Height - 8);
            // The title starts 12 pixels in and is cut with an ellipsis if it does not fit.
            var r = new Rectangle(e.Bounds.X + 12, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, o.Title, sel ? Ky.UiBold : Ky.UiFont, r, Ky.Dark, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (o.Danger)
            {
                TextRenderer.DrawText(e.Graphics, "⚠", Ky.UiFont, new Rectangle(e.Bounds.Right - 26, e.Bounds.Y, 22, e.Bounds.Height),
                    Color.FromArgb(180, 107, 0), TextFormatFlags.VerticalCenter);
            }
            // Draws a separator on the bottom pixel row of every item.
            using (var p = new Pen(Ky.Line)) e.Graphics.DrawLine(p, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
        }

        // ------------------------------------------------ seçilmiş əməliyyatın göstərilməsi
        Op Cur { get { return _ops.SelectedItem as Op; } }

        void ShowOp()
        {
            var o = Cur; if (o == null) return;
            _opTitle.Text = o.Title;
            _opTitle.ForeColor = o.Danger ? Ky.Red : Ky.Dark;
            // Destructive entries get an extra reminder to make a .dt backup first.
            _opDesc.Text = o.Desc + (o.Danger ? "  Bazanı dəyişən əməliyyatdır: əvvəlcə ehtiyat nüsxə (.dt) çıxarın." : "");

            // Layout is suspended so that removing and adding many cells triggers a single
            // relayout.
            _params.SuspendLayout();
            // The labels and buttons are made anew on each visit, so the old ones are disposed;
            // the reused inputs are only removed.
            foreach (var c in _params.Controls.Cast<Control>().Where(c => c is Label || c is Button).ToList()) c.Dispose();
            _params.Controls.Clear();
            _params.RowStyles.Clear();
            foreach (var p in o.Params)
            {
                if (p.Kind == ParamKind.Check)
                {
                    // A check box is created only on the first visit and starts from the
                    // registered default. Later visits reuse the same instance, so the user's
                    // choice persists.
                    var c = p.Input as CheckBox ?? new CheckBox { Text = p.Label, Checked = p.Value, AutoSize = true, Margin = new Padding(0, 4, 0, 2) };
                    // Unsubscribing first keeps exactly one handler, even though the same control
                    // is reused on every visit.
                    c.CheckedChanged -= OnParam; c.CheckedChanged += OnParam;
                    p.Input = c;
                    // Each grid row has three cells. Blank labels fill the first and third, so the
                    // check box lines up with the text boxes in the middle column.
                    _params.Controls.Add(new Label { AutoSize = true }); _params.Controls.Add(c); _params.Controls.Add(new Label { AutoSize = true });
                }
                else
                {
                    // Text boxes are reused like check boxes, so typed paths survive switching
                    // between entries.
                    var t = p.Input as TextBox ?? new TextBox { Width = 460, Margin = new Padding(0, 4, 6, 4) };
                    t.TextChanged -= OnParam; t.TextChanged += OnParam;
                    p.Input = t;
                    // The lambda captures this row's p, so each button opens the dialog for its
                    // own parameter.
                    var b = Ky.Btn("Seç...", false, (s, e) => Pick(p)); b.Margin = new Padding(0, 2, 0, 2);
                    _params.Controls.Add(new Label { Text = p.Label, AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 8, 6, 0) });
                    _params.Controls.Add(t); _params.Controls.Add(b);
                }
            }
            _params.ResumeLayout();
            // Clears the previous run's outcome, which belonged to whatever entry was shown
            // before.
            _result.Text = "";
            UpdateCmd();
        }

        void OnParam(object s, EventArgs e) { UpdateCmd(); }

        void Pick(Param p)
        {
            // Only the non-check branch of ShowOp wires this up, so Input is always the text box
            // created there.
            var t = (TextBox)p.Input;
            if (p.Kind == ParamKind.Folder)
            {
                using (var d = new FolderBrowserDialog { SelectedPath = t.Text }) if (d.ShowDialog(this) == DialogResult.OK) t.Text = d.SelectedPath;
            }
            else if (p.Kind == ParamKind.OpenFile)
            {
                // Only the open dialog appends an all-files choice; the save dialog keeps the
                // entry's own filter.
                using (var d = new OpenFileDialog { Filter = p.Filter + "|Bütün fayllar|*.*" }) if (d.ShowDialog(this) == DialogResult.OK) t.Text = d.FileName;
            }
            else
            {
                using (var d = new SaveFileDialog { Filter = p.Filter }) if (d.ShowDialog(this) == DialogResult.OK) t.Text = d.FileName;
            }
        }

        // ------------------------------------------------ əmr sətrinin qurulması
        string BaseArg()
        {
            // A list entry's own Arg is used only while the text still equals its Name. Once the
            // text is edited, it is parsed instead.
            var b = _base.SelectedItem as KyOneC.Base;
            if (b != null && b.Name == _base.Text) return b.Arg;
            var t = _base.Text.Trim();
            if (t.Length == 0) return null;
            // For example, srv01\acc has one backslash, no colon and is not a local folder, so it
            // gives /S"srv01\acc". C:\Bases\acc contains a colon, so it gives /F.
            if (t.Contains("\\") && !Directory.Exists(t) && t.Count(c => c == '\\') == 1 && !t.Contains(":"))
                return "/S\"" + t + "\"";         // yalnız Server\baza
            return "/F\"" + t + "\"";             // yerli və ya şəbəkə qovluğu
        }

        string Exe
        {
            get
            {
                var p = _platform.SelectedItem as KyOneC.Platform;
                // Falls back to the bare executable name, so a preview and a .bat can still be
                // produced on a machine with no detected platform.
                return p != null ? p.Exe : "1cv8.exe";
            }
        }

        /// <summary>
        /// The result has the form DESIGNER, then the base, /N user, /P password, the entry's
        /// arguments, /Out log and the two startup switches. passVar replaces the password text
        /// outright, and maskPass swaps it for five asterisks.
        /// </summary>
        string BuildArgs(string log, bool maskPass, string passVar = null)
        {
            var o = Cur;
            var sb = new StringBuilder("DESIGNER ");
            var bArg = BaseArg();
            if (bArg != null) sb.Append(bArg).Append(' ');
            // The user name is trimmed and omitted when blank; the password is taken as typed.
            if (_user.Text.Trim().Length > 0) sb.Append("/N\"").Append(_user.Text.Trim()).Append("\" ");
            // /P is written when the form has a password or a passVar is supplied, so a .bat built
            // with an empty password contains no /P at all.
            if (_pass.Text.Length > 0 || passVar != null)
                sb.Append("/P\"").Append(passVar ?? (maskPass ? "*****" : _pass.Text)).Append("\" ");
            sb.Append(o.Args(o));
            sb.Append(" /Out \"").Append(log).Append("\" /DisableStartupDialogs /DisableStartupMessages");
            return sb.ToString();
        }

        /// <summary>
        /// A fixed file in the temp folder, shared by the preview and by Run, which deletes it
        /// before each start.
        /// </summary>
        string LogPath { get { return Path.Combine(Path.GetTempPath(), "oblerio_builder.log"); } }

        void UpdateCmd()
        {
            if (Cur == null) return;
            // Any exception while building, for example from an entry's Args lambda on an unusable
            // path, clears the preview instead of propagating.
            try { _cmd.Text = "\"" + Exe + "\" " + BuildArgs(LogPath, true, null); }
            catch { _cmd.Text = ""; }
        }

        // ------------------------------------------------ yoxlama və icra
        string ValidationError()
        {
            var o = Cur;
            // The base is checked first, so a missing base is reported before any empty parameter.
            if (BaseArg() == null) return "Bazanı seçin və ya qovluğunu göstərin.";
            foreach (var p in o.Params.Where(p => p.Kind != ParamKind.Check))
            {
                // Folder and save parameters only need to be non-empty; open-file parameters must
                // also name an existing file.
                if (string.IsNullOrEmpty(p.Text)) return "\"" + p.Label + "\" doldurulmayıb.";
                if (p.Kind == ParamKind.OpenFile && !File.Exists(p.Text)) return "Fayl tapılmadı: " + p.Text;
            }
            return null;
        }

        async Task Run()
        {
            if (_busy || Cur == null) return;
            var err = ValidationError();
            if (err != null) { Ky.Info(this, err); return; }
            // When no platform is selected, the fallback bare name is checked as a path relative
            // to the current directory.
            if (!File.Exists(Exe))
            { Ky.Info(this, "1C platforması (1cv8.exe) tapılmadı. Əmri kopyalayıb və ya .bat faylı yaradıb başqa kompüterdə icra edə bilərsiniz."); return; }

            var o = Cur;
            // Confirmation is skipped when any command-line argument starts with --kyshot.
            if (o.Danger && !Environment.GetCommandLineArgs().Any(a => a.StartsWith("--kyshot")))
            {
                if (MessageBox.Show(this, "\"" + o.Title + "\" bazanı dəyişən əməliyyatdır.\n\nBaza: " + _base.Text +
                    "\n\nEhtiyat nüsxəniz varmı və davam etmək istəyirsiniz?", "Təsdiq",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                // Only the .dt restore entry's title contains this word, so only that entry asks
                // twice. Button2 makes No the default answer.
                if (o.Title.Contains("bərpa") && MessageBox.Show(this,
                    "Son dəfə: bazadakı bütün məlumatlar .dt faylındakı ilə əvəz olunacaq. Davam edilsin?", "Təsdiq",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            // qovluqları yarat
            foreach (var p in o.Params.Where(p => p.Kind == ParamKind.Folder)) Directory.CreateDirectory(p.Text);

            _busy = true; _run.Enabled = false;
            _result.Text = "İcra olunur..."; _result.ForeColor = Ky.Gray;
            // Removing the old log keeps a previous run's output from being shown if this run
            // writes none.
            try { File.Delete(LogPath); } catch { }
            var sw = Stopwatch.StartNew();
            // A WinForms timer ticks on the UI thread, refreshing the elapsed time in the status
            // bar every half second.
            var timer = new Timer { Interval = 500 };
            timer.Tick += (s, e) => Status = o.Title + " · " + sw.Elapsed.ToString("mm\\:ss");
            timer.Start();
            // Stays -1 if the process cannot be started, so that case is reported as a failure
            // with code -1.
            int code = -1;
            try
            {
                var psi = new ProcessStartInfo(Exe, BuildArgs(LogPath, false, null)) { UseShellExecute = false, CreateNoWindow = true };
                // Waiting happens on a pool thread to keep the window responsive; the await
                // resumes on the UI thread before the controls are touched.
                code = await Task.Run(() => { using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; } });
            }
            catch (Exception ex) { Ky.Error(this, ex, "1C işə salınmadı"); }
            finally { timer.Stop(); _busy = false; _run.Enabled = true; }

            // The log is read as UTF-8. A missing log yields an empty string, which selects one of
            // the fallback messages below.
            var log = File.Exists(LogPath) ? File.ReadAllText(LogPath, Encoding.UTF8) : "";
            bool ok = code == 0;
            // The result label rounds to whole seconds, while the log header below shows one
            // decimal.
            _result.Text = ok ? "✔ Uğurla başa çatdı (" + sw.Elapsed.TotalSeconds.ToString("0") + " san.)" : "✖ Xəta ilə bitdi (kod " + code + ")";
            _result.ForeColor = ok ? Ky.Green : Ky.Red;
            _log.ShowCode("// " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " · " + o.Title + " · " +
                (ok ? "uğurlu" : "xəta, kod " + code) + " · " + sw.Elapsed.TotalSeconds.ToString("0.0") + " san.\r\n// Baza: " + _base.Text + "\r\n\r\n" +
                (log.Trim().Length > 0 ? log : (ok ? "1C heç bir xəbərdarlıq yazmadı." : "Jurnal boşdur. Baza açıqdırsa (başqa istifadəçi işləyirsə) bağlayın və ya istifadəçi/parolu yoxlayın.")), false);
            Status = o.Title + ": " + (ok ? "hazırdır" : "xəta") + " · " + sw.Elapsed.ToString("mm\\:ss");
        }

        void MakeBat()
        {
            if (Cur == null) return;
            using (var d = new SaveFileDialog { Filter = "Windows skripti (*.bat)|*.bat", FileName = "1c_" + DateTime.Now.ToString("yyyyMMdd") + ".bat" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                // Switches the console to UTF-8 so the script's non-ASCII echo text displays
                // correctly.
                sb.AppendLine("chcp 65001 >nul");
                sb.AppendLine("rem ObleRio 1C Builder ilə yaradılıb · https://oblerio.example");
                sb.AppendLine("rem Əməliyyat: " + Cur.Title);
                sb.AppendLine("rem Parolu aşağıdakı sətirdə yazın (və ya boş saxlayın):");
                // The typed password is never written into the script. When the form has one, the
                // command refers to this empty variable, which the user fills in.
                sb.AppendLine("set KY_PAROL=");
                // %~dp0 expands to the script's own folder, so the log is written next to the .bat
                // file.
                sb.AppendLine("set KY_LOG=%~dp01c_jurnal.log");
                sb.AppendLine("\"" + Exe + "\" " + BuildArgs("%KY_LOG%", false, _pass.Text.Length > 0 ? "%KY_PAROL%" : null));
                sb.AppendLine("if %ERRORLEVEL% EQU 0 (echo Uğurla başa çatdı) else (echo Xəta: kod %ERRORLEVEL%)");
                sb.AppendLine("type \"%KY_LOG%\"");
                sb.AppendLine("pause");
                // Written without a byte-order mark, which cmd would otherwise read as part of the
                // first line.
                File.WriteAllText(d.FileName, sb.ToString(), new UTF8Encoding(false));
                Status = ".bat faylı yaradıldı: " + d.FileName;
            }
        }

        protected override async Task PrepareShotAsync()
        {
            var args = Environment.GetCommandLineArgs();
            // Strips the "--", the key and the "=". For example, --kymode=check with key kymode (6
            // characters) gives Substring(9), which is "check".
            string Arg(string k) { var a = args.FirstOrDefault(x => x.StartsWith("--" + k + "=")); return a == null ? null : a.Substring(k.Length + 3); }
            // --kybase= ilə "Qoşulma"dakı yolu əl ilə yaz — real baza üçün
            var bv = Arg("kybase"); if (bv != null) _base.Text = bv;
            var mode = Arg("kymode");
            // Index 5 is the module syntax check entry registered by BuildOps.
            if (mode == "check") { _ops.SelectedIndex = 5; await Run(); }
            if (mode == "epf")
            {
                _ops.SelectedIndex = 7;
                // Index 7 is the external processor dump, whose parameters are keyed f and dir.
                Cur.P("f").Input.Text = Arg("kyfile");
                Cur.P("dir").Input.Text = Arg("kydir");
                await Run();
            }
        }
    }
}
