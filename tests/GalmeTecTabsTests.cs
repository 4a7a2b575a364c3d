using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace HCdirSync.Tests
{
    // GalmeTec's service, audit log and licensing tabs, driven through Form1's own handlers
    // (WinForms under Mono needs an X server: run the tests with xvfb-run).
    public class GalmeTecTabsTests
    {
        // the user clicks the tab of the window on screen (a tab control without a window raises no change)
        private static void SelectTab(GalmeTec.Form1 oForm, int iTab)
        {
            oForm.Show();
            UiTest.Field<TabControl>(oForm, "tabControl1").SelectedIndex = iTab;
        }

        private static void Click(GalmeTec.Form1 oForm, string szButton, string szHandler)
        {
            UiTest.Call(oForm, szHandler, UiTest.Field<Button>(oForm, szButton), EventArgs.Empty);
        }

        private static System.Collections.Generic.IEnumerable<Control> Controls(Control oParent)
        {
            foreach (Control o in oParent.Controls)
            {
                yield return o;
                foreach (Control oChild in Controls(o))
                    yield return oChild;
            }
        }

        [Fact]
        public void AuditTabListsTheActionsLoggedToday()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        // the user changes the push settings on the logging tab and saves them
                        SelectTab(oForm, 3);
                        UiTest.Field<ComboBox>(oForm, "PushType").SelectedIndex = 2;
                        UiTest.Field<TextBox>(oForm, "PushURL").Text = "http://127.0.0.1:9/logs";
                        UiTest.Field<TextBox>(oForm, "SecurityKey").Text = "k3y";
                        Click(oForm, "SaveSettings3", "SaveSettings3_Click");
                        SelectTab(oForm, 4);

                        // each entry ends with the new value (the key masked)
                        ListView oAuditLogs = UiTest.Field<ListView>(oForm, "AuditLogs");
                        ListViewItem oRow = Assert.Single(oAuditLogs.Items.Cast<ListViewItem>(), o => o.Text == "Registry change: URL: http://127.0.0.1:9/logs");
                        Assert.Single(oAuditLogs.Items.Cast<ListViewItem>(), o => o.Text == "Registry change: Security Key: **********");
                        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), oRow.SubItems[1].Text);

                        // another day lists nothing
                        UiTest.Field<DateTimePicker>(oForm, "dateTimePicker1").Value = DateTime.Today.AddDays(-1);
                        Assert.Empty(oAuditLogs.Items);
                    }
                });
            }
        }

        [Fact]
        public void LicensingTabCountsTheDirectoryAndTheSplaCsvHasTheCounts()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                string szCsv = Path.Combine(oEnv.szFolder, "SPLA.csv");
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        SelectTab(oForm, 6);

                        // the counts come from worker threads; the seeded root holds a user, a group, a contact and the sync group
                        ListViewItem oRow = Assert.Single(UiTest.Field<ListView>(oForm, "ListLicensing").Items.Cast<ListViewItem>());
                        for (int i = 0; i < 100 && (oRow.SubItems[1].Text == "0" || UiTest.Field<Label>(oForm, "TotalSyncUsers").Text == "0"); i++)
                            Thread.Sleep(100);
                        Assert.Equal(TestEnvironment.szLocalRoot, oRow.Text);
                        Assert.Equal("4", oRow.SubItems[1].Text);
                        Assert.Equal("3", oRow.SubItems[2].Text);
                        Assert.Equal("3", UiTest.Field<Label>(oForm, "TotalSyncUsers").Text);

                        // the native stand-in refuses every licence: the tab shows the expired trial
                        Assert.Equal("License is Expired", UiTest.Field<Label>(oForm, "lblLicStatus").Text);
                        Assert.Equal("0", UiTest.Field<Label>(oForm, "SerialLimits").Text);

                        // the save dialog (Mono's managed one) opens with the file name given; the user presses Save
                        UiTest.Field<SaveFileDialog>(oForm, "saveFileDialogSPLA").FileName = szCsv;
                        System.Windows.Forms.Timer oUser = new System.Windows.Forms.Timer { Interval = 300 };
                        oUser.Tick += (s, e) =>
                        {
                            foreach (Form oDialog in Application.OpenForms.Cast<Form>().Where(o => o != oForm).ToList())
                            {
                                Button oSave = Controls(oDialog).OfType<Button>().FirstOrDefault(o => o.Text.Replace("&", "") == "Save");
                                oUser.Stop();
                                if (oSave != null)
                                    oSave.PerformClick();
                                else
                                    oDialog.Close();    // no Save button: fail rather than hang
                            }
                        };
                        oUser.Start();
                        Click(oForm, "btnDownloadSPLAReport", "btnDownloadSPLAReport_Click");
                        oUser.Dispose();
                    }
                });

                string[] aszLines = File.ReadAllLines(szCsv);
                Assert.Contains("Limit,0", aszLines);
                Assert.Contains("DATA,3", aszLines);
                Assert.Contains("Environment," + TestEnvironment.szLocalRoot + ",4,3", aszLines);
            }
        }

        [Fact]
        public void ServiceTabStartsTriggersAndStopsTheService()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                // the service as installed: its registry key names the exe the stand-in starts with mono-service
                using (RegistryKey oServiceKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\HCdirSync"))
                {
                    oServiceKey.SetValue("ImagePath", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "002_HCdirSyncmaster", "bin", "Debug", "HCdirSync.exe")));
                    oServiceKey.SetValue("Start", 3);
                }
                try
                {
                    UiTest.OnStaThread(() =>
                    {
                        using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                        {
                            SelectTab(oForm, 5);
                            Label oStatus = UiTest.Field<Label>(oForm, "ServiceStatus");
                            Assert.Equal("Stopped", oStatus.Text);
                            Assert.Equal("Manual", UiTest.Field<ComboBox>(oForm, "StartupType").Text);

                            Click(oForm, "ServiceStart", "ServiceStart_Click");
                            Assert.Equal("Running", oStatus.Text);
                            Assert.True(UiTest.Field<Button>(oForm, "ServiceTrigger").Enabled);

                            // "Sync now": the service sees the flag on its next pass (every 10 s), syncs and resets it
                            Click(oForm, "ServiceTrigger", "ServiceTrigger_Click");
                            for (int i = 0; i < 60 && oEnv.Entry(TestEnvironment.szCloudHost, "CN=John Doe," + TestEnvironment.szCloudRoot) == null; i++)
                                Thread.Sleep(500);
                            Assert.NotNull(oEnv.Entry(TestEnvironment.szCloudHost, "CN=John Doe," + TestEnvironment.szCloudRoot));
                            Assert.Equal(0, TestEnvironment.InstanceValue("TriggerADSync"));

                            Click(oForm, "ServiceStop", "ServiceStop_Click");
                            Assert.Equal("Stopped", oStatus.Text);
                        }
                    });
                }
                finally
                {
                    System.ServiceProcess.ServiceController oService = new System.ServiceProcess.ServiceController("HCdirSync");
                    if (oService.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                        oService.Stop();
                    Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\HCdirSync", false);
                }
            }
        }
    }
}
