using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void AdvancedViewCheckboxIsStoredAfterTheInitialLoad()
        {
            using (var machine = new TestMachine())
            {
                var form = Start(machine);
                WaitForFirstLoad(form);
                OnUi(form, () => Field<CheckBox>(form, "advancedViewCheck").Checked = true);
                WaitForIdle(form);
                Assert.True((bool)machine.StoredSettings()["ShowAdvancedView"]);
                Stop(form);
            }
        }

        [Fact]
        public void ClosingHidesToTheTrayButEndingTheWindowsSessionExits()
        {
            using (var machine = new TestMachine())
            {
                var form = Start(machine);
                WaitForFirstLoad(form);

                var userClosing = new FormClosingEventArgs(CloseReason.UserClosing, false);
                var sessionEnding = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
                OnUi(form, () => Closing(form, userClosing));
                OnUi(form, () => Closing(form, sessionEnding));

                Assert.True(userClosing.Cancel);
                Assert.False(sessionEnding.Cancel);
                Assert.EndsWith("GUI closed", machine.Manager.GetFastStatus().LastLogLine);
                Stop(form);
            }
        }

        [Fact]
        public void TrayExitDuringAnActionWaitsForItAndKeepsRefreshing()
        {
            using (var machine = new TestMachine())
            {
                machine.Connect("Ethernet|192.168.1.20|default");
                var form = Start(machine);
                WaitForFirstLoad(form);

                form.BeginInvoke((MethodInvoker)delegate
                {
                    var tray = Field<ContextMenuStrip>(form, "trayMenu");
                    tray.Items[1].PerformClick();
                    tray.Items[tray.Items.Count - 1].PerformClick();
                });
                CloseMessageBox(form);

                WaitForIdle(form);
                Assert.True(machine.Manager.GetFastStatus().ProtectionEnabled);
                Assert.False(form.IsDisposed);
                Assert.True(OnUi(form, () => Field<System.Windows.Forms.Timer>(form, "refreshTimer").Enabled));
                Stop(form);
            }
        }

        [Fact]
        public void AFailedFirstLoadStillStartsTheRefreshTimer()
        {
            using (var machine = new TestMachine())
            {
                // A file where the stand-in keeps its tasks makes creating the monitor task fail.
                File.WriteAllText(Path.Combine(machine.StandIn, "tasks"), string.Empty);
                var form = Start(machine);
                CloseMessageBox(form);

                Assert.True(OnUi(form, () => Field<System.Windows.Forms.Timer>(form, "refreshTimer").Enabled));
                Stop(form);
            }
        }

        /// <summary>
        /// One UI thread for every window of the tests: Mono's Windows Forms does not take a new
        /// UI thread for each one well.
        /// </summary>
        private static readonly Control Ui = StartUiThread();

        private static Control StartUiThread()
        {
            Control ui = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return ui;
        }

        private static MainForm Start(TestMachine machine)
        {
            return (MainForm)Ui.Invoke(new Func<MainForm>(() =>
            {
                var form = new MainForm(machine.App, false);
                form.Show();
                return form;
            }));
        }

        /// <summary>
        /// Exits through the tray menu once the window is idle, as the user would. The closed
        /// window's fonts are then finalized while nothing draws: Mono's libgdiplus may crash when
        /// the finalizer frees a font while the UI thread uses fontconfig.
        /// </summary>
        private static void Stop(MainForm form)
        {
            WaitForIdle(form);
            OnUi(form, () =>
            {
                var tray = Field<ContextMenuStrip>(form, "trayMenu");
                tray.Items[tray.Items.Count - 1].PerformClick();
                return true;
            });
            WaitFor(() => form.IsDisposed);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private static void WaitForFirstLoad(MainForm form)
        {
            WaitFor(() => !OnUi(form, () => Field<Label>(form, "statusProtection").Text.EndsWith("...")));
        }

        /// <summary>
        /// Waits until no user action is pending and no action holds the busy slot, so that the
        /// settings are read after the last write.
        /// </summary>
        private static void WaitForIdle(MainForm form)
        {
            WaitFor(() => OnUi(form, () => Field<int>(form, "pendingUserActionFlag") == 0 && Field<int>(form, "backgroundBusyFlag") == 0));
        }

        private static bool Closing(MainForm form, FormClosingEventArgs args)
        {
            typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { args });
            return true;
        }

        /// <summary>
        /// Waits for the message box that the window shows, then closes it as the user would.
        /// </summary>
        private static void CloseMessageBox(MainForm form)
        {
            Form box = null;
            WaitFor(() => (box = OnUi(form, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal))) != null);
            OnUi(form, () => { box.Close(); return true; });
        }

        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static T OnUi<T>(MainForm form, Func<T> action)
        {
            return (T)form.Invoke(action);
        }

        private static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
