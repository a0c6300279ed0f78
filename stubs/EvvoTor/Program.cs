// Stand-in for the EvvoTor notes app that setup.exe installs (the real app is outside code).
// It opens a window titled EvvoTor showing its version and arguments, and appends one line per
// start (version, process id, arguments) to evvotor_app.log in the temp folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace EvvoTor
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string version = Application.ProductVersion;
            string arguments = string.Join(" ", args);
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "evvotor_app.log"),
                string.Format("{0} {1} {2}\r\n", version, Process.GetCurrentProcess().Id, arguments));
            Form form = new Form { Text = "EvvoTor", Width = 420, Height = 160 };
            form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "EvvoTor " + version + "\r\nArguments: " + arguments });
            Application.Run(form);
        }
    }
}
