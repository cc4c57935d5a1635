/*
 * Builds the tray-resident window that shows protection status from app.Manager and lets the user
 * change the protection state, options, VPN provider and language. Manager calls from buttons,
 * tray items, option boxes and the timer are queued through QueueManagerActionCore and
 * ExecuteManagerAction, which run them on thread-pool threads and post the returned GuardianStatus
 * back to the UI thread, where RefreshView repaints the controls. A single busy slot, guarded with
 * Interlocked, lets one queued call run at a time: user actions wait for it, while the 8-second
 * timer refresh gives up if it is taken. Flags for pending user actions and exit-blocking work
 * decide when timer ticks are skipped and when a tray exit is refused. The refreshing flag stops
 * control events raised by RefreshView from being sent back to the manager.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SurfsharkGuardianNative
{
    internal sealed class MainForm : Form
    {
        private readonly GuardianApplication app;
        private readonly bool startedFromAutostart;
        private readonly Label titleLabel;
        private readonly Label subtitleLabel;
        private readonly Label statusProtection;
        private readonly Label statusSurfshark;
        private readonly Label statusTasks;
        private readonly Label statusDns;
        private readonly Label statusHealth;
        private readonly Label statusChecks;
        private readonly Label vpnProviderLabel;
        private readonly ComboBox vpnProviderCombo;
        private readonly Label languageLabel;
        private readonly ComboBox languageCombo;
        private readonly LinkLabel authorLink;
        private readonly LinkLabel supportLink;
        private readonly LinkLabel licenseLink;
        private readonly LinkLabel nasLink;
        private readonly LinkLabel forumLink;
        private readonly Label recentEventsTitle;
        private readonly TextBox recentEventsBox;
        private readonly Label detailsLabel;
        private readonly Button enableButton;
        private readonly Button disableButton;
        private readonly Button repairButton;
        private readonly Button diagnosticButton;
        private readonly Button exportButton;
        private readonly Button importButton;
        private readonly CheckBox autostartCheck;
        private readonly CheckBox autoEnableCheck;
        private readonly CheckBox secureDnsCheck;
        private readonly CheckBox dohOnlyCheck;
        private readonly CheckBox paranoidModeCheck;
        private readonly CheckBox lanCutCheck;
        private readonly CheckBox strictTunnelCheck;
        private readonly CheckBox wireGuardOnlyCheck;
        private readonly CheckBox privacyGuardCheck;
        private readonly CheckBox blockNtpCheck;
        private readonly CheckBox blockStunCheck;
        private readonly CheckBox connectivityChecksCheck;
        private readonly CheckBox minimizedCheck;
        private readonly CheckBox advancedViewCheck;
        private readonly Label privacyTestsTitle;
        private readonly LinkLabel dnsIpLeakLink;
        private readonly LinkLabel webRtcLeakLink;
        private readonly LinkLabel echTestLink;
        private readonly LinkLabel privacyGuideLink;
        private readonly NotifyIcon notifyIcon;
        private readonly ContextMenuStrip trayMenu;
        private readonly System.Windows.Forms.Timer refreshTimer;
        /// <summary>
        /// True only while RefreshView copies status values into the controls. The CheckedChanged
        /// and SelectedIndexChanged handlers return early while it is set, so these programmatic
        /// updates are not sent back to the manager as user changes.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// When false, FormClosing cancels the close and hides the window to the tray instead.
        /// RequestExitFromTray sets it, and FormClosing resets it when an approved exit meets a
        /// running action.
        /// </summary>
        private bool allowRealClose;
        /// <summary>
        /// Set together with allowRealClose during a tray exit. ShowTrayBalloonOnce stays silent
        /// while it is set.
        /// </summary>
        private bool exitingFromTray;
        /// <summary>
        /// Busy slot: 1 while one queued manager call holds it, 0 when free. Only the
        /// compare-and-swap in TryEnterBusy claims it and only LeaveBusy frees it, so at most one
        /// queued action runs at a time.
        /// </summary>
        private int backgroundBusyFlag;
        /// <summary>
        /// Set to 1 while the action holding the busy slot was queued with blocksExit.
        /// RequestExitFromTray refuses to exit while it is set, whereas other work holding the slot
        /// is waited out.
        /// </summary>
        private int exitBlockingBusyFlag;
        /// <summary>
        /// Language code passed to every T lookup. The language combo changes it, and every
        /// RefreshView overwrites it with the code from the status.
        /// </summary>
        private string currentLanguage;
        /// <summary>
        /// Set to 1 from the moment a user action is queued until an exit-blocking action
        /// completes. While it is set, timer refreshes and non-blocking actions are skipped, and a
        /// tray exit is refused.
        /// </summary>
        private int pendingUserActionFlag;
        /// <summary>
        /// Protection state the user requested that the manager has not yet confirmed; null when
        /// nothing is pending. RefreshView and ApplyPendingProtectionState show this value instead
        /// of the reported state.
        /// </summary>
        private bool? pendingProtectionState;

        public MainForm(GuardianApplication application, bool fromAutostart)
        {
            // Assigned before the first T call below because every lookup reads it. The manager's
            // language replaces it at the first RefreshView.
            currentLanguage = "pl";
            app = application;
            startedFromAutostart = fromAutostart;

            Text = "VPN Guardian";
            Size = new Size(620, 760);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            BackColor = Color.FromArgb(245, 247, 250);

            // If the icon cannot be read from the executable, the form keeps its default icon. The
            // tray icon below falls back to a system shield icon when Icon is null.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(app.Paths.ExePath);
            }
            catch
            {
            }

            titleLabel = new Label
            {
                Location = new Point(18, 15),
                Size = new Size(450, 28),
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                Text = "VPN Guardian"
            };
            Controls.Add(titleLabel);

            subtitleLabel = new Label
            {
                Location = new Point(20, 45),
                Size = new Size(455, 18),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Text = T("Subtitle")
            };
            Controls.Add(subtitleLabel);

            // Many of the positions set here are provisional. InitializePlaceholderState applies
            // the advanced layout, and each RefreshView reapplies the layout chosen by
            // ShowAdvancedView.
            statusProtection = AddLabel(20, 80, 350, 20, new Font("Segoe UI", 10F, FontStyle.Bold));
            statusSurfshark = AddLabel(20, 105, 350, 20, null);
            statusTasks = AddLabel(20, 130, 540, 20, null);
            statusDns = AddLabel(20, 155, 560, 48, null);
            statusHealth = AddLabel(20, 210, 560, 34, new Font("Segoe UI", 9F, FontStyle.Bold));
            statusChecks = AddLabel(20, 248, 560, 56, null);
            vpnProviderLabel = AddLabel(390, 78, 35, 22, null);
            vpnProviderLabel.Text = T("VpnLabel");

            vpnProviderCombo = new ComboBox
            {
                Location = new Point(430, 75),
                Size = new Size(150, 24),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // A user selection queues a manager call through SetVpnProviderIfNeeded. Selections
            // made by RefreshVpnProviderCombo are ignored there because refreshing is set.
            vpnProviderCombo.SelectedIndexChanged += (s, e) => SetVpnProviderIfNeeded();
            Controls.Add(vpnProviderCombo);

            languageLabel = AddLabel(390, 103, 50, 22, null);
            languageLabel.Text = T("LanguageLabel");
            languageCombo = new ComboBox
            {
                Location = new Point(445, 100),
                Size = new Size(135, 24),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Like the provider combo: only user selections reach the manager, because refreshing
            // suppresses the ones made by RefreshLanguageCombo.
            languageCombo.SelectedIndexChanged += (s, e) => SetLanguageIfNeeded();
            Controls.Add(languageCombo);

            // The footer links only open external pages or the license dialog. ApplyStaticTexts
            // fills their texts, and ApplyViewModeLayout sets their final positions.
            authorLink = new LinkLabel
            {
                Location = new Point(20, 695),
                Size = new Size(260, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            authorLink.LinkClicked += (s, e) => OpenExternalLink("https://author-site.example");
            Controls.Add(authorLink);

            supportLink = new LinkLabel
            {
                Location = new Point(20, 720),
                Size = new Size(220, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            supportLink.LinkClicked += (s, e) => OpenExternalLink("https://www.paypal.com/cgi-bin/webscr?cmd=_donations&business=donations%40author-site.example&currency_code=EUR&item_name=VPN%20Guardian");
            Controls.Add(supportLink);

            licenseLink = new LinkLabel
            {
                Location = new Point(250, 720),
                Size = new Size(120, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            licenseLink.LinkClicked += (s, e) => ShowLicenseDialog();
            Controls.Add(licenseLink);

            nasLink = new LinkLabel
            {
                Location = new Point(20, 745),
                Size = new Size(560, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            nasLink.LinkClicked += (s, e) => OpenExternalLink("https://nas-community.example");
            Controls.Add(nasLink);

            forumLink = new LinkLabel
            {
                Location = new Point(20, 770),
                Size = new Size(560, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            forumLink.LinkClicked += (s, e) => OpenExternalLink("https://forum.ithardware.pl/");
            Controls.Add(forumLink);

            recentEventsTitle = AddLabel(20, 585, 180, 20, new Font("Segoe UI", 9F, FontStyle.Bold));
            recentEventsTitle.Text = T("RecentEvents");

            recentEventsBox = new TextBox
            {
                Location = new Point(20, 610),
                Size = new Size(560, 80),
                ReadOnly = true,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical
            };
            Controls.Add(recentEventsBox);

            detailsLabel = AddLabel(20, 795, 560, 24, null);

            enableButton = new Button
            {
                Location = new Point(20, 305),
                Size = new Size(175, 40),
                Text = T("EnableProtection"),
                BackColor = Color.FromArgb(34, 139, 34),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // The requested state true is shown at once through pendingProtectionState. The worker
            // then enables protection and reads the full status, so the view ends on the confirmed
            // result.
            enableButton.Click += (s, e) => QueueUserManagerAction(T("Enabling"), true, true, () =>
            {
                app.Manager.EnableProtection();
                return app.Manager.GetStatus();
            });
            Controls.Add(enableButton);

            disableButton = new Button
            {
                Location = new Point(205, 305),
                Size = new Size(175, 40),
                Text = T("DisableProtection"),
                BackColor = Color.FromArgb(178, 34, 34),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Mirror of the enable handler, with requested state false.
            disableButton.Click += (s, e) => QueueUserManagerAction(T("Disabling"), true, false, () =>
            {
                app.Manager.DisableProtection();
                return app.Manager.GetStatus();
            });
            Controls.Add(disableButton);

            repairButton = new Button
            {
                Location = new Point(390, 305),
                Size = new Size(175, 40),
                Text = T("RepairNow"),
                BackColor = Color.FromArgb(30, 90, 160),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Repair passes no requested state, so the protection label keeps its current text
            // until the status returned by RepairProtection arrives.
            repairButton.Click += (s, e) => QueueUserManagerAction(T("Repairing"), true, null, () => app.Manager.RepairProtection());
            Controls.Add(repairButton);

            diagnosticButton = new Button
            {
                Location = new Point(20, 355),
                Size = new Size(175, 34),
                Text = T("DiagnosticReport")
            };
            // Report, export and import each show a file dialog on the UI thread first, and queue
            // manager work only if the user confirms it.
            diagnosticButton.Click += (s, e) => RunDiagnosticReport();
            Controls.Add(diagnosticButton);

            exportButton = new Button
            {
                Location = new Point(205, 355),
                Size = new Size(175, 34),
                Text = T("ExportSettings")
            };
            exportButton.Click += (s, e) => RunExportSettings();
            Controls.Add(exportButton);

            importButton = new Button
            {
                Location = new Point(390, 355),
                Size = new Size(175, 34),
                Text = T("ImportSettings")
            };
            importButton.Click += (s, e) => RunImportSettings();
            Controls.Add(importButton);

            // Each option box sends its own option name to SetOption, and RefreshView reads the
            // matching status property back into Checked. For example, unchecking the secure DNS
            // box calls SetOption with EnableSecureDnsBootstrap false; the refreshed status then
            // disables the DoH-only box, which depends on that option.
            autostartCheck = AddCheckBox(20, 405, 220, T("StartGui"));
            autostartCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("StartGuiWithWindows", autostartCheck.Checked);

            autoEnableCheck = AddCheckBox(20, 430, 320, T("AutoEnable"));
            autoEnableCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("AutoEnableOnStartup", autoEnableCheck.Checked);

            secureDnsCheck = AddCheckBox(20, 455, 330, T("SecureDns"));
            secureDnsCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("EnableSecureDnsBootstrap", secureDnsCheck.Checked);

            dohOnlyCheck = AddCheckBox(390, 455, 170, T("DohOnly"));
            dohOnlyCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("RequireDohBootstrap", dohOnlyCheck.Checked);

            paranoidModeCheck = AddCheckBox(20, 480, 330, T("Paranoid"));
            paranoidModeCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("EnableParanoidMode", paranoidModeCheck.Checked);

            lanCutCheck = AddCheckBox(390, 480, 170, T("LanCut"));
            lanCutCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("EnableLanCutMode", lanCutCheck.Checked);

            strictTunnelCheck = AddCheckBox(20, 505, 330, T("StrictTunnel"));
            strictTunnelCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("EnableStrictTunnelValidation", strictTunnelCheck.Checked);

            wireGuardOnlyCheck = AddCheckBox(20, 530, 280, T("WireGuardOnly"));
            wireGuardOnlyCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("RequireWireGuardTunnel", wireGuardOnlyCheck.Checked);

            privacyGuardCheck = AddCheckBox(20, 555, 280, T("PrivacyGuard"));
            privacyGuardCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("EnablePrivacyGuard", privacyGuardCheck.Checked);

            blockNtpCheck = AddCheckBox(20, 580, 300, T("BlockNtp"));
            blockNtpCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("BlockNtpOutsideVpn", blockNtpCheck.Checked);

            blockStunCheck = AddCheckBox(20, 605, 300, T("BlockStun"));
            blockStunCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("BlockStunOutsideVpn", blockStunCheck.Checked);

            connectivityChecksCheck = AddCheckBox(20, 630, 360, T("DisableNcsi"));
            connectivityChecksCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("DisableWindowsConnectivityChecks", connectivityChecksCheck.Checked);

            // The leak-test title and its links are shown only in the advanced view.
            privacyTestsTitle = AddLabel(390, 555, 180, 20, new Font("Segoe UI", 9F, FontStyle.Bold));
            privacyTestsTitle.Text = T("PrivacyTests");
            dnsIpLeakLink = AddPrivacyLink(390, 580, T("DnsIpLeakTest"), "https://ipleak.net");
            webRtcLeakLink = AddPrivacyLink(390, 605, T("WebRtcLeakTest"), "https://browserleaks.com/webrtc");
            echTestLink = AddPrivacyLink(390, 630, T("EchTest"), "https://www.cloudflare.com/ssl/encrypted-sni/");
            privacyGuideLink = AddPrivacyLink(390, 655, T("PrivacyGuide"), "https://mullvad.net/en/browser");

            minimizedCheck = AddCheckBox(390, 405, 160, T("StartMinimized"));
            minimizedCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("GuiStartMinimized", minimizedCheck.Checked);

            advancedViewCheck = AddCheckBox(390, 430, 170, T("AdvancedView"));
            advancedViewCheck.CheckedChanged += (s, e) => SetOptionIfNeeded("ShowAdvancedView", advancedViewCheck.Checked);

            // The tray icon stays visible for the life of the form and is hidden only on the final
            // closing path. Double-clicking it restores the window.
            notifyIcon = new NotifyIcon
            {
                Icon = this.Icon ?? SystemIcons.Shield,
                Text = "VPN Guardian",
                Visible = true
            };
            notifyIcon.DoubleClick += (s, e) => ShowWindow();

            // The menu must exist before RebuildTrayMenu runs, because that method adds no items
            // while trayMenu is null.
            trayMenu = new ContextMenuStrip();
            notifyIcon.ContextMenuStrip = trayMenu;
            RebuildTrayMenu();

            // Minimizing sends the window to the tray by hiding it; ShowWindow brings it back.
            Resize += (s, e) =>
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    Hide();
                }
            };

            // There are three closing paths: a normal close hides to the tray; an approved exit
            // during a running action is cancelled and the approval is reset; otherwise the timer
            // and tray icon are torn down and the manager is told the GUI is exiting. Windows
            // ending the session always takes the last path, so the app never vetoes a log off or
            // shutdown.
            FormClosing += (s, e) =>
            {
                bool sessionEnding = e.CloseReason == CloseReason.WindowsShutDown;
                if (!allowRealClose && !sessionEnding)
                {
                    e.Cancel = true;
                    Hide();
                    ShowTrayBalloonOnce();
                }
                else if (IsBusy() && !sessionEnding)
                {
                    e.Cancel = true;
                    exitingFromTray = false;
                    allowRealClose = false;
                    MessageBox.Show(
                        T("CloseBusy"),
                        "VPN Guardian",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    refreshTimer.Stop();
                    notifyIcon.Visible = false;
                    app.Manager.HandleGuiExit();
                }
            };

            // The timer is created after the closing handler that stops it. That handler reads the
            // field only when the form closes, which is after the constructor has finished.
            refreshTimer = new System.Windows.Forms.Timer();
            refreshTimer.Interval = 8000;
            // Each tick queues a fast status read that never waits. It is dropped when a user
            // action is pending or another call holds the busy slot.
            refreshTimer.Tick += (s, e) => QueueBackgroundRefresh();

            // Placeholder texts show until the first status arrives. The first manager call is
            // queued from the Shown event, when the window handle that BeginSafeInvoke needs
            // already exists.
            InitializePlaceholderState();
            Shown += (s, e) => QueueInitialLoad();
        }

        /// <summary>
        /// Fills every status label with a checking text and applies the advanced layout, so the
        /// window has content before the first GuardianStatus arrives. The option boxes stay
        /// unchecked until then.
        /// </summary>
        private void InitializePlaceholderState()
        {
            ApplyStaticTexts();
            statusProtection.Text = T("ProtectionLoading");
            statusProtection.ForeColor = Color.FromArgb(80, 80, 80);
            statusSurfshark.Text = T("VpnChecking");
            statusTasks.Text = T("MonitorChecking");
            statusDns.Text = T("SecureDnsChecking");
            statusHealth.Text = T("HealthChecking");
            statusChecks.Text = T("ChecksChecking");
            recentEventsBox.Text = string.Empty;
            detailsLabel.Text = T("Starting");
            ApplyViewModeLayout(true);
        }

        private void QueueInitialLoad()
        {
            // The refresh timer starts with the first load, whether or not that load succeeds.
            // Its first tick comes 8 seconds later, and a tick that finds the first load still
            // holding the busy slot is skipped, so periodic refreshes never race the initial load.
            refreshTimer.Start();
            // The initial load locks the UI, waits for the busy slot, reports errors and blocks
            // exit. It does not mark a user action as pending.
            QueueManagerAction(T("CheckingStatus"), true, true, true, true,
                () =>
                {
                    return app.Manager.InitializeForGui();
                },
                status =>
                {
                    // Runs after the first status has been shown. The window is minimized and
                    // hidden to the tray when launched by autostart or when the start-minimized
                    // option is on, but only once setup has completed; otherwise it stays visible.
                    if ((startedFromAutostart || status.GuiStartMinimized) && status.SetupCompleted)
                    {
                        WindowState = FormWindowState.Minimized;
                        Hide();
                    }
                });
        }

        /// <summary>
        /// Timer path: it skips while a user action is pending; otherwise it tries the busy slot
        /// once without waiting, shows no busy text or errors, and does not block exit. A skipped
        /// tick leaves the view unchanged until the next tick 8 seconds later.
        /// </summary>
        private void QueueBackgroundRefresh()
        {
            if (HasPendingUserAction())
            {
                return;
            }

            QueueManagerAction(null, false, false, false,
                () =>
                {
                    return app.Manager.GetFastStatus();
                },
                null);
        }

        /// <summary>
        /// Writes one option when the user toggles a box. It returns early during RefreshView, so
        /// loading a status into the boxes does not write the same values back.
        /// </summary>
        private void SetOptionIfNeeded(string optionName, bool value)
        {
            if (refreshing)
            {
                return;
            }

            QueueUserManagerAction(T("Saving"), true, null, () =>
            {
                app.Manager.SetOption(optionName, value);
                return app.Manager.GetFastStatus();
            });
        }

        /// <summary>
        /// Switches the window texts at once, before the manager confirms, then queues SetLanguage
        /// without locking the UI or blocking exit. Because every RefreshView sets currentLanguage
        /// from the status, the texts end up following whatever language the manager reports.
        /// </summary>
        private void SetLanguageIfNeeded()
        {
            if (refreshing)
            {
                return;
            }

            // SelectedItem is null when nothing is selected. The as-cast also yields null for any
            // item that is not a LanguageItem.
            var item = languageCombo.SelectedItem as LanguageItem;
            if (item == null)
            {
                return;
            }

            currentLanguage = item.Code;
            ApplyStaticTexts();
            QueueManagerAction(T("ChangingLanguage"), false, true, true, false,
                () =>
                {
                    app.Manager.SetLanguage(item.Code);
                    return app.Manager.GetFastStatus();
                });
        }

        /// <summary>
        /// Same pattern as the option boxes, but the value sent is the selected provider's Id, not
        /// its display name.
        /// </summary>
        private void SetVpnProviderIfNeeded()
        {
            if (refreshing)
            {
                return;
            }

            var item = vpnProviderCombo.SelectedItem as VpnProviderItem;
            if (item == null)
            {
                return;
            }

            QueueUserManagerAction(T("ChangingVpn"), true, null, () =>
            {
                app.Manager.SetVpnProvider(item.Id);
                return app.Manager.GetFastStatus();
            });
        }

        /// <summary>
        /// Entry point for user-started work. It marks a user action as pending before queuing, so
        /// a timer tick arriving meanwhile is skipped and a tray exit is refused. For enable and
        /// disable, the requested state is shown immediately; null leaves pendingProtectionState
        /// untouched. Every call through here waits its turn, reports errors, and blocks exit
        /// whenever lockUi is true.
        /// </summary>
        private void QueueUserManagerAction(string busyMessage, bool lockUi, bool? requestedProtectionState, Func<GuardianStatus> action, Action<GuardianStatus> afterSuccess = null)
        {
            MarkUserActionPending();
            if (requestedProtectionState.HasValue)
            {
                pendingProtectionState = requestedProtectionState.Value;
                ApplyPendingProtectionState();
            }

            QueueManagerAction(busyMessage, lockUi, true, true, afterSuccess: afterSuccess, action: action);
        }

        /// <summary>
        /// Overload that makes blocksExit follow lockUi: work that locks the UI blocks exit, and
        /// other work does not.
        /// </summary>
        private void QueueManagerAction(string busyMessage, bool lockUi, bool showErrors, bool waitForTurn, Func<GuardianStatus> action, Action<GuardianStatus> afterSuccess = null)
        {
            QueueManagerAction(busyMessage, lockUi, showErrors, waitForTurn, lockUi, action, afterSuccess);
        }

        private void QueueManagerAction(string busyMessage, bool lockUi, bool showErrors, bool waitForTurn, bool blocksExit, Func<GuardianStatus> action, Action<GuardianStatus> afterSuccess = null)
        {
            QueueManagerActionCore(busyMessage, lockUi, showErrors, waitForTurn, blocksExit, action, afterSuccess);
        }

        /// <summary>
        /// Decides how an action gets the busy slot. It first locks the inputs and shows the busy
        /// text. It then drops non-exit-blocking work while a user action is pending. Otherwise it
        /// either polls for the slot on a pool thread every 150 ms (waitForTurn) or tries once on
        /// the calling thread and gives up. Only ExecuteManagerAction's UI-thread callbacks release
        /// the slot.
        /// </summary>
        private void QueueManagerActionCore(string busyMessage, bool lockUi, bool showErrors, bool waitForTurn, bool blocksExit, Func<GuardianStatus> action, Action<GuardianStatus> afterSuccess)
        {
            // Nothing is queued once the form is disposed.
            if (IsDisposed)
            {
                return;
            }

            if (lockUi)
            {
                SetInputEnabled(false);
            }

            if (!string.IsNullOrWhiteSpace(busyMessage))
            {
                detailsLabel.Text = busyMessage;
            }

            // Background work yields to pending user actions. The inputs locked above are unlocked
            // again, but the busy text stays in the details label.
            if (!blocksExit && HasPendingUserAction())
            {
                if (lockUi)
                {
                    SetInputEnabled(true);
                }
                return;
            }

            if (waitForTurn)
            {
                // The poll runs on a pool thread so the UI stays responsive. Example: a user
                // action queued while a timer refresh holds the slot retries every 150 ms and
                // claims the slot as soon as LeaveBusy frees it. The loop also ends if the form is
                // disposed.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    while (!IsDisposed && !TryEnterBusy(blocksExit))
                    {
                        Thread.Sleep(150);
                    }
                    if (IsDisposed)
                    {
                        return;
                    }
                    ExecuteManagerAction(lockUi, showErrors, blocksExit, action, afterSuccess);
                });
                return;
            }

            // Non-waiting work, such as the timer refresh, gives up at once when another action
            // holds the slot.
            if (!TryEnterBusy(blocksExit))
            {
                if (lockUi)
                {
                    SetInputEnabled(true);
                }
                return;
            }

            ExecuteManagerAction(lockUi, showErrors, blocksExit, action, afterSuccess);
        }

        /// <summary>
        /// Runs the action on a pool thread and posts the outcome to the UI thread. It is called
        /// only after TryEnterBusy has succeeded, and both the success and the failure callback
        /// release the slot.
        /// </summary>
        private void ExecuteManagerAction(bool lockUi, bool showErrors, bool blocksExit, Func<GuardianStatus> action, Action<GuardianStatus> afterSuccess)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var status = action();
                    BeginSafeInvoke(delegate
                    {
                        // The slot is freed before RefreshView because RefreshView restores the
                        // per-control enabled rules only when IsBusy is false.
                        // pendingProtectionState is cleared before the refresh so that the
                        // confirmed state is displayed.
                        LeaveBusy(blocksExit);
                        if (lockUi)
                        {
                            SetInputEnabled(true);
                        }
                        if (blocksExit)
                        {
                            ClearPendingUserAction();
                        }
                        pendingProtectionState = null;
                        RefreshView(status);
                        if (afterSuccess != null)
                        {
                            // afterSuccess runs only on success, after the view has been
                            // refreshed.
                            afterSuccess(status);
                        }
                    });
                }
                catch (Exception ex)
                {
                    BeginSafeInvoke(delegate
                    {
                        LeaveBusy(blocksExit);
                        if (lockUi)
                        {
                            SetInputEnabled(true);
                        }
                        if (blocksExit)
                        {
                            ClearPendingUserAction();
                        }
                        pendingProtectionState = null;
                        // The error text is shown first. If the follow-up status read succeeds,
                        // RefreshView writes its own details line over it, so with showErrors
                        // false nothing else keeps the error on screen.
                        detailsLabel.Text = ex.Message;
                        TryRefreshStatusAfterFailure();
                        if (showErrors)
                        {
                            MessageBox.Show(
                                ex.Message,
                                "VPN Guardian",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Copies one GuardianStatus into the controls on the UI thread. The refreshing flag is
        /// held for the whole copy and reset in finally, even on an exception, so control events
        /// fired by these assignments are ignored. Texts are reapplied first because the status may
        /// carry a different language.
        /// </summary>
        private void RefreshView(GuardianStatus status)
        {
            refreshing = true;
            try
            {
                currentLanguage = GuardianLocalization.NormalizeLanguageCode(status.LanguageCode);
                ApplyStaticTexts();
                RefreshLanguageCombo(status);

                // A pending enable or disable request is shown instead of the reported state.
                // ExecuteManagerAction clears the request before its own RefreshView, so that
                // refresh shows the reported state.
                bool enabled = pendingProtectionState.HasValue
                    ? pendingProtectionState.Value
                    : status.ProtectionEnabled;
                statusProtection.Text = enabled ? T("ProtectionOn") : T("ProtectionOff");
                statusProtection.ForeColor = enabled ? Color.FromArgb(0, 102, 0) : Color.FromArgb(160, 0, 0);
                RefreshVpnProviderCombo(status);
                // A blank provider name falls back to the generic text VPN in the status line.
                string providerName = string.IsNullOrWhiteSpace(status.SelectedVpnProviderName)
                    ? "VPN"
                    : status.SelectedVpnProviderName;
                // The provider id no-vpn, compared case-insensitively, selects no-VPN mode: the
                // VPN line gets its own text, and the privacy options are disabled further below.
                bool noVpnMode = string.Equals(status.SelectedVpnProviderId, "no-vpn", StringComparison.OrdinalIgnoreCase);
                statusSurfshark.Text = noVpnMode
                    ? T("NoVpnActive")
                    : string.Format(
                        status.SurfsharkConnected ? T("VpnActive") : T("VpnInactive"),
                        providerName);
                // ToUi maps true, false and null to the yes, no and no-data texts.
                statusTasks.Text = string.Format(
                    T("MonitorLine"),
                    ToUi(status.MonitorTaskPresent),
                    ToUi(status.GuiTaskPresent));
                // A null or empty list shows the None text rather than an empty string.
                string activeProvider = status.ActiveSecureDnsProviders != null && status.ActiveSecureDnsProviders.Length > 0
                    ? string.Join(", ", status.ActiveSecureDnsProviders)
                    : T("None");
                string activeServers = status.ActiveSecureDnsServers != null && status.ActiveSecureDnsServers.Length > 0
                    ? string.Join(", ", status.ActiveSecureDnsServers)
                    : T("None");
                // DnsLine takes four arguments. The third is a line break, which puts the server
                // list on the second line of the two-line label.
                statusDns.Text = string.Format(
                    T("DnsLine"),
                    status.EnableSecureDnsBootstrap ? T("Yes") : T("No"),
                    activeProvider,
                    Environment.NewLine,
                    activeServers);
                statusHealth.Text = T("HealthPrefix") + (string.IsNullOrWhiteSpace(status.HealthSummary) ? T("NoData") : status.HealthSummary);
                // ChecksLinePrivacy takes eleven arguments, and the ninth is a line break. Each
                // check counts only when it applies. For example, with protection off the DNS
                // check shows the off text whatever DnsHealthy holds; with protection on and
                // DnsHealthy null it shows None. The route check applies while the VPN is
                // connected, and the firewall check always applies.
                statusChecks.Text = string.Format(
                    T("ChecksLinePrivacy"),
                    ToHealthUi(status.DefaultRouteOnVpn, status.SurfsharkConnected),
                    ToHealthUi(status.FirewallHealthy, true),
                    ToHealthUi(status.DnsHealthy, status.ProtectionEnabled && status.EnableSecureDnsBootstrap),
                    ToHealthUi(status.DohBootstrapHealthy, status.ProtectionEnabled && status.RequireDohBootstrap),
                    ToHealthUi(status.MonitorHealthy, status.ProtectionEnabled),
                    ToHealthUi(status.NcsiPrivacyActive, status.ProtectionEnabled && status.DisableWindowsConnectivityChecks),
                    ToHealthUi(status.ParanoidModeHealthy, status.ProtectionEnabled && status.EnableParanoidMode),
                    ToHealthUi(status.LanCutModeHealthy, status.ProtectionEnabled && status.EnableLanCutMode),
                    Environment.NewLine,
                    ToHealthUi(status.StrictTunnelHealthy, status.ProtectionEnabled && status.EnableStrictTunnelValidation),
                    ToHealthUi(status.PrivacyGuardHealthy, status.ProtectionEnabled && status.EnablePrivacyGuard));
                // A null log list clears the box.
                recentEventsBox.Lines = status.RecentLogLines ?? new string[0];

                // These assignments fire CheckedChanged, which SetOptionIfNeeded ignores while
                // refreshing is set.
                autostartCheck.Checked = status.StartGuiWithWindows;
                autoEnableCheck.Checked = status.AutoEnableOnStartup;
                secureDnsCheck.Checked = status.EnableSecureDnsBootstrap;
                dohOnlyCheck.Checked = status.RequireDohBootstrap;
                paranoidModeCheck.Checked = status.EnableParanoidMode;
                lanCutCheck.Checked = status.EnableLanCutMode;
                strictTunnelCheck.Checked = status.EnableStrictTunnelValidation;
                wireGuardOnlyCheck.Checked = status.RequireWireGuardTunnel;
                privacyGuardCheck.Checked = status.EnablePrivacyGuard;
                blockNtpCheck.Checked = status.BlockNtpOutsideVpn;
                blockStunCheck.Checked = status.BlockStunOutsideVpn;
                connectivityChecksCheck.Checked = status.DisableWindowsConnectivityChecks;
                minimizedCheck.Checked = status.GuiStartMinimized;
                advancedViewCheck.Checked = status.ShowAdvancedView;
                // The layout follows the stored view mode, so toggling the advanced box resizes
                // the window only after the manager's status confirms the option.
                ApplyViewModeLayout(status.ShowAdvancedView);

                // Enabled rules are applied only when no action holds the busy slot; while one
                // does, enabled states are left as they are. Enable is offered only when
                // protection is off, and Disable only when it is on. Each sub-option needs its
                // parent option on, and every privacy option needs a real VPN provider. The
                // provider combo stays enabled so no-VPN mode can be left.
                if (!IsBusy())
                {
                    enableButton.Enabled = !enabled;
                    disableButton.Enabled = enabled;
                    vpnProviderCombo.Enabled = true;
                    autostartCheck.Enabled = true;
                    autoEnableCheck.Enabled = true;
                    secureDnsCheck.Enabled = !noVpnMode;
                    dohOnlyCheck.Enabled = status.EnableSecureDnsBootstrap && !noVpnMode;
                    paranoidModeCheck.Enabled = !noVpnMode;
                    lanCutCheck.Enabled = status.EnableParanoidMode && !noVpnMode;
                    strictTunnelCheck.Enabled = !noVpnMode;
                    wireGuardOnlyCheck.Enabled = status.EnableStrictTunnelValidation && !noVpnMode;
                    privacyGuardCheck.Enabled = !noVpnMode;
                    blockNtpCheck.Enabled = status.EnablePrivacyGuard && !noVpnMode;
                    blockStunCheck.Enabled = status.EnablePrivacyGuard && !noVpnMode;
                    connectivityChecksCheck.Enabled = !noVpnMode;
                    minimizedCheck.Enabled = true;
                    advancedViewCheck.Enabled = true;
                    repairButton.Enabled = true;
                    diagnosticButton.Enabled = true;
                    exportButton.Enabled = true;
                    importButton.Enabled = true;
                    languageCombo.Enabled = true;
                }

                // The tray tooltip follows the displayed state, including a pending one.
                notifyIcon.Text = enabled ? T("TrayOn") : T("TrayOff");

                // The details line uses the last DNS scan time first, then the last log line, then
                // the ready text, and each form includes the active tunnel mode or None. A
                // LastLogLine set by the report or export therefore appears only when no DNS scan
                // time is reported.
                if (!string.IsNullOrWhiteSpace(status.LastDnsHealthScanUtc))
                {
                    detailsLabel.Text = string.Format(T("LastDnsScan"), status.LastDnsHealthScanUtc, string.IsNullOrWhiteSpace(status.ActiveTunnelMode) ? T("None") : status.ActiveTunnelMode);
                }
                else if (!string.IsNullOrWhiteSpace(status.LastLogLine))
                {
                    detailsLabel.Text = string.Format("{0} | Tunnel: {1}", status.LastLogLine, string.IsNullOrWhiteSpace(status.ActiveTunnelMode) ? T("None") : status.ActiveTunnelMode);
                }
                else
                {
                    detailsLabel.Text = string.Format(T("Ready"), string.IsNullOrWhiteSpace(status.ActiveTunnelMode) ? T("None") : status.ActiveTunnelMode);
                }
            }
            finally
            {
                refreshing = false;
            }
        }

        /// <summary>
        /// Locks or unlocks all inputs at once. When unlocking, each sub-option follows its parent
        /// box's current Checked value rather than the status. RefreshView then applies the fuller
        /// rules, including no-VPN mode, once the slot is free.
        /// </summary>
        private void SetInputEnabled(bool enabled)
        {
            enableButton.Enabled = enabled;
            disableButton.Enabled = enabled;
            autostartCheck.Enabled = enabled;
            vpnProviderCombo.Enabled = enabled;
            languageCombo.Enabled = enabled;
            autoEnableCheck.Enabled = enabled;
            secureDnsCheck.Enabled = enabled;
            dohOnlyCheck.Enabled = enabled && secureDnsCheck.Checked;
            paranoidModeCheck.Enabled = enabled;
            lanCutCheck.Enabled = enabled && paranoidModeCheck.Checked;
            strictTunnelCheck.Enabled = enabled;
            wireGuardOnlyCheck.Enabled = enabled && strictTunnelCheck.Checked;
            privacyGuardCheck.Enabled = enabled;
            blockNtpCheck.Enabled = enabled && privacyGuardCheck.Checked;
            blockStunCheck.Enabled = enabled && privacyGuardCheck.Checked;
            connectivityChecksCheck.Enabled = enabled;
            minimizedCheck.Enabled = enabled;
            advancedViewCheck.Enabled = enabled;
            repairButton.Enabled = enabled;
            diagnosticButton.Enabled = enabled;
            exportButton.Enabled = enabled;
            importButton.Enabled = enabled;
        }

        /// <summary>
        /// Claims the busy slot with a compare-and-swap from 0 to 1, so when callers race on
        /// different threads only one wins. The exit-blocking flag is set only after the slot has
        /// been won.
        /// </summary>
        private bool TryEnterBusy(bool blocksExit)
        {
            if (Interlocked.CompareExchange(ref backgroundBusyFlag, 1, 0) != 0)
            {
                return false;
            }

            if (blocksExit)
            {
                Interlocked.Exchange(ref exitBlockingBusyFlag, 1);
            }

            return true;
        }

        /// <summary>
        /// The exit-blocking flag is cleared before the slot, so that flag is never seen set while
        /// the slot is free.
        /// </summary>
        private void LeaveBusy(bool blocksExit)
        {
            if (blocksExit)
            {
                Interlocked.Exchange(ref exitBlockingBusyFlag, 0);
            }

            Interlocked.Exchange(ref backgroundBusyFlag, 0);
        }

        private bool IsBusy()
        {
            // CompareExchange with equal values is an atomic read that never changes the flag.
            return Interlocked.CompareExchange(ref backgroundBusyFlag, 0, 0) != 0;
        }

        /// <summary>
        /// Shows a requested state before the manager answers, updating the label, its colour, the
        /// enable and disable buttons, and the tray tooltip. Callers invoke it only when a value is
        /// present.
        /// </summary>
        private void ApplyPendingProtectionState()
        {
            bool enabled = pendingProtectionState.HasValue && pendingProtectionState.Value;
            statusProtection.Text = enabled ? T("ProtectionOn") : T("ProtectionOff");
            statusProtection.ForeColor = enabled ? Color.FromArgb(0, 102, 0) : Color.FromArgb(160, 0, 0);
            enableButton.Enabled = !enabled;
            disableButton.Enabled = enabled;
            notifyIcon.Text = enabled ? T("TrayOn") : T("TrayOff");
        }

        /// <summary>
        /// After a failed action, reads a fast status synchronously on the UI thread. Any error in
        /// that read is ignored, which leaves the previous view and the error text in place.
        /// </summary>
        private void TryRefreshStatusAfterFailure()
        {
            try
            {
                RefreshView(app.Manager.GetFastStatus());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Posts work to the UI thread without waiting. Calls are dropped when the form is disposed
        /// or has no window handle. The posted delegate checks IsDisposed again because the form
        /// can be disposed between posting and running.
        /// </summary>
        private void BeginSafeInvoke(Action action)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            BeginInvoke((MethodInvoker)delegate
            {
                if (!IsDisposed)
                {
                    action();
                }
            });
        }

        /// <summary>
        /// Show comes before the state is restored, so a hidden, minimized window reappears at
        /// normal size and takes focus.
        /// </summary>
        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Looks up the localized text for key in the current language.
        /// </summary>
        private string T(string key)
        {
            return GuardianLocalization.T(currentLanguage, key);
        }

        /// <summary>
        /// Rewrites every fixed text in the current language, then rebuilds the tray menu. It runs
        /// on every RefreshView and language change, so the menu is rebuilt on every refresh.
        /// </summary>
        private void ApplyStaticTexts()
        {
            Text = "VPN Guardian";
            titleLabel.Text = "VPN Guardian";
            subtitleLabel.Text = T("Subtitle");
            vpnProviderLabel.Text = T("VpnLabel");
            languageLabel.Text = T("LanguageLabel");
            recentEventsTitle.Text = T("RecentEvents");
            enableButton.Text = T("EnableProtection");
            disableButton.Text = T("DisableProtection");
            repairButton.Text = T("RepairNow");
            diagnosticButton.Text = T("DiagnosticReport");
            exportButton.Text = T("ExportSettings");
            importButton.Text = T("ImportSettings");
            authorLink.Text = T("AuthorInfo") + " - " + T("AuthorWebsite");
            supportLink.Text = T("SupportAuthor");
            licenseLink.Text = T("LicenseLink");
            nasLink.Text = T("NasLink");
            forumLink.Text = T("ForumLink");
            autostartCheck.Text = T("StartGui");
            autoEnableCheck.Text = T("AutoEnable");
            secureDnsCheck.Text = T("SecureDns");
            dohOnlyCheck.Text = T("DohOnly");
            paranoidModeCheck.Text = T("Paranoid");
            lanCutCheck.Text = T("LanCut");
            strictTunnelCheck.Text = T("StrictTunnel");
            wireGuardOnlyCheck.Text = T("WireGuardOnly");
            privacyGuardCheck.Text = T("PrivacyGuard");
            blockNtpCheck.Text = T("BlockNtp");
            blockStunCheck.Text = T("BlockStun");
            connectivityChecksCheck.Text = T("DisableNcsi");
            privacyTestsTitle.Text = T("PrivacyTests");
            dnsIpLeakLink.Text = T("DnsIpLeakTest");
            webRtcLeakLink.Text = T("WebRtcLeakTest");
            echTestLink.Text = T("EchTest");
            privacyGuideLink.Text = T("PrivacyGuide");
            minimizedCheck.Text = T("StartMinimized");
            advancedViewCheck.Text = T("AdvancedView");
            RebuildTrayMenu();
        }

        /// <summary>
        /// Menu items are recreated because their texts are fixed when they are added. The actions
        /// duplicate the window's buttons and go through the same queue, with the same
        /// pending-state handling.
        /// </summary>
        private void RebuildTrayMenu()
        {
            if (trayMenu == null)
            {
                return;
            }

            trayMenu.Items.Clear();
            trayMenu.Items.Add(T("Show"), null, (s, e) => ShowWindow());
            trayMenu.Items.Add(T("EnableProtection"), null, (s, e) => QueueUserManagerAction(T("Enabling"), true, true, () =>
            {
                app.Manager.EnableProtection();
                return app.Manager.GetStatus();
            }));
            trayMenu.Items.Add(T("DisableProtection"), null, (s, e) => QueueUserManagerAction(T("Disabling"), true, false, () =>
            {
                app.Manager.DisableProtection();
                return app.Manager.GetStatus();
            }));
            trayMenu.Items.Add(T("RepairNow"), null, (s, e) => QueueUserManagerAction(T("Repairing"), true, null, () => app.Manager.RepairProtection()));
            trayMenu.Items.Add(T("DiagnosticReport"), null, (s, e) => RunDiagnosticReport());
            trayMenu.Items.Add(T("ExportSettings"), null, (s, e) => RunExportSettings());
            trayMenu.Items.Add(T("ImportSettings"), null, (s, e) => RunImportSettings());
            trayMenu.Items.Add(T("AuthorWebsite"), null, (s, e) => OpenExternalLink("https://author-site.example"));
            trayMenu.Items.Add(T("SupportAuthor"), null, (s, e) => OpenExternalLink("https://www.paypal.com/cgi-bin/webscr?cmd=_donations&business=donations%40author-site.example&currency_code=EUR&item_name=VPN%20Guardian"));
            trayMenu.Items.Add(T("LicenseLink"), null, (s, e) => ShowLicenseDialog());
            trayMenu.Items.Add(T("ExitApp"), null, (s, e) => RequestExitFromTray());
        }

        /// <summary>
        /// Shows the license text in a modal dialog. The using blocks dispose the dialog and its
        /// controls once it closes.
        /// </summary>
        private void ShowLicenseDialog()
        {
            using (var dialog = new Form())
            using (var textBox = new TextBox())
            using (var okButton = new Button())
            {
                dialog.Text = T("LicenseTitle");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(620, 520);
                dialog.MinimumSize = new Size(480, 360);
                dialog.FormBorderStyle = FormBorderStyle.Sizable;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.BackColor = Color.FromArgb(245, 247, 250);

                try
                {
                    dialog.Icon = this.Icon;
                }
                catch
                {
                }

                textBox.Multiline = true;
                textBox.ReadOnly = true;
                textBox.ScrollBars = ScrollBars.Vertical;
                textBox.WordWrap = true;
                textBox.Font = new Font("Segoe UI", 9F);
                textBox.Text = T("LicenseText");
                textBox.Location = new Point(12, 12);
                // Sizes are derived from the client area. With client width W and height H, the
                // box is W - 24 wide, leaving 12 px on each side, and its bottom sits at H - 50.
                // The 30 px button spans H - 40 to H - 10, leaving a 10 px gap above it and below
                // it. The anchors keep these margins when the dialog is resized.
                textBox.Size = new Size(dialog.ClientSize.Width - 24, dialog.ClientSize.Height - 62);
                textBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                okButton.Size = new Size(100, 30);
                okButton.Location = new Point(dialog.ClientSize.Width - 112, dialog.ClientSize.Height - 40);
                okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

                dialog.Controls.Add(textBox);
                dialog.Controls.Add(okButton);
                // AcceptButton makes Enter close the dialog with OK.
                dialog.AcceptButton = okButton;

                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// UseShellExecute makes the shell open the address in its default handler. Any launch
        /// error is shown in a message box rather than thrown, and the details label keeps the
        /// opening text.
        /// </summary>
        private void OpenExternalLink(string url)
        {
            try
            {
                detailsLabel.Text = T("OpeningLink");
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(T("LinkOpenError"), ex.Message),
                    "VPN Guardian",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The worker reads the chosen path after the dialog has closed. It stores a saved-report
        /// line in LastLogLine of the returned status, and the success message shows the file name
        /// chosen in the dialog.
        /// </summary>
        private void RunDiagnosticReport()
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = T("SaveDiagnosticTitle");
                dialog.Filter = T("TextFileFilter");
                // The default name includes the local time to the second, so reports saved in
                // different seconds get different names.
                dialog.FileName = "guardian-diagnostic-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                QueueUserManagerAction(T("GeneratingReport"), true, null, () =>
                {
                    var path = app.Manager.GenerateDiagnosticReport(dialog.FileName);
                    var status = app.Manager.GetStatus();
                    status.LastLogLine = string.Format(T("ReportSavedLine"), path);
                    return status;
                }, status =>
                {
                    MessageBox.Show(
                        string.Format(T("ReportSaved"), dialog.FileName),
                        "VPN Guardian",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                });
            }
        }

        /// <summary>
        /// Same flow as the diagnostic report: choose a file, export on a worker, then read the
        /// full status and store a saved line in it.
        /// </summary>
        private void RunExportSettings()
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = T("ExportTitle");
                dialog.Filter = T("JsonFileFilter");
                dialog.FileName = "surfshark-guardian-export-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                QueueUserManagerAction(T("Exporting"), true, null, () =>
                {
                    var path = app.Manager.ExportSettings(dialog.FileName);
                    var status = app.Manager.GetStatus();
                    status.LastLogLine = string.Format(T("ExportSavedLine"), path);
                    return status;
                }, status =>
                {
                    MessageBox.Show(
                        string.Format(T("Exported"), dialog.FileName),
                        "VPN Guardian",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                });
            }
        }

        /// <summary>
        /// ImportSettings returns the status with the imported settings. RefreshView loads them
        /// into the boxes while refreshing suppresses their events, so nothing is written back.
        /// </summary>
        private void RunImportSettings()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = T("ImportTitle");
                dialog.Filter = T("JsonFileFilter");
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                QueueUserManagerAction(T("Importing"), true, null, () =>
                {
                    return app.Manager.ImportSettings(dialog.FileName);
                }, status =>
                {
                    MessageBox.Show(
                        T("Imported"),
                        "VPN Guardian",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                });
            }
        }

        /// <summary>
        /// The timer is stopped first so that no new refresh claims the busy slot while the exit
        /// waits. When the exit is blocked, the timer starts again. A user action that still waits
        /// for the busy slot blocks the exit too, so it is not dropped by the close.
        /// </summary>
        private void RequestExitFromTray()
        {
            refreshTimer.Stop();
            if (IsExitBlocked() || HasPendingUserAction())
            {
                MessageBox.Show(
                    T("ExitBlocked"),
                    "VPN Guardian",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                refreshTimer.Start();
                return;
            }

            // No exit-blocking action was seen, so whatever holds the slot is waited out rather
            // than refusing the exit. The exit is approved first; a pool thread then polls every
            // 150 ms until the slot frees and posts Close to the UI thread. The timer stays
            // stopped on this path.
            if (IsBusy())
            {
                exitingFromTray = true;
                allowRealClose = true;
                detailsLabel.Text = T("ClosingAfterRefresh");
                ThreadPool.QueueUserWorkItem(delegate
                {
                    while (!IsDisposed && IsBusy())
                    {
                        Thread.Sleep(150);
                    }

                    BeginSafeInvoke(delegate
                    {
                        if (!IsDisposed)
                        {
                            Close();
                        }
                    });
                });
                return;
            }

            // Nothing is running, so the approval flags send FormClosing straight to its teardown
            // path.
            exitingFromTray = true;
            allowRealClose = true;
            Close();
        }

        /// <summary>
        /// Shows the hide-to-tray balloon for 1500 ms each time closing hides the window, unless a
        /// tray exit is under way. Balloon errors are ignored.
        /// </summary>
        private void ShowTrayBalloonOnce()
        {
            if (exitingFromTray)
            {
                return;
            }

            try
            {
                notifyIcon.BalloonTipTitle = "VPN Guardian";
                notifyIcon.BalloonTipText = T("TrayBalloon");
                notifyIcon.ShowBalloonTip(1500);
            }
            catch
            {
            }
        }

        private string ToUi(bool? value)
        {
            if (!value.HasValue)
            {
                return T("NoData");
            }

            return value.Value ? T("Yes") : T("No");
        }

        /// <summary>
        /// Atomic read of the exit-blocking flag.
        /// </summary>
        private bool IsExitBlocked()
        {
            return Interlocked.CompareExchange(ref exitBlockingBusyFlag, 0, 0) != 0;
        }

        private void MarkUserActionPending()
        {
            Interlocked.Exchange(ref pendingUserActionFlag, 1);
        }

        /// <summary>
        /// Called when any exit-blocking action completes, whether it succeeded or failed.
        /// </summary>
        private void ClearPendingUserAction()
        {
            Interlocked.Exchange(ref pendingUserActionFlag, 0);
        }

        private bool HasPendingUserAction()
        {
            return Interlocked.CompareExchange(ref pendingUserActionFlag, 0, 0) != 0;
        }

        /// <summary>
        /// Returns a three-way health text: OffShort when the check does not apply, None when it
        /// applies but has no reading, and OK or ErrorShort otherwise. Applicability is checked
        /// first, so a false reading is hidden while the feature is off.
        /// </summary>
        private string ToHealthUi(bool? actualValue, bool applicable)
        {
            if (!applicable)
            {
                return T("OffShort");
            }

            if (!actualValue.HasValue)
            {
                return T("None");
            }

            return actualValue.Value ? "OK" : T("ErrorShort");
        }

        /// <summary>
        /// Hides the advanced controls and moves the rest. The advanced view is 970 px tall and the
        /// basic view 540 px. In the basic view the protection buttons move up 105 px, from 305 to
        /// 200, and the diagnostic, export and import buttons keep their positions while hidden.
        /// </summary>
        private void ApplyViewModeLayout(bool showAdvanced)
        {
            statusTasks.Visible = showAdvanced;
            statusHealth.Visible = showAdvanced;
            statusChecks.Visible = showAdvanced;
            vpnProviderLabel.Visible = true;
            vpnProviderCombo.Visible = true;

            diagnosticButton.Visible = showAdvanced;
            exportButton.Visible = showAdvanced;
            importButton.Visible = showAdvanced;
            dohOnlyCheck.Visible = showAdvanced;
            paranoidModeCheck.Visible = showAdvanced;
            lanCutCheck.Visible = showAdvanced;
            strictTunnelCheck.Visible = showAdvanced;
            wireGuardOnlyCheck.Visible = showAdvanced;
            privacyGuardCheck.Visible = showAdvanced;
            blockNtpCheck.Visible = showAdvanced;
            blockStunCheck.Visible = showAdvanced;
            privacyTestsTitle.Visible = showAdvanced;
            dnsIpLeakLink.Visible = showAdvanced;
            webRtcLeakLink.Visible = showAdvanced;
            echTestLink.Visible = showAdvanced;
            privacyGuideLink.Visible = showAdvanced;
            connectivityChecksCheck.Visible = showAdvanced;
            recentEventsTitle.Visible = showAdvanced;
            recentEventsBox.Visible = showAdvanced;
            licenseLink.Visible = true;
            nasLink.Visible = showAdvanced;
            forumLink.Visible = showAdvanced;

            if (showAdvanced)
            {
                Size = new Size(620, 970);
                statusDns.Location = new Point(20, 155);
                statusDns.Size = new Size(560, 48);
                enableButton.Location = new Point(20, 305);
                disableButton.Location = new Point(205, 305);
                repairButton.Location = new Point(390, 305);
                diagnosticButton.Location = new Point(20, 355);
                exportButton.Location = new Point(205, 355);
                importButton.Location = new Point(390, 355);
                autostartCheck.Location = new Point(20, 405);
                autoEnableCheck.Location = new Point(20, 430);
                secureDnsCheck.Location = new Point(20, 455);
                dohOnlyCheck.Location = new Point(390, 455);
                paranoidModeCheck.Location = new Point(20, 480);
                lanCutCheck.Location = new Point(390, 480);
                strictTunnelCheck.Location = new Point(20, 505);
                wireGuardOnlyCheck.Location = new Point(20, 530);
                privacyGuardCheck.Location = new Point(20, 555);
                blockNtpCheck.Location = new Point(20, 580);
                blockStunCheck.Location = new Point(20, 605);
                connectivityChecksCheck.Location = new Point(20, 630);
                privacyTestsTitle.Location = new Point(390, 555);
                dnsIpLeakLink.Location = new Point(390, 580);
                webRtcLeakLink.Location = new Point(390, 605);
                echTestLink.Location = new Point(390, 630);
                privacyGuideLink.Location = new Point(390, 655);
                minimizedCheck.Location = new Point(390, 405);
                advancedViewCheck.Location = new Point(390, 430);
                recentEventsTitle.Location = new Point(20, 680);
                recentEventsBox.Location = new Point(20, 705);
                recentEventsBox.Size = new Size(560, 80);
                authorLink.Location = new Point(20, 795);
                authorLink.Size = new Size(560, 22);
                supportLink.Location = new Point(20, 820);
                supportLink.Size = new Size(220, 22);
                licenseLink.Location = new Point(250, 820);
                nasLink.Location = new Point(20, 845);
                forumLink.Location = new Point(20, 870);
                detailsLabel.Location = new Point(20, 895);
            }
            else
            {
                Size = new Size(620, 540);
                statusDns.Location = new Point(20, 130);
                statusDns.Size = new Size(560, 48);
                enableButton.Location = new Point(20, 200);
                disableButton.Location = new Point(205, 200);
                repairButton.Location = new Point(390, 200);
                autostartCheck.Location = new Point(20, 255);
                autoEnableCheck.Location = new Point(20, 280);
                secureDnsCheck.Location = new Point(20, 305);
                dohOnlyCheck.Location = new Point(390, 305);
                lanCutCheck.Location = new Point(390, 330);
                minimizedCheck.Location = new Point(390, 255);
                advancedViewCheck.Location = new Point(390, 280);
                authorLink.Location = new Point(20, 345);
                authorLink.Size = new Size(560, 22);
                supportLink.Location = new Point(20, 370);
                supportLink.Size = new Size(220, 22);
                licenseLink.Location = new Point(250, 370);
                detailsLabel.Location = new Point(20, 395);
            }
        }

        /// <summary>
        /// A null font keeps the font inherited from the form.
        /// </summary>
        private Label AddLabel(int x, int y, int width, int height, Font font)
        {
            var label = new Label
            {
                Location = new Point(x, y),
                Size = new Size(width, height)
            };

            if (font != null)
            {
                label.Font = font;
            }

            Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Option boxes share a height of 22 px. ApplyStaticTexts replaces the text given here
        /// whenever the language changes.
        /// </summary>
        private CheckBox AddCheckBox(int x, int y, int width, string text)
        {
            var checkBox = new CheckBox
            {
                Location = new Point(x, y),
                Size = new Size(width, 22),
                Text = text
            };
            Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// Each link captures its own url for its click handler.
        /// </summary>
        private LinkLabel AddPrivacyLink(int x, int y, string text, string url)
        {
            var linkLabel = new LinkLabel
            {
                Location = new Point(x, y),
                Size = new Size(170, 22),
                Text = text,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            linkLabel.LinkClicked += (s, e) => OpenExternalLink(url);
            Controls.Add(linkLabel);
            return linkLabel;
        }

        /// <summary>
        /// Rebuilds the items only when the id list differs in count or order from the current
        /// items, compared case-insensitively; a changed display name alone does not trigger a
        /// rebuild. Example: items a, b with ids a, b keep the list, while ids a, c rebuild it.
        /// Setting SelectedIndex fires SelectedIndexChanged, which is ignored while refreshing is
        /// set.
        /// </summary>
        private void RefreshVpnProviderCombo(GuardianStatus status)
        {
            string[] ids = status.AvailableVpnProviderIds ?? new string[0];
            string[] names = status.AvailableVpnProviderNames ?? new string[0];
            string selectedId = status.SelectedVpnProviderId ?? string.Empty;

            bool rebuilt = vpnProviderCombo.Items.Count != ids.Length;
            if (!rebuilt)
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    var item = vpnProviderCombo.Items[i] as VpnProviderItem;
                    if (item == null || !string.Equals(item.Id, ids[i], StringComparison.OrdinalIgnoreCase))
                    {
                        rebuilt = true;
                        break;
                    }
                }
            }

            if (rebuilt)
            {
                vpnProviderCombo.Items.Clear();
                for (int i = 0; i < ids.Length; i++)
                {
                    // A missing or blank name falls back to the id, so every item has display
                    // text.
                    string providerName = i < names.Length && !string.IsNullOrWhiteSpace(names[i]) ? names[i] : ids[i];
                    vpnProviderCombo.Items.Add(new VpnProviderItem(ids[i], providerName));
                }
            }

            for (int i = 0; i < vpnProviderCombo.Items.Count; i++)
            {
                var item = vpnProviderCombo.Items[i] as VpnProviderItem;
                if (item != null && string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                {
                    vpnProviderCombo.SelectedIndex = i;
                    return;
                }
            }

            // When the selected id matches no item, an existing selection is kept; only an empty
            // selection falls back to the first item.
            if (vpnProviderCombo.Items.Count > 0 && vpnProviderCombo.SelectedIndex < 0)
            {
                vpnProviderCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same rebuild and selection rules as the provider combo, keyed by language code. The
        /// status code goes through NormalizeLanguageCode before matching, as RefreshView does for
        /// currentLanguage.
        /// </summary>
        private void RefreshLanguageCombo(GuardianStatus status)
        {
            string[] codes = status.AvailableLanguageCodes ?? new string[0];
            string[] names = status.AvailableLanguageNames ?? new string[0];
            string selectedCode = GuardianLocalization.NormalizeLanguageCode(status.LanguageCode);

            bool rebuilt = languageCombo.Items.Count != codes.Length;
            if (!rebuilt)
            {
                for (int i = 0; i < codes.Length; i++)
                {
                    var item = languageCombo.Items[i] as LanguageItem;
                    if (item == null || !string.Equals(item.Code, codes[i], StringComparison.OrdinalIgnoreCase))
                    {
                        rebuilt = true;
                        break;
                    }
                }
            }

            if (rebuilt)
            {
                languageCombo.Items.Clear();
                for (int i = 0; i < codes.Length; i++)
                {
                    string languageName = i < names.Length && !string.IsNullOrWhiteSpace(names[i]) ? names[i] : codes[i];
                    languageCombo.Items.Add(new LanguageItem(codes[i], languageName));
                }
            }

            for (int i = 0; i < languageCombo.Items.Count; i++)
            {
                var item = languageCombo.Items[i] as LanguageItem;
                if (item != null && string.Equals(item.Code, selectedCode, StringComparison.OrdinalIgnoreCase))
                {
                    languageCombo.SelectedIndex = i;
                    return;
                }
            }

            if (languageCombo.Items.Count > 0 && languageCombo.SelectedIndex < 0)
            {
                languageCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Combo item that pairs a provider id with its display text. ToString supplies the text
        /// the ComboBox shows.
        /// </summary>
        private sealed class VpnProviderItem
        {
            public VpnProviderItem(string id, string name)
            {
                Id = id;
                Name = name;
            }

            public string Id { get; private set; }
            public string Name { get; private set; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Combo item that pairs a language code with its display name. ToString supplies the text
        /// the ComboBox shows.
        /// </summary>
        private sealed class LanguageItem
        {
            public LanguageItem(string code, string name)
            {
                Code = code;
                Name = name;
            }

            public string Code { get; private set; }
            public string Name { get; private set; }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
