/*
 * Covers the settings work that needs no host state: first start, storing options, export and
 * import, the diagnostic report and the log tail. Results are checked through the status and
 * through StoredSettings, which gives the saved settings.json values keyed by property name.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class SettingsJobsTests
    {
        [Fact]
        public void FirstStartTakesTheSystemLanguageAndListsProvidersAndLanguages()
        {
            using (var machine = new TestMachine())
            {
                var status = machine.Manager.InitializeForGui();

                // First start replaces the default language with the detected system language and
                // saves it.
                Assert.Equal(GuardianLocalization.DetectSystemLanguageCode(), status.LanguageCode);
                Assert.Equal(status.LanguageCode, machine.StoredSettings()["LanguageCode"]);
                Assert.False(status.ProtectionEnabled);
                // Provider ids and language codes come in a fixed order.
                Assert.Equal(new[] { "surfshark", "no-vpn" }, status.AvailableVpnProviderIds);
                Assert.Equal(new[] { "pl", "en", "de" }, status.AvailableLanguageCodes);
                Assert.Equal(GuardianLocalization.T(status.LanguageCode, "HealthProtectionOff"), status.HealthSummary);
            }
        }

        [Fact]
        public void OptionsLanguageAndProviderAreStoredAndUnknownNamesThrow()
        {
            using (var machine = new TestMachine())
            {
                machine.Manager.SetOption("EnableParanoidMode", true);
                // The code is trimmed and lower-cased, so " DE " is stored as de.
                machine.Manager.SetLanguage(" DE ");
                machine.Manager.SetVpnProvider("no-vpn");

                var stored = machine.StoredSettings();
                Assert.Equal(true, stored["EnableParanoidMode"]);
                Assert.Equal("de", stored["LanguageCode"]);
                Assert.Equal("no-vpn", stored["SelectedVpnProviderId"]);
                Assert.Throws<ArgumentException>(() => machine.Manager.SetOption("NoSuchOption", true));
                Assert.Throws<ArgumentException>(() => machine.Manager.SetVpnProvider("no-such-vpn"));
                // Index 1 is the language change, the middle of the three steps above.
                // Substring(20) skips the 20-character prefix before the message.
                Assert.Equal("Language set to de", machine.Manager.GetFastStatus().RecentLogLines[1].Substring(20));
            }
        }

        [Fact]
        public void ExportThenImportIntoAnotherDataFolderGivesTheSameOptions()
        {
            using (var source = new TestMachine())
            using (var target = new TestMachine())
            {
                source.Manager.SetOption("ShowAdvancedView", true);
                source.Manager.SetOption("BlockStunOutsideVpn", true);
                source.Manager.SetLanguage("pl");
                string exported = source.Manager.ExportSettings(Path.Combine(source.Root, "export.json"));

                // Each machine has its own data folder, so the target gets only what the exported
                // file holds.
                var status = target.Manager.ImportSettings(exported);

                Assert.True(status.ShowAdvancedView);
                Assert.True(status.BlockStunOutsideVpn);
                // An option left off in the source stays off after import.
                Assert.False(status.EnableParanoidMode);
                Assert.Equal("pl", status.LanguageCode);
                // The stored DNS providers read back as a list of dictionaries, and the two
                // default providers travel with the export in their order.
                Assert.Equal(new[] { "Cloudflare", "Quad9" }, ((System.Collections.ArrayList)target.StoredSettings()["DnsProviders"]).Cast<System.Collections.Generic.Dictionary<string, object>>().Select(p => p["Name"]));
            }
        }

        /// <summary>
        /// The rows are text that is not JSON, a JSON array, and an object holding only a language
        /// code. Each must be rejected before anything is written.
        /// </summary>
        [Theory]
        [InlineData("not json at all")]
        [InlineData("[1, 2]")]
        [InlineData("{\"LanguageCode\": \"de\"}")]
        public void ImportOfAFileThatIsNoExportThrowsAndChangesNothing(string content)
        {
            using (var machine = new TestMachine())
            {
                machine.Manager.SetOption("GuiStartMinimized", true);
                string before = File.ReadAllText(machine.App.Paths.SettingsPath);
                string path = Path.Combine(machine.Root, "broken.json");
                File.WriteAllText(path, content);

                Assert.Throws<InvalidOperationException>(() => machine.Manager.ImportSettings(path));
                // The settings file text is exactly what it was before the failed import.
                Assert.Equal(before, File.ReadAllText(machine.App.Paths.SettingsPath));
            }
        }

        [Fact]
        public void DiagnosticReportHoldsSettingsStatusAndRecentEvents()
        {
            using (var machine = new TestMachine())
            {
                machine.Manager.SetOption("EnableLanCutMode", true);
                // Closing the GUI logs an entry that the report's recent events must show.
                machine.Manager.HandleGuiExit();

                string report = File.ReadAllText(machine.Manager.GenerateDiagnosticReport(Path.Combine(machine.Root, "report.txt")));

                // The report gives settings as compact JSON and status fields as Name: Value
                // lines.
                Assert.Contains("\"EnableLanCutMode\":true", report);
                Assert.Contains("ProtectionEnabled: False", report);
                Assert.Contains(machine.App.Paths.ExePath, report);
                Assert.Contains("GUI closed", report);
            }
        }

        [Fact]
        public void RecentEventsAreTheLastTenLogLines()
        {
            using (var machine = new TestMachine())
            {
                // There are twelve toggles: even i turns the option on and odd i turns it off, so
                // the last one, i = 11, turns it off. Only ten lines remain.
                for (int i = 0; i < 12; i++)
                {
                    machine.Manager.SetOption("GuiStartMinimized", i % 2 == 0);
                }

                var status = machine.Manager.GetFastStatus();

                Assert.Equal(10, status.RecentLogLines.Length);
                Assert.EndsWith("Option GuiStartMinimized set to off", status.LastLogLine);
            }
        }
    }
}
