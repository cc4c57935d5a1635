using System;
using System.IO;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class ProtectionTests
    {
        private const string Ethernet = "Ethernet|192.168.1.20|default";
        private const string Tunnel = "Surfshark WireGuard|10.14.0.2|default";

        [Fact]
        public void EnableBlocksAllButTheClientAndLanAndWaitsForTheTunnel()
        {
            using (var machine = StartedMachine(Ethernet))
            {
                machine.Manager.EnableProtection();
                var status = machine.Manager.GetStatus();

                Assert.True(status.ProtectionEnabled);
                // Both directions are blocked by default, and the client and LAN rules checked
                // below are the exceptions.
                Assert.Contains("blockinbound,blockoutbound", machine.Run("netsh", "advfirewall show allprofiles firewallpolicy"));
                string rules = machine.Run("netsh", "advfirewall firewall show rule name=all");
                Assert.Contains("VPN Guardian - Client Surfshark.exe", rules);
                Assert.Contains("VPN Guardian - LAN", rules);
                Assert.DoesNotContain("VPN Guardian - Tunnel", rules);
                Assert.Equal(string.Format(GuardianLocalization.T("en", "HealthWaitingVpn"), "Surfshark"), status.HealthSummary);
                // Waiting for the VPN still counts as a healthy firewall, because with no tunnel
                // adapter there is no tunnel rule to miss.
                Assert.True(status.FirewallHealthy);
            }
        }

        [Fact]
        public void RepairLetsTheNewTunnelThroughAndRestoresARuleDeletedByHand()
        {
            using (var machine = StartedMachine(Ethernet))
            {
                machine.Manager.EnableProtection();
                machine.Connect("Ethernet|192.168.1.20", Tunnel);
                // The new adapter list has a tunnel holding the default route but no rule for it,
                // so the firewall check fails until a repair.
                Assert.False(machine.Manager.GetStatus().FirewallHealthy);

                var status = machine.Manager.RepairProtection();
                Assert.Contains("VPN Guardian - Tunnel 10.14.0.2", machine.Run("netsh", "advfirewall firewall show rule name=all"));
                Assert.True(status.SurfsharkConnected);
                Assert.Equal("WireGuard", status.ActiveTunnelMode);
                Assert.True(status.DefaultRouteOnVpn);
                Assert.Equal(GuardianLocalization.T("en", "HealthOk"), status.HealthSummary);

                machine.Run("netsh", "advfirewall firewall delete rule name=\"VPN Guardian - LAN\"");
                status = machine.Manager.GetStatus();
                Assert.False(status.FirewallHealthy);
                // A rule deleted by hand is reported by naming the failed check, Firewall, in the
                // problems text. The repair below recreates it.
                Assert.Equal(string.Format(GuardianLocalization.T("en", "HealthProblems"), "Firewall"), status.HealthSummary);
                Assert.True(machine.Manager.RepairProtection().FirewallHealthy);
            }
        }

        [Fact]
        public void DisableAllowsOutboundAndLeavesNoRules()
        {
            using (var machine = StartedMachine(Tunnel))
            {
                machine.Manager.EnableProtection();
                machine.Manager.DisableProtection();
                var status = machine.Manager.GetStatus();

                // Disabling returns outbound traffic to allowed and leaves no rule with the
                // guardian prefix, and that off state also reads as healthy.
                Assert.Contains("blockinbound,allowoutbound", machine.Run("netsh", "advfirewall show allprofiles firewallpolicy"));
                Assert.DoesNotContain("VPN Guardian", machine.Run("netsh", "advfirewall firewall show rule name=all"));
                Assert.True(status.FirewallHealthy);
                Assert.Equal(GuardianLocalization.T("en", "HealthProtectionOff"), status.HealthSummary);
            }
        }

        /// <summary>
        /// The rows, in order: a tunnel holding the default route passes. A tunnel while the LAN
        /// adapter keeps the default route is let through, but the route is pending. A tunnel with
        /// no default route anywhere gives route unknown. Strict mode passes a tunnel holding the
        /// default route and names its mode. Strict mode plus the WireGuard-only option passes a
        /// WireGuard tunnel. Strict mode plus WireGuard-only blocks an OpenVPN tunnel. Strict mode
        /// alone blocks a tunnel without the default route. Null is passed for texts that take no
        /// argument.
        /// </summary>
        [Theory]
        [InlineData(Tunnel, false, false, true, "HealthOk", null)]
        [InlineData("Surfshark OpenVPN|10.8.0.2;" + Ethernet, false, false, true, "HealthRoutePending", null)]
        [InlineData("Surfshark OpenVPN|10.8.0.2", false, false, true, "HealthRouteUnknown", null)]
        [InlineData("Surfshark IKEv2|10.9.0.2|default", true, false, true, "HealthStrictOk", "IKEv2")]
        [InlineData(Tunnel, true, true, true, "HealthStrictWireGuardOk", null)]
        [InlineData("Surfshark OpenVPN|10.8.0.2|default", true, true, false, "HealthProblems", "Strict")]
        [InlineData("Surfshark WireGuard|10.14.0.2;" + Ethernet, true, false, false, "HealthProblems", "Strict")]
        public void StrictAndWireGuardOnlyDecideWhetherTheTunnelIsLetThrough(string interfaces, bool strict, bool wireGuardOnly, bool tunnelRule, string healthKey, string healthArgument)
        {
            // A row lists several adapters separated by semicolons, and each adapter becomes one
            // argument to Connect.
            using (var machine = StartedMachine(interfaces.Split(';')))
            {
                // Both options are set before EnableProtection, so the first application already
                // decides on the tunnel rule.
                machine.Manager.SetOption("EnableStrictTunnelValidation", strict);
                machine.Manager.SetOption("RequireWireGuardTunnel", wireGuardOnly);
                machine.Manager.EnableProtection();
                var status = machine.Manager.GetStatus();

                Assert.Equal(tunnelRule, machine.Run("netsh", "advfirewall firewall show rule name=all").Contains("VPN Guardian - Tunnel"));
                Assert.Equal(string.Format(GuardianLocalization.T("en", healthKey), healthArgument), status.HealthSummary);
            }
        }

        [Fact]
        public void LanCutRemovesTheLanRuleWhileProtectionIsOn()
        {
            using (var machine = StartedMachine(Tunnel))
            {
                machine.Manager.EnableProtection();
                // Turning LAN cut on while protection is on removes the rule at once, without a
                // new EnableProtection, and turning it off puts the rule back.
                machine.Manager.SetOption("EnableLanCutMode", true);
                Assert.DoesNotContain("VPN Guardian - LAN", machine.Run("netsh", "advfirewall firewall show rule name=all"));
                Assert.True(machine.Manager.GetStatus().LanCutModeHealthy);

                machine.Manager.SetOption("EnableLanCutMode", false);
                Assert.Contains("VPN Guardian - LAN", machine.Run("netsh", "advfirewall firewall show rule name=all"));
            }
        }

        [Fact]
        public void AFailingNetshCommandSurfacesAsAnError()
        {
            using (var machine = StartedMachine(Ethernet))
            {
                string notAFolder = Path.Combine(machine.Root, "file");
                File.WriteAllText(notAFolder, string.Empty);
                Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", notAFolder);

                var error = Assert.Throws<InvalidOperationException>(() => machine.Manager.EnableProtection());
                Assert.StartsWith("netsh ", error.Message);
            }
        }

        private static TestMachine StartedMachine(params string[] interfaces)
        {
            var machine = new TestMachine();
            machine.Connect(interfaces);
            machine.Manager.InitializeForGui();
            machine.Manager.SetLanguage("en");
            return machine;
        }
    }
}
