using System;
using System.Linq;
using System.Windows.Forms;

namespace SurfsharkGuardianNative
{
    internal static class Program
    {
        /// <summary>
        /// No argument or --autostart opens the window; --monitor runs the background monitor that
        /// the scheduled task starts.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            var app = new GuardianApplication(new GuardianPaths());
            if (args.Contains("--monitor"))
            {
                app.Manager.RunMonitor();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(app, args.Contains("--autostart")));
        }
    }
}
