using System;
using System.IO;

namespace SurfsharkGuardianNative
{
    /// <summary>
    /// Where the program and its data live. The data folder defaults to the common application
    /// data folder, shared by the window and the monitor task.
    /// </summary>
    internal sealed class GuardianPaths
    {
        public GuardianPaths()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GuardianLocalization.AppName))
        {
        }

        public GuardianPaths(string dataDirectory)
        {
            ExePath = typeof(GuardianPaths).Assembly.Location;
            DataDirectory = dataDirectory;
            SettingsPath = Path.Combine(dataDirectory, "settings.json");
            LogPath = Path.Combine(dataDirectory, "guardian.log");
        }

        public string ExePath { get; private set; }
        public string DataDirectory { get; private set; }
        public string SettingsPath { get; private set; }
        public string LogPath { get; private set; }
    }
}
