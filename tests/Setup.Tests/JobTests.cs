/*
 * Runs the built setup as a separate process for each whole job a user can start: a silent
 * install, the installed uninstaller, an in-app update with relaunch, an install under another
 * user, and a missing-runtime refusal. Each test works inside a disposable Sandbox that supplies
 * the app folder, the environment variables and the setup log. Results are checked through files
 * on disk, the uninstall entry and the log text. Tests that start the app or hand off to more
 * setup copies poll with a bounded wait and end or stop the processes they started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RendaDex.Tests
{
    /// <summary>The setup jobs, each run as a process the way a user starts it.</summary>
    public class JobTests
    {
        [Fact]
        public void SilentInstallExtractsTheAppAndRegistersIt()
        {
            using (Sandbox box = new Sandbox())
            {
                Assert.Equal(0, box.RunSetup("/silent dir=" + box.App));
                Assert.True(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));
                Assert.True(File.Exists(Path.Combine(box.App, "assets", "app.css")));
                Assert.True(File.Exists(Path.Combine(box.App, "uninstall.exe")));
                // The manifest lists what was written, in order, with forward slashes, and ends
                // with itself so the uninstaller also removes the manifest.
                Assert.Equal(new[] { "EvvoTor.exe", "assets/app.css", "uninstall.exe", "install.manifest" },
                    File.ReadAllLines(Path.Combine(box.App, "install.manifest")));
                Assert.Equal(box.App, box.UninstallEntry("InstallLocation"));
                Assert.Equal("1.3.10", box.UninstallEntry("DisplayVersion"));
            }
        }

        [Fact]
        public void InstalledUninstallerRemovesTheAppButKeepsData()
        {
            using (Sandbox box = new Sandbox())
            {
                Assert.Equal(0, box.RunSetup("/silent dir=" + box.App));
                Directory.CreateDirectory(Path.Combine(box.App, "data"));
                File.WriteAllText(Path.Combine(box.App, "data", "library.json"), "{}");

                // The uninstaller copied into the app folder is run directly, so the test depends
                // on nothing but the install.
                box.Run("mono", Path.Combine(box.App, "uninstall.exe") + " /quiet");

                Assert.False(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));
                Assert.False(File.Exists(Path.Combine(box.App, "install.manifest")));
                Assert.False(Directory.Exists(Path.Combine(box.App, "assets")));
                Assert.Null(box.UninstallEntry("InstallLocation"));
                // data/library.json is not in the manifest, so a default uninstall leaves it in
                // place.
                Assert.True(File.Exists(Path.Combine(box.App, "data", "library.json")));
            }
        }

        [Fact]
        public void UpdateInstallsAndRelaunchesTheApp()
        {
            using (Sandbox box = new Sandbox())
            {
                Assert.Equal(0, box.RunSetup("/update /relaunch dir=" + box.App));
                Assert.True(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));
                Assert.Contains("In-app update installed into " + box.App, box.Log);

                string appLog = Path.Combine(box.Temp, "evvotor_app.log");
                // Waits for at most 100 × 100 ms, about 10 s, for the relaunched app to write its
                // log.
                for (int i = 0; i < 100 && !File.Exists(appLog); i++) Thread.Sleep(100);
                // The app log holds the version and the process id, separated by a space.
                string[] started = File.ReadAllText(appLog).Split(' ');
                Assert.Equal("1.3.10", started[0]);
                using (Process app = Process.GetProcessById(int.Parse(started[1])))
                {
                    // Reads the Linux /proc command line to prove the relaunch ran the exe from
                    // the install folder. The process is killed afterwards so it does not outlive
                    // the test.
                    Assert.Contains(Path.Combine(box.App, "EvvoTor.exe"), File.ReadAllText("/proc/" + app.Id + "/cmdline"));
                    app.Kill();
                }
            }
        }

        [Fact]
        public void NoElevateInstallsForAnotherUserAndTheHandOffKeepsTheArguments()
        {
            using (Sandbox box = new Sandbox())
            {
                // The setup, the WebView2 stand-in and the display's key are copied where that
                // user can read them.
                string setup = Path.Combine(box.Root, "setup.exe");
                File.Copy(Sandbox.SetupExe, setup);
                string runtime = Path.Combine(box.Root, "LocalAppData", "Microsoft", "EdgeWebView", "Application", "1.0.0.0");
                Directory.CreateDirectory(runtime);
                File.WriteAllText(Path.Combine(runtime, "msedgewebview2.exe"), "");
                box.Variables["LOCALAPPDATA"] = Path.Combine(box.Root, "LocalAppData");
                string xauth = Environment.GetEnvironmentVariable("XAUTHORITY");
                if (!String.IsNullOrEmpty(xauth))
                {
                    File.Copy(xauth, Path.Combine(box.Root, "xauth"));
                    box.Variables["XAUTHORITY"] = Path.Combine(box.Root, "xauth");
                }
                // Grants everyone access to the sandbox so a setup running as the other user can
                // write the app folder and the log.
                box.Run("chmod", "-R a+rwX " + box.Root);
                // setpriv runs the setup under uid and gid 65534 with no supplementary groups.
                string asNobody = "--reuid=65534 --regid=65534 --clear-groups mono " + setup;

                // /user asks for a per-user install, so the log must never mention elevation.
                Assert.Equal(0, box.Run("setpriv", asNobody + " /user /silent dir=" + box.App));
                Assert.True(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));
                Assert.Equal(box.App, box.UninstallEntry("InstallLocation"));
                Assert.DoesNotContain("Elevation", box.Log);

                // Unelevated, each copy hands off to the next with the same arguments, a trailing
                // backslash included, until the setup is gone.
                string started = "Setup started. Command: " + setup + " /silent dir=" + box.Root + "\\\r\n";
                // Splitting on the line gives one more piece than there are matches, so three
                // pieces mean two copies started.
                Func<int> copiesStarted = () => box.Log.Split(new[] { started }, StringSplitOptions.None).Length - 1;
                Assert.Equal(0, box.Run("setpriv", asNobody + " /silent 'dir=" + box.Root + "\\'"));
                // Polls for up to 10 s until a second copy has logged its start.
                for (int i = 0; i < 100 && copiesStarted() < 2; i++) Thread.Sleep(100);
                File.Delete(setup);
                // pgrep exits 0 while a matching process still runs; deleting the setup stops the
                // chain, and this waits up to 10 s for the last copy to exit.
                for (int i = 0; i < 100 && box.Run("pgrep", "-f " + setup) == 0; i++) Thread.Sleep(100);
                // The whole log is passed as the failure message, so a failed run shows every
                // line.
                Assert.True(copiesStarted() >= 2, box.Log);
            }
        }

        [Fact]
        public void MissingWebView2StopsTheInstallBeforeWriting()
        {
            using (Sandbox box = new Sandbox())
            {
                // LOCALAPPDATA points at a folder with no WebView2 runtime in it.
                box.Variables["LOCALAPPDATA"] = box.Temp;
                // The proxy points at a local port, so any attempt to fetch the runtime cannot
                // reach the network.
                box.Variables["http_proxy"] = "http://127.0.0.1:9";
                Assert.NotEqual(0, box.RunSetup("/silent dir=" + box.App));
                Assert.Contains("Microsoft Edge WebView2 Runtime is required", box.Log);
                // The refusal comes before the app folder is even created.
                Assert.False(Directory.Exists(box.App));
            }
        }
    }
}
