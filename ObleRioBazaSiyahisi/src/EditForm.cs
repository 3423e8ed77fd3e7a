/*
 * Edits one entry of the bases list in a modal dialog: the fields are filled from the given entry,
 * one of three kinds is chosen, and OK builds a changed copy in Result. The kind radio buttons
 * drive Kinds, which enables only that kind's location fields. Ok checks the name and the
 * location, then writes name, Connect, Folder and Version into a clone through Set, so the
 * caller's entry stays as it was. Cancel closes with DialogResult.Cancel and leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObleRio.BazaSiyahisi
{
    /// <summary>Bir bazanın redaktə pəncərəsi: ad, qovluq, növ (fayl, server, veb) və versiya.</summary>
    public class EditForm : Form
    {
        /// <summary>
        /// The entry as loaded; it is only read, both to fill the fields and in Ok to decide
        /// whether Connect must be rebuilt.
        /// </summary>
        readonly IbEntry _entry;
        readonly TextBox _name = new TextBox();
        readonly ComboBox _folder = new ComboBox();
        readonly RadioButton _file = new RadioButton { Text = "Fayl bazası", AutoSize = true };
        readonly RadioButton _srv = new RadioButton { Text = "Server", AutoSize = true };
        readonly RadioButton _web = new RadioButton { Text = "Veb server", AutoSize = true };
        readonly TextBox _path = new TextBox();
        readonly TextBox _server = new TextBox();
        readonly TextBox _ref = new TextBox();
        readonly TextBox _ws = new TextBox();
        readonly TextBox _ver = new TextBox();

        /// <summary>
        /// Stays null unless Ok passes its checks.
        /// </summary>
        public IbEntry Result { get; private set; }

        public EditForm(IbEntry entry, IEnumerable<string> folders)
        {
            _entry = entry;
            Text = "Baza – " + entry.Name;
            Font = Ky.UiFont; BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            ClientSize = new Size(560, 390);

            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(14) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _name.Text = entry.Name;
            _folder.DropDownStyle = ComboBoxStyle.DropDown;
            // Null folder names are skipped; the combo stays editable, so a folder not in the list
            // can still be typed.
            foreach (var f in folders.Where(x => x != null)) _folder.Items.Add(f);
            _folder.Text = entry.Folder;
            _path.Text = entry.FilePath ?? "";
            _server.Text = entry.Server ?? ""; _ref.Text = entry.Ref ?? ""; _ws.Text = entry.Ws ?? "";
            _ver.Text = entry.Version ?? "";

            var kinds = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            kinds.Controls.Add(_file); kinds.Controls.Add(_srv); kinds.Controls.Add(_web);
            // Handlers are attached before the kind is checked, so checking it on the next line
            // already runs Kinds; any kind other than Fayl or Server opens as a web base.
            foreach (var r in new[] { _file, _srv, _web }) r.CheckedChanged += (s, e) => Kinds();
            (entry.Kind == "Fayl" ? _file : entry.Kind == "Server" ? _srv : _web).Checked = true;

            var browse = Ky.Btn("Seç...", false, (s, e) =>
            {
                using (var d = new FolderBrowserDialog { SelectedPath = _path.Text }) if (d.ShowDialog(this) == DialogResult.OK) _path.Text = d.SelectedPath;
            });

            Row(t, "Ad", _name);
            Row(t, "Qovluq", _folder);
            Row(t, "Növ", kinds);
            Row(t, "Bazanın qovluğu", _path, browse);
            Row(t, "Server", _server);
            Row(t, "Bazanın adı", _ref);
            Row(t, "Ünvan (URL)", _ws);
            Row(t, "Versiya", _ver);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 6, 8, 6), BackColor = Ky.Back };
            var cancel = Ky.Btn("Ləğv et", false, (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            bar.Controls.Add(cancel);
            bar.Controls.Add(Ky.Btn("OK", true, (s, e) => Ok()));
            CancelButton = cancel;

            Controls.Add(t);
            Controls.Add(bar);
            Kinds();
        }

        /// <summary>
        /// Adds one three-column row: gray label, the stretching control, then the extra control or
        /// an empty label, so every row fills all three cells and the next row starts at the first
        /// column.
        /// </summary>
        static void Row(TableLayoutPanel t, string label, Control c, Control extra = null)
        {
            t.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 8, 6, 0) });
            c.Dock = DockStyle.Top; c.Margin = new Padding(0, 4, 6, 4);
            t.Controls.Add(c);
            t.Controls.Add(extra ?? new Label { AutoSize = true });
        }

        void Kinds()
        {
            // Only the fields of the chosen kind can be edited.
            _path.Enabled = _file.Checked;
            _server.Enabled = _ref.Enabled = _srv.Checked;
            _ws.Enabled = _web.Checked;
        }

        /// <summary>
        /// Trims, doubles inner quotes and wraps the result in quotes: an"bar becomes "an""bar".
        /// </summary>
        static string Q(string s) { return "\"" + s.Trim().Replace("\"", "\"\"") + "\""; }

        void Ok()
        {
            // The location of the chosen kind; a server base counts only when both server and base
            // name are filled, otherwise loc is empty and the second check rejects it.
            string loc = _file.Checked ? _path.Text : _srv.Checked ? (_server.Text.Trim().Length > 0 && _ref.Text.Trim().Length > 0 ? _server.Text : "") : _ws.Text;
            if (_name.Text.Trim().Length == 0) { Ky.Info(this, "Bazanın adını yazın."); return; }
            if (loc.Trim().Length == 0) { Ky.Info(this, "Bazanın yerini göstərin (qovluq, server və baza adı və ya ünvan)."); return; }
            // Changes go to a clone, so a rejected or cancelled edit never touches the loaded
            // entry.
            var r = _entry.Clone();
            r.Name = _name.Text.Trim();
            // Connect is built afresh only when the kind or its location changed, so parts the form does not show (wsn, …) stay.
            bool same = _file.Checked ? _entry.Kind == "Fayl" && _path.Text == _entry.FilePath
                : _srv.Checked ? _entry.Kind == "Server" && _server.Text == _entry.Server && _ref.Text == _entry.Ref
                : _entry.Kind == "Veb" && _ws.Text == _entry.Ws;
            // Server srv2 with base name an"bar yields Srvr="srv2";Ref="an""bar";, and a URL
            // yields ws="…";, each value trimmed and quoted by Q.
            if (!same) r.Set("Connect", _file.Checked ? IbEntry.MakeFileConnect(_path.Text.Trim()) :
                _srv.Checked ? "Srvr=" + Q(_server.Text) + ";Ref=" + Q(_ref.Text) + ";" : "ws=" + Q(_ws.Text) + ";");
            // An empty folder is stored as the root, /.
            r.Set("Folder", _folder.Text.Trim().Length > 0 ? _folder.Text.Trim() : "/");
            // Version is written only when one is typed or the entry already had one, so a base
            // without Version gets none added and clearing an existing one writes an empty value.
            if (_ver.Text.Trim().Length > 0 || _entry.Version != null) r.Set("Version", _ver.Text.Trim());
            Result = r;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
