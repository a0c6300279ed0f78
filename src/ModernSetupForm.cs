/*
 * Runs an install or uninstall from a small fixed-size window and keeps the window responsive
 * while the engine works. OnAction reads the user's choices on the UI thread, then hands them to a
 * background thread that calls InstallerEngine. Progress, errors and the result come back through
 * OnUi, which queues each update onto the UI thread. Finish switches the form into its end state
 * and sets the finished flag. Once that flag is set, the same button closes the form instead of
 * starting another run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RendaDex
{
    /// <summary>
    /// The setup window for an install or an uninstall without /silent. The engine runs off the UI
    /// thread, and its progress is marshalled back to the status label and progress bar.
    /// </summary>
    public class ModernSetupForm : Form
    {
        /// <summary>
        /// Folder passed in by the caller; it seeds the install folder box and is handed to
        /// Uninstall as its last argument.
        /// </summary>
        private readonly string customDir;
        private readonly bool isUninstall;
        private readonly TextBox folderBox = new TextBox();
        private readonly CheckBox desktopBox = new CheckBox { Text = "Create a desktop shortcut", Checked = true };
        private readonly CheckBox startMenuBox = new CheckBox { Text = "Create a Start Menu shortcut", Checked = true };
        private readonly CheckBox assocBox = new CheckBox { Text = "Open .nhnote notebook files with EvvoTor", Checked = true };
        /// <summary>
        /// Shares its bounds with desktopBox and stays hidden until Finish hides the install
        /// options after a successful install.
        /// </summary>
        private readonly CheckBox launchBox = new CheckBox { Text = "Launch EvvoTor", Checked = true, Visible = false };
        private readonly CheckBox removeDataBox = new CheckBox { Text = "Also remove my notebooks and personal data" };
        private readonly Label intro = new Label();
        private readonly Label statusLabel = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Button actionButton = new Button();
        /// <summary>
        /// Set only after a successful install; OnAction and Finish read it to launch the app and
        /// to name the folder.
        /// </summary>
        private string installedFolder;
        /// <summary>
        /// Turns the action button into a close button once a run has ended, whether it succeeded
        /// or not.
        /// </summary>
        private bool finished;

        public ModernSetupForm(string customDir, bool isUninstall)
        {
            this.customDir = customDir;
            this.isUninstall = isUninstall;
            Text = (isUninstall ? "EvvoTor Uninstall " : "EvvoTor Setup ") + InstallerEngine.SetupVersion;
            ClientSize = new Size(480, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            intro.SetBounds(20, 16, 440, 40);
            Controls.Add(intro);
            if (isUninstall)
            {
                intro.Text = "EvvoTor will be removed from this computer. Your notebooks are kept.";
                removeDataBox.SetBounds(20, 64, 440, 24);
                Controls.Add(removeDataBox);
                actionButton.Text = "Uninstall";
            }
            else
            {
                intro.Text = "Install EvvoTor into this folder:";
                folderBox.SetBounds(20, 56, 440, 24);
                // An explicit folder wins; otherwise an existing installation is offered, and only
                // when none is found the default directory.
                folderBox.Text = !String.IsNullOrEmpty(customDir) ? customDir : (InstallerEngine.FindExistingInstallation() ?? Program.DefaultInstallDirectory());
                desktopBox.SetBounds(20, 90, 440, 24);
                startMenuBox.SetBounds(20, 116, 440, 24);
                assocBox.SetBounds(20, 142, 440, 24);
                launchBox.SetBounds(20, 90, 440, 24);
                Controls.AddRange(new Control[] { folderBox, desktopBox, startMenuBox, assocBox, launchBox });
                actionButton.Text = "Install";
            }
            statusLabel.SetBounds(20, 180, 440, 40);
            progressBar.SetBounds(20, 224, 440, 20);
            actionButton.SetBounds(370, 258, 90, 28);
            actionButton.Click += OnAction;
            Controls.AddRange(new Control[] { statusLabel, progressBar, actionButton });
            // Pressing Enter triggers the same handler as clicking the button.
            AcceptButton = actionButton;
        }

        private void OnAction(object sender, EventArgs e)
        {
            // Second press after Finish: launches the app only when an install succeeded, the box
            // is ticked and the exe is really there, then closes.
            if (finished)
            {
                if (installedFolder != null && launchBox.Checked && File.Exists(Path.Combine(installedFolder, "EvvoTor.exe")))
                    InstallerEngine.LaunchInstalledApp(Path.Combine(installedFolder, "EvvoTor.exe"));
                Close();
                return;
            }
            // Disabled at once, before the worker starts, so a second click cannot start a
            // parallel run.
            SetInputsEnabled(false);
            // Every control value is copied here on the UI thread, because WinForms controls must
            // not be read from the worker thread.
            string folder = folderBox.Text.Trim();
            bool desktop = desktopBox.Checked, startMenu = startMenuBox.Checked, association = assocBox.Checked;
            bool removeUserData = removeDataBox.Checked;
            Thread worker = new Thread(() =>
            {
                try
                {
                    if (isUninstall)
                    {
                        bool removed = InstallerEngine.Uninstall(false, removeUserData, ShowProgress, customDir);
                        // A false result means the engine refused to remove anything; the button
                        // still becomes Close, but the message says nothing was removed.
                        OnUi(() => Finish(removed ? "EvvoTor has been uninstalled." : "Uninstall was cancelled because EvvoTor is active and could not be closed safely. No files were removed.", removed));
                    }
                    else
                    {
                        InstallerEngine.Install(folder, desktop, startMenu, association, ShowProgress, true);
                        // installedFolder is assigned before Finish because Finish puts it into
                        // the intro text.
                        OnUi(() => { installedFolder = folder; Finish("EvvoTor has been installed.", true); });
                    }
                }
                catch (Exception ex)
                {
                    OnUi(() =>
                    {
                        // A failed uninstall ends the window. A failed install instead shows the
                        // message and re-enables the inputs, leaving the button as Install so the
                        // user can fix the folder and retry.
                        if (isUninstall) Finish(ex.Message, false);
                        else { statusLabel.Text = ex.Message; SetInputsEnabled(true); }
                    });
                }
            });
            // A background thread does not keep the process alive if the window is closed while
            // the engine is still running.
            worker.IsBackground = true;
            worker.Start();
        }

        private void ShowProgress(string message, int percent)
        {
            // ProgressBar.Value throws outside its default 0 to 100 range, so the value is
            // clamped: 150 becomes 100 and -5 becomes 0.
            OnUi(() => { statusLabel.Text = message; progressBar.Value = Math.Max(0, Math.Min(100, percent)); });
        }

        private void OnUi(Action action)
        {
            // BeginInvoke only queues the action, so the worker never waits for the UI. It throws
            // InvalidOperationException once the form's handle is gone, so updates that arrive
            // after the window closes are dropped.
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        private void SetInputsEnabled(bool enabled)
        {
            foreach (Control c in new Control[] { folderBox, desktopBox, startMenuBox, assocBox, removeDataBox, actionButton })
                c.Enabled = enabled;
        }

        /// <summary>
        /// The end state: one button that closes the form (Finish after an install, which may
        /// launch EvvoTor first).
        /// </summary>
        private void Finish(string message, bool success)
        {
            // Always called on the UI thread through OnUi, so setting the flag cannot race with a
            // click.
            finished = true;
            statusLabel.Text = message;
            if (success && !isUninstall)
            {
                foreach (Control c in new Control[] { folderBox, desktopBox, startMenuBox, assocBox }) c.Visible = false;
                launchBox.Visible = true;
                intro.Text = "Setup has finished installing EvvoTor into " + installedFolder + ".";
                actionButton.Text = "Finish";
            }
            else
            {
                actionButton.Text = "Close";
            }
            // Re-enabled here because OnAction disabled the button at the start of the run.
            actionButton.Enabled = true;
        }
    }
}
