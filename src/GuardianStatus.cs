/*
 * Carries one snapshot from the manager to the window: the option flags, the language and provider
 * lists, readings of the host, and the tail of the log. The option flags are the values in effect,
 * which are not always the stored ones. With the no-vpn provider, several flags read true while
 * settings.json still holds false, and LAN cut reads false while it is stored as true.
 */
namespace SurfsharkGuardianNative
{
    /// <summary>
    /// One reading of the settings and the host, as the window shows it. A null check means there
    /// is no reading, for example when its option is off.
    /// </summary>
    internal sealed class GuardianStatus
    {
        public string LanguageCode { get; set; }
        public string[] AvailableLanguageCodes { get; set; }
        public string[] AvailableLanguageNames { get; set; }
        public string SelectedVpnProviderId { get; set; }
        public string SelectedVpnProviderName { get; set; }
        public string[] AvailableVpnProviderIds { get; set; }
        public string[] AvailableVpnProviderNames { get; set; }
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
        public bool SurfsharkConnected { get; set; }
        public string ActiveTunnelMode { get; set; }
        public bool? DefaultRouteOnVpn { get; set; }
        public bool? FirewallHealthy { get; set; }
        public bool? DnsHealthy { get; set; }
        public bool? DohBootstrapHealthy { get; set; }
        public bool? MonitorTaskPresent { get; set; }
        public bool? GuiTaskPresent { get; set; }
        public bool? MonitorHealthy { get; set; }
        public bool? NcsiPrivacyActive { get; set; }
        public bool? ParanoidModeHealthy { get; set; }
        public bool? LanCutModeHealthy { get; set; }
        public bool? PrivacyGuardHealthy { get; set; }
        public bool? StrictTunnelHealthy { get; set; }
        public string[] ActiveSecureDnsProviders { get; set; }
        public string[] ActiveSecureDnsServers { get; set; }
        /// <summary>
        /// This is set once a secure DNS scan has run, as the DNS tests check after enabling
        /// protection with secure DNS on.
        /// </summary>
        public string LastDnsHealthScanUtc { get; set; }
        /// <summary>
        /// Built from an English or localized text and, for texts that take one, a single argument.
        /// That argument is the provider name or the name of the failing check, for example
        /// Firewall or Strict.
        /// </summary>
        public string HealthSummary { get; set; }
        /// <summary>
        /// Holds at most the last ten log lines. Each line starts with a 20-character prefix before
        /// its message, which the tests cut off with Substring(20).
        /// </summary>
        public string[] RecentLogLines { get; set; }
        /// <summary>
        /// The most recent line, which the tests match by its ending or by a phrase it contains.
        /// </summary>
        public string LastLogLine { get; set; }
    }
}
