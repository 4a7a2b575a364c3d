using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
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
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                // a second root with its own sync group: each root's group is looked up on its own worker thread
                const string szSalesRoot = "OU=Sales,DC=local,DC=test";
                JArray aEntries = oEnv.Entries(TestEnvironment.szLocalHost);
                aEntries.Add(new JObject { ["dn"] = szSalesRoot, ["objectClass"] = "organizationalUnit" });
                aEntries.Add(new JObject { ["dn"] = "CN=Sales_Sync," + szSalesRoot, ["objectClass"] = "group", ["sAMAccountName"] = "Sales_Sync", ["groupType"] = -2147483640 });
                oEnv.SeedDirectory(TestEnvironment.szLocalHost, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, "DC=local,DC=test", aEntries.Cast<JObject>().ToArray());
                TestEnvironment.SetInstanceValue("LocalADRoot", new[] { TestEnvironment.szLocalRoot, szSalesRoot });
                using (RegistryKey oRoot = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\HCdirSync\Default\" + szSalesRoot))
                    oRoot.SetValue("CloudADRoot", "OU=Sales,DC=cloud,DC=test");

                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        Assert.Equal(TestEnvironment.szLocalHost, UiTest.Field<TextBox>(oForm, "LocalDomain").Text);
                        Assert.Equal(TestEnvironment.szLocalAdmin, UiTest.Field<TextBox>(oForm, "LocalAdmin").Text);
                        Assert.Equal(TestEnvironment.szCloudHost, UiTest.Field<TextBox>(oForm, "CloudDomain").Text);

                        ListViewItem[] aRows = UiTest.Field<ListView>(oForm, "ListLocalAD").Items.Cast<ListViewItem>().ToArray();
                        Assert.Equal(new[] { TestEnvironment.szLocalRoot, szSalesRoot }, aRows.Select(o => o.SubItems[1].Text));
                        for (int i = 0; i < 100 && aRows.Any(o => o.SubItems[2].Text == "Checking..."); i++)
                        {
                            Application.DoEvents();
                            Thread.Sleep(100);
                        }
                        Assert.Equal(new[] { "Sync_Sync", "Sales_Sync" }, aRows.Select(o => o.SubItems[2].Text));

                        ListViewItem oTarget = UiTest.Field<ListView>(oForm, "ListCloudAD").Items.Cast<ListViewItem>().First();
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
