/*
 * Gives the tools one look: fixed colours and fonts as static fields, helpers that give buttons,
 * grids and trees the same style, byte-size formatting, and message boxes. The fonts are created
 * once and shared by every control that uses them. KyCodeView and the forms read these fields
 * directly, such as Mono for code text and Red for primary buttons.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>Bütün ObleRio alətlərinin ortaq rəngləri, şriftləri və kiçik köməkçiləri.</summary>
    public static class Ky
    {
        public static readonly Color Back = Color.FromArgb(244, 245, 247);
        public static readonly Color Line = Color.FromArgb(222, 225, 230);
        public static readonly Color Dark = Color.FromArgb(33, 37, 41);
        public static readonly Color Gray = Color.FromArgb(108, 117, 125);
        public static readonly Color Red = Color.FromArgb(196, 30, 45);
        public static readonly Color RedLight = Color.FromArgb(252, 232, 234);
        public static readonly Color Green = Color.FromArgb(25, 135, 84);

        public static readonly Font UiFont = new Font("Segoe UI", 9.5f);
        public static readonly Font UiBold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        public static readonly Font TitleFont = new Font("Segoe UI", 15f, FontStyle.Bold);
        // Consolas is missing outside Windows, where the generic monospace family stands in.
        public static readonly Font Mono = new Font(FontFamily.Families.Any(f => f.Name == "Consolas")
            ? new FontFamily("Consolas") : FontFamily.GenericMonospace, 10f);

        /// <summary>
        /// A primary button is bold white on red with a red border; others are dark on white with a
        /// light border. The handler is attached here, so callers pass it instead of wiring Click.
        /// </summary>
        public static Button Btn(string text, bool primary, EventHandler click)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Font = primary ? UiBold : UiFont, Margin = new Padding(0, 2, 6, 2), Padding = new Padding(8, 0, 8, 0),
                BackColor = primary ? Red : Color.White, ForeColor = primary ? Color.White : Dark,
            };
            b.FlatAppearance.BorderColor = primary ? Red : Line;
            b.Click += click;
            return b;
        }

        public static void StyleGrid(DataGridView g)
        {
            // Whole rows are selected and there is no new-row placeholder: callers read
            // SelectedRows and treat every row as data.
            g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false; g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowHeadersVisible = false; g.BorderStyle = BorderStyle.None; g.BackgroundColor = Color.White;
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; g.GridColor = Line;
            g.EnableHeadersVisualStyles = false; g.Font = UiFont; g.RowTemplate.Height = 26;
            g.ColumnHeadersDefaultCellStyle.BackColor = Back;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Dark;
            g.ColumnHeadersDefaultCellStyle.Font = UiBold;
            g.DefaultCellStyle.SelectionBackColor = RedLight;
            g.DefaultCellStyle.SelectionForeColor = Dark;
        }

        public static void StyleTree(TreeView t)
        {
            t.BorderStyle = BorderStyle.None; t.Font = UiFont; t.ItemHeight = 24;
            // HideSelection false keeps the selected node highlighted when the tree loses focus.
            t.HideSelection = false; t.ShowLines = false;
        }

        /// <summary>Baytları oxunaqlı ölçüyə çevirir: 512 B, 1,5 KB, 12,3 MB.</summary>
        public static string Hr(long bytes)
        {
            // Below 1024, including negative counts, bytes are shown whole with no decimals.
            if (bytes < 1024) return bytes + " B";
            string[] units = { "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = -1;
            // Divides until the value is under 1024 or the unit is TB, so i ends at the unit
            // index: 1536 gives 1.5 with i=0, KB. Sizes of 1024 TB or more stay in TB.
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            // The format follows the current culture, so the decimal mark may be a comma; at most
            // one decimal is shown and a trailing zero is dropped, so 2048 gives 2 KB.
            return v.ToString("0.#") + " " + units[i];
        }

        public static void Error(IWin32Window owner, Exception ex, string message)
        {
            // The optional message comes first, separated from the exception text by a blank line.
            MessageBox.Show(owner, (message != null ? message + "\n\n" : "") + ex.Message, "Xəta",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Info(IWin32Window owner, string text)
        {
            MessageBox.Show(owner, text, "ObleRio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Qovluğu və ya ünvanı sistemin proqramı ilə açır; xəta göstərilir, atılmır.</summary>
        public static void OpenUrl(string url)
        {
            // Shell execution opens a folder or URL in its default program; a failure is shown
            // with no owner window instead of being thrown.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Error(null, ex, "Açılmadı: " + url); }
        }
    }
}
