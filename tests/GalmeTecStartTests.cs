using System;
using System.Linq;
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

        [Fact]
        public void MainWindowShowsTheSavedConfiguration()
        {
            using (new TestEnvironment())
            {
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        Assert.Equal(TestEnvironment.szLocalHost, UiTest.Field<TextBox>(oForm, "LocalDomain").Text);
                        Assert.Equal(TestEnvironment.szLocalAdmin, UiTest.Field<TextBox>(oForm, "LocalAdmin").Text);
                        Assert.Equal(TestEnvironment.szCloudHost, UiTest.Field<TextBox>(oForm, "CloudDomain").Text);

                        ListView oRoots = UiTest.Field<ListView>(oForm, "ListLocalAD");
                        ListViewItem oRow = Assert.Single(oRoots.Items.Cast<ListViewItem>());
                        Assert.Equal(TestEnvironment.szLocalRoot, oRow.SubItems[1].Text);

                        // the sync group of the root is looked up in the local directory on a worker thread
                        for (int i = 0; i < 100 && oRow.SubItems[2].Text == "Checking..."; i++)
                            Thread.Sleep(100);
                        Assert.Equal("Sync_Sync", oRow.SubItems[2].Text);

                        ListViewItem oTarget = Assert.Single(UiTest.Field<ListView>(oForm, "ListCloudAD").Items.Cast<ListViewItem>());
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
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        Assert.Null(UiTest.Field<ObviNex.RegistryValues>(oForm, "oRegVal"));
                        Assert.Equal("", UiTest.Field<TextBox>(oForm, "LocalDomain").Text);
                        Assert.Empty(UiTest.Field<ListView>(oForm, "ListLocalAD").Items);
                    }
                });
            }
        }
    }
}
