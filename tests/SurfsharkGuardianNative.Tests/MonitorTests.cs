using System;
using System.IO;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class MonitorTests
    {
        [Fact]
        public void SetupCreatesAndStartsTheMonitorTask()
        {
            using (var machine = new TestMachine())
            {
                var status = machine.Manager.InitializeForGui();

                Assert.True(status.SetupCompleted);
                Assert.True(status.MonitorTaskPresent);
                Assert.True(status.MonitorHealthy);
                string task = File.ReadAllText(Path.Combine(machine.StandIn, "tasks", "VPN Guardian Monitor"));
                // The executable path is quoted so that a path with spaces stays one argument.
                Assert.Contains(string.Format("\"{0}\" --monitor", machine.App.Paths.ExePath), task);
                Assert.Contains("ONSTART", task);
            }
        }

        [Fact]
        public void TheGuiTaskFollowsStartGuiWithWindows()
        {
            using (var machine = new TestMachine())
            {
                machine.Manager.SetOption("StartGuiWithWindows", true);
                Assert.True(machine.Manager.GetFastStatus().GuiTaskPresent);
                // The GUI task runs with --autostart and starts at logon, unlike the monitor,
                // which starts at boot.
                Assert.Contains("--autostart\nONLOGON", File.ReadAllText(Path.Combine(machine.StandIn, "tasks", "VPN Guardian GUI")));

                machine.Manager.SetOption("StartGuiWithWindows", false);
                // After the option is turned off the task is gone, and the check reads false, not
                // null.
                Assert.False(machine.Manager.GetFastStatus().GuiTaskPresent);
            }
        }

        [Fact]
        public void TheMonitorAutoEnablesProtectionAtStartup()
        {
            using (var machine = new TestMachine())
            {
                machine.Connect("Ethernet|192.168.1.20|default");
                machine.Manager.SetOption("AutoEnableOnStartup", true);

                // Neither InitializeForGui nor EnableProtection was called, so only
                // AutoEnableOnStartup can have turned protection on here.
                machine.Manager.RunMonitor(1);

                Assert.True(machine.Manager.GetFastStatus().ProtectionEnabled);
                Assert.Contains("blockinbound,blockoutbound", machine.Run("netsh", "advfirewall show allprofiles firewallpolicy"));
            }
        }

        [Fact]
        public void AMonitorCycleLetsATunnelThatCameUpThrough()
        {
            using (var machine = new TestMachine())
            {
                machine.Connect("Ethernet|192.168.1.20|default");
                machine.Manager.InitializeForGui();
                machine.Manager.EnableProtection();
                // The tunnel comes up after protection was applied, so the firewall has no rule
                // for it until the monitor checks again.
                machine.Connect("Ethernet|192.168.1.20", "Surfshark WireGuard|10.14.0.2|default");

                machine.Manager.RunMonitor(1);

                Assert.Contains("VPN Guardian - Tunnel 10.14.0.2", machine.Run("netsh", "advfirewall firewall show rule name=all"));
                // The log line names the check that needed applying again, in brackets.
                Assert.Contains("Monitor: protection applied again (Firewall)", machine.Manager.GetFastStatus().LastLogLine);
            }
        }

        [Fact]
        public void AFailingSchtasksCommandSurfacesAsAnError()
        {
            using (var machine = new TestMachine())
            {
                string notAFolder = Path.Combine(machine.Root, "file");
                File.WriteAllText(notAFolder, string.Empty);
                Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", notAFolder);

                var error = Assert.Throws<InvalidOperationException>(() => machine.Manager.InitializeForGui());
                // The message starts with the command and its action.
                Assert.StartsWith("schtasks /Create", error.Message);
            }
        }
    }
}
