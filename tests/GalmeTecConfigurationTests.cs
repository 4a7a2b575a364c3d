using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HCdirSync.Tests
{
    // GalmeTec's configuration jobs, each from its control to the one configuration and back on the next start
    // (WinForms under Mono needs an X server: run the tests with xvfb-run).
    public class GalmeTecConfigurationTests
    {
        private const string szInstanceKey = @"SOFTWARE\HCdirSync\Default";

        #region Helpers

        // the main window, shown as a user sees it (focus and clicks need a shown window)
        private static GalmeTec.Form1 OpenForm()
        {
            GalmeTec.Form1 oForm = new GalmeTec.Form1();
            oForm.StartPosition = FormStartPosition.Manual;
            oForm.Location = new Point(0, 0);
            oForm.Show();
            Pump(500);
            return oForm;
        }

        // what an answer to a dialog threw (the dialog is closed and the test fails at its next step)
        private static Exception oDialogError;

        private static void Pump(int iMilliseconds)
        {
            for (int i = 0; i < iMilliseconds / 20; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Exception oError = oDialogError;
            oDialogError = null;
            if (oError != null)
                throw new Exception("dialog answer failed", oError);
        }

        // the message DisplayError/DisplaySuccess shows (the text of toolTip1's window under Mono)
        private static string Message(GalmeTec.Form1 oForm)
        {
            ToolTip oTip = UiTest.Field<ToolTip>(oForm, "toolTip1");
            return ((Control)typeof(ToolTip).GetField("tooltip_window", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oTip)).Text;
        }

        // a click on a button of a page: the page is shown first, as the user does
        private static void Click(GalmeTec.Form1 oForm, string szButton)
        {
            Button oButton = UiTest.Field<Button>(oForm, szButton);
            UiTest.Field<TabControl>(oForm, "tabControl1").SelectedTab = (TabPage)oButton.Parent;
            Pump(100);
            oButton.PerformClick();
            Pump(200);
        }

        // selects the row and clicks the cell, as the list's Click handler finds it (hit test at the cursor)
        private static void ClickCell(GalmeTec.Form1 oForm, string szList, int iRow, int iColumn)
        {
            ListView oList = UiTest.Field<ListView>(oForm, szList);
            oList.Items[iRow].Selected = true;
            Rectangle rcCell = oList.Items[iRow].SubItems[iColumn].Bounds;
            Cursor.Position = oList.PointToScreen(new Point(rcCell.Left + 5, rcCell.Top + rcCell.Height / 2));
            UiTest.Call(oForm, szList + "_Click", oList, EventArgs.Empty);
            Pump(200);
        }

        // answers the next modal dialog of this type (its message loop runs the timer)
        private static void OnDialog<T>(Func<Form, bool> fnIsIt, Action<T> oAnswer) where T : Form
        {
            System.Windows.Forms.Timer oTimer = new System.Windows.Forms.Timer { Interval = 100 };
            oTimer.Tick += (s, e) =>
            {
                T oDialog = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && fnIsIt(x));
                if (oDialog != null)
                {
                    oTimer.Stop();
                    oTimer.Dispose();
                    try
                    {
                        oAnswer(oDialog);
                    }
                    catch (Exception e2)
                    {
                        oDialogError = e2;
                        oDialog.Close();
                    }
                }
            };
            oTimer.Start();
        }

        private static void OnDialog<T>(Action<T> oAnswer) where T : Form
        {
            OnDialog<T>(x => true, oAnswer);
        }

        private static IEnumerable<Control> Controls(Control oParent)
        {
            foreach (Control oChild in oParent.Controls)
            {
                yield return oChild;
                foreach (Control oGrandChild in Controls(oChild))
                    yield return oGrandChild;
            }
        }

        private static object Value(string szName, string szKey = szInstanceKey)
        {
            using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(szKey))
                return oKey.GetValue(szName);
        }

        private static Dictionary<string, string> Values(string szKey = szInstanceKey)
        {
            using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(szKey))
                return oKey.GetValueNames().ToDictionary(x => x, x => oKey.GetValue(x) is string[] a ? string.Join("|", a) : Convert.ToString(oKey.GetValue(x)));
        }

        private static void AddEntries(TestEnvironment oEnv, string szHost, params JObject[] aEntries)
        {
            string szFile = Path.Combine(oEnv.szFolder, "ad", szHost + ".json");
            JObject oFile = JObject.Parse(File.ReadAllText(szFile));
            foreach (JObject oEntry in aEntries)
                ((JArray)oFile["entries"]).Add(oEntry);
            File.WriteAllText(szFile, oFile.ToString());
        }

        private static void RemoveTree(TestEnvironment oEnv, string szHost, string szDN)
        {
            string szFile = Path.Combine(oEnv.szFolder, "ad", szHost + ".json");
            JObject oFile = JObject.Parse(File.ReadAllText(szFile));
            oFile["entries"] = new JArray(((JArray)oFile["entries"]).Where(x => !((string)x["dn"]).EndsWith(szDN, StringComparison.OrdinalIgnoreCase)));
            File.WriteAllText(szFile, oFile.ToString());
        }

        private static void SetAdminPassword(TestEnvironment oEnv, string szHost, string szPassword)
        {
            string szFile = Path.Combine(oEnv.szFolder, "ad", szHost + ".json");
            JObject oFile = JObject.Parse(File.ReadAllText(szFile));
            oFile["password"] = szPassword;
            File.WriteAllText(szFile, oFile.ToString());
        }

        #endregion

        [Fact]
        public void LocalPageSavedWithGoodValuesIsReadBackOnTheNextStart()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                const string szNewPassword = "N3w!local pwd";
                SetAdminPassword(oEnv, TestEnvironment.szLocalHost, szNewPassword);
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = OpenForm())
                    {
                        UiTest.Field<TextBox>(oForm, "LocalPassword").Text = szNewPassword;
                        UiTest.Field<TextBox>(oForm, "SyncGroup").Text = "Sync_Sync";
                        Click(oForm, "SaveSettings0");
                        Assert.Equal("Updated Local Collection Method info!", Message(oForm));
                        Assert.Equal("OK", UiTest.Field<ListView>(oForm, "ListLocalAD").Items[0].SubItems[3].Text);

                        // the password is stored encrypted; the group name typed is stored as the group's DN, and stays one
                        Assert.Equal(TestEnvironment.Encrypt(szNewPassword), Value("LocalPassword"));
                        Assert.NotEqual(szNewPassword, Value("LocalPassword"));
                        Assert.Equal(TestEnvironment.szSyncGroup, Value("UniversalGroupDN"));
                        Click(oForm, "SaveSettings0");
                        Assert.Equal(TestEnvironment.szSyncGroup, Value("UniversalGroupDN"));
                    }
                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        Assert.Equal(szNewPassword, UiTest.Field<TextBox>(oForm, "LocalPassword").Text);
                        Assert.Equal(TestEnvironment.szCloudPassword, UiTest.Field<TextBox>(oForm, "CloudPassword").Text);
                        Assert.Equal("Sync_Sync", UiTest.Field<TextBox>(oForm, "SyncGroup").Text);
                    }
                });

                // issue 4: a job decrypts the password the UI encrypted and binds to the local directory with it
                ObviNex.ADOperations oOps = new ObviNex.ADOperations(TestEnvironment.szLocalRoot, "Default");
                Assert.True(oOps.CheckGroupExistence("Sync_Sync"));
                Assert.Equal(3, oOps.TotalSyncObjectsInAD());
            }
        }

        [Fact]
        public void CloudPageAndSyncOptionsSavedAreReadBackOnTheNextStart()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = OpenForm())
                    {
                        Click(oForm, "checkConn");
                        Assert.Equal("The connection to the cloud directory succeeded.", Message(oForm));
                        UiTest.Field<TextBox>(oForm, "CloudPassword").Text = "wrong";
                        Click(oForm, "checkConn");
                        Assert.Equal("The cloud directory could not be reached with these settings.", Message(oForm));
                        UiTest.Field<TextBox>(oForm, "CloudPassword").Text = TestEnvironment.szCloudPassword;

                        // the cloud target and default UPN suffix of the root, edited in Form3
                        OnDialog<GalmeTec.Form3>(oDialog =>
                        {
                            Assert.Equal(TestEnvironment.szCloudRoot, UiTest.Field<TextBox>(oDialog, "tbRootPath").Text);
                            UiTest.Field<TextBox>(oDialog, "tbRootPath").Text = "OU=Other,DC=cloud,DC=test";
                            UiTest.Field<ComboBox>(oDialog, "cbSuffix").Text = "other.test";
                            UiTest.Field<Button>(oDialog, "btnOK").PerformClick();
                        });
                        ClickCell(oForm, "ListCloudAD", 0, 1);
                        Assert.Equal("OU=Other,DC=cloud,DC=test", UiTest.Field<ListView>(oForm, "ListCloudAD").Items[0].SubItems[1].Text);
                        Assert.Equal("other.test", Value("DefaultSuffix", szInstanceKey + "\\" + TestEnvironment.szLocalRoot));

                        UiTest.Field<CheckBox>(oForm, "PasswordSyncEnabled").Checked = false;
                        UiTest.Field<CheckBox>(oForm, "ObjSyncDeleteEnabled").Checked = false;
                        UiTest.Field<CheckBox>(oForm, "GlobalSyncAtt").Checked = false;
                        UiTest.Field<TextBox>(oForm, "ObjSyncCreateRegex").Text = "[0-9]{2}";
                        Click(oForm, "SaveSettings1");
                        Assert.Equal("All connection details were saved succesfully in Registry.", Message(oForm));

                        UiTest.Field<TextBox>(oForm, "GroupLinkingAttribute").Text = "extensionAttribute1";
                        Click(oForm, "SaveSettings2");
                        UiTest.Field<ComboBox>(oForm, "LogType").SelectedIndex = 1;
                        UiTest.Field<ComboBox>(oForm, "PushType").SelectedIndex = 2;
                        UiTest.Field<TextBox>(oForm, "PushURL").Text = "http://127.0.0.1:9/logs";
                        UiTest.Field<TextBox>(oForm, "SecurityKey").Text = "k3y";
                        Click(oForm, "SaveSettings3");
                        Assert.Equal("The settings have been successfully saved. ", Message(oForm));
                    }

                    Assert.Equal(TestEnvironment.Encrypt(TestEnvironment.szCloudPassword), Value("CloudPassword"));
                    Assert.Equal(new object[] { 1, 0, 1, 0, 0, "[0-9]{2}", 1, 2, "k3y" },
                        new[] { "AttSyncEnabled", "PasswordSyncEnabled", "ObjSyncCreateEnabled", "ObjSyncDeleteEnabled", "GlobalSyncAttributes", "ObjSyncCreateRegex", "LogType", "PushType", "SecurityKey" }.Select(x => Value(x)));
                    string szRootKey = szInstanceKey + "\\" + TestEnvironment.szLocalRoot;
                    Assert.Equal("OU=Other,DC=cloud,DC=test", Value("CloudADRoot", szRootKey));
                    Assert.Equal("other.test", Value("DefaultSuffix", szRootKey));

                    using (GalmeTec.Form1 oForm = new GalmeTec.Form1())
                    {
                        Assert.Equal(TestEnvironment.szCloudPassword, UiTest.Field<TextBox>(oForm, "CloudPassword").Text);
                        Assert.False(UiTest.Field<CheckBox>(oForm, "ObjSyncDeleteEnabled").Checked);
                        Assert.Equal("[0-9]{2}", UiTest.Field<TextBox>(oForm, "ObjSyncCreateRegex").Text);
                        Assert.Equal("extensionAttribute1", UiTest.Field<TextBox>(oForm, "GroupLinkingAttribute").Text);
                        Assert.Equal(2, UiTest.Field<ComboBox>(oForm, "PushType").SelectedIndex);
                        Assert.Equal("OU=Other,DC=cloud,DC=test", UiTest.Field<ListView>(oForm, "ListCloudAD").Items[0].SubItems[1].Text);
                    }
                });

                // the web-service connector: the check asks the service with the URL and key shown
                oEnv.UseCloudService("s3rvice-key");
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = OpenForm())
                    {
                        Assert.False(UiTest.Field<TextBox>(oForm, "CloudPassword").Visible);
                        Click(oForm, "checkConn");
                        Assert.Equal("The connection to the cloud directory succeeded.", Message(oForm));

                        // Form3 offers the suffixes the service reports; the page saves through the service check
                        string[] aSuffixes = null;
                        OnDialog<GalmeTec.Form3>(oDialog =>
                        {
                            aSuffixes = UiTest.Field<ComboBox>(oDialog, "cbSuffix").Items.Cast<string>().ToArray();
                            UiTest.Field<Button>(oDialog, "btnCancel").PerformClick();
                        });
                        ClickCell(oForm, "ListCloudAD", 0, 1);
                        Assert.Contains("cloud.test", aSuffixes);
                        Click(oForm, "SaveSettings1");
                        Assert.Equal("All connection details were saved succesfully in Registry.", Message(oForm));

                        UiTest.Field<TextBox>(oForm, "CloudAdmin").Text = "wrong-key";
                        Click(oForm, "checkConn");
                        Assert.Equal("The cloud directory could not be reached with these settings.", Message(oForm));
                    }
                });
            }
        }

        [Fact]
        public void SaveIsRefusedOnAnEmptyFieldOrAnInvalidRoot()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                Dictionary<string, string> dStored = Values();
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = OpenForm())
                    {
                        var aCases = new[]
                        {
                            new { szField = "LocalDomain", szSave = "SaveSettings0", szMessage = "Please enter the local directory domain name." },
                            new { szField = "LocalAdmin", szSave = "SaveSettings0", szMessage = "Please enter the administrator account of the local directory." },
                            new { szField = "LocalPassword", szSave = "SaveSettings0", szMessage = "Please enter the password of the local administrator." },
                            new { szField = "CloudDomain", szSave = "SaveSettings1", szMessage = "Please enter the cloud directory domain name." },
                            new { szField = "CloudPassword", szSave = "SaveSettings1", szMessage = "Please enter the password of the cloud administrator." }
                        };
                        foreach (var oCase in aCases)
                        {
                            TextBox oField = UiTest.Field<TextBox>(oForm, oCase.szField);
                            string szKept = oField.Text;
                            oField.Text = "";
                            Click(oForm, oCase.szSave);
                            Assert.Equal(oCase.szMessage, Message(oForm));
                            Assert.Same(oField, oForm.ActiveControl);
                            oField.Text = szKept;
                        }

                        // a wrong password or a missing OU: the root is shown invalid and nothing is saved
                        UiTest.Field<TextBox>(oForm, "LocalPassword").Text = "wrong";
                        Click(oForm, "SaveSettings0");
                        Assert.Equal("One or more local roots could not be found with these credentials.", Message(oForm));
                        Assert.Equal("FAIL", UiTest.Field<ListView>(oForm, "ListLocalAD").Items[0].SubItems[3].Text);
                        UiTest.Field<TextBox>(oForm, "LocalPassword").Text = TestEnvironment.szLocalPassword;
                        RemoveTree(oEnv, TestEnvironment.szLocalHost, TestEnvironment.szLocalRoot);
                        Click(oForm, "SaveSettings0");
                        Assert.Equal("FAIL", UiTest.Field<ListView>(oForm, "ListLocalAD").Items[0].SubItems[3].Text);
                    }
                });
                Assert.Equal(dStored, Values());
            }
        }

        [Fact]
        public void OuPickerReturnsTheChosenOuWhichIsAddedSavedAndRemoved()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                const string szTeam = "OU=Team,OU=Branch,DC=local,DC=test";
                AddEntries(oEnv, TestEnvironment.szLocalHost,
                    new JObject { ["dn"] = "OU=Branch,DC=local,DC=test", ["objectClass"] = "organizationalUnit" },
                    new JObject { ["dn"] = szTeam, ["objectClass"] = "organizationalUnit" });
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = OpenForm())
                    {
                        string szChosen = null;
                        // Form2 shows the OUs under the domain; selecting one lists its child OUs; Select Root returns the last chosen
                        OnDialog<GalmeTec.Form2>(oDialog =>
                        {
                            TreeView oTree = UiTest.Field<TreeView>(oDialog, "ctr_tree");
                            TreeNode oBranch = oTree.Nodes[0].Nodes.Cast<TreeNode>().Single(x => x.Text == "OU=Branch");
                            Assert.Contains("OU=Sync", oTree.Nodes[0].Nodes.Cast<TreeNode>().Select(x => x.Text));
                            oTree.SelectedNode = oBranch;
                            oTree.SelectedNode = oBranch.Nodes.Cast<TreeNode>().Single(x => x.Text == "OU=Team");
                            szChosen = oDialog.rootPath;
                            UiTest.Field<Button>(oDialog, "SelectRoot").PerformClick();
                        });
                        Click(oForm, "LocalADRootBrowse");
                        Assert.Equal(szTeam, szChosen);
                        ListView oRoots = UiTest.Field<ListView>(oForm, "ListLocalAD");
                        Assert.Equal(new[] { TestEnvironment.szLocalRoot, szTeam }, oRoots.Items.Cast<ListViewItem>().Select(x => x.SubItems[1].Text));

                        // saved: both roots valid, the default sync group of the new root is created where the jobs look for it
                        Click(oForm, "SaveSettings0");
                        Assert.Equal(new[] { TestEnvironment.szLocalRoot, szTeam }, (string[])Value("LocalADRoot"));
                        Assert.Equal(new[] { "OK", "OK" }, oRoots.Items.Cast<ListViewItem>().Select(x => x.SubItems[3].Text));
                        Assert.Equal("Team_Sync", oRoots.Items[1].SubItems[2].Text);
                        Assert.NotNull(oEnv.Entry(TestEnvironment.szLocalHost, "CN=Team_Sync," + szTeam));

                        // removed after the confirmation, then saved
                        OnDialog<Form>(x => x.GetType().Name == "MessageBoxForm",
                            oBox => Controls(oBox).OfType<Button>().Single(x => x.Text.Replace("&", "") == "Yes").PerformClick());
                        ClickCell(oForm, "ListLocalAD", 1, 4);
                        Assert.Single(oRoots.Items);
                        Click(oForm, "SaveSettings0");
                        Assert.Equal(new[] { TestEnvironment.szLocalRoot }, (string[])Value("LocalADRoot"));
                    }
                });
            }
        }

        [Fact]
        public void NewInstanceHoldsTheDefaultSettingsAndIsSwitchedTo()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\HCdirSync", true))
                    oKey.SetValue("MultipleInstances", 1);
                using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(szInstanceKey, true))
                {
                    oKey.SetValue("ConnectorType", 1);
                    oKey.SetValue("ObjSyncCreateRegex", "[a-z]");
                    oKey.SetValue("LogType", 1);
                    oKey.SetValue("PushType", 2);
                }
                Dictionary<string, string> dDefault = Values();
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form1 oForm = OpenForm())
                    {
                        ComboBox oInstances = UiTest.Field<ComboBox>(oForm, "selectInstances");
                        Assert.Equal(new[] { "default", "New Instance +" }, oInstances.Items.Cast<object>().Select(x => x.ToString().Replace("Default", "default")));

                        // "New Instance +" asks for the name in Form3
                        OnDialog<GalmeTec.Form3>(oDialog =>
                        {
                            UiTest.Field<TextBox>(oDialog, "tbRootPath").Text = "Second";
                            UiTest.Field<Button>(oDialog, "btnOK").PerformClick();
                        });
                        oInstances.SelectedIndex = oInstances.Items.Count - 1;
                        Pump(500);

                        Assert.Equal("second", UiTest.Field<string>(oForm, "currentInstance").ToLower());
                        Assert.Equal("second", oInstances.SelectedItem.ToString().ToLower());
                        Assert.Equal(3, oInstances.Items.Count);
                        Assert.Equal(TestEnvironment.szLocalHost, UiTest.Field<TextBox>(oForm, "LocalDomain").Text);
                        Assert.Equal(TestEnvironment.szLocalPassword, UiTest.Field<TextBox>(oForm, "LocalPassword").Text);
                        Assert.Equal(1, UiTest.Field<ComboBox>(oForm, "ConnectorType").SelectedIndex);

                        oInstances.SelectedIndex = 0;
                        Pump(300);
                        Assert.Equal("default", UiTest.Field<string>(oForm, "currentInstance").ToLower());
                    }
                });

                Assert.Equal(dDefault, Values());

                // the copy: Default's settings (the delete switch left to its default, off), its own log folder, the root's cloud target
                Dictionary<string, string> dSecond = Values(@"SOFTWARE\HCdirSync\Second");
                foreach (string szName in dDefault.Keys.Where(x => x != "LogFolder" && x != "ObjSyncDeleteEnabled"))
                    Assert.True(dSecond.ContainsKey(szName) && dSecond[szName] == dDefault[szName], szName);
                Assert.Equal(Path.Combine(oEnv.szFolder, "Second"), dSecond["LogFolder"]);
                Assert.True(Directory.Exists(dSecond["LogFolder"]));
                Assert.Equal(TestEnvironment.szCloudRoot, Value("CloudADRoot", @"SOFTWARE\HCdirSync\Second\" + TestEnvironment.szLocalRoot));
            }
        }
    }
}
