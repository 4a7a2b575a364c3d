using System;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HCdirSync.Tests
{
    // GalmeTec's user mapping (Form5), object filter (Form4) and diagnose tab, driven through their own handlers
    // on the AD stand-in (WinForms under Mono needs an X server: run the tests with xvfb-run).
    public class GalmeTecMappingTests
    {
        private const string szAnn = "CN=Ann Lee," + TestEnvironment.szLocalRoot, szBob = "CN=Bob Ray," + TestEnvironment.szLocalRoot;
        private const string szCloudAnn = "CN=Ann Lee," + TestEnvironment.szCloudRoot;

        private static JObject Local(string szDN, string szName, string szLink = null)
        {
            JObject oEntry = new JObject { ["dn"] = szDN, ["objectClass"] = "user", ["sAMAccountName"] = szName, ["userPrincipalName"] = szName + "@local.test" };
            if (szLink != null)
                oEntry[TestEnvironment.szUserLink] = szLink;
            return oEntry;
        }

        private static void SeedLocal(TestEnvironment oEnv, params JObject[] aEntries)
        {
            oEnv.SeedDirectory(TestEnvironment.szLocalHost, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, "DC=local,DC=test",
                new[] { new JObject { ["dn"] = TestEnvironment.szLocalRoot, ["objectClass"] = "organizationalUnit" } }.Concat(aEntries).ToArray());
        }

        private static JObject SyncGroup(params string[] aMembers)
        {
            return new JObject { ["dn"] = TestEnvironment.szSyncGroup, ["objectClass"] = "group", ["sAMAccountName"] = "Sync_Sync", ["groupType"] = -2147483640, ["member"] = new JArray(aMembers) };
        }

        private static string[] Members(TestEnvironment oEnv)
        {
            JToken oMembers = oEnv.Entry(TestEnvironment.szLocalHost, TestEnvironment.szSyncGroup)["member"];
            return oMembers == null ? new string[0] : oMembers.Type == JTokenType.Array ? oMembers.Select(t => (string)t).ToArray() : new[] { (string)oMembers };
        }

        [Fact]
        public void Form5SaveLinksTheTypedCloudAccountAndAddsTheUserToTheSyncGroup()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                // xann@local.test comes first: the save must link ann@local.test itself, not the first name containing it
                SeedLocal(oEnv, Local("CN=Xann Lee," + TestEnvironment.szLocalRoot, "xann"), Local(szAnn, "ann"), SyncGroup());
                oEnv.SeedDirectory(TestEnvironment.szCloudHost, TestEnvironment.szCloudAdmin, TestEnvironment.szCloudPassword, "DC=cloud,DC=test",
                    new JObject { ["dn"] = TestEnvironment.szCloudRoot, ["objectClass"] = "organizationalUnit" },
                    new JObject { ["dn"] = szCloudAnn, ["objectClass"] = "user", ["sAMAccountName"] = "annc", ["userPrincipalName"] = "ann@cloud.test" });
                int iSession;
                using (ObviNex.SQLite oAudit = new ObviNex.SQLite(oEnv.szFolder, "Default", true))
                    iSession = oAudit.SessionStart("tester");

                // the arguments of the main window's mapping button (ListCloudAD column 3)
                string[] aLocal = { TestEnvironment.szLocalRoot, TestEnvironment.szLocalHost, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, "0",
                    TestEnvironment.szUserLink, TestEnvironment.szGroupLink, TestEnvironment.szContactLink };
                string[] aCloud = { TestEnvironment.szCloudRoot, TestEnvironment.szCloudHost, TestEnvironment.szCloudAdmin, TestEnvironment.szCloudPassword, "0" };
                Func<GalmeTec.Form5> oOpen = () => new GalmeTec.Form5(aLocal, aCloud, "", false, "", "", oEnv.szFolder, iSession, "tester", false, "", "", "Default", 0);
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form5 oForm = oOpen())
                    {
                        oForm.Show();
                        UiTest.Field<TextBox>(oForm, "tbSearchFilter").Text = "ann";
                        UiTest.Field<Button>(oForm, "Filter").PerformClick();
                        DataGridView oGrid = UiTest.Field<DataGridView>(oForm, "ListUsers");
                        DataGridViewRow oRow = oGrid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == "ann@local.test");
                        Assert.Null(oRow.Cells[2].Value);

                        // the user ticks xann's Sync box and clicks another cell, then unticks it: xann joins and leaves the sync group
                        DataGridViewRow oXann = oGrid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == "xann@local.test");
                        int iValueChanges = 0;
                        oGrid.CellValueChanged += (o, e) => iValueChanges++;
                        foreach (string[] aExpected in new[] { new[] { "CN=Xann Lee," + TestEnvironment.szLocalRoot }, new string[0] })
                        {
                            iValueChanges = 0;
                            oGrid.CurrentCell = oXann.Cells[0];
                            typeof(DataGridViewCell).GetMethod("OnContentClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                .Invoke(oXann.Cells[0], new object[] { new DataGridViewCellEventArgs(0, oXann.Index) });
                            oGrid.CurrentCell = oXann.Cells[1];
                            Assert.InRange(iValueChanges, 1, 2);    // committed when ticked and when left, not again and again
                            Assert.Equal(aExpected, Members(oEnv));
                        }

                        // the user types the cloud account (beginning the edit ticks the row) and saves
                        oGrid.CurrentCell = oRow.Cells[2];
                        Assert.True(oGrid.BeginEdit(false));
                        oGrid.EditingControl.Text = "ann@cloud.test";
                        oGrid.EndEdit();
                        Assert.Equal(true, oRow.Cells[0].Value);
                        UiTest.Field<Button>(oForm, "SaveMapping").PerformClick();
                        Assert.Equal(DialogResult.OK, oForm.DialogResult);
                    }
                    using (GalmeTec.Form5 oForm = oOpen())
                    {
                        oForm.Show();
                        UiTest.Field<TextBox>(oForm, "tbSearchFilter").Text = "ann";
                        UiTest.Field<Button>(oForm, "Filter").PerformClick();
                        DataGridViewRow oRow = UiTest.Field<DataGridView>(oForm, "ListUsers").Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == "ann@local.test");
                        Assert.Equal("ann@cloud.test", oRow.Cells[2].Value);
                        Assert.True(oRow.ReadOnly);
                    }
                });

                JObject oLocalAnn = oEnv.Entry(TestEnvironment.szLocalHost, szAnn), oCloudAnn = oEnv.Entry(TestEnvironment.szCloudHost, szCloudAnn);
                Assert.Equal((string)oCloudAnn["objectGUID"], (string)oLocalAnn[TestEnvironment.szUserLink]);
                Assert.Equal((string)oLocalAnn["objectGUID"], (string)oCloudAnn[TestEnvironment.szUserLink]);
                Assert.Null(oEnv.Entry(TestEnvironment.szLocalHost, "CN=Xann Lee," + TestEnvironment.szLocalRoot)[TestEnvironment.szUserLink]);
                Assert.Equal(new[] { szAnn }, Members(oEnv));
                using (ObviNex.SQLite oAudit = new ObviNex.SQLite(oEnv.szFolder, "Default", true))
                    Assert.Contains(oAudit.GetAuditLogs("2000-01-01 00:00:00", "2100-01-01 00:00:00"), a => a.Details == "User mapping (local, cloud): ann@local.test, ann@cloud.test");
            }
        }

        [Fact]
        public void Form4TickEnablesAndUntickDisablesSyncThroughTheSyncGroup()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                SeedLocal(oEnv, Local(szAnn, "ann"), SyncGroup());
                UiTest.OnStaThread(() =>
                {
                    // the arguments of the licensing tab's object filter (ListLicensing)
                    string[] aRoot = { TestEnvironment.szLocalRoot, TestEnvironment.szLocalHost, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword };
                    using (GalmeTec.Form4 oForm = new GalmeTec.Form4(aRoot, "Default"))
                    {
                        oForm.Show();
                        Application.DoEvents();
                        UiTest.Field<TextBox>(oForm, "tbSearchFilter").Text = "*";
                        UiTest.Field<Button>(oForm, "Filter").PerformClick();
                        ListView oUsers = UiTest.Field<ListView>(oForm, "ListUsers");
                        ListViewItem oAnn = Assert.Single(oUsers.Items.Cast<ListViewItem>());
                        Assert.Equal("Ann Lee", oAnn.Text);
                        Assert.False(oAnn.Checked);
                        Assert.Equal("No", oAnn.SubItems[2].Text);

                        oAnn.Checked = true;
                        Assert.Equal("Yes", oAnn.SubItems[2].Text);
                        Assert.Equal(new[] { szAnn }, Members(oEnv));
                        UiTest.Field<Button>(oForm, "Filter").PerformClick();
                        oAnn = Assert.Single(oUsers.Items.Cast<ListViewItem>());
                        Assert.True(oAnn.Checked);
                        Assert.Equal("Yes", oAnn.SubItems[2].Text);

                        oAnn.Checked = false;
                        Assert.Equal("No", oAnn.SubItems[2].Text);
                        Assert.Empty(Members(oEnv));
                    }
                });
            }
        }

        [Fact]
        public void DiagnoseShowsALinkedAndAnUnlinkedObject()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                string szLocalGuid = Guid.NewGuid().ToString(), szCloudGuid = Guid.NewGuid().ToString();
                JObject oAnn = Local(szAnn, "ann", szCloudGuid);
                oAnn["objectGUID"] = szLocalGuid;
                SeedLocal(oEnv, oAnn, Local(szBob, "bob"), SyncGroup(szAnn));
                oEnv.SeedDirectory(TestEnvironment.szCloudHost, TestEnvironment.szCloudAdmin, TestEnvironment.szCloudPassword, "DC=cloud,DC=test",
                    new JObject { ["dn"] = TestEnvironment.szCloudRoot, ["objectClass"] = "organizationalUnit" },
                    new JObject { ["dn"] = szCloudAnn, ["objectClass"] = "user", ["objectGUID"] = szCloudGuid, ["sAMAccountName"] = "annc", ["userPrincipalName"] = "ann@cloud.test", [TestEnvironment.szUserLink] = szLocalGuid });
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        oForm.Show();
                        UiTest.Field<TabControl>(oForm, "tabControl1").SelectedTab = UiTest.Field<TabPage>(oForm, "diagnose");
                        Func<string, string[]> oDiagnose = szDN =>
                        {
                            UiTest.Field<TextBox>(oForm, "tbDN").Text = szDN;
                            UiTest.Field<Button>(oForm, "btnDiagnose").PerformClick();
                            return UiTest.Field<ListView>(oForm, "lvDiagnose").Items.Cast<ListViewItem>()
                                .Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(2).Select(s => s.Text))).ToArray();
                        };

                        Assert.Equal(new[]
                        {
                            "OK | The object exists in the local directory.",
                            "OK | The object is enabled for synchronisation.",
                            "OK | The linked cloud object exists."
                        }, oDiagnose(szAnn));
                        Assert.Equal(new[]
                        {
                            "OK | The object exists in the local directory.",
                            "KO | The object is disabled for synchronisation. | Enable sync",
                            "OK | The object is not linked to a cloud object yet."
                        }, oDiagnose(szBob));
                    }
                });
            }
        }
    }
}
