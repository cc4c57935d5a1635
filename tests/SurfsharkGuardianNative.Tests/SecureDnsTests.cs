using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class SecureDnsTests
    {
        /// <summary>
        /// The NoActiveProbe value under this policy key must be absent once the options or
        /// protection are off.
        /// </summary>
        private const string NcsiKey = @"SOFTWARE\Policies\Microsoft\Windows\NetworkConnectivityStatusIndicator";

        [Fact]
        public void SecureDnsFallsBackToTheProviderThatAnswersAndFollowsItWhenItChanges()
        {
            using (var machine = StartedMachine())
            using (var second = Listen("127.0.0.2"))
            {
                // First's only server has no listener and Second's has one, so only Second
                // answers.
                ImportProviders(machine, new[] { "127.0.0.3" }, new[] { "127.0.0.2" });
                machine.Manager.SetOption("EnableSecureDnsBootstrap", true);
                machine.Manager.EnableProtection();
                var status = machine.Manager.GetStatus();

                Assert.Equal(new[] { "Second" }, status.ActiveSecureDnsProviders);
                Assert.Equal(new[] { "127.0.0.2" }, status.ActiveSecureDnsServers);
                Assert.NotNull(status.LastDnsHealthScanUtc);
                Assert.True(status.DnsHealthy);
                Assert.True(status.DohBootstrapHealthy);
                string config = machine.Run("netsh", "interface ipv4 show config");
                Assert.Contains("Statically Configured DNS Servers:    127.0.0.2", config);
                // Exactly one line mentions a static DNS server, so the silent server was not
                // written as well.
                Assert.Single(config.Split('\n'), line => line.Contains("Statically"));
                Assert.Contains("Encryption settings for 127.0.0.2", machine.Run("netsh", "dns show encryption"));
                // Fallback to plain UDP stays on because RequireDohBootstrap is off. The next test
                // turns that option on and expects no.
                Assert.Contains("UDP-fallback                    : yes", machine.Run("netsh", "dns show encryption"));

                // GetStatus scans again while First is listening, so afterwards both providers are
                // active, in list order.
                using (Listen("127.0.0.3"))
                {
                    status = machine.Manager.GetStatus();
                }

                Assert.Equal(new[] { "First", "Second" }, status.ActiveSecureDnsProviders);
                Assert.True(status.DnsHealthy);
                Assert.Contains("VPN Guardian - DNS", machine.Run("netsh", "advfirewall firewall show rule name=all"));
            }
        }

        [Fact]
        public void WhenNoProviderAnswersAllAreActiveAndNullServersAreSkipped()
        {
            using (var machine = StartedMachine())
            {
                // First has a null server list and Second has a server with no listener, so no
                // provider answers.
                ImportProviders(machine, null, new[] { "127.0.0.3" });
                machine.Manager.SetOption("EnableSecureDnsBootstrap", true);
                machine.Manager.SetOption("RequireDohBootstrap", true);
                machine.Manager.EnableProtection();
                var status = machine.Manager.GetStatus();

                // With no provider answering, all of them become active, and the null list adds no
                // server.
                Assert.Equal(new[] { "First", "Second" }, status.ActiveSecureDnsProviders);
                Assert.Equal(new[] { "127.0.0.3" }, status.ActiveSecureDnsServers);
                Assert.True(status.DohBootstrapHealthy);
                Assert.Contains("UDP-fallback                    : no", machine.Run("netsh", "dns show encryption"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EachOptionReadsOkWhenOnAndLeavesNoTraceWhenItOrProtectionGoesOff(bool turnProtectionOff)
        {
            // Every option that leaves a trace on the host is turned on after protection. The
            // options are then undone either one by one or by disabling protection.
            string[] options = { "EnableSecureDnsBootstrap", "EnableParanoidMode", "EnablePrivacyGuard", "BlockNtpOutsideVpn", "BlockStunOutsideVpn", "DisableWindowsConnectivityChecks" };
            using (var machine = StartedMachine())
            {
                // A single silent server still gives a healthy DNS reading, because with no answer
                // every provider stays active, as the test above shows.
                ImportProviders(machine, new[] { "127.0.0.3" });
                machine.Manager.EnableProtection();
                foreach (string option in options)
                {
                    machine.Manager.SetOption(option, true);
                }

                var status = machine.Manager.GetStatus();
                Assert.True(status.DnsHealthy);
                Assert.True(status.ParanoidModeHealthy);
                Assert.True(status.PrivacyGuardHealthy);
                Assert.True(status.NcsiPrivacyActive);
                Assert.Contains("disabled", machine.Run("netsh", "interface teredo show state"));

                if (turnProtectionOff)
                {
                    machine.Manager.DisableProtection();
                }
                else
                {
                    foreach (string option in options)
                    {
                        machine.Manager.SetOption(option, false);
                    }
                }

                // Every trace must be gone: no static DNS server, an empty encryption listing, no
                // rule with Block in its name, and Teredo back to its default state.
                Assert.DoesNotContain("Statically", machine.Run("netsh", "interface ipv4 show config"));
                Assert.Equal(string.Empty, machine.Run("netsh", "dns show encryption"));
                Assert.DoesNotContain("Block", machine.Run("netsh", "advfirewall firewall show rule name=all"));
                Assert.Contains("default", machine.Run("netsh", "interface teredo show state"));
                using (var key = Registry.LocalMachine.OpenSubKey(NcsiKey))
                {
                    // The key may be missing altogether, which counts the same as a missing value.
                    Assert.Null(key == null ? null : key.GetValue("NoActiveProbe"));
                }
            }
        }

        [Fact]
        public void NoVpnModeAllowsOutboundAndForcesItsOptionsWhileTheStoredChoicesStay()
        {
            using (var machine = StartedMachine())
            {
                ImportProviders(machine, new[] { "127.0.0.3" });
                // LAN cut is stored as on before the provider switch, so the test can see no-vpn
                // override it.
                machine.Manager.SetOption("EnableLanCutMode", true);
                machine.Manager.EnableProtection();
                machine.Manager.SetVpnProvider("no-vpn");
                var status = machine.Manager.GetStatus();

                // With no VPN to wait for, outbound traffic is allowed again.
                Assert.Contains("blockinbound,allowoutbound", machine.Run("netsh", "advfirewall show allprofiles firewallpolicy"));
                // The status shows the options that no-vpn forces on and LAN cut forced off, while
                // the saved file keeps the user's own choices.
                Assert.True(status.EnableSecureDnsBootstrap && status.RequireDohBootstrap && status.EnableParanoidMode && status.BlockStunOutsideVpn && status.DisableWindowsConnectivityChecks);
                Assert.False(status.EnableLanCutMode);
                Assert.Equal(false, machine.StoredSettings()["EnableSecureDnsBootstrap"]);
                Assert.Equal(true, machine.StoredSettings()["EnableLanCutMode"]);
                Assert.Equal(GuardianLocalization.T("en", "HealthNoVpnOk"), status.HealthSummary);

                machine.Manager.DisableProtection();
            }
        }

        private static TestMachine StartedMachine()
        {
            var machine = new TestMachine();
            // A tunnel holds the default route beside the LAN adapter, so protection can reach its
            // healthy state.
            machine.Connect("Ethernet|192.168.1.20", "Surfshark WireGuard|10.14.0.2|default");
            machine.Manager.InitializeForGui();
            machine.Manager.SetLanguage("en");
            return machine;
        }

        /// <summary>
        /// Imports an export whose DNS providers, First, Second and so on, have these servers.
        /// </summary>
        private static void ImportProviders(TestMachine machine, params string[][] servers)
        {
            // Starts from a real export so every other field keeps the shape that ImportSettings
            // accepts. Only DnsProviders is then replaced.
            var serializer = new JavaScriptSerializer();
            string path = machine.Manager.ExportSettings(Path.Combine(machine.Root, "providers.json"));
            var values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            string[] names = { "First", "Second" };
            // Each server array becomes one provider, named from names by its position, so at most
            // two arrays can be passed. A null array becomes a provider whose Servers is null.
            values["DnsProviders"] = servers.Select((list, index) => new { Name = names[index], DohTemplate = "https://" + names[index] + ".test/dns-query", Servers = list }).ToArray();
            File.WriteAllText(path, serializer.Serialize(values));
            machine.Manager.ImportSettings(path);
        }

        private static Socket Listen(string address)
        {
            var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Binds TCP port 53 on the given address. The caller keeps the address answering until
            // it disposes the returned socket.
            listener.Bind(new IPEndPoint(IPAddress.Parse(address), 53));
            listener.Listen(4);
            return listener;
        }
    }
}
