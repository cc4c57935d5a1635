using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SurfsharkGuardianNative.Tests
{
    /// <summary>
    /// A fresh data folder for the program, as the program itself joins its parts, and a fresh
    /// Windows stand-in (stubs/ first on PATH) with the Surfshark client installed.
    /// </summary>
    internal sealed class TestMachine : IDisposable
    {
        public TestMachine()
        {
            Root = Path.Combine(Path.GetTempPath(), "guardian-test-" + Guid.NewGuid().ToString("N"));
            App = new GuardianApplication(new GuardianPaths(Path.Combine(Root, "data")));
            StandIn = Path.Combine(Root, "standin");
            Directory.CreateDirectory(StandIn);
            Directory.CreateDirectory(Path.Combine(Root, "Program Files", "Surfshark"));
            File.WriteAllText(Path.Combine(Root, "Program Files", "Surfshark", "Surfshark.exe"), string.Empty);
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", StandIn);
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Root, "Program Files"));
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(stubs))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            }
        }

        public string StandIn { get; private set; }

        /// <summary>
        /// Sets the connected interfaces, one NAME|IPV4 or NAME|IPV4|default line each.
        /// </summary>
        public void Connect(params string[] interfaces)
        {
            File.WriteAllLines(Path.Combine(StandIn, "interfaces"), interfaces);
        }

        /// <summary>
        /// What a stand-in tool prints, as a person would see it.
        /// </summary>
        public string Run(string tool, string arguments)
        {
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public string Root { get; private set; }
        public GuardianApplication App { get; private set; }

        public GuardianManager Manager
        {
            get { return App.Manager; }
        }

        public Dictionary<string, object> StoredSettings()
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(App.Paths.SettingsPath));
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
