using System;
using System.Linq;
using System.Windows.Forms;

namespace ObleRio.EpfBaxici
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // The first argument that is not a --ky option is the file to open.
            Application.Run(new MainForm(args.FirstOrDefault(a => !a.StartsWith("--"))));
        }
    }
}
