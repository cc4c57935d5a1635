/*
 * Maps a language code and a text key to an interface string in one of three built-in languages:
 * Polish, English and German. DetectSystemLanguageCode picks a supported code from the operating
 * system's culture. T runs any code through NormalizeLanguageCode before looking it up, so blank
 * or unsupported codes end up as English. Lookup then falls back from the chosen language to
 * English, then to Polish, and finally returns the key itself, so a missing entry shows up as text
 * rather than an exception. All state is static and is only read after type initialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SurfsharkGuardianNative
{
    /// <summary>
    /// Static holder for the language tables and lookup helpers. Nothing here is per-instance, so
    /// every caller in the process reads the same tables and gets the same fallback behaviour.
    /// </summary>
    internal static class GuardianLocalization
    {
        /// <summary>
        /// Product name as a compile-time constant. The tray, title and license entries in Texts
        /// spell the name out literally. Changing this value does not change those strings, so they
        /// must be edited separately to stay consistent.
        /// </summary>
        public const string AppName = "VPN Guardian";

        /// <summary>
        /// Whitelist of supported languages; Name is each language's own name for itself.
        /// NormalizeLanguageCode and DetectSystemLanguageCode accept a code only if it matches one
        /// of these Code values, compared case-insensitively. To add a language, add an entry here
        /// and a matching dictionary in Texts. A code listed here but absent from Texts still
        /// normalizes to itself, and T then serves every key for it from the English table.
        /// </summary>
        public static readonly LanguageOption[] Languages = new[]
        {
            new LanguageOption { Code = "pl", Name = "Polski" },
            new LanguageOption { Code = "en", Name = "English" },
            new LanguageOption { Code = "de", Name = "Deutsch" }
        };

        /// <summary>
        /// Per-language string tables, keyed first by language code and then by text key. Both
        /// levels use OrdinalIgnoreCase, so T("DE", "healthok") finds the same entry as T("de",
        /// "HealthOk"). Values with {0} and higher indexes are composite-format templates. If
        /// passed to String.Format, the caller must supply at least the highest index plus one
        /// arguments, for example eleven for ChecksLinePrivacy. The argument position, not the text
        /// order, decides which value fills a slot: {8} sits between {3} and {4}, and {9} follows
        /// {7}. Some values contain \n or \r\n and therefore span several lines.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "pl", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Subtitle", "Natywna aplikacja EXE steruje firewallem, DNS i monitorem." },
                    { "ProtectionLoading", "Ochrona: ladowanie..." },
                    { "ProtectionOn", "Ochrona: WLACZONA" },
                    { "ProtectionOff", "Ochrona: WYLACZONA" },
                    { "VpnChecking", "VPN: sprawdzanie tunelu..." },
                    { "VpnActive", "VPN: tunel aktywny ({0})" },
                    { "VpnInactive", "VPN: tunel nieaktywny lub usluga nie dziala ({0})" },
                    { "NoVpnActive", "Tryb: Ochrona bez VPN aktywna" },
                    { "MonitorChecking", "Monitor: sprawdzanie..." },
                    { "SecureDnsChecking", "Secure DNS: sprawdzanie..." },
                    { "HealthChecking", "Health: sprawdzanie integralnosci..." },
                    { "ChecksChecking", "VPN/FW/DNS/DoH/Monitor/NCSI/Paranoid/LAN/Strict: sprawdzanie..." },
                    { "RecentEvents", "Ostatnie zdarzenia" },
                    { "EnableProtection", "Wlacz ochrone" },
                    { "DisableProtection", "Wylacz ochrone" },
                    { "RepairNow", "Napraw teraz" },
                    { "DiagnosticReport", "Raport diagnostyczny" },
                    { "ExportSettings", "Eksport ustawien" },
                    { "ImportSettings", "Import ustawien" },
                    { "StartGui", "Start GUI z Windows" },
                    { "AutoEnable", "Auto-wlacz ochrone przy starcie systemu" },
                    { "SecureDns", "Bezpieczny DNS bootstrap + auto-fallback" },
                    { "DohOnly", "Wymagaj tylko DoH" },
                    { "Paranoid", "Tryb Paranoid (IPv6/NetBIOS/LLMNR/Teredo/mDNS)" },
                    { "LanCut", "Odcinaj caly LAN" },
                    { "StrictTunnel", "Strict tunnel validation (tunel + trasa VPN)" },
                    { "WireGuardOnly", "Wymagaj tylko WireGuard" },
                    { "PrivacyGuard", "Privacy Guard (NTP/STUN/WebRTC)" },
                    { "BlockNtp", "Blokuj synchronizacje czasu NTP poza VPN" },
                    { "BlockStun", "Blokuj STUN/WebRTC poza VPN" },
                    { "PrivacyTests", "Testy prywatnosci" },
                    { "DnsIpLeakTest", "DNS/IP leak" },
                    { "WebRtcLeakTest", "WebRTC leak" },
                    { "EchTest", "ECH / Secure SNI" },
                    { "PrivacyGuide", "Tor/Mullvad Browser" },
                    { "DisableNcsi", "Wylacz testy lacznosci Windows (NCSI)" },
                    { "StartMinimized", "Startuj zwiniete" },
                    { "AdvancedView", "Widok Advanced" },
                    { "LanguageLabel", "Jezyk:" },
                    { "VpnLabel", "VPN:" },
                    { "Show", "Pokaz" },
                    { "ExitApp", "Zamknij aplikacje" },
                    { "Enabling", "Wlaczanie ochrony..." },
                    { "Disabling", "Wylaczanie ochrony..." },
                    { "Repairing", "Naprawianie ochrony..." },
                    { "Saving", "Zapisywanie ustawien..." },
                    { "ChangingVpn", "Zmienianie profilu VPN..." },
                    { "ChangingLanguage", "Zmienianie jezyka..." },
                    { "CheckingStatus", "Sprawdzanie statusu ochrony..." },
                    { "Starting", "Trwa uruchamianie aplikacji..." },
                    { "HealthPrefix", "Health: " },
                    { "NoData", "brak danych" },
                    { "None", "brak" },
                    { "Yes", "tak" },
                    { "No", "nie" },
                    { "OffShort", "wyl." },
                    { "ErrorShort", "BLAD" },
                    { "MonitorLine", "Monitor service: {0} | GUI autostart: {1}" },
                    { "DnsLine", "Secure DNS: {0} | aktywne: {1}{2}Serwery: {3}" },
                    { "ChecksLine", "VPN route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9}" },
                    { "ChecksLinePrivacy", "VPN route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9} | Privacy: {10}" },
                    { "LastDnsScan", "Ostatni skan DNS: {0} | Tunel: {1}" },
                    { "Ready", "Aplikacja gotowa. Tunel: {0}" },
                    { "TrayOn", "VPN Guardian - ochrona wlaczona" },
                    { "TrayOff", "VPN Guardian - ochrona wylaczona" },
                    { "CloseBusy", "Poczekaj na zakonczenie biezacej akcji ochrony, a potem zamknij aplikacje ponownie." },
                    { "TrayBalloon", "Aplikacja nadal dziala w trayu. Kliknij prawym przyciskiem ikonke, aby ja zamknac." },
                    { "ExitBlocked", "Trwa akcja Guardiana. Zamknij aplikacje po jej zakonczeniu." },
                    { "ClosingAfterRefresh", "Zamykanie aplikacji po zakonczeniu odswiezania statusu..." },
                    { "SaveDiagnosticTitle", "Zapisz raport diagnostyczny" },
                    { "TextFileFilter", "Plik tekstowy (*.txt)|*.txt" },
                    { "JsonFileFilter", "Plik JSON (*.json)|*.json" },
                    { "GeneratingReport", "Generowanie raportu diagnostycznego..." },
                    { "ReportSaved", "Raport zapisany:\n{0}" },
                    { "ReportSavedLine", "Raport zapisany: {0}" },
                    { "ExportTitle", "Eksport ustawien VPN Guardian" },
                    { "Exporting", "Eksportowanie ustawien..." },
                    { "Exported", "Ustawienia wyeksportowane:\n{0}" },
                    { "ExportSavedLine", "Eksport zapisany: {0}" },
                    { "ImportTitle", "Import ustawien VPN Guardian" },
                    { "Importing", "Importowanie ustawien..." },
                    { "Imported", "Ustawienia zostaly zaimportowane." },
                    { "AuthorInfo", "Autor: valmerex" },
                    { "AuthorWebsite", "https://valmerex.example" },
                    { "SupportAuthor", "Wesprzyj autora (PayPal)" },
                    { "LicenseLink", "Licencja" },
                    { "LicenseTitle", "Licencja korzystania" },
                    { "LicenseText", "VPN Guardian - licencja korzystania\r\n\r\n1. Program jest udostepniany bezplatnie wylacznie do uzytku domowego i prywatnego.\r\n\r\n2. Uzycie firmowe, komercyjne, instytucjonalne lub w srodowisku pracy wymaga wczesniejszego kontaktu z autorem i uzyskania zgody/licencji komercyjnej. Kontakt: valmerex@valmerex.example.\r\n\r\n3. Zabrania sie modyfikowania, dekompilowania, rozpakowywania, przerabiania, odsprzedazy oraz rozpowszechniania zmodyfikowanych wersji programu bez pisemnej zgody autora.\r\n\r\n4. Program mozna rozpowszechniac bezplatnie w niezmienionej postaci, z zachowaniem nazwy autora i niniejszych warunkow.\r\n\r\n5. Autor jest otwarty na sugestie, zgloszenia bledow i pomysly rozwoju aplikacji. Kontakt: valmerex@valmerex.example.\r\n\r\n6. Program jest narzedziem pomocniczym do ochrony prywatnosci i konfiguracji systemu. Uzytkownik korzysta z niego na wlasna odpowiedzialnosc, szczegolnie gdy aplikacja zmienia reguly firewalla, DNS i ustawienia sieciowe Windows." },
                    { "NasLink", "https://home-nas-community.example - Twoj domowy serwer NAS" },
                    { "ForumLink", "https://forum.ithardware.pl/ - uzytkownik valmerex" },
                    { "OpeningLink", "Otwieranie linku..." },
                    { "LinkOpenError", "Nie udalo sie otworzyc linku: {0}" },
                    { "HealthProtectionOff", "Ochrona jest wylaczona. Firewall powinien miec zwykly outbound allow." },
                    { "HealthProblems", "Wymaga naprawy: {0}." },
                    { "HealthWaitingVpn", "Fail-closed aktywny. Czekam na aktywny tunel {0}." },
                    { "HealthRoutePending", "Tunel jest aktywny, ale nie potwierdzilem jeszcze domyslnej trasy VPN. To sygnal do dalszej walidacji, nie awaria ochrony." },
                    { "HealthRouteUnknown", "Tunel jest aktywny, ale Windows nie zwrocil jednoznacznie domyslnej trasy VPN. Ochrona nie jest z tego powodu traktowana jako uszkodzona." },
                    { "HealthStrictWireGuardOk", "Integralnosc ochrony potwierdzona. Strict tunnel + WireGuard: OK." },
                    { "HealthStrictOk", "Integralnosc ochrony potwierdzona. Strict tunnel: OK, aktywny tryb: {0}." },
                    { "HealthNoVpnOk", "Ochrona bez VPN aktywna. DNS/DoH, Privacy Guard i prywatnosc systemowa sa wlaczone." },
                    { "HealthOk", "Integralnosc ochrony potwierdzona. Tunel, firewall i DNS wygladaja poprawnie." }
                }
            },
            { "en", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Subtitle", "Native EXE controls firewall, DNS and the monitor." },
                    { "ProtectionLoading", "Protection: loading..." },
                    { "ProtectionOn", "Protection: ON" },
                    { "ProtectionOff", "Protection: OFF" },
                    { "VpnChecking", "VPN: checking tunnel..." },
                    { "VpnActive", "VPN: tunnel active ({0})" },
                    { "VpnInactive", "VPN: tunnel inactive or service not running ({0})" },
                    { "NoVpnActive", "Mode: No-VPN protection active" },
                    { "MonitorChecking", "Monitor: checking..." },
                    { "SecureDnsChecking", "Secure DNS: checking..." },
                    { "HealthChecking", "Health: checking integrity..." },
                    { "ChecksChecking", "VPN/FW/DNS/DoH/Monitor/NCSI/Paranoid/LAN/Strict: checking..." },
                    { "RecentEvents", "Recent events" },
                    { "EnableProtection", "Enable protection" },
                    { "DisableProtection", "Disable protection" },
                    { "RepairNow", "Repair now" },
                    { "DiagnosticReport", "Diagnostic report" },
                    { "ExportSettings", "Export settings" },
                    { "ImportSettings", "Import settings" },
                    { "StartGui", "Start GUI with Windows" },
                    { "AutoEnable", "Auto-enable protection at system startup" },
                    { "SecureDns", "Secure DNS bootstrap + auto-fallback" },
                    { "DohOnly", "Require DoH only" },
                    { "Paranoid", "Paranoid mode (IPv6/NetBIOS/LLMNR/Teredo/mDNS)" },
                    { "LanCut", "Cut all LAN" },
                    { "StrictTunnel", "Strict tunnel validation (tunnel + VPN route)" },
                    { "WireGuardOnly", "Require WireGuard only" },
                    { "PrivacyGuard", "Privacy Guard (NTP/STUN/WebRTC)" },
                    { "BlockNtp", "Block NTP time sync outside VPN" },
                    { "BlockStun", "Block STUN/WebRTC outside VPN" },
                    { "PrivacyTests", "Privacy tests" },
                    { "DnsIpLeakTest", "DNS/IP leak" },
                    { "WebRtcLeakTest", "WebRTC leak" },
                    { "EchTest", "ECH / Secure SNI" },
                    { "PrivacyGuide", "Tor/Mullvad Browser" },
                    { "DisableNcsi", "Disable Windows connectivity checks (NCSI)" },
                    { "StartMinimized", "Start minimized" },
                    { "AdvancedView", "Advanced view" },
                    { "LanguageLabel", "Language:" },
                    { "VpnLabel", "VPN:" },
                    { "Show", "Show" },
                    { "ExitApp", "Exit app" },
                    { "Enabling", "Enabling protection..." },
                    { "Disabling", "Disabling protection..." },
                    { "Repairing", "Repairing protection..." },
                    { "Saving", "Saving settings..." },
                    { "ChangingVpn", "Changing VPN profile..." },
                    { "ChangingLanguage", "Changing language..." },
                    { "CheckingStatus", "Checking protection status..." },
                    { "Starting", "Starting application..." },
                    { "HealthPrefix", "Health: " },
                    { "NoData", "no data" },
                    { "None", "none" },
                    { "Yes", "yes" },
                    { "No", "no" },
                    { "OffShort", "off" },
                    { "ErrorShort", "ERROR" },
                    { "MonitorLine", "Monitor service: {0} | GUI autostart: {1}" },
                    { "DnsLine", "Secure DNS: {0} | active: {1}{2}Servers: {3}" },
                    { "ChecksLine", "VPN route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9}" },
                    { "ChecksLinePrivacy", "VPN route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9} | Privacy: {10}" },
                    { "LastDnsScan", "Last DNS scan: {0} | Tunnel: {1}" },
                    { "Ready", "Application ready. Tunnel: {0}" },
                    { "TrayOn", "VPN Guardian - protection on" },
                    { "TrayOff", "VPN Guardian - protection off" },
                    { "CloseBusy", "Wait for the current protection action to finish, then close the app again." },
                    { "TrayBalloon", "The app is still running in the tray. Right-click the icon to exit it." },
                    { "ExitBlocked", "A Guardian action is still running. Exit the app after it finishes." },
                    { "ClosingAfterRefresh", "Closing the app after the status refresh finishes..." },
                    { "SaveDiagnosticTitle", "Save diagnostic report" },
                    { "TextFileFilter", "Text file (*.txt)|*.txt" },
                    { "JsonFileFilter", "JSON file (*.json)|*.json" },
                    { "GeneratingReport", "Generating diagnostic report..." },
                    { "ReportSaved", "Report saved:\n{0}" },
                    { "ReportSavedLine", "Report saved: {0}" },
                    { "ExportTitle", "Export VPN Guardian settings" },
                    { "Exporting", "Exporting settings..." },
                    { "Exported", "Settings exported:\n{0}" },
                    { "ExportSavedLine", "Export saved: {0}" },
                    { "ImportTitle", "Import VPN Guardian settings" },
                    { "Importing", "Importing settings..." },
                    { "Imported", "Settings were imported." },
                    { "AuthorInfo", "Author: valmerex" },
                    { "AuthorWebsite", "https://valmerex.example" },
                    { "SupportAuthor", "Support the author (PayPal)" },
                    { "LicenseLink", "License" },
                    { "LicenseTitle", "Usage license" },
                    { "LicenseText", "VPN Guardian - usage license\r\n\r\n1. This program is provided free of charge for home and private use only.\r\n\r\n2. Business, commercial, institutional or workplace use requires prior contact with the author and obtaining permission/a commercial license. Contact: valmerex@valmerex.example.\r\n\r\n3. Modifying, decompiling, unpacking, altering, reselling or distributing modified versions of the program is prohibited without the author's written permission.\r\n\r\n4. The program may be distributed free of charge in unchanged form, with the author's name and these terms preserved.\r\n\r\n5. The author is open to suggestions, bug reports and improvement ideas. Contact: valmerex@valmerex.example.\r\n\r\n6. The program is an auxiliary privacy and system-configuration tool. The user uses it at their own risk, especially because the app changes Windows firewall rules, DNS and network settings." },
                    { "NasLink", "https://home-nas-community.example - your home NAS server" },
                    { "ForumLink", "https://forum.ithardware.pl/ - user valmerex" },
                    { "OpeningLink", "Opening link..." },
                    { "LinkOpenError", "Could not open link: {0}" },
                    { "HealthProtectionOff", "Protection is off. Firewall should use normal outbound allow." },
                    { "HealthProblems", "Needs repair: {0}." },
                    { "HealthWaitingVpn", "Fail-closed is active. Waiting for an active {0} tunnel." },
                    { "HealthRoutePending", "The tunnel is active, but I have not confirmed the default VPN route yet. This is a validation signal, not a protection failure." },
                    { "HealthRouteUnknown", "The tunnel is active, but Windows did not return a clear default VPN route. Protection is not treated as broken for this reason." },
                    { "HealthStrictWireGuardOk", "Protection integrity confirmed. Strict tunnel + WireGuard: OK." },
                    { "HealthStrictOk", "Protection integrity confirmed. Strict tunnel: OK, active mode: {0}." },
                    { "HealthNoVpnOk", "No-VPN protection is active. DNS/DoH, Privacy Guard and system privacy protections are enabled." },
                    { "HealthOk", "Protection integrity confirmed. Tunnel, firewall and DNS look correct." }
                }
            },
            { "de", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Subtitle", "Native EXE steuert Firewall, DNS und Monitor." },
                    { "ProtectionLoading", "Schutz: laden..." },
                    { "ProtectionOn", "Schutz: EIN" },
                    { "ProtectionOff", "Schutz: AUS" },
                    { "VpnChecking", "VPN: Tunnel wird geprueft..." },
                    { "VpnActive", "VPN: Tunnel aktiv ({0})" },
                    { "VpnInactive", "VPN: Tunnel inaktiv oder Dienst laeuft nicht ({0})" },
                    { "NoVpnActive", "Modus: Schutz ohne VPN aktiv" },
                    { "MonitorChecking", "Monitor: pruefen..." },
                    { "SecureDnsChecking", "Secure DNS: pruefen..." },
                    { "HealthChecking", "Health: Integritaet wird geprueft..." },
                    { "ChecksChecking", "VPN/FW/DNS/DoH/Monitor/NCSI/Paranoid/LAN/Strict: pruefen..." },
                    { "RecentEvents", "Letzte Ereignisse" },
                    { "EnableProtection", "Schutz aktivieren" },
                    { "DisableProtection", "Schutz deaktivieren" },
                    { "RepairNow", "Jetzt reparieren" },
                    { "DiagnosticReport", "Diagnosebericht" },
                    { "ExportSettings", "Einstellungen exportieren" },
                    { "ImportSettings", "Einstellungen importieren" },
                    { "StartGui", "GUI mit Windows starten" },
                    { "AutoEnable", "Schutz beim Systemstart automatisch aktivieren" },
                    { "SecureDns", "Secure DNS Bootstrap + Auto-Fallback" },
                    { "DohOnly", "Nur DoH erlauben" },
                    { "Paranoid", "Paranoid-Modus (IPv6/NetBIOS/LLMNR/Teredo/mDNS)" },
                    { "LanCut", "Ganzes LAN blockieren" },
                    { "StrictTunnel", "Strict tunnel validation (Tunnel + VPN-Route)" },
                    { "WireGuardOnly", "Nur WireGuard verlangen" },
                    { "PrivacyGuard", "Privacy Guard (NTP/STUN/WebRTC)" },
                    { "BlockNtp", "NTP-Zeitsynchronisierung ausserhalb VPN blockieren" },
                    { "BlockStun", "STUN/WebRTC ausserhalb VPN blockieren" },
                    { "PrivacyTests", "Privatsphaere-Tests" },
                    { "DnsIpLeakTest", "DNS/IP leak" },
                    { "WebRtcLeakTest", "WebRTC leak" },
                    { "EchTest", "ECH / Secure SNI" },
                    { "PrivacyGuide", "Tor/Mullvad Browser" },
                    { "DisableNcsi", "Windows-Verbindungstests (NCSI) deaktivieren" },
                    { "StartMinimized", "Minimiert starten" },
                    { "AdvancedView", "Advanced-Ansicht" },
                    { "LanguageLabel", "Sprache:" },
                    { "VpnLabel", "VPN:" },
                    { "Show", "Anzeigen" },
                    { "ExitApp", "App beenden" },
                    { "Enabling", "Schutz wird aktiviert..." },
                    { "Disabling", "Schutz wird deaktiviert..." },
                    { "Repairing", "Schutz wird repariert..." },
                    { "Saving", "Einstellungen werden gespeichert..." },
                    { "ChangingVpn", "VPN-Profil wird gewechselt..." },
                    { "ChangingLanguage", "Sprache wird gewechselt..." },
                    { "CheckingStatus", "Schutzstatus wird geprueft..." },
                    { "Starting", "App wird gestartet..." },
                    { "HealthPrefix", "Health: " },
                    { "NoData", "keine Daten" },
                    { "None", "keine" },
                    { "Yes", "ja" },
                    { "No", "nein" },
                    { "OffShort", "aus" },
                    { "ErrorShort", "FEHLER" },
                    { "MonitorLine", "Monitor-Dienst: {0} | GUI-Autostart: {1}" },
                    { "DnsLine", "Secure DNS: {0} | aktiv: {1}{2}Server: {3}" },
                    { "ChecksLine", "VPN-Route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9}" },
                    { "ChecksLinePrivacy", "VPN-Route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9} | Privacy: {10}" },
                    { "LastDnsScan", "Letzter DNS-Scan: {0} | Tunnel: {1}" },
                    { "Ready", "App bereit. Tunnel: {0}" },
                    { "TrayOn", "VPN Guardian - Schutz ein" },
                    { "TrayOff", "VPN Guardian - Schutz aus" },
                    { "CloseBusy", "Warte, bis die aktuelle Schutzaktion beendet ist, und schliesse die App dann erneut." },
                    { "TrayBalloon", "Die App laeuft weiter im Tray. Klicke mit der rechten Maustaste auf das Symbol, um sie zu beenden." },
                    { "ExitBlocked", "Eine Guardian-Aktion laeuft noch. Beende die App nach Abschluss." },
                    { "ClosingAfterRefresh", "App wird nach Abschluss der Statusaktualisierung geschlossen..." },
                    { "SaveDiagnosticTitle", "Diagnosebericht speichern" },
                    { "TextFileFilter", "Textdatei (*.txt)|*.txt" },
                    { "JsonFileFilter", "JSON-Datei (*.json)|*.json" },
                    { "GeneratingReport", "Diagnosebericht wird erstellt..." },
                    { "ReportSaved", "Bericht gespeichert:\n{0}" },
                    { "ReportSavedLine", "Bericht gespeichert: {0}" },
                    { "ExportTitle", "VPN Guardian Einstellungen exportieren" },
                    { "Exporting", "Einstellungen werden exportiert..." },
                    { "Exported", "Einstellungen exportiert:\n{0}" },
                    { "ExportSavedLine", "Export gespeichert: {0}" },
                    { "ImportTitle", "VPN Guardian Einstellungen importieren" },
                    { "Importing", "Einstellungen werden importiert..." },
                    { "Imported", "Einstellungen wurden importiert." },
                    { "AuthorInfo", "Autor: valmerex" },
                    { "AuthorWebsite", "https://valmerex.example" },
                    { "SupportAuthor", "Autor unterstuetzen (PayPal)" },
                    { "LicenseLink", "Lizenz" },
                    { "LicenseTitle", "Nutzungslizenz" },
                    { "LicenseText", "VPN Guardian - Nutzungslizenz\r\n\r\n1. Dieses Programm wird kostenlos ausschliesslich fuer private Nutzung zu Hause bereitgestellt.\r\n\r\n2. Die Nutzung in Firmen, kommerziellen, institutionellen oder beruflichen Umgebungen erfordert vorherigen Kontakt mit dem Autor und eine Genehmigung/kommerzielle Lizenz. Kontakt: valmerex@valmerex.example.\r\n\r\n3. Das Veraendern, Dekompilieren, Entpacken, Bearbeiten, Weiterverkaufen oder Verbreiten geaenderter Versionen des Programms ist ohne schriftliche Genehmigung des Autors untersagt.\r\n\r\n4. Das Programm darf kostenlos in unveraenderter Form verbreitet werden, solange Autorname und diese Bedingungen erhalten bleiben.\r\n\r\n5. Der Autor ist offen fuer Vorschlaege, Fehlermeldungen und Ideen zur Verbesserung. Kontakt: valmerex@valmerex.example.\r\n\r\n6. Das Programm ist ein Hilfswerkzeug fuer Datenschutz und Systemkonfiguration. Die Nutzung erfolgt auf eigenes Risiko, besonders weil die App Windows-Firewallregeln, DNS und Netzwerkeinstellungen aendert." },
                    { "NasLink", "https://home-nas-community.example - dein Heim-NAS-Server" },
                    { "ForumLink", "https://forum.ithardware.pl/ - Benutzer valmerex" },
                    { "OpeningLink", "Link wird geoeffnet..." },
                    { "LinkOpenError", "Link konnte nicht geoeffnet werden: {0}" },
                    { "HealthProtectionOff", "Schutz ist aus. Die Firewall sollte normales Outbound-Allow verwenden." },
                    { "HealthProblems", "Reparatur erforderlich: {0}." },
                    { "HealthWaitingVpn", "Fail-closed ist aktiv. Warte auf einen aktiven {0}-Tunnel." },
                    { "HealthRoutePending", "Der Tunnel ist aktiv, aber die Standard-VPN-Route ist noch nicht bestaetigt. Das ist ein Validierungssignal, kein Schutzfehler." },
                    { "HealthRouteUnknown", "Der Tunnel ist aktiv, aber Windows hat keine eindeutige Standard-VPN-Route geliefert. Der Schutz gilt deshalb nicht als defekt." },
                    { "HealthStrictWireGuardOk", "Schutzintegritaet bestaetigt. Strict tunnel + WireGuard: OK." },
                    { "HealthStrictOk", "Schutzintegritaet bestaetigt. Strict tunnel: OK, aktiver Modus: {0}." },
                    { "HealthNoVpnOk", "Schutz ohne VPN ist aktiv. DNS/DoH, Privacy Guard und System-Privatsphaere sind aktiviert." },
                    { "HealthOk", "Schutzintegritaet bestaetigt. Tunnel, Firewall und DNS sehen korrekt aus." }
                }
            }
        };

        /// <summary>
        /// Reduces an arbitrary code to a supported one. It trims and lower-cases the input, then
        /// keeps it only if it exactly matches a Languages code; anything else becomes "en". The
        /// match is on the whole string, not a prefix. So " DE " becomes "de", while "de-DE", "deu"
        /// and "fr" all become "en". The result is always one of the Languages codes, which lets T
        /// index Texts with it directly.
        /// </summary>
        public static string NormalizeLanguageCode(string languageCode)
        {
            // Null, empty and whitespace-only input return English at once. Because of this check,
            // the Trim call below never runs on null.
            if (String.IsNullOrWhiteSpace(languageCode))
            {
                return "en";
            }

            // ToLowerInvariant keeps the result independent of the current thread culture, so
            // culture-specific casing rules cannot change the letters of a code. The lower-cased
            // form is also what gets returned, so callers always receive the canonical form, such
            // as "pl" rather than "PL".
            string normalized = languageCode.Trim().ToLowerInvariant();
            // The whitelist comparison is already case-insensitive. Lower-casing above affects
            // only the string handed back, not whether the code matches.
            return Languages.Any(language => String.Equals(language.Code, normalized, StringComparison.OrdinalIgnoreCase)) ? normalized : "en";
        }

        /// <summary>
        /// Chooses a supported language from the operating system's culture. It returns "en" when
        /// the culture's two-letter code is not in Languages, or when reading the culture throws.
        /// For example, a German (Austria) culture reports the two-letter name "de" and yields
        /// "de"; a Polish culture yields "pl"; a French culture reports "fr" and yields "en". The
        /// method never throws, because every exception inside the try block is caught.
        /// </summary>
        public static string DetectSystemLanguageCode()
        {
            // Every exception from the culture lookup is swallowed. Failing to read the culture
            // therefore gives the English default instead of an error for the caller.
            try
            {
                // InstalledUICulture is the UI language the operating system was installed with,
                // which can differ from the current user's UI language. CurrentUICulture is used
                // only if the first property is null.
                CultureInfo culture = CultureInfo.InstalledUICulture ?? CultureInfo.CurrentUICulture;
                // The two-letter name drops region and script, so every regional variant of a
                // supported language maps to the same code. The invariant culture reports "iv",
                // which matches no entry and falls through to English.
                string twoLetter = culture.TwoLetterISOLanguageName;
                // Same case-insensitive whitelist test as NormalizeLanguageCode. A detected code
                // is accepted only if T would also accept it unchanged.
                if (Languages.Any(language => String.Equals(language.Code, twoLetter, StringComparison.OrdinalIgnoreCase)))
                {
                    // Lower-cased so that detected codes have the same canonical form as
                    // NormalizeLanguageCode output.
                    return twoLetter.ToLowerInvariant();
                }
            }
            catch { }
            // Reached both when the culture matched no supported language and after a caught
            // exception.
            return "en";
        }

        /// <summary>
        /// Returns the text for a key in the given language. The search runs through the normalized
        /// language, then English, then Polish, and otherwise returns the key itself. An unknown
        /// key therefore never throws; a null key does, because Dictionary.TryGetValue throws
        /// ArgumentNullException for it. For example, T("fr", "Yes") normalizes "fr" to "en" and
        /// returns "yes". T("pl", "Yes") returns "tak". T("de", "NoSuchKey") finds nothing in any
        /// table and returns "NoSuchKey". Format placeholders are returned untouched; filling them
        /// is up to the caller.
        /// </summary>
        public static string T(string languageCode, string key)
        {
            // Normalizing first means a blank or unsupported code goes straight to the English
            // table, and the language code passed to Texts always has the canonical form.
            string normalized = NormalizeLanguageCode(languageCode);
            Dictionary<string, string> map;
            string value;
            // Primary lookup. The first TryGetValue fails only for a code that is in Languages but
            // has no table in Texts. The second fails when that language's table lacks the key.
            if (Texts.TryGetValue(normalized, out map) && map.TryGetValue(key, out value))
            {
                return value;
            }

            // The English fallback covers keys missing from the requested language. When the
            // requested language is already English, this repeats the first lookup and fails in
            // the same way.
            if (Texts.TryGetValue("en", out map) && map.TryGetValue(key, out value))
            {
                return value;
            }

            // Polish is consulted last, so it only contributes a key that exists in the Polish
            // table but not in the English one. German entries are never used as a fallback for
            // other languages.
            if (Texts.TryGetValue("pl", out map) && map.TryGetValue(key, out value))
            {
                return value;
            }

            // Returning the key makes a missing translation visible as its key text. The caller
            // does not get null, an empty string or an exception.
            return key;
        }
    }
}
