/*
 * Drives ModernSetupForm inside the test process as a user would. Each test finds the form's
 * controls by type, sets them and clicks the single button. Because the work finishes on a
 * background thread and reports back through BeginInvoke, WaitFor pumps the message loop until the
 * expected end state appears. The tests cover a finished install, an install error that gives the
 * inputs back, and an uninstall that also removes user data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RendaDex.Tests
{
    /// <summary>The setup window, driven in this process as a user clicks through it.</summary>
    public class SetupFormTests
    {
        public SetupFormTests()
        {
            // xUnit builds a new instance for each test, so every test starts with LOCALAPPDATA
            // set to Sandbox.WebView2StandIn. The install needs it for its runtime check.
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Sandbox.WebView2StandIn);
        }

        private static void WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                // The worker's updates are queued with BeginInvoke and run only when this thread
                // handles messages; without DoEvents the condition could never become true.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // After 60 s the loop gives up and this assertion fails the test.
            Assert.True(done());
        }

        private static Button ClickAction(ModernSetupForm form)
        {
            // Each form variant has exactly one button, so Single finds the action button.
            Button action = form.Controls.OfType<Button>().Single();
            action.PerformClick();
            return action;
        }

        [Fact]
        public void InstallWindowEndsInTheFinishState()
        {
            using (Sandbox box = new Sandbox())
            using (ModernSetupForm form = new ModernSetupForm(null, false))
            {
                form.Show();
                form.Controls.OfType<TextBox>().Single().Text = box.App;
                Button action = ClickAction(form);
                WaitFor(() => action.Text == "Finish");
                Assert.True(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));
                // The launch box becomes visible after a successful install and is ticked by
                // default.
                Assert.True(form.Controls.OfType<CheckBox>().Single(c => c.Text == "Launch EvvoTor").Checked);
            }
        }

        [Fact]
        public void InstallWindowShowsTheErrorAndGivesTheInputsBack()
        {
            using (ModernSetupForm form = new ModernSetupForm(null, false))
            {
                form.Show();
                TextBox folder = form.Controls.OfType<TextBox>().Single();
                // An empty folder makes the install fail, so the test can check the error path.
                folder.Text = "";
                Button action = ClickAction(form);
                // Checked right after the click, before the worker can finish, because OnAction
                // disables the inputs synchronously.
                Assert.False(folder.Enabled);
                WaitFor(() => action.Enabled);
                Assert.Equal("Install", action.Text);
                Assert.True(folder.Enabled);
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.Contains("empty"));
            }
        }

        [Fact]
        public void UninstallWindowRemovesTheAppAndTheChosenData()
        {
            using (Sandbox box = new Sandbox())
            {
                // Installs directly with no shortcuts, no file association and no progress
                // callback, so the form has something to remove.
                InstallerEngine.Install(box.App, false, false, false, null, false);
                Directory.CreateDirectory(Path.Combine(box.App, "data"));
                File.WriteAllText(Path.Combine(box.App, "data", "library.json"), "{}");
                using (ModernSetupForm form = new ModernSetupForm(box.App, true))
                {
                    form.Show();
                    // In uninstall mode the remove-data box is the only checkbox added to the
                    // form.
                    CheckBox removeData = form.Controls.OfType<CheckBox>().Single();
                    Assert.False(removeData.Checked);
                    removeData.Checked = true;
                    Button action = ClickAction(form);
                    WaitFor(() => action.Text == "Close");
                    Assert.False(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));
                    // The data folder is gone only because the box was ticked; by default it is
                    // kept.
                    Assert.False(Directory.Exists(Path.Combine(box.App, "data")));
                }
            }
        }
    }
}
