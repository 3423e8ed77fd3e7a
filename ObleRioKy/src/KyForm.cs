using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>Bütün ObleRio pəncərələrinin əsası: başlıq, gövdə (Body) və status sətri.</summary>
    public class KyForm : Form
    {
        private readonly Label _status = new Label();

        /// <summary>Each MainForm fills this panel with its own controls.</summary>
        protected readonly Panel Body = new Panel();

        public KyForm(string title, string subtitle, string aboutText)
        {
            Text = title + " – ObleRio";
            Font = Ky.UiFont; BackColor = Ky.Back;
            var screen = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(1280, screen.Width), Math.Min(800, screen.Height)); StartPosition = FormStartPosition.CenterScreen;
            // The forms' own shortcuts (Ctrl+O, Ctrl+F, F3, Ctrl+S, Ctrl+N) are handled on the form.
            KeyPreview = true;

            // Başlıq
            var head = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White, Padding = new Padding(16, 8, 12, 8) };
            var about = Ky.Btn("Haqqında", false, (s, e) => MessageBox.Show(this, aboutText, title,
                MessageBoxButtons.OK, MessageBoxIcon.Information));
            about.Dock = DockStyle.Right;
            var names = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            names.Controls.Add(new Label { Text = title, Font = Ky.TitleFont, ForeColor = Ky.Red, AutoSize = true });
            names.Controls.Add(new Label { Text = subtitle, ForeColor = Ky.Gray, AutoSize = true });
            head.Controls.Add(names); head.Controls.Add(about);
            var line = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ky.Line };

            _status.Dock = DockStyle.Bottom; _status.Height = 26; _status.ForeColor = Ky.Gray;
            _status.BackColor = Color.White; _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(12, 0, 0, 0); _status.AutoEllipsis = true;
            _status.Text = "Hazırdır";

            Body.Dock = DockStyle.Fill; Body.Padding = new Padding(12, 6, 12, 8);
            // Docking follows reverse z-order: the header takes the top, the status line the
            // bottom, and Body fills the rest.
            Controls.Add(Body); Controls.Add(_status); Controls.Add(line); Controls.Add(head);
        }

        /// <summary>Status sətrindəki mətn.</summary>
        public string Status
        {
            get { return _status.Text; }
            set { _status.Text = value; }
        }

        /// <summary>Shows a dialog over the window without blocking it.</summary>
        public void ShowCentered(Form f)
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(Left + (Width - f.Width) / 2, Top + (Height - f.Height) / 2);
            f.Show(this);
        }

        /// <summary>Screenshot mode: prepares the window for a picture (--kyshot).</summary>
        protected virtual void PrepareShot() { }

        protected virtual Task PrepareShotAsync()
        {
            PrepareShot();
            return Task.FromResult(0);
        }

        protected override async void OnShown(EventArgs e)
        {
            // The forms' own Shown handlers (opening the file) run first.
            base.OnShown(e);
            string shot = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--kyshot="))?.Substring(9);
            if (shot == null) return;
            await PrepareShotAsync();
            // Lets the layout and any dialog that PrepareShot opened paint before the picture.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); await Task.Delay(100); }
            // DrawToBitmap leaves a RichTextBox blank, so the picture is taken from the screen.
            using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                bmp.Save(shot, ImageFormat.Png);
            }
            Close();
        }
    }
}
