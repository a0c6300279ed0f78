/*
 * Sets up a Windows installer entry point: it reads command-line switches, may relaunch itself
 * elevated, then chooses between uninstalling and installing, each either silently or through the
 * setup window. Silent paths call InstallerEngine directly, while interactive paths hand the
 * chosen directory and an uninstall flag to ModernSetupForm. An executable name containing
 * "uninstall" forces uninstall mode. Update mode is a silent install that logs its outcome and can
 * start the installed app afterwards. Progress goes to a log file in the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RendaDex
{
    internal static class Program
    {
        /// <summary>
        /// Shell32 call that gives the process an explicit AppUserModelID. Main ignores the
        /// returned HRESULT and swallows any exception, for example when the entry point is
        /// missing.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

        [STAThread]
        private static void Main(string[] args)
        {
            // Set AppUserModelID for the setup process
            try { SetCurrentProcessExplicitAppUserModelID("EvvoTor.Setup.v1.3.10"); } catch { }

            // Each write to this log sits in its own try/catch, so a locked or unwritable log
            // never stops setup.
            string logPath = Path.Combine(Path.GetTempPath(), "evvotor_setup.log");
            try
            {
                File.AppendAllText(logPath, string.Format("[{0}] Setup started. Command: {1}\r\n", DateTime.Now, Environment.CommandLine));
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool isUninstall = false;
            bool isSilent = false;
            bool noElevate = false;
            bool isUpdate = false;
            bool relaunchApp = false;
            string customDir = null;

            // Switches are case-insensitive, and leading or trailing dashes and slashes are
            // removed, so "--Silent" and "/S" both set silent. A flag is never cleared once set,
            // and "update" also turns on silent.
            foreach (string arg in args)
            {
                string lower = arg.ToLowerInvariant().Trim('-', '/');
                if (lower == "uninstall" || lower == "u") isUninstall = true;
                if (lower == "silent" || lower == "quiet" || lower == "s" || lower == "q") isSilent = true;
                if (lower == "noelevate" || lower == "no-elevate" || lower == "user") noElevate = true;
                if (lower == "update") { isUpdate = true; isSilent = true; }
                if (lower == "relaunch") relaunchApp = true;
                if (lower.StartsWith("dir="))
                {
                    // The value is cut from the original argument, so its casing is kept. For
                    // example, "/dir='D:\Tools'" gives D:\Tools. The text starts after the first
                    // '='.
                    customDir = arg.Substring(arg.IndexOf('=') + 1).Trim('"', '\'');
                }
            }

            // Request admin elevation if required (default install); continue unelevated if it fails
            if (!IsAdministrator() && !noElevate)
            {
                // On success this process exits at once and the elevated copy does the work. That
                // copy sees itself as administrator and skips this block. If the UAC prompt is
                // declined, Process.Start throws and setup continues unelevated.
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = Application.ExecutablePath;
                    // Each argument is re-quoted with embedded quotes escaped and the backslashes
                    // before a quote or the end doubled, so the elevated copy receives the same
                    // switches and dir= value.
                    psi.Arguments = string.Join(" ", Array.ConvertAll(args, a => "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""));
                    // The "runas" verb is honoured only through shell execution, which is why
                    // UseShellExecute is true.
                    psi.Verb = "runas";
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                    return;
                }
                catch (Exception ex)
                {
                    try { File.AppendAllText(logPath, "Elevation cancelled or failed: " + ex.Message + "\r\n"); } catch { }
                }
            }

            // Detect if executable name indicates uninstaller (reuse setup.exe as uninstall.exe)
            string exeName = Path.GetFileNameWithoutExtension(Application.ExecutablePath).ToLowerInvariant();
            // This is a substring test, so names like "Uninstaller" also match. It overrides the
            // switches, but silent and dir= still apply.
            if (exeName.Contains("uninstall"))
            {
                isUninstall = true;
            }

            if (isUninstall)
            {
                if (isSilent)
                {
                    InstallerEngine.Uninstall(true, false, null, customDir);
                }
                else
                {
                    // The same form class serves both modes, and the second argument selects
                    // uninstall here and install below.
                    Application.Run(new ModernSetupForm(customDir, true));
                }
            }
            else
            {
                if (isSilent)
                {
                    // Detect existing install folder and install silently in place
                    // Precedence is dir= first, then an existing installation, then the default
                    // folder for the current elevation.
                    string installDir = string.IsNullOrEmpty(customDir) ? (InstallerEngine.FindExistingInstallation() ?? DefaultInstallDirectory()) : customDir;

                    if (isUpdate)
                    {
                        // The path is built before installing so the relaunch check can use it. A
                        // failed install is logged but not rethrown, so an executable already in
                        // the folder is still started.
                        string appExe = Path.Combine(installDir, "EvvoTor.exe");
                        try
                        {
                            InstallerEngine.Install(installDir, false, true, true, null, false);
                            try { File.AppendAllText(logPath, string.Format("[{0}] In-app update installed into {1}.\r\n", DateTime.Now, installDir)); } catch { }
                        }
                        catch (Exception ex)
                        {
                            try { File.AppendAllText(logPath, string.Format("[{0}] In-app update failed: {1}\r\n", DateTime.Now, ex.Message)); } catch { }
                        }

                        // Relaunch the application after the update
                        if (relaunchApp && File.Exists(appExe))
                        {
                            InstallerEngine.LaunchInstalledApp(appExe);
                        }
                    }
                    else
                    {
                        // This differs from the update call only in the second argument. It has no
                        // try/catch, so any exception leaves Main unlogged.
                        InstallerEngine.Install(installDir, true, true, true, null, false);
                    }
                }
                else
                {
                    Application.Run(new ModernSetupForm(customDir, false));
                }
            }
        }

        /// <summary>
        /// The default install folder for the current elevation.
        /// </summary>
        internal static string DefaultInstallDirectory()
        {
            // An administrator gets the machine-wide Program Files folder. Any other user gets the
            // per-user LocalApplicationData\Programs folder, which needs no elevation.
            string path;
            if (IsAdministrator())
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvvoTor");
            }
            else
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EvvoTor");
            }
            return path;
        }

        /// <summary>
        /// Any failure counts as not administrator, which makes Main try elevation unless noelevate
        /// or user was given.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }
}
