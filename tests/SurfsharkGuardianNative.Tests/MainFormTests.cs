using System;
using System.Diagnostics;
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
                MainForm form = null;
                var ui = new Thread(() =>
                {
                    form = new MainForm(machine.App, false);
                    Application.Run(form);
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();

                WaitFor(() => form != null && form.IsHandleCreated && !OnUi(form, () => Field<Label>(form, "statusProtection").Text.EndsWith("...")));
                OnUi(form, () => Field<CheckBox>(form, "advancedViewCheck").Checked = true);
                WaitFor(() => (bool)machine.StoredSettings()["ShowAdvancedView"]);

                OnUi(form, () => { Application.ExitThread(); return true; });
                ui.Join(10000);
            }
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
