using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace HCdirSync.Tests
{
    // GalmeTec's main window starts on the Default instance and shows its configuration
    // (WinForms under Mono needs an X server: run the tests with xvfb-run).
    public class GalmeTecStartTests
    {
        #region helpers
        private static T Field<T>(object oForm, string szName)
        {
            return (T)oForm.GetType().GetField(szName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oForm);
        }

        // runs the job on an STA thread (as Program.Main does) and rethrows what it threw
        private static void OnStaThread(Action oJob)
        {
            Exception oError = null;
            Thread oThread = new Thread(() =>
            {
                try { oJob(); }
                catch (Exception e) { oError = e; }
            });
            oThread.SetApartmentState(ApartmentState.STA);
            oThread.Start();
            oThread.Join();
            if (oError != null)
                throw new Exception("Form1 failed", oError);
        }
        #endregion

        [Fact]
        public void MainWindowShowsTheSavedConfiguration()
        {
            using (new TestEnvironment())
            {
                OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        Assert.Equal(TestEnvironment.szLocalHost, Field<TextBox>(oForm, "LocalDomain").Text);
                        Assert.Equal(TestEnvironment.szLocalAdmin, Field<TextBox>(oForm, "LocalAdmin").Text);
                        Assert.Equal(TestEnvironment.szCloudHost, Field<TextBox>(oForm, "CloudDomain").Text);

                        ListView oRoots = Field<ListView>(oForm, "ListLocalAD");
                        ListViewItem oRow = Assert.Single(oRoots.Items.Cast<ListViewItem>());
                        Assert.Equal(TestEnvironment.szLocalRoot, oRow.SubItems[1].Text);

                        // the sync group of the root is looked up in the local directory on a worker thread
                        for (int i = 0; i < 100 && oRow.SubItems[2].Text == "Checking..."; i++)
                            Thread.Sleep(100);
                        Assert.Equal("Sync_Sync", oRow.SubItems[2].Text);

                        ListViewItem oTarget = Assert.Single(Field<ListView>(oForm, "ListCloudAD").Items.Cast<ListViewItem>());
                        Assert.Equal(TestEnvironment.szCloudRoot, oTarget.SubItems[1].Text);
                    }
                });
            }
        }

        [Fact]
        public void MainWindowStartsWithoutAConfiguration()
        {
            using (new TestEnvironment())
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\HCdirSync\Default");
                OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        Assert.Null(Field<ObviNex.RegistryValues>(oForm, "oRegVal"));
                        Assert.Equal("", Field<TextBox>(oForm, "LocalDomain").Text);
                        Assert.Empty(Field<ListView>(oForm, "ListLocalAD").Items);
                    }
                });
            }
        }
    }
}
