/*
 * Tests the rules that install and uninstall must keep, and the paths by which they refuse.
 * Covered are switch parsing, the refusal to replace a newer version, data backups and legacy-file
 * cleanup, a manifest uninstall that stays inside the app folder, abort when the app will not
 * close, payload authentication, and the Trust helpers. Most tests run the setup in a Sandbox and
 * then check that only the expected files changed. The last two call Trust directly.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Xunit;

namespace RendaDex.Tests
{
    /// <summary>The rules and error paths that install and uninstall rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Creates the parent folders first, so nested paths such as docs/LICENSE.txt can be
        /// written in a single call.
        /// </summary>
        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void SwitchesAreCaseInsensitiveAndDirKeepsItsValue()
        {
            using (Sandbox box = new Sandbox())
            {
                string quoted = Path.Combine(box.Root, "Mixed=Case");
                // The folder name contains '=' and arrives in quotes. Installing into exactly that
                // path shows that the value is everything after the first "dir=" and that upper
                // case with a double dash is still accepted.
                Assert.Equal(0, box.RunSetup("--SILENT \"dir=\\\"" + quoted + "\\\"\""));
                Assert.True(File.Exists(Path.Combine(quoted, "EvvoTor.exe")));
                // -q is accepted as a short form of the silent switch.
                Assert.Equal(0, box.RunSetup("-q dir=" + box.App));
                Assert.True(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));

                // A copy named like the uninstaller uninstalls, though no switch asks for it.
                string renamed = Path.Combine(box.Root, "EvvoTor-Uninstall.exe");
                File.Copy(Sandbox.SetupExe, renamed);
                // Only the copy's name changes, yet it removes the install rather than installing
                // again.
                Assert.Equal(0, box.Run("mono", renamed + " /silent dir=" + box.App));
                Assert.False(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));
            }
        }

        [Fact]
        public void NewerInstalledVersionIsRefusedBeforeAnythingChanges()
        {
            using (Sandbox box = new Sandbox())
            {
                string exe = Path.Combine(box.App, "EvvoTor.exe");
                Directory.CreateDirectory(box.App);
                using (CSharpCodeProvider compiler = new CSharpCodeProvider())
                {
                    // Compiles an empty program stamped with file version 1.4.0, so the app folder
                    // looks like it holds a newer install.
                    CompilerResults built = compiler.CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                        "[assembly: System.Reflection.AssemblyFileVersion(\"1.4.0\")] class P { static void Main() { } }");
                    Assert.Empty(built.Errors);
                }
                byte[] before = File.ReadAllBytes(exe);

                Assert.NotEqual(0, box.RunSetup("/silent dir=" + box.App));
                Assert.Contains("A newer version of EvvoTor is already installed", box.Log);
                // The exe keeps its exact bytes and is the only entry left, so the refusal
                // happened before anything was written.
                Assert.Equal(before, File.ReadAllBytes(exe));
                Assert.Equal(new[] { exe }, Directory.GetFileSystemEntries(box.App));

                // Under a setup older than 1.2.0, the pre-public test builds do not count as newer.
                Assert.True(InstallerEngine.IsPrePublicTestBuildBelow(new Version(1, 3, 0), new Version(1, 1, 5)));
                Assert.False(InstallerEngine.IsPrePublicTestBuildBelow(new Version(1, 4, 38), new Version(1, 1, 5)));
                Assert.False(InstallerEngine.IsPrePublicTestBuildBelow(new Version(1, 3, 0), new Version(1, 2, 0)));
            }
        }

        [Fact]
        public void InstallBacksUpUserDataAndRemovesOnlyLegacyFiles()
        {
            using (Sandbox box = new Sandbox())
            {
                string custom = Path.Combine(box.Root, "custom");
                // A data folder named through EVVOTOR_DATA_DIR must be backed up as well as the
                // app's own data folder.
                box.Variables["EVVOTOR_DATA_DIR"] = custom;
                WriteFile(Path.Combine(box.App, "data", "library.json"), "current");
                WriteFile(Path.Combine(box.App, "data", "library.previous.json"), "previous");
                WriteFile(Path.Combine(custom, "library.json"), "custom");
                // mine.nhnote is the user's own file beside a shipped sample, so cleanup must tell
                // known legacy files from user files.
                foreach (string legacy in new[] { "README.md", "docs/LICENSE.txt", "templates/blank.json", "samples/Welcome-To-EvvoTor.nhnote", "samples/mine.nhnote" })
                    WriteFile(Path.Combine(box.App, legacy), legacy);

                Assert.Equal(0, box.RunSetup("/silent dir=" + box.App));

                // Each backup is a copy named with .bak appended, holding the original text.
                Assert.Equal("current", File.ReadAllText(Path.Combine(box.App, "data", "library.json.bak")));
                Assert.Equal("previous", File.ReadAllText(Path.Combine(box.App, "data", "library.previous.json.bak")));
                Assert.Equal("custom", File.ReadAllText(Path.Combine(custom, "library.json.bak")));
                Assert.False(File.Exists(Path.Combine(box.App, "README.md")));
                Assert.False(Directory.Exists(Path.Combine(box.App, "docs")));
                Assert.False(Directory.Exists(Path.Combine(box.App, "templates")));
                // Only the user's sample file survives; the shipped Welcome sample is removed.
                Assert.Equal(new[] { Path.Combine(box.App, "samples", "mine.nhnote") }, Directory.GetFileSystemEntries(Path.Combine(box.App, "samples")));
            }
        }

        [Fact]
        public void ManifestUninstallNeverLeavesTheAppFolderOrEntersData()
        {
            using (Sandbox box = new Sandbox())
            {
                string outside = Path.Combine(box.Root, "outside.txt");
                string data = Path.Combine(box.App, "data", "library.json");
                WriteFile(outside, "mine");
                WriteFile(data, "notes");
                WriteFile(Path.Combine(box.App, "EvvoTor.exe"), "app");
                // Besides the app exe, the manifest names an absolute path outside the app folder,
                // a ../ path that escapes it, a file under data and the manifest itself.
                File.WriteAllLines(Path.Combine(box.App, "install.manifest"), new[] { "EvvoTor.exe", outside, "../outside.txt", "data/library.json", "install.manifest" });

                Assert.Equal(0, box.RunSetup("/uninstall /silent dir=" + box.App));

                Assert.False(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));
                // Both escaping entries point at outside.txt, and it survives both.
                Assert.True(File.Exists(outside));
                Assert.True(File.Exists(data));
            }
        }

        [Fact]
        public void RunningAppThatDoesNotCloseAbortsTheSilentInstall()
        {
            using (Sandbox box = new Sandbox())
            {
                // A shell named EvvoTor that ignores the request to close.
                string fake = Path.Combine(box.Root, "EvvoTor");
                // A copy of bash named like the app, so the setup finds a process by that name.
                File.Copy("/bin/bash", fake);
                box.Run("chmod", "+x " + fake);
                WriteFile(Path.Combine(box.App, "notes.txt"), "mine");
                // trap '' TERM ignores SIGTERM, so a polite request to close has no effect and the
                // setup has to give up.
                using (Process running = Process.Start(fake, "-c \"trap '' TERM; while :; do sleep 1; done\""))
                {
                    try
                    {
                        Assert.NotEqual(0, box.RunSetup("/silent dir=" + box.App));
                    }
                    finally
                    {
                        // Killed in finally so the shell never outlives the test, even when the
                        // assertion fails.
                        running.Kill();
                    }
                }
                Assert.Contains("Installation was aborted because EvvoTor is active", box.Log);
                // notes.txt being the only entry shows the aborted install wrote nothing.
                Assert.Equal(new[] { Path.Combine(box.App, "notes.txt") }, Directory.GetFileSystemEntries(box.App));
            }
        }

        [Fact]
        public void TamperedPayloadFailsAuthenticationAndInstallsNothing()
        {
            using (Sandbox box = new Sandbox())
            {
                byte[] setup = File.ReadAllBytes(Sandbox.SetupExe);
                // Finds the first place the bytes N, H, P, 2 appear in the setup exe.
                int payload = Enumerable.Range(0, setup.Length - 4).First(i => setup[i] == 'N' && setup[i + 1] == 'H' && setup[i + 2] == 'P' && setup[i + 3] == '2');
                // Flips the lowest bit of the byte 60 past that marker; a single changed bit must
                // fail the check.
                setup[payload + 60] ^= 1;
                string tampered = Path.Combine(box.Root, "setup.exe");
                File.WriteAllBytes(tampered, setup);

                Assert.NotEqual(0, box.Run("mono", tampered + " /silent dir=" + box.App));
                Assert.Contains("Payload HMAC-SHA256 authentication failed", box.Log);
                Assert.False(File.Exists(Path.Combine(box.App, "EvvoTor.exe")));
            }
        }

        [Fact]
        public void IsInsideComparesWholeSegmentsIgnoringCase()
        {
            // IsInside takes the candidate path first and the folder second.
            Assert.True(Trust.IsInside("/opt/App/a", "/opt/App"));
            // /opt/AppX is not inside /opt/App even though it starts with the same letters, so
            // comparison is by whole segments.
            Assert.False(Trust.IsInside("/opt/AppX/a", "/opt/App"));
            // Trailing and doubled separators are ignored.
            Assert.True(Trust.IsInside("/opt/App/a/", "/opt/App//"));
            Assert.True(Trust.IsInside("/OPT/app/a", "/opt/App"));
            // The folder itself, even written with a trailing slash, does not count as inside.
            Assert.False(Trust.IsInside("/opt/App/", "/opt/App"));
        }

        [Fact]
        public void UnsignedFileIsNotMicrosoftSigned()
        {
            Assert.False(Trust.IsMicrosoftSigned(Sandbox.SetupExe));
        }
    }
}
