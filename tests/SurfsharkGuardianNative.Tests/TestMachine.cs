using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SurfsharkGuardianNative.Tests
{
    /// <summary>
    /// A fresh data folder for the program, as the program itself joins its parts.
    /// </summary>
    internal sealed class TestMachine : IDisposable
    {
        public TestMachine()
        {
            Root = Path.Combine(Path.GetTempPath(), "guardian-test-" + Guid.NewGuid().ToString("N"));
            App = new GuardianApplication(new GuardianPaths(Path.Combine(Root, "data")));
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
