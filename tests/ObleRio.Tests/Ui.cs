using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleRio.Tests
{
    /// <summary>
    /// Runs a form on a UI thread of its own, as Application.Run does, and answers the dialogs
    /// it opens on the way: a DialogResult for a message box, a path for a file or folder
    /// dialog, an action for any other form. An unanswered message box gets No.
    /// </summary>
    static class Ui
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public static readonly Queue<object> Answers = new Queue<object>();
        public static readonly List<string> Messages = new List<string>();

        static Control _host;
        static Form _main;
        static Exception _error;

        static void Start()
        {
            // Mono's file dialog first opens the desktop folder and stops on a message box when a
            // new machine has none.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            // One UI thread serves every test: Mono's WinForms keeps its synchronization context
            // on the first thread that ran a message loop.
            var ready = new ManualResetEvent(false);
            var th = new Thread(() =>
            {
                // An exception in a handler fails the test instead of opening Mono's error dialog.
                Application.ThreadException += (s, e) => _error = e.Exception;
                _host = new Control();
                _host.CreateControl();
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => Answer();
                timer.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            Assert.True(ready.WaitOne(30000), "the UI thread did not start");
        }

        public static void Run<T>(Func<T> make, Func<T, Task> body) where T : Form
        {
            if (_host == null) Start();
            Answers.Clear(); Messages.Clear();
            _error = null;
            Exception err = null;
            var done = new ManualResetEvent(false);
            _host.BeginInvoke(new Action(() =>
            {
                var f = make();
                _main = f;
                f.Shown += async (s, e) =>
                {
                    try { await body(f); } catch (Exception ex) { err = ex; }
                    finally { if (!f.IsDisposed) f.Close(); done.Set(); }
                };
                f.Show();
            }));
            Assert.True(done.WaitOne(90000), "the form did not close");
            if ((err = err ?? _error) != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        static void Answer()
        {
            // Only the topmost modal form is answered, and only by an answer of its own kind.
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x != _main && x.Modal && x.Visible);
            if (f == null || !f.IsHandleCreated) return;
            object a = Answers.Count > 0 ? Answers.Peek() : null;
            var dlg = f.GetType().GetField("owner", Any)?.GetValue(f);
            if (dlg is FileDialog)
            {
                if (!(a is string)) { f.DialogResult = DialogResult.Cancel; return; }
                ((ComboBox)Get(dlg, "fileNameComboBox")).Text = (string)Answers.Dequeue();
                f.BeginInvoke(new Action(((Button)Get(dlg, "openSaveButton")).PerformClick));
            }
            else if (dlg is FolderBrowserDialog fb)
            {
                if (a is string) fb.SelectedPath = (string)Answers.Dequeue();
                f.DialogResult = a is string ? DialogResult.OK : DialogResult.Cancel;
            }
            else if (f.GetType().GetField("msgbox_text", Any) != null)
            {
                Messages.Add((string)Get(f, "msgbox_text"));
                f.DialogResult = a is DialogResult ? (DialogResult)Answers.Dequeue() : DialogResult.No;
            }
            else if (a is Action<Form>) f.BeginInvoke((Action<Form>)Answers.Dequeue(), f);
        }

        /// <summary>Every control inside c, at any depth.</summary>
        public static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        /// <summary>Reads a field or property, private ones included.</summary>
        public static object Get(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var fi = t.GetField(name, Any);
                if (fi != null) return fi.GetValue(o);
                var pi = t.GetProperty(name, Any);
                if (pi != null) return pi.GetValue(o);
            }
            throw new MissingMemberException(o.GetType().Name, name);
        }

        /// <summary>Calls a method, a private one included, and awaits it when it returns a task.</summary>
        public static async Task<object> Call(object o, string name, params object[] args)
        {
            var r = o.GetType().GetMethod(name, Any).Invoke(o, args);
            if (r is Task t) await t;
            return r;
        }

        /// <summary>Waits on the UI thread until the condition holds.</summary>
        public static async Task Until(Func<bool> ok)
        {
            for (int i = 0; i < 300 && !ok(); i++) await Task.Delay(100);
            Assert.True(ok(), "timed out");
        }

        public static string Temp()
        {
            var d = Path.Combine(Path.GetTempPath(), "oblerio_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
