/*
 * Holds the user's stored choices and their starting values. The tests read the saved
 * settings.json by these property names, so renaming a property also renames its stored key. The
 * constructor sets a language, a VPN provider id and two public DNS providers.
 * ActiveSecureDnsProviders and LastDnsHealthScanUtc stay null.
 */
using System.Collections.Generic;

namespace SurfsharkGuardianNative
{
    /// <summary>
    /// What is stored in settings.json. Every option is off until the user turns it on.
    /// </summary>
    internal sealed class GuardianSettings
    {
        public GuardianSettings()
        {
            // This is only a starting value. On first start InitializeForGui replaces it with the
            // detected system language and saves that, as the settings tests check.
            LanguageCode = "pl";
            SelectedVpnProviderId = "surfshark";
            // These two entries go through export and import unchanged and in this order, and a
            // test compares their names after an import.
            DnsProviders = new List<DnsProviderConfig>
            {
                new DnsProviderConfig
                {
                    Name = "Cloudflare",
                    DohTemplate = "https://cloudflare-dns.com/dns-query",
                    Servers = new List<string> { "1.1.1.1", "1.0.0.1" }
                },
                new DnsProviderConfig
                {
                    Name = "Quad9",
                    DohTemplate = "https://dns.quad9.net/dns-query",
                    Servers = new List<string> { "9.9.9.9", "149.112.112.112" }
                }
            };
        }

        public string LanguageCode { get; set; }
        public string SelectedVpnProviderId { get; set; }
        public bool ProtectionEnabled { get; set; }
        public bool SetupCompleted { get; set; }
        public bool StartGuiWithWindows { get; set; }
        public bool AutoEnableOnStartup { get; set; }
        public bool EnableSecureDnsBootstrap { get; set; }
        public bool RequireDohBootstrap { get; set; }
        public bool EnableParanoidMode { get; set; }
        public bool EnableLanCutMode { get; set; }
        public bool EnableStrictTunnelValidation { get; set; }
        public bool RequireWireGuardTunnel { get; set; }
        public bool EnablePrivacyGuard { get; set; }
        public bool BlockNtpOutsideVpn { get; set; }
        public bool BlockStunOutsideVpn { get; set; }
        public bool DisableWindowsConnectivityChecks { get; set; }
        public bool GuiStartMinimized { get; set; }
        public bool ShowAdvancedView { get; set; }
        public List<DnsProviderConfig> DnsProviders { get; set; }
        /// <summary>
        /// This is kept as a string, not a date. The status copies it, and the DNS tests only check
        /// that it is set after a scan.
        /// </summary>
        public string LastDnsHealthScanUtc { get; set; }
        public List<string> ActiveSecureDnsProviders { get; set; }
    }
}
