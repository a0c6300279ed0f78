/*
 * Deploys the EvvoTor desktop app on Windows from a payload embedded in this executable, and takes
 * it off again. A caller may pass a progress callback that receives a message and a percentage.
 * Install refuses downgrades, makes sure the WebView2 runtime is present, and waits for running
 * EvvoTor processes to close. It then backs up notebook index files, authenticates and decrypts
 * the zip payload, and extracts it into the target folder while recording each file it writes in a
 * manifest. Afterwards it copies itself in as uninstall.exe and registers shortcuts, the uninstall
 * entry and file associations, in per-user or all-users locations depending on elevation and
 * folder. Uninstall finds the install folder, removes registration and the listed files while
 * fencing off user data unless asked to delete it, then leaves removal of the running uninstaller
 * to a PowerShell helper.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Net;


namespace RendaDex
{
    /// <summary>
    /// Installs, upgrades and uninstalls EvvoTor. Every path comparison here is case-insensitive.
    /// The install dir, the version cache and the uninstall entry all key on full paths with the
    /// trailing backslash trimmed.
    /// </summary>
    public static class InstallerEngine
    {
        /// <summary>
        /// Compared against the version read from an existing install to refuse downgrades, and
        /// written as DisplayVersion in the uninstall entry. It must parse as a Version, or
        /// InstalledVersionIsNewer returns false for every install.
        /// </summary>
        public const string SetupVersion = "1.3.10";
        /// <summary>
        /// Result of the first FindExistingInstallation call, kept for the rest of the process.
        /// Null is a valid cached answer meaning nothing was found, which is why a separate flag
        /// records that the search has run.
        /// </summary>
        private static string _cachedExistingInstall = null;
        /// <summary>
        /// Distinguishes "not searched yet" from a cached null result, so a machine without EvvoTor
        /// is not probed again on every call.
        /// </summary>
        private static bool _hasSearchedExistingInstall = false;
        /// <summary>
        /// Maps a normalized install folder (full path, trailing backslash trimmed) to a version
        /// string. It is filled from the registry DisplayVersion in GetCandidateInstallDirectories
        /// and from the exe's version resource in FindExistingInstallation and
        /// ReadInstalledVersion. A later write for the same folder replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, string> _versionCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Encryption parameters matching the packager
        private static readonly byte[] EncryptionKey = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        /// <summary>
        /// Keys the HMAC-SHA256 that authenticates the payload header and ciphertext before
        /// EncryptionKey is used to decrypt it.
        /// </summary>
        private static readonly byte[] MacKey = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        // Legacy files written root-level by old setup builds (the app folder is now separate).
        private static readonly string[] LegacyExtraFiles = new string[] {
            "README.md", "VALIDATION.md", "APPROVED_PLANS.md", "PLAN_IMPLEMENTATION.md", "EvvoTor-icon.png",
            "docs/LICENSE.txt", "docs/PRIVACY.md", "docs/TERMS.md", "docs/README.md",
            "samples/Handwriting-And-OCR-Demo.nhnote", "samples/Welcome-To-EvvoTor.nhnote",
            "templates/blank.json", "templates/canvas-mindmap.json", "templates/cornell-notes.json",
            "templates/daily-planner.json", "templates/dot-grid.json", "templates/engineering-hex.json",
            "templates/grid-5mm.json", "templates/meeting-minutes.json", "templates/music-manuscript.json",
            "templates/ruled-college.json", "templates/ruled-wide.json", "templates/weekly-spread.json"
        };
        /// <summary>
        /// Each folder is deleted only when it is empty after the LegacyExtraFiles pass. A folder
        /// still holding anything not on that list, such as a file the user added, stays.
        /// </summary>
        private static readonly string[] LegacyExtraFolders = new string[] {
            "docs", "samples", "templates"
        };

        /// <summary>
        /// Called after association keys are written or removed so that Explorer rereads file
        /// associations.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Used only as the fallback that schedules deletion of the running uninstaller at the next
        /// reboot. SetLastError lets the failure code be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileExW(string existingFileName, string newFileName, int flags);

        /// <summary>
        /// Event and flag pair passed to SHChangeNotify with null item pointers to announce that
        /// file associations changed.
        /// </summary>
        private const uint SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0;
        /// <summary>
        /// With a null destination, MoveFileEx marks the source file for deletion when Windows next
        /// starts.
        /// </summary>
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

        /// <summary>
        /// Returns registry InstallLocation values first (HKLM, then HKCU), followed by the default
        /// folders under Program Files, Program Files (x86) and LocalAppData\Programs. Entries are
        /// not normalized or deduplicated here; FindExistingInstallation and Install normalize them
        /// and skip repeats. As a side effect, a DisplayVersion found next to an InstallLocation is
        /// stored in the version cache.
        /// </summary>
        public static List<string> GetCandidateInstallDirectories()
        {
            List<string> candidates = new List<string>();
            // A hive that cannot be opened or read is skipped by the catch and only loses its
            // registry candidate.
            foreach (RegistryKey hive in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey uninstallKey = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvvoTor"))
                    {
                        // Values are read with "as string", so a value of any other registry type
                        // counts as absent.
                        string installLocation = uninstallKey == null ? null : uninstallKey.GetValue("InstallLocation") as string;
                        string displayVersion = uninstallKey == null ? null : uninstallKey.GetValue("DisplayVersion") as string;
                        if (!String.IsNullOrWhiteSpace(installLocation))
                        {
                            candidates.Add(installLocation);
                            if (!String.IsNullOrWhiteSpace(displayVersion))
                            {
                                // The key is normalized the same way as in
                                // FindExistingInstallation and ReadInstalledVersion, so
                                // "C:\Apps\EvvoTor\" and "c:\apps\evvotor" reach the same entry. A
                                // malformed path throws in GetFullPath and is simply not cached.
                                try { _versionCache[Path.GetFullPath(installLocation).TrimEnd('\\')] = displayVersion.Trim(); } catch { }
                            }
                        }
                    }
                }
                catch { }
            }

            // These defaults are added whether or not the folders exist. Callers check for
            // EvvoTor.exe themselves.
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string localApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            candidates.Add(Path.Combine(programFiles, "EvvoTor"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "EvvoTor"));
            candidates.Add(Path.Combine(localApps, "EvvoTor"));
            candidates.Add(Path.Combine(localApps, "EvvoTor"));
            return candidates;
        }

        /// <summary>
        /// Picks the candidate folder whose EvvoTor.exe reports the highest version, and returns
        /// null when no candidate holds that exe.
        /// </summary>
        public static string FindExistingInstallation()
        {
            // The answer, including null, is computed once per process. An install made later in
            // the same run does not refresh it.
            if (_hasSearchedExistingInstall) return _cachedExistingInstall;
            List<string> candidates = GetCandidateInstallDirectories();
            string bestDir = null;
            Version bestVersion = null;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in candidates)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(candidate)) continue;
                    string full = Path.GetFullPath(candidate).TrimEnd('\\');
                    // The seen set compares normalized paths case-insensitively, so a folder
                    // listed both from the registry and as a default is probed only once.
                    if (!seen.Add(full)) continue;
                    string exe = Path.Combine(full, "EvvoTor.exe");
                    if (!File.Exists(exe)) continue;
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
                    // ProductVersion is preferred; FileVersion is used when ProductVersion is
                    // blank.
                    string raw = !String.IsNullOrWhiteSpace(info.ProductVersion) ? info.ProductVersion : info.FileVersion;
                    Version parsed;
                    if (!Version.TryParse(raw, out parsed)) parsed = new Version(0,0,0,0);
                    else _versionCache[full] = parsed.ToString(3);
                    // Strict greater-than keeps the earlier candidate on a tie, so a registry
                    // location beats a default folder with the same version. Example: A at 1.2.5
                    // followed by B at 1.3.0 gives B; if B were also 1.2.5, A stays.
                    if (bestDir == null || parsed > bestVersion) { bestDir = full; bestVersion = parsed; }
                }
                catch { }
            }
            _cachedExistingInstall = bestDir;
            _hasSearchedExistingInstall = true;
            return _cachedExistingInstall;
        }

        /// <summary>
        /// Returns a three-part version string for the folder's EvvoTor.exe. It returns null when
        /// the folder is blank, the exe is absent or any step throws.
        /// </summary>
        public static string ReadInstalledVersion(string directory)
        {
            if (String.IsNullOrWhiteSpace(directory)) return null;
            try
            {
                // Normalized like the cache keys so that lookups match entries written by the two
                // search methods.
                string dir = Path.GetFullPath(directory).TrimEnd('\\');
                string exe = Path.Combine(dir, "EvvoTor.exe");
                if (!File.Exists(exe)) return null;
                string cached;
                // A cached value is returned only after the exe is confirmed to exist, so a
                // removed install reports null even if it was cached earlier. The cached value may
                // come from the registry DisplayVersion or from the exe, whichever was written
                // last.
                if (_versionCache.TryGetValue(dir, out cached) && !String.IsNullOrWhiteSpace(cached)) return cached;
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
                string raw = !String.IsNullOrWhiteSpace(info.ProductVersion) ? info.ProductVersion : info.FileVersion;
                Version parsed;
                // A parseable version is shortened to major.minor.build, and anything else is
                // returned as read. A blank result is returned without being cached.
                string normalized = Version.TryParse(raw, out parsed) ? parsed.ToString(3) : raw;
                if (!String.IsNullOrWhiteSpace(normalized)) _versionCache[dir] = normalized;
                return normalized;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only when both the installed version and SetupVersion parse, the installed one is
        /// strictly higher, and it is not one of the pre-public test builds. Example: an installed
        /// "1.4.0" against setup 1.3.10 gives true, so Install refuses; an installed "1.3.10" gives
        /// false, which allows a same-version reinstall.
        /// </summary>
        public static bool InstalledVersionIsNewer(string directory)
        {
            Version installed, setup;
            return Version.TryParse(ReadInstalledVersion(directory), out installed) &&
                Version.TryParse(SetupVersion, out setup) && installed > setup &&
                !IsPrePublicTestBuildBelow(installed, setup);
        }

        /// <summary>Pre-launch test builds were numbered 1.2.0 through 1.4.37.</summary>
        public static bool IsPrePublicTestBuildBelow(Version installed, Version setup)
        {
            // Returns true only when the setup is older than 1.2.0 and the installed build lies in
            // 1.2.0 to 1.4.37 inclusive. InstalledVersionIsNewer then does not count that build as
            // newer. Example: setup 1.1.0 with installed 1.4.5 gives true. With SetupVersion at
            // 1.3.10 the first test fails, so the result is false.
            Version first = new Version(1, 2, 0);
            Version lastPrePublic = new Version(1, 4, 37);
            return setup < first && installed >= first && installed <= lastPrePublic;
        }

        /// <summary>
        /// Starts the installed app. Any failure to launch is swallowed, so the caller sees no
        /// error.
        /// </summary>
        public static void LaunchInstalledApp(string exePath)
        {
            try
            {
                string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                // When this process is elevated, the exe path is handed to explorer.exe, so the
                // app is started by the shell and not as a child of this elevated process.
                // Otherwise the exe is started directly through ShellExecute.
                if (Program.IsAdministrator() && File.Exists(explorer))
                    Process.Start(new ProcessStartInfo(explorer, "\"" + exePath + "\"") { UseShellExecute = false });
                else
                    Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
            }
            catch { }
        }

        public static bool IsWebView2Installed()
        {
            try
            {
                string[] programFilesDirs = new string[] {
                    Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                    Environment.GetEnvironmentVariable("ProgramFiles"),
                    Environment.GetEnvironmentVariable("LOCALAPPDATA")
                };
                // ProgramFiles(x86), ProgramFiles and LOCALAPPDATA are tried in that order, and an
                // unset variable is skipped.
                foreach (string programFiles in programFilesDirs)
                {
                    if (!String.IsNullOrEmpty(programFiles))
                    {
                        string basePath = Path.Combine(programFiles, "Microsoft\\EdgeWebView\\Application");
                        if (Directory.Exists(basePath))
                        {
                            // Every subfolder is treated as a version folder, and the first one
                            // holding the exe ends the search.
                            string[] versions = Directory.GetDirectories(basePath);
                            foreach (string ver in versions)
                            {
                                if (File.Exists(Path.Combine(ver, "msedgewebview2.exe")))
                                    return true;
                            }
                        }
                    }
                }

                // The client key is looked up under the WOW6432Node path and the native paths,
                // each one in HKLM and then in HKCU.
                string[] regPaths = new string[] {
                    @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-6E3A3A350701}",
                    @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-6E3A3A350701}",
                    @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-6E3A3A350701}"
                };
                foreach (string path in regPaths)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                    {
                        if (key != null)
                        {
                            object pv = key.GetValue("pv");
                            if (pv != null && !String.IsNullOrEmpty(pv.ToString()) && pv.ToString() != "0.0.0.0")
                                return true;
                        }
                    }
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                    {
                        if (key != null)
                        {
                            object pv = key.GetValue("pv");
                            if (pv != null && !String.IsNullOrEmpty(pv.ToString()) && pv.ToString() != "0.0.0.0")
                                return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns true at once when the runtime is already detected. Otherwise it downloads the
        /// bootstrapper into a fresh temp folder, requires a Microsoft signature, runs it silently,
        /// waits and checks again. Any failure returns false with the exception message in error.
        /// The temp folder is removed in every case.
        /// </summary>
        public static bool EnsureWebView2Installed(out string error)
        {
            error = null;
            if (IsWebView2Installed()) return true;
            // A new GUID in "N" form (32 hex digits, no dashes) gives each attempt its own folder,
            // so leftovers from an earlier attempt are never reused.
            string tempDir = Path.Combine(Path.GetTempPath(), "EvvoTor-WV2-" + Guid.NewGuid().ToString("N"));
            string installerPath = Path.Combine(tempDir, "MicrosoftEdgeWebview2Setup.exe");
            try
            {
                // Trust.CreatePrivateDirectory receives the elevation state, and the download is
                // written only into this folder.
                Trust.CreatePrivateDirectory(tempDir, Program.IsAdministrator());
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "EvvoTor-Setup/1.3.10");
                    client.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", installerPath);
                }
                // The signature check runs before any process is started. An unsigned file throws
                // into the catch, so it is never executed.
                if (!Trust.IsMicrosoftSigned(installerPath))
                    throw new InvalidOperationException("The downloaded WebView2 installer is not signed by Microsoft, so it was not run.");
                // Process.Start can return null without throwing, and that case is turned into an
                // error. WaitForExit has no timeout, so Install blocks until the bootstrapper
                // finishes.
                using (Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/silent /install",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                })) { if (p == null) throw new InvalidOperationException("The WebView2 installer did not start."); p.WaitForExit(); }
                // The bootstrapper's exit code is not read. Success is judged only by detecting
                // the runtime again.
                if (!IsWebView2Installed()) throw new InvalidOperationException("WebView2 was not detected after installation.");
                return true;
            }
            catch (Exception ex)
            {
                // This message becomes the tail of the "WebView2 Runtime is required" error that
                // Install throws.
                error = ex.Message;
                return false;
            }
            finally
            {
                // Runs after both success and failure. A failed delete is ignored and leaves the
                // temp folder behind.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
            }
        }

        // Remove files/folders that old installers wrote loose at the root (docs/, samples/, templates/, etc.).
        // Notebooks are never touched: we only remove an explicit list of known legacy extras.
        private static void RemoveLegacyExtras(string targetDir, string logFile)
        {
            // Each file and each folder is handled in its own try, so one locked or denied item
            // does not stop the rest.
            try
            {
                // The trailing separator keeps the prefix test below from matching a sibling
                // folder.
                string basePath = Path.GetFullPath(targetDir).TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (string rel in LegacyExtraFiles)
                {
                    try
                    {
                        // List entries use forward slashes, which are converted before joining,
                        // and the resolved path must still start with basePath. Example: with base
                        // "C:\Apps\EvvoTor\", "docs/LICENSE.txt" resolves to
                        // "C:\Apps\EvvoTor\docs\LICENSE.txt" and passes.
                        string f = Path.GetFullPath(Path.Combine(basePath, rel.Replace('/', '\\')));
                        if (f.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && File.Exists(f))
                            File.Delete(f);
                    }
                    catch { }
                }
                foreach (string rel in LegacyExtraFolders)
                {
                    try
                    {
                        string d = Path.Combine(basePath, rel);
                        // Only remove folders that are now empty after legacy files were deleted above.
                        if (Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0)
                            Directory.Delete(d);
                    }
                    catch { }
                }
                // The log line is written whether or not anything was actually removed.
                File.AppendAllText(logFile, String.Format("[{0}] Removed legacy notes and sample folders from the app folder.\r\n", DateTime.Now));
            }
            catch { }
        }

        /// <summary>
        /// Lets every progress call site pass a null callback, as Uninstall does for silent and
        /// dialog-driven runs.
        /// </summary>
        private static void Report(Action<string, int> progress, string msg, int pct)
        {
            if (progress != null)
                progress(msg, pct);
        }

        /// <summary>
        /// Runs the whole install in a fixed order and throws on the first fatal problem after
        /// logging it. Optional steps such as the uninstaller copy, shortcuts and the refresh of
        /// other folders swallow their own errors. The callback sees percentages rising from 6 to
        /// 100. isInteractive decides whether a running EvvoTor triggers a prompt or a bounded
        /// wait.
        /// </summary>
        public static void Install(string targetDir, bool desktopShortcut, bool startMenuShortcut, bool fileAssoc, Action<string, int> progress, bool isInteractive = true)
        {
            // Install and uninstall runs all append to this one log in the temp folder; nothing
            // here truncates it.
            string logFile = Path.Combine(Path.GetTempPath(), "evvotor_setup.log");
            try
            {
                // Runs before anything on disk changes, so a refused downgrade leaves the existing
                // install untouched.
                if (InstalledVersionIsNewer(targetDir))
                    throw new InvalidOperationException("A newer version of EvvoTor is already installed at " + targetDir + ". This setup will not replace it.");
                bool is64 = Environment.Is64BitOperatingSystem;
                string archName = is64 ? "64-bit (x64)" : "32-bit (x86)";
                File.AppendAllText(logFile, String.Format("[{0}] Starting install to: {1} ({2})\r\n", DateTime.Now, targetDir, archName));

                Report(progress, "Preparing installation environment...", 6);
                Thread.Sleep(60);

                // Prerequisites (WebView2)
                bool wvInstalled = IsWebView2Installed();
                // The runtime step comes before the target folder is created or any process is
                // asked to close. A failure here throws with nothing else changed.
                if (!wvInstalled)
                {
                    Report(progress, "Installing Microsoft Edge WebView2 Runtime...", 10);
                    string err;
                    if (!EnsureWebView2Installed(out err))
                        throw new InvalidOperationException("Microsoft Edge WebView2 Runtime is required. " + err);
                    File.AppendAllText(logFile, String.Format("[{0}] Installed Microsoft Edge WebView2 Evergreen Runtime.\r\n", DateTime.Now));
                }
                else
                {
                    File.AppendAllText(logFile, String.Format("[{0}] Prerequisite verified: Microsoft Edge WebView2 runtime is present.\r\n", DateTime.Now));
                }

                if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);

                // Must succeed before the backup and before any file is overwritten, because a
                // running EvvoTor may hold the files about to be replaced. A refusal throws
                // OperationCanceledException, which the catch logs and rethrows.
                if (!EnsureProcessesClosedGracefully(progress, isInteractive, logFile))
                    throw new OperationCanceledException("Installation was aborted because EvvoTor is active and could not be closed safely. User notes and files were not modified.");

                // Under-install backup: snapshot any notebook/settings DB that EvvoTor was
                // running against at the time of install, before new binaries are laid down.
                BackupActiveUserData(targetDir, logFile);

                // Proactively clean up legacy/corrupted WebView2 user data folders if found
                // Ensures 100% clean slate during reinstall to avoid stale/corrupt states
                try {
                    // Runs only after EnsureProcessesClosedGracefully has returned true, so
                    // EvvoTor itself is no longer running. A delete failure is ignored and the
                    // folder stays.
                    string wvFolder = Path.Combine(targetDir, "EvvoTor.exe.WebView2");
                    if (Directory.Exists(wvFolder)) Directory.Delete(wvFolder, true);
                } catch { }

                Report(progress, "Preparing installation files...", 16);
                Thread.Sleep(80);

                List<string> installedFiles = new List<string>();
                string basePath = Path.GetFullPath(targetDir);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar;

                Assembly asm = Assembly.GetExecutingAssembly();
                // When the resource is absent, the whole extraction block is skipped and the later
                // steps still run with an empty file list.
                using (Stream s = asm.GetManifestResourceStream("EvvoTorPayload"))
                {
                    if (s != null)
                    {
                        Report(progress, "Decrypting secure package payload...", 28);
                        Thread.Sleep(350);

                        using (MemoryStream src = new MemoryStream())
                        {
                            // The whole resource is buffered because the HMAC must cover all of
                            // the ciphertext before any of it is decrypted.
                            s.CopyTo(src);
                            byte[] rawBytes = src.ToArray();

                            byte[] iv = null;
                            int cipherOffset = 0;
                            // NHP2 header: 16-byte IV and an HMAC-SHA256 over header and ciphertext,
                            // which is verified before any decryption.
                            if (rawBytes.Length >= 52 && rawBytes[0] == 0x4E && rawBytes[1] == 0x48 && rawBytes[2] == 0x50 && rawBytes[3] == 0x32)
                            {
                                // Header layout: bytes 0-3 are the magic, 4-19 the IV, 20-51 the
                                // MAC, and the ciphertext starts at 52. A buffer shorter than 52
                                // bytes, or one without the magic, leaves iv null and is rejected
                                // below.
                                iv = new byte[16];
                                Buffer.BlockCopy(rawBytes, 4, iv, 0, 16);
                                byte[] expectedMac = new byte[32];
                                Buffer.BlockCopy(rawBytes, 20, expectedMac, 0, 32);
                                cipherOffset = 52;
                                using (HMACSHA256 hmac = new HMACSHA256(MacKey))
                                {
                                    // The MAC covers bytes 0-19 (magic and IV) and then the
                                    // ciphertext, skipping the stored MAC itself. A null output
                                    // buffer means the call only feeds the hash.
                                    hmac.TransformBlock(rawBytes, 0, 20, null, 0);
                                    hmac.TransformFinalBlock(rawBytes, cipherOffset, rawBytes.Length - cipherOffset);
                                    byte[] actual = hmac.Hash;
                                    int diff = 0;
                                    // Each byte pair is XORed and ORed into diff, so all 32 bytes
                                    // are compared before the outcome is known. Any mismatch
                                    // leaves diff non-zero and aborts.
                                    for (int i = 0; i < 32; i++) diff |= expectedMac[i] ^ actual[i];
                                    if (diff != 0) throw new InvalidDataException("Installation aborted: Payload HMAC-SHA256 authentication failed.");
                                }
                            }
                            // A payload without the header is refused outright and is never
                            // decrypted without authentication.
                            if (iv == null) throw new InvalidDataException("Installation aborted: the package payload is not authenticated.");

                            // AES in CBC mode with PKCS7 padding, keyed by EncryptionKey and the
                            // header IV. A padding error while reading throws a
                            // CryptographicException, which the outer catch logs and rethrows.
                            using (Aes aes = Aes.Create())
                            {
                                aes.Key = EncryptionKey;
                                aes.IV = iv;
                                aes.Mode = CipherMode.CBC;
                                aes.Padding = PaddingMode.PKCS7;

                                // A read-only view over just the ciphertext part of rawBytes, made
                                // without copying it.
                                using (MemoryStream ms = new MemoryStream(rawBytes, cipherOffset, rawBytes.Length - cipherOffset, false))
                                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                                using (MemoryStream decryptedMs = new MemoryStream())
                                {
                                    // Decrypts in 64 KiB chunks into memory. The loop ends when
                                    // Read returns 0 at the end of the stream.
                                    byte[] buffer = new byte[65536];
                                    int bytesRead;
                                    while ((bytesRead = cs.Read(buffer, 0, buffer.Length)) > 0)
                                        decryptedMs.Write(buffer, 0, bytesRead);
                                    decryptedMs.Position = 0;

                                    // Fewer than four plaintext bytes cannot hold a zip, so the
                                    // payload is rejected before the archive is opened.
                                    if (decryptedMs.Length < 4)
                                        throw new InvalidDataException("Installation aborted: Decrypted payload package is empty or corrupted.");

                                    // Cryptographic SHA-256 verification
                                    using (SHA256 sha = SHA256.Create())
                                    {
                                        // The digest is only written to the log together with the
                                        // size. The stream is rewound afterwards because
                                        // ComputeHash reads to the end and ZipArchive must start
                                        // at position 0.
                                        byte[] hash = sha.ComputeHash(decryptedMs);
                                        decryptedMs.Position = 0;
                                        string hashStr = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                                        File.AppendAllText(logFile, String.Format("[{0}] Payload integrity verified (SHA256: {1}, Size: {2} bytes).\r\n", DateTime.Now, hashStr, decryptedMs.Length));
                                    }

                                    // Entries are handled in archive order. A later entry with the
                                    // same destination overwrites the earlier one, since every
                                    // extraction passes overwrite true.
                                    using (ZipArchive archive = new ZipArchive(decryptedMs, ZipArchiveMode.Read))
                                    {
                                        int totalEntries = archive.Entries.Count;
                                        int processed = 0;
                                        Report(progress, String.Format("Deploying EvvoTor {0} runtime...", archName), 40);

                                        foreach (ZipArchiveEntry entry in archive.Entries)
                                        {
                                            processed++;
                                            // Directory entries have an empty Name and are
                                            // skipped. Folders are created on demand when a file
                                            // inside them is extracted.
                                            if (String.IsNullOrEmpty(entry.Name)) continue;

                                            // Any entry that resolves outside basePath, such as
                                            // "../x.dll", throws and aborts the install. Files
                                            // extracted before it stay on disk.
                                            string extractPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                                            if (!extractPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                                                throw new System.Security.SecurityException("Zip traversal security violation detected in entry: " + entry.FullName);

                                            // Only the exe matching the OS bitness is written,
                                            // always as EvvoTor.exe in the target root, whatever
                                            // folder the entry sits in. On 64-bit, both
                                            // "EvvoTor.exe" and "EvvoTor-x64.exe" entries land on
                                            // the same file, and the later one wins.
                                            if (entry.Name.Equals("EvvoTor-x86.exe", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // On 64-bit Windows the x86 exe is skipped entirely
                                                // and not recorded.
                                                if (!is64)
                                                {
                                                    string destExe = Path.Combine(targetDir, "EvvoTor.exe");
                                                    entry.ExtractToFile(destExe, true);
                                                    installedFiles.Add("EvvoTor.exe");
                                                }
                                            }
                                            else if (entry.Name.Equals("EvvoTor.exe", StringComparison.OrdinalIgnoreCase) ||
                                                     entry.Name.Equals("EvvoTor-x64.exe", StringComparison.OrdinalIgnoreCase))
                                            {
                                                if (is64)
                                                {
                                                    string destExe = Path.Combine(targetDir, "EvvoTor.exe");
                                                    entry.ExtractToFile(destExe, true);
                                                    installedFiles.Add("EvvoTor.exe");
                                                }
                                            }
                                            else
                                            {
                                                // Only entries other than the exe keep their folder
                                                // layout from the archive.
                                                string parent = Path.GetDirectoryName(extractPath);
                                                if (!Directory.Exists(parent))
                                                    Directory.CreateDirectory(parent);

                                                entry.ExtractToFile(extractPath, true);
                                                string rel = extractPath.Substring(basePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                                installedFiles.Add(rel.Replace('\\', '/'));
                                                
                                                // Entries other than the exe move the bar from 40
                                                // toward 75. Example: entry 10 of 20 gives 40 + 0.5
                                                // × 35 = 57.5, truncated to 57. processed also
                                                // counts skipped and exe entries, so the value can
                                                // jump.
                                                int progPct = 40 + (int)(((double)processed / totalEntries) * 35.0);
                                                Report(progress, "Writing " + entry.Name + "...", progPct);
                                                Thread.Sleep(30);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Clean up stale root-level legacy files and folders left by older setup builds.
                RemoveLegacyExtras(targetDir, logFile);


                string appExe = Path.Combine(targetDir, "EvvoTor.exe");
                string uninstallerExe = Path.Combine(targetDir, "uninstall.exe");
                string manifestFile = Path.Combine(targetDir, "install.manifest");

                Report(progress, "Registering uninstaller...", 78);
                Thread.Sleep(200);
                try {
                    // The running setup executable is copied in as uninstall.exe, which is what
                    // the UninstallString points at. If the copy fails, the file is neither
                    // present nor recorded.
                    File.Copy(Application.ExecutablePath, uninstallerExe, true);
                    installedFiles.Add("uninstall.exe");
                } catch { }
                
                try {
                    // The manifest lists itself so that Uninstall's manifest pass removes it too.
                    // If the write fails, no manifest exists and Uninstall falls back to its fixed
                    // list of known files.
                    installedFiles.Add("install.manifest");
                    File.WriteAllLines(manifestFile, installedFiles.ToArray());
                } catch { }

                // Repair any other known EvvoTor install folders found (e.g. an older
                // or corrupted leftover copy elsewhere) so the app launches from the
                // freshly-installed, integrity-verified files and not a corrupted copy.
                try
                {
                    // Any other known install folder that already holds EvvoTor.exe gets this
                    // install's exe, uninstaller and manifest copied over it. Folders without the
                    // exe are left alone. The target itself is skipped by normalized path.
                    string selfNorm = Path.GetFullPath(targetDir).TrimEnd('\\');
                    // Candidates come fresh from the registry and the default folders, not from
                    // FindExistingInstallation's cached result.
                    foreach (string other in GetCandidateInstallDirectories())
                    {
                        try
                        {
                            if (String.IsNullOrWhiteSpace(other)) continue;
                            string otherNorm = Path.GetFullPath(other).TrimEnd('\\');
                            if (otherNorm.Equals(selfNorm, StringComparison.OrdinalIgnoreCase)) continue;
                            string otherExe = Path.Combine(otherNorm, "EvvoTor.exe");
                            // Both checks matter: only folders that already hold an EvvoTor.exe
                            // are touched, and nothing is copied if this install produced no exe.
                            if (File.Exists(otherExe) && File.Exists(appExe))
                            {
                                File.Copy(appExe, otherExe, true);
                                string otherUninstaller = Path.Combine(otherNorm, "uninstall.exe");
                                if (File.Exists(uninstallerExe)) File.Copy(uninstallerExe, otherUninstaller, true);
                                string otherManifest = Path.Combine(otherNorm, "install.manifest");
                                if (File.Exists(manifestFile)) File.Copy(manifestFile, otherManifest, true);
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // Computed once and used for both shortcut locations, so the desktop and Start
                // Menu shortcuts share one scope.
                bool perMachine = IsPerMachineInstall(targetDir);

                if (desktopShortcut)
                {
                    Report(progress, "Creating Desktop shortcut...", 84);
                    Thread.Sleep(200);
                    // Per-machine installs put the shortcut on the all-users desktop, others on
                    // the current user's desktop. CreateLnk ignores its own failures.
                    string lnk = Path.Combine(Environment.GetFolderPath(perMachine ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), "EvvoTor.lnk");
                    CreateLnk(lnk, appExe, "EvvoTor - Private Local-First Notes");
                }

                // Start Menu shortcut lives under the same scope as the install (per-machine
                // installs go into the all-users Programs folder, otherwise the user's).
                if (startMenuShortcut)
                {
                    Report(progress, "Creating Start Menu shortcut...", 90);
                    Thread.Sleep(200);
                    string smLnk = Path.Combine(Environment.GetFolderPath(perMachine ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), "EvvoTor.lnk");
                    CreateLnk(smLnk, appExe, "EvvoTor - Private Local-First Notes");
                    // If we just switched to per-machine scope, drop any old per-user shortcut.
                    if (perMachine)
                    {
                        try
                        {
                            // Deletes the current user's Start Menu shortcut so the entry is not
                            // listed twice beside the all-users one.
                            string oldUserLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EvvoTor.lnk");
                            if (File.Exists(oldUserLnk)) File.Delete(oldUserLnk);
                        }
                        catch { }
                    }
                }

                Report(progress, "Registering in Windows Installed Apps...", 94);
                Thread.Sleep(200);
                // Always written to HKCU and also to HKLM when elevated. The installed file list
                // is used to size the entry.
                RegisterUninstallKey(targetDir, appExe, uninstallerExe, installedFiles);

                // Optional. When it is skipped, no association keys are written and Explorer is
                // not notified.
                if (fileAssoc)
                {
                    Report(progress, "Registering .nhnote notebook file association...", 98);
                    Thread.Sleep(200);
                    RegisterFileAssociation(appExe);
                }

                Report(progress, "Installation complete!", 100);
                Thread.Sleep(300);
                File.AppendAllText(logFile, String.Format("[{0}] Install completed successfully.\r\n", DateTime.Now));
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the exception with its original stack, so callers see
                // the step that failed.
                File.AppendAllText(logFile, String.Format("[{0}] Install error: {1}\r\nStack: {2}\r\n", DateTime.Now, ex.Message, ex.StackTrace));
                throw;
            }
        }

        /// <summary>
        /// Returns true only to callers that pass a progress callback; without one, success ends
        /// the process through Environment.Exit(0). silent suppresses all dialogs, removeUserData
        /// also deletes notebook folders, and targetDir overrides folder discovery. Failures are
        /// logged, then rethrown when progress is set and otherwise returned as false.
        /// </summary>
        public static bool Uninstall(bool silent, bool removeUserData = false, Action<string, int> progress = null, string targetDir = null)
        {
            string logFile = Path.Combine(Path.GetTempPath(), "evvotor_setup.log");
            try
            {
                // The confirmation dialog appears only for a non-silent run without a progress
                // callback. Callers that pass a callback get no confirmation here.
                if (!silent && progress == null)
                {
                    DialogResult ans = MessageBox.Show("Are you sure you want to completely uninstall EvvoTor from your computer?\r\n\r\nYour handwritten notes and personal notebooks will remain safely preserved.", "EvvoTor Uninstaller", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (ans != DialogResult.Yes) return false;
                }

                Report(progress, "Checking running processes...", 10);
                // No progress callback and no log file are passed, so the wait is neither reported
                // nor logged. The Retry/Cancel prompt appears unless the run is silent and has no
                // callback, in which case it falls back to the timed wait.
                if (!EnsureProcessesClosedGracefully(null, !silent || progress != null, null))
                {
                    if (!silent && progress == null)
                        MessageBox.Show("Uninstall was cancelled because EvvoTor is active and could not be closed safely.\n\nNo files were removed.", "EvvoTor Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // Without targetDir, the folder holding the running executable is used. When this
                // runs as the uninstall.exe that Install copied, that folder is the install
                // folder.
                string installDir = !String.IsNullOrEmpty(targetDir) ? Path.GetFullPath(targetDir) : Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);

                // Defensive: if the resolved directory doesn't look like a real EvvoTor
                // install, look up the uninstall registry entry for the actual install dir.
                if (!File.Exists(Path.Combine(installDir, "EvvoTor.exe")))
                {
                    try
                    {
                        // Reached only when the folder chosen above has no EvvoTor.exe. HKLM is
                        // tried before HKCU, and the first InstallLocation holding the exe wins.
                        foreach (RegistryKey hive in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
                        {
                            using (RegistryKey uninstKey = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvvoTor"))
                            {
                                object iloc = uninstKey == null ? null : uninstKey.GetValue("InstallLocation");
                                if (iloc != null && !String.IsNullOrEmpty(iloc.ToString()) && File.Exists(Path.Combine(iloc.ToString(), "EvvoTor.exe")))
                                {
                                    installDir = Path.GetFullPath(iloc.ToString());
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                }

                if (!File.Exists(Path.Combine(installDir, "EvvoTor.exe")))
                {
                    // Last-ditch fallback: look up any known candidate install directory.
                    string candidate = FindExistingInstallation();
                    // FindExistingInstallation returns its first cached answer, so an earlier call
                    // in the same process decides this fallback.
                    if (!String.IsNullOrEmpty(candidate) && File.Exists(Path.Combine(candidate, "EvvoTor.exe")))
                        installDir = candidate;
                }

                // The trailing separator is needed by the StartsWith checks below, which would
                // otherwise also match a sibling folder with the same prefix.
                if (!installDir.EndsWith(Path.DirectorySeparatorChar.ToString())) installDir += Path.DirectorySeparatorChar;

                Report(progress, "Removing shortcuts and registration...", 30);

                // Shortcuts are removed from both per-user and all-users locations, whichever
                // scope the install used.
                Environment.SpecialFolder[] shortcutFolders = new Environment.SpecialFolder[] {
                    Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs,
                    Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.CommonPrograms
                };
                foreach (Environment.SpecialFolder folder in shortcutFolders)
                {
                    try
                    {
                        string d = Path.Combine(Environment.GetFolderPath(folder), "EvvoTor.lnk");
                        if (File.Exists(d)) File.Delete(d);
                    }
                    catch { }
                }

                // The false argument makes a missing key no error. HKLM deletions fail without
                // elevation and are ignored, each in its own try so one failure does not skip the
                // rest.
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvvoTor", false); } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvvoTor", false); } catch { }

                // Removes the association keys that RegisterFileAssociation writes, first from
                // HKCU and then the same set from HKLM.
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.nhnote", false); } catch { }
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.nhbackup", false); } catch { }
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\EvvoTor.Note", false); } catch { }
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\EvvoTor.Backup", false); } catch { }
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\EvvoTor.exe", false); } catch { }
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\EvvoTor.AssocFile.PDF", false); } catch { }
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.pdf\OpenWithList\EvvoTor.exe", false); } catch { }
                // Only EvvoTor's value is removed from the shared .pdf OpenWithProgids key,
                // leaving other programs' entries in place.
                try {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", true))
                        if (k != null) k.DeleteValue("EvvoTor.AssocFile.PDF", false);
                } catch { }
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\EvvoTor", false); } catch { }
                try {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                        if (k != null) k.DeleteValue("EvvoTor", false);
                } catch { }

                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\.nhnote", false); } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\.nhbackup", false); } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\EvvoTor.Note", false); } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\EvvoTor.Backup", false); } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\Applications\EvvoTor.exe", false); } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\EvvoTor.AssocFile.PDF", false); } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\.pdf\OpenWithList\EvvoTor.exe", false); } catch { }
                try {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", true))
                        if (k != null) k.DeleteValue("EvvoTor.AssocFile.PDF", false);
                } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\EvvoTor", false); } catch { }
                try {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\RegisteredApplications", true))
                        if (k != null) k.DeleteValue("EvvoTor", false);
                } catch { }

                // Explorer is notified once, after both hives have been cleaned.
                try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero); } catch { }

                string manifestFile = Path.Combine(installDir, "install.manifest");
                // Gets a trailing separator below and serves as a prefix fence for the manifest
                // pass. It is deleted only when removeUserData is set.
                string dataDir = Path.GetFullPath(Path.Combine(installDir, "data")); // Legacy data folder
                string dataDirNorm = dataDir;
                if (!dataDirNorm.EndsWith(Path.DirectorySeparatorChar.ToString())) dataDirNorm += Path.DirectorySeparatorChar;
                
                // Resolved EvvoTor AppData directories
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Null when the roaming AppData path is unavailable, in which case that fence is
                // skipped.
                string appDataEvvoTor = !String.IsNullOrEmpty(appData) ? Path.GetFullPath(Path.Combine(appData, "EvvoTor")) : null;
                if (appDataEvvoTor != null && !appDataEvvoTor.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    appDataEvvoTor += Path.DirectorySeparatorChar;

                Report(progress, "Removing application files...", 60);

                // The manifest is preferred because it names the files the installer wrote,
                // including those in subfolders.
                if (File.Exists(manifestFile))
                {
                    string[] lines = File.ReadAllLines(manifestFile);
                    foreach (string line in lines)
                    {
                        string rel = line.Trim();
                        // Blank lines and lines beginning with "#" are skipped.
                        if (String.IsNullOrEmpty(rel) || rel.StartsWith("#")) continue;
                        // Never follow an absolute/rooted path out of the install dir.
                        if (Path.IsPathRooted(rel) || rel.Contains(":") || rel.Contains("..")) continue;
                        try
                        {
                            // Forward slashes become backslashes and a leading separator is
                            // dropped, so Path.Combine does not treat the line as rooted.
                            string relNorm = rel.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                            string abs = Path.GetFullPath(Path.Combine(installDir, relNorm));
                            // Must stay strictly inside the install dir (never the dir itself).
                            if (!abs.StartsWith(installDir, StringComparison.OrdinalIgnoreCase)) continue;
                            // A line resolving to the install folder itself, such as ".", is
                            // skipped; only items inside the folder are deleted.
                            if (abs.Equals(installDir, StringComparison.OrdinalIgnoreCase)) continue;
                            // Never touch anything under the data folder (legacy layout) or
                            // under AppData\EvvoTor (current layout) — even if the
                            // manifest, a stale shortcut path, or a join quirk points
                            // at it. Notebooks must survive every uninstall.
                            if (abs.StartsWith(dataDirNorm, StringComparison.OrdinalIgnoreCase)) continue;
                            if (appDataEvvoTor != null && abs.StartsWith(appDataEvvoTor, StringComparison.OrdinalIgnoreCase)) continue;
                            // The running executable cannot delete itself here. It is left for
                            // ScheduleUninstallerRemoval.
                            if (abs.Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)) continue;
                            if (File.Exists(abs)) {
                                // Skip anything whose path crosses a reparse point (symlinks/junctions).
                                FileInfo info = new FileInfo(abs);
                                // The file's own attributes are checked first, so a symbolic link
                                // at this path is skipped, not deleted.
                                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                                // Also reject when any ancestor below the install root is a reparse point.
                                DirectoryInfo parent = new DirectoryInfo(Path.GetDirectoryName(abs));
                                // Walks parent folders upward from the file and stops at the
                                // install root, comparing paths with the trailing backslash
                                // trimmed. A reparse point anywhere on the way, such as a
                                // junction, skips the file.
                                DirectoryInfo installRoot = new DirectoryInfo(installDir);
                                bool ancestorReparse = false;
                                while (parent != null) {
                                    if (parent.FullName.TrimEnd('\\').Equals(installRoot.FullName.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) break;
                                    if ((parent.Attributes & FileAttributes.ReparsePoint) != 0) { ancestorReparse = true; break; }
                                    parent = parent.Parent;
                                }
                                if (ancestorReparse) continue;
                                File.Delete(abs);
                            }
                        }
                        catch { }
                    }
                }
                else
                {
                    // If manifest is missing, attempt direct clean-up of standard binaries
                    string[] knownFiles = new string[] { "EvvoTor.exe", "EvvoTor-x64.exe", "EvvoTor-x86.exe", "install.manifest", "WebView2Loader.dll", "wry.dll", "pdfium.dll" };
                    // Without a manifest, only this fixed set of top-level files is removed, and
                    // files in subfolders are left.
                    foreach (string kf in knownFiles)
                    {
                        try {
                            string f = Path.Combine(installDir, kf);
                            if (File.Exists(f) && !f.Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)) File.Delete(f);
                        } catch { }
                    }
                }

                try
                {
                    // These folders are removed only when they hold no files and no subfolders;
                    // otherwise they stay.
                    string[] pDirs = new string[] { "assets", "icons", "ui" };
                    foreach (string pd in pDirs)
                    {
                        string fp = Path.Combine(installDir, pd);
                        if (Directory.Exists(fp) && !fp.StartsWith(dataDirNorm, StringComparison.OrdinalIgnoreCase) && Directory.GetFiles(fp).Length == 0 && Directory.GetDirectories(fp).Length == 0)
                            Directory.Delete(fp);
                    }
                }
                catch { }

                // The only place user folders are deleted: the legacy data folder under the
                // install dir, roaming AppData\EvvoTor and LocalAppData\EvvoTor. Each is deleted
                // recursively in its own try.
                if (removeUserData)
                {
                    Report(progress, "Removing personal notebooks and data...", 85);
                    // Legacy startup-relative data folder
                    try { if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true); } catch { }
                    // Current AppData profile folder
                    try { if (appDataEvvoTor != null && Directory.Exists(appDataEvvoTor)) Directory.Delete(appDataEvvoTor, true); } catch { }
                    // Also clean up the LocalAppData mirror if it was ever written there.
                    try {
                        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        if (!String.IsNullOrEmpty(localAppData)) {
                            string localAppDataEvvoTor = Path.Combine(localAppData, "EvvoTor");
                            if (Directory.Exists(localAppDataEvvoTor)) Directory.Delete(localAppDataEvvoTor, true);
                        }
                    } catch { }
                }

                File.AppendAllText(logFile, String.Format("[{0}] Uninstalled files from: {1} (data removed: {2})\r\n", DateTime.Now, installDir, removeUserData));
                Report(progress, "Uninstallation complete.", 100);

                if (!silent && progress == null)
                    MessageBox.Show(removeUserData ? "EvvoTor and all user data have been completely removed from your PC." : "EvvoTor has been uninstalled from your PC.\r\nYour notebooks and user data remain safe.", "EvvoTor Uninstalled", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Covers the case where the manifest pass did not remove the manifest, for
                // instance when the manifest did not list itself.
                try { if (File.Exists(manifestFile)) File.Delete(manifestFile); } catch { }
                // Must come after every other deletion. It arranges removal of the running
                // uninstaller and, if the folder is then empty, of the folder itself.
                ScheduleUninstallerRemoval(installDir, logFile);

                // Ends the process so the waiting cleanup script can delete uninstall.exe. Callers
                // with a progress callback get true instead and keep running.
                if (progress == null) Environment.Exit(0);
                return true;
            }
            catch (Exception ex)
            {
                File.AppendAllText(logFile, "Uninstall error: " + ex.Message + "\r\n");
                if (!silent && progress == null) MessageBox.Show("Uninstall error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A caller that passed a progress callback receives the exception. Other callers
                // get false after the log entry and an optional dialog.
                if (progress != null) throw;
                return false;
            }
        }

        // --- Helper: Detect per-machine install (under Program Files, written by an elevated setup) ---
        // Returns true only when the install dir is under Program Files AND we are running with
        // administrator rights. This decides where the shortcuts belong.
        internal static bool IsPerMachineInstall(string targetDir)
        {
            // A non-elevated run is always per-user, even when the target lies under Program
            // Files. Trust.IsInside decides whether the target is under either Program Files root.
            if (!Program.IsAdministrator()) return false;
            if (String.IsNullOrEmpty(targetDir)) return false;
            Environment.SpecialFolder[] candidates = new Environment.SpecialFolder[] {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86
            };
            foreach (Environment.SpecialFolder c in candidates)
            {
                string root = Environment.GetFolderPath(c);
                if (!String.IsNullOrEmpty(root) && Trust.IsInside(targetDir, root)) return true;
            }
            return false;
        }

        private static void ScheduleUninstallerRemoval(string appDir, string logFile)
        {
            // Acts only when the running executable is named uninstall.exe and lies inside appDir.
            // Any other launch, such as the setup itself running an uninstall, returns without
            // scheduling anything.
            string executing = Path.GetFullPath(Application.ExecutablePath);
            if (!Trust.IsInside(executing, appDir) ||
                !Path.GetFileName(executing).Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase)) return;
            // Wraps a value as a PowerShell single-quoted literal and doubles any embedded quotes,
            // so a'b becomes 'a''b'. Paths are therefore never interpreted as script.
            Func<string, string> quote = value => "'" + value.Replace("'", "''") + "'";
            string normalizedDir = Path.GetFullPath(appDir).TrimEnd('\\');
            // The script waits up to 60 seconds for this process ID to exit, then deletes the
            // executable. It removes the install folder only when the folder is empty, so any
            // remaining item, including user data, keeps it.
            string cleanup =
                "$p=" + Process.GetCurrentProcess().Id + ";" +
                "try{Wait-Process -Id $p -Timeout 60 -ErrorAction SilentlyContinue}catch{};" +
                "Remove-Item -LiteralPath " + quote(executing) + " -Force -ErrorAction SilentlyContinue;" +
                "$d=" + quote(normalizedDir) + ";" +
                "if((Test-Path -LiteralPath $d) -and -not (Get-ChildItem -LiteralPath $d -Force)){" +
                "Remove-Item -LiteralPath $d -Force -ErrorAction SilentlyContinue}";
            try
            {
                // EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces,
                // so the script needs no command-line escaping. PowerShell is started hidden and
                // is not waited on.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " +
                    Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(cleanup)))
                { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception ex)
            {
                // Runs only when PowerShell could not be started. The executable is then marked
                // for deletion at reboot, and if even that fails the Win32 error code is logged.
                try { File.AppendAllText(logFile, "Uninstaller cleanup could not start: " + ex.Message + "\r\n"); } catch {}
                // Never leave a stale installer beside user data. This rare fallback defers deletion until reboot.
                if (!MoveFileExW(executing, null, MOVEFILE_DELAY_UNTIL_REBOOT)) {
                    try { File.AppendAllText(logFile, "uninstall.exe will remain until removed by hand (error " + Marshal.GetLastWin32Error() + ").\r\n"); } catch {}
                }
            }
        }

        /// <summary>
        /// Asks every EvvoTor and EvvoTor-x86 process to close its main window and waits, without
        /// ever killing a process. Returns true once none remain. Returns false when the user
        /// cancels or, in non-interactive mode, once about 20 seconds have passed since the first
        /// attempt.
        /// </summary>
        private static bool EnsureProcessesClosedGracefully(Action<string, int> progress, bool isInteractive, string logFile)
        {
            // Started before the loop, so the 20-second limit spans all rounds together, including
            // the per-process waits.
            Stopwatch gracefulTimer = Stopwatch.StartNew();
            while (true)
            {
                List<Process> procs = new List<Process>();
                procs.AddRange(Process.GetProcessesByName("EvvoTor"));
                procs.AddRange(Process.GetProcessesByName("EvvoTor-x86"));
                // The process list is rebuilt each round, so processes that exited or started in
                // between are noticed.
                if (procs.Count == 0) return true;

                if (progress != null) Report(progress, "Requesting EvvoTor to save and close...", 12);

                foreach (Process p in procs)
                {
                    // CloseMainWindow only posts a close request. A process without a main window,
                    // or one that ignores the request, stays running.
                    try { p.CloseMainWindow(); } catch { }
                }

                bool allClosed = true;
                foreach (Process p in procs)
                {
                    try
                    {
                        // Waits up to 8 seconds per process and stops at the first one still
                        // running. An exception, for example from a process that is already gone,
                        // counts as closed.
                        if (!p.WaitForExit(8000)) { allClosed = false; break; }
                    }
                    catch { }
                }

                if (allClosed) return true;

                // Graceful shutdown failed. Does NOT force terminate EvvoTor.exe to prevent data loss.
                if (logFile != null) try { File.AppendAllText(logFile, String.Format("[{0}] EvvoTor process is still active (recording or save in progress).\r\n", DateTime.Now)); } catch { }

                DialogResult ans;
                // In interactive mode, Retry starts another round and Cancel returns false. There
                // is no time limit.
                if (isInteractive)
                {
                    ans = MessageBox.Show("EvvoTor is currently running and could not be closed safely.\n\nThis may occur if an audio recording is active, or if a notebook save is in progress.\n\nTo prevent data loss, EvvoTor will not be force-terminated.\n\nPlease save your work or stop recording in EvvoTor, then click 'Retry'.\nClick 'Cancel' to abort without modifying any files.", "EvvoTor - Safe Close Required", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                    if (ans == DialogResult.Retry) continue;
                    return false;
                }
                else
                {
                    // Non-interactive rounds repeat with a 1-second pause until the timer reaches
                    // 20 seconds. Example: the first round times out at 8 s and pauses to 9 s, the
                    // second runs to 17 s and pauses to 18 s, and the third ends at 26 s, when
                    // this check returns false.
                    if (gracefulTimer.Elapsed >= TimeSpan.FromSeconds(20))
                        return false;
                    Thread.Sleep(1000);
                    continue;
                }
            }
        }

        // Snapshot library.json files that EvvoTor was actively running against so the
        // installer never silently overwrites the user's notebooks. Looks in the install
        // dir, AppData\EvvoTor and LocalAppData\EvvoTor (and any EVVOTOR_DATA_DIR
        // override). Only acts on directories that exist.
        private static void BackupActiveUserData(string targetDir, string logFile)
        {
            // Each location is listed both with and without its data subfolder, since library.json
            // may sit at either level.
            List<string> candidates = new List<string>();
            if (!String.IsNullOrEmpty(targetDir))
            {
                candidates.Add(Path.Combine(targetDir, "data"));
                candidates.Add(targetDir);
            }
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!String.IsNullOrEmpty(appData))
            {
                candidates.Add(Path.Combine(appData, "EvvoTor", "data"));
                candidates.Add(Path.Combine(appData, "EvvoTor"));
            }
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!String.IsNullOrEmpty(localAppData))
            {
                candidates.Add(Path.Combine(localAppData, "EvvoTor", "data"));
                candidates.Add(Path.Combine(localAppData, "EvvoTor"));
            }
            // Read from this process's environment. When set, that folder is also checked.
            string userEnv = Environment.GetEnvironmentVariable("EVVOTOR_DATA_DIR");
            if (!String.IsNullOrEmpty(userEnv)) candidates.Add(userEnv);

            foreach (string candidate in candidates)
            {
                try
                {
                    if (!Directory.Exists(candidate)) continue;
                    string libFile = Path.Combine(candidate, "library.json");
                    if (File.Exists(libFile))
                    {
                        string libBak = Path.Combine(candidate, "library.json.bak");
                        // Overwrites any earlier .bak, so only the latest snapshot is kept. Only
                        // this copy is logged; the previous-version copy below is not.
                        File.Copy(libFile, libBak, true);
                        if (logFile != null) File.AppendAllText(logFile, String.Format("[{0}] Backed up {1} to {2}\r\n", DateTime.Now, libFile, libBak));
                    }
                    // Also mirror the previous-version recovery slot if present.
                    string prev = Path.Combine(candidate, "library.previous.json");
                    if (File.Exists(prev))
                    {
                        string prevBak = Path.Combine(candidate, "library.previous.json.bak");
                        File.Copy(prev, prevBak, true);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates or overwrites a .lnk through the WScript.Shell COM object using late binding, so
        /// no interop assembly is referenced. When the ProgID is unavailable or any call throws, no
        /// shortcut is made and no error is raised.
        /// </summary>
        private static void CreateLnk(string shortcutPath, string targetPath, string description)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t != null)
                {
                    dynamic wsh = Activator.CreateInstance(t);
                    dynamic sc = wsh.CreateShortcut(shortcutPath);
                    sc.TargetPath = targetPath;
                    // The app starts in its own folder, and the icon is taken from the exe's first
                    // icon resource (index 0).
                    sc.WorkingDirectory = Path.GetDirectoryName(targetPath);
                    sc.Description = description;
                    sc.IconLocation = targetPath + ",0";
                    sc.Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the Apps and features entry under HKCU and, when elevated, under HKLM.
        /// EstimatedSize adds the listed installed files to every other file under targetDir that
        /// is outside a data folder.
        /// </summary>
        private static void RegisterUninstallKey(string targetDir, string appExe, string uninstallerExe, IEnumerable<string> installedFiles)
        {
            try
            {
                // Sum real installed file sizes (in KiB) for the Apps & features "Size" column.
                long totalBytes = 0;
                HashSet<string> counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (installedFiles != null)
                {
                    foreach (string rel in installedFiles)
                    {
                        // Blank names and names already counted are skipped.
                        if (String.IsNullOrWhiteSpace(rel) || !counted.Add(rel)) continue;
                        string abs = Path.Combine(targetDir, rel);
                        if (File.Exists(abs)) totalBytes += new FileInfo(abs).Length;
                    }
                }
                if (Directory.Exists(targetDir))
                {
                    try {
                        foreach (string f in Directory.GetFiles(targetDir, "*", SearchOption.AllDirectories)) {
                            // A file whose path contains a \data\ segment is left out, so a data
                            // folder inside the install does not count toward the size.
                            if (f.IndexOf("\\data\\", StringComparison.OrdinalIgnoreCase) < 0) {
                                string rel = f.Substring(targetDir.Length).TrimStart('\\', '/');
                                if (counted.Add(rel)) totalBytes += new FileInfo(f).Length;
                            }
                        }
                    } catch {}
                }
                // Rounds bytes up to whole KiB, then applies a floor of 1024 KiB. Example:
                // 5,000,000 bytes gives 5,001,023 / 1024 = 4883; 300,000 bytes gives 293, which is
                // raised to 1024.
                int estimatedKiB = (int)Math.Max(1024, Math.Min(int.MaxValue, (totalBytes + 1023) / 1024));
                List<RegistryKey> hives = new List<RegistryKey>();
                hives.Add(Registry.CurrentUser);
                if (Program.IsAdministrator()) hives.Add(Registry.LocalMachine);
                foreach (RegistryKey hive in hives)
                {
                    try
                    {
                        using (RegistryKey k = hive.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvvoTor"))
                        {
                            if (k != null)
                            {
                                k.SetValue("DisplayName", "EvvoTor");
                                k.SetValue("DisplayVersion", SetupVersion);
                                k.SetValue("Publisher", "EvvoTor");
                                k.SetValue("DisplayIcon", appExe + ",0");
                                // This is the value that GetCandidateInstallDirectories and
                                // Uninstall read back later to find the install.
                                k.SetValue("InstallLocation", targetDir);
                                k.SetValue("UninstallString", "\"" + uninstallerExe + "\"");
                                k.SetValue("QuietUninstallString", "\"" + uninstallerExe + "\" /quiet");
                                // Stored as a DWORD in KiB, which is why the total is clamped to
                                // int above.
                                k.SetValue("EstimatedSize", estimatedKiB, RegistryValueKind.DWord);
                                k.SetValue("URLInfoAbout", "https://evvotor.example");
                                k.SetValue("HelpLink", "https://evvotor.example/#support");
                                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the application, PDF, notebook and backup class keys, the Capabilities block and
        /// Explorer's .pdf lists into HKCU and, when elevated, HKLM. It then notifies the shell
        /// once. Each hive is written in one try, so a failure partway leaves that hive's later
        /// keys unwritten while the other hive is still processed.
        /// </summary>
        private static void RegisterFileAssociation(string appExe)
        {
            List<RegistryKey> hives = new List<RegistryKey>(){ Registry.CurrentUser };
            // HKLM writes need elevation.
            if (Program.IsAdministrator()) hives.Add(Registry.LocalMachine);
            foreach (RegistryKey hive in hives)
            {
                try
                {
                    // Application entry used by Open With. SupportedTypes lists the extensions
                    // offered, and the open command quotes "%1" so paths with spaces arrive as one
                    // argument.
                    using (RegistryKey akey = hive.CreateSubKey(@"Software\Classes\Applications\EvvoTor.exe"))
                    {
                    if (akey != null)
                    {
                        akey.SetValue("", "EvvoTor");
                        akey.SetValue("FriendlyAppName", "EvvoTor");
                        using (RegistryKey sub = akey.CreateSubKey("SupportedTypes"))
                            if (sub != null) { sub.SetValue(".pdf", ""); sub.SetValue(".nhnote", ""); sub.SetValue(".nhbackup", ""); sub.SetValue(".png", ""); sub.SetValue(".jpg", ""); sub.SetValue(".jpeg", ""); sub.SetValue(".webp", ""); }
                        using (RegistryKey sub = akey.CreateSubKey("DefaultIcon"))
                            if (sub != null) sub.SetValue("", appExe + ",0");
                        using (RegistryKey sub = akey.CreateSubKey("shell\\open\\command"))
                            if (sub != null) sub.SetValue("", "\"" + appExe + "\" \"%1\"");
                    }
                    }

                    // The PDF class is added only as an Open With choice; the default value of
                    // .pdf is not changed.
                    using (RegistryKey k = hive.CreateSubKey(@"Software\Classes\EvvoTor.AssocFile.PDF"))
                    {
                        if (k != null)
                        {
                            k.SetValue("", "PDF Document in EvvoTor");
                            k.SetValue("FriendlyTypeName", "PDF Document in EvvoTor");
                            using (RegistryKey sub = k.CreateSubKey("DefaultIcon"))
                                if (sub != null) sub.SetValue("", appExe + ",0");
                            using (RegistryKey sub = k.CreateSubKey("shell\\open\\command"))
                                if (sub != null) sub.SetValue("", "\"" + appExe + "\" \"%1\"");
                        }
                    }

                    using (RegistryKey prog = hive.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                        if (prog != null) prog.SetValue("EvvoTor.AssocFile.PDF", "");
                    // The key's existence is the registration; no values are written under it.
                    using (RegistryKey listKey = hive.CreateSubKey(@"Software\Classes\.pdf\OpenWithList\EvvoTor.exe"))
                        if (listKey != null) { }

                    // Private EvvoTor notebook file association is a distinct, low-priority
                    // capability. PDF/image stay as normal Open With choices; notebook files may
                    // open EvvoTor by default without taking over PDFs.
                    using (RegistryKey k = hive.CreateSubKey(@"Software\Classes\.nhnote"))
                        if (k != null) k.SetValue("", "EvvoTor.Note");
                    using (RegistryKey prog = hive.CreateSubKey(@"Software\Classes\.nhnote\OpenWithProgids"))
                        if (prog != null) prog.SetValue("EvvoTor.Note", "");
                    using (RegistryKey k = hive.CreateSubKey(@"Software\Classes\EvvoTor.Note"))
                    {
                        if (k != null)
                        {
                            k.SetValue("", "EvvoTor Notebook");
                            using (RegistryKey sub = k.CreateSubKey("DefaultIcon"))
                                if (sub != null) sub.SetValue("", appExe + ",0");
                            using (RegistryKey sub = k.CreateSubKey("shell\\open\\command"))
                                if (sub != null) sub.SetValue("", "\"" + appExe + "\" \"%1\"");
                        }
                    }
                    using (RegistryKey k = hive.CreateSubKey(@"Software\Classes\.nhbackup"))
                        if (k != null) k.SetValue("", "EvvoTor.Backup");
                    using (RegistryKey prog = hive.CreateSubKey(@"Software\Classes\.nhbackup\OpenWithProgids"))
                        if (prog != null) prog.SetValue("EvvoTor.Backup", "");
                    using (RegistryKey k = hive.CreateSubKey(@"Software\Classes\EvvoTor.Backup"))
                    {
                        if (k != null)
                        {
                            k.SetValue("", "EvvoTor Backup Archive");
                            using (RegistryKey sub = k.CreateSubKey("DefaultIcon"))
                                if (sub != null) sub.SetValue("", appExe + ",0");
                            using (RegistryKey sub = k.CreateSubKey("shell\\open\\command"))
                                if (sub != null) sub.SetValue("", "\"" + appExe + "\" \"%1\"");
                        }
                    }
                    // RegisteredApplications below points at this key. Its FileAssociations map
                    // the three extensions to the class names registered above.
                    using (RegistryKey cap = hive.CreateSubKey(@"Software\EvvoTor\Capabilities"))
                    {
                        if (cap != null)
                        {
                            cap.SetValue("ApplicationName", "EvvoTor");
                            cap.SetValue("ApplicationDescription", "EvvoTor - Private Local-First Digital Notebook");
                            using (RegistryKey fa = cap.CreateSubKey("FileAssociations"))
                                if (fa != null) { fa.SetValue(".pdf", "EvvoTor.AssocFile.PDF"); fa.SetValue(".nhnote", "EvvoTor.Note"); fa.SetValue(".nhbackup", "EvvoTor.Backup"); }
                        }
                    }
                    using (RegistryKey ra = hive.CreateSubKey(@"Software\RegisteredApplications"))
                        if (ra != null) ra.SetValue("EvvoTor", @"Software\EvvoTor\Capabilities");

                    // EvvoTor's ProgID is added to Explorer's .pdf list as an empty binary value.
                    using (RegistryKey pext = hive.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\OpenWithProgids"))
                        if (pext != null) pext.SetValue("EvvoTor.AssocFile.PDF", new byte[0], RegistryValueKind.Binary);
                    using (RegistryKey plist = hive.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\OpenWithList"))
                    {
                        if (plist != null)
                        {
                            // MRUList is a string of single-letter value names, most recent first.
                            object current = plist.GetValue("MRUList");
                            string mru = current != null ? current.ToString() : "";
                            bool exists = false;
                            foreach (string name in plist.GetValueNames())
                            {
                                if (name == "MRUList") continue;
                                object curV = plist.GetValue(name);
                                if (curV != null && curV.ToString().Equals("EvvoTor.exe", StringComparison.OrdinalIgnoreCase))
                                {
                                    exists = true;
                                    break;
                                }
                            }
                            // An existing "EvvoTor.exe" entry under any letter is reused, so
                            // repeat installs do not add duplicates.
                            if (!exists)
                            {
                                // Takes the first free letter from a to z. If all 26 are used,
                                // nothing is added.
                                for (char c = 'a'; c <= 'z'; c++)
                                {
                                    string key = c.ToString();
                                    if (plist.GetValue(key) == null)
                                    {
                                        plist.SetValue(key, "EvvoTor.exe");
                                        // The new letter goes first and is removed from anywhere
                                        // else in the old order. Example: with values a and b
                                        // present and MRUList "ba", c is free, so c becomes
                                        // "EvvoTor.exe" and MRUList becomes "cba".
                                        string newMru = key + mru.Replace(key, "");
                                        plist.SetValue("MRUList", newMru);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            // Sent once after both hives, even if writing one of them failed.
            try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero); } catch { }
        }
    }
}
