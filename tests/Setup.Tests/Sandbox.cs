using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The engine keeps static caches and writes one log and one registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RendaDex.Tests
{
    /// <summary>
    /// A temp folder with its own HOME (so its own HKCU), temp folder (so its own setup log) and
    /// install folder, in which programs run under Mono the way a user starts them.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.exe");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "evvotor-test-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();

        public Sandbox()
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Temp);
            Variables["HOME"] = Home;
            Variables["TMPDIR"] = Temp;
            Variables["MONO_IOMAP"] = "all";
            Variables["LOCALAPPDATA"] = WebView2StandIn;
        }

        public string Home { get { return Path.Combine(Root, "home"); } }
        public string Temp { get { return Path.Combine(Root, "tmp"); } }
        public string App { get { return Path.Combine(Root, "app"); } }

        public string Log
        {
            get { string log = Path.Combine(Temp, "evvotor_setup.log"); return File.Exists(log) ? File.ReadAllText(log) : ""; }
        }

        /// <summary>The LOCALAPPDATA folder in stubs/ that holds the WebView2 runtime stand-in.</summary>
        public static string WebView2StandIn
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "LocalAppData"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "stubs", "LocalAppData");
            }
        }

        public int Run(string fileName, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            foreach (KeyValuePair<string, string> v in Variables) psi.EnvironmentVariables[v.Key] = v.Value;
            using (Process p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(120000), fileName + " " + arguments + " did not finish");
                return p.ExitCode;
            }
        }

        public int RunSetup(string arguments)
        {
            return Run("mono", SetupExe + " " + arguments);
        }

        /// <summary>A value of the uninstall entry in this sandbox's HKCU, or null.</summary>
        public string UninstallEntry(string name)
        {
            string values = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/evvotor/values.xml");
            if (!File.Exists(values)) return null;
            return XDocument.Load(values).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
