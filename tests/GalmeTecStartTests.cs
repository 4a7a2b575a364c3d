using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HCdirSync.Tests
{
    // GalmeTec's main window starts on the Default instance (WinForms under Mono needs an X server: run the tests with
    // xvfb-run); reading a saved configuration stops at the hidden lookup of LoadConfigurations (Form1.ConfigurationAndValidation.cs).
    public class GalmeTecStartTests
    {
        [Fact]
        public void MainWindowStartsWithoutAConfiguration()
        {
            using (new TestEnvironment())
            {
                Registry.LocalMachine.DeleteSubKeyTree(TestEnvironment.szProductKey + @"\Default");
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

    // The user-mapping dialog (Form5) on the AD stand-in: the lookups that fill its lists and the cloud object it links.
    public class MappingDialogTests
    {
        private static GalmeTec.Form5 MappingDialog(TestEnvironment oEnv, string szLocalPassword = TestEnvironment.szLocalPassword)
        {
            return new GalmeTec.Form5(
                new[] { TestEnvironment.szLocalRoot, TestEnvironment.szLocalHost, TestEnvironment.szLocalAdmin, szLocalPassword, "0",
                    TestEnvironment.szUserLink, TestEnvironment.szGroupLink, TestEnvironment.szContactLink },
                new[] { TestEnvironment.szCloudRoot, TestEnvironment.szCloudHost, TestEnvironment.szCloudAdmin, TestEnvironment.szCloudPassword, "0" },
                TestEnvironment.szSyncGroup, false, "", "", oEnv.szFolder, 0, "", false, "", "", "Default");
        }

        [Fact]
        public void CloudLookupsFindTheNamedObjects()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                string szAnn = Guid.NewGuid().ToString(), szBob = Guid.NewGuid().ToString(), szLocal = Guid.NewGuid().ToString();
                string szBobDN = "CN=Bob Ray," + TestEnvironment.szCloudRoot;
                oEnv.SeedDirectory(TestEnvironment.szCloudHost, TestEnvironment.szCloudAdmin, TestEnvironment.szCloudPassword, "DC=cloud,DC=test",
                    new JObject { ["dn"] = TestEnvironment.szCloudRoot, ["objectClass"] = "organizationalUnit" },
                    new JObject { ["dn"] = "CN=Ann Lee," + TestEnvironment.szCloudRoot, ["objectClass"] = "user", ["objectGUID"] = szAnn },
                    new JObject { ["dn"] = szBobDN, ["objectClass"] = "user", ["objectGUID"] = szBob },
                    new JObject { ["dn"] = "CN=Partner," + TestEnvironment.szCloudRoot, ["objectClass"] = "contact" },
                    new JObject { ["dn"] = "CN=Supplier," + TestEnvironment.szCloudRoot, ["objectClass"] = "contact" });
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form5 oForm = MappingDialog(oEnv))
                    {
                        // the cloud user named in the grid gets the link, and no other
                        object[] aArgs = { szLocal, "Bob Ray", "user", "" };
                        Assert.Equal(szBob, UiTest.Call(oForm, "SetCloudGUIDAttr", aArgs));
                        Assert.Equal("Bob Ray", aArgs[3]);
                        Assert.Equal(szLocal, (string)oEnv.Entry(TestEnvironment.szCloudHost, szBobDN)[TestEnvironment.szUserLink]);
                        Assert.Equal(szBob, UiTest.Call(oForm, "SetCloudGUIDAttrEx", new object[] { szLocal, "Bob Ray", "user", "" }));

                        // the cloud contacts offered are those whose name starts with the searched text
                        object[] aList = { "contact", "Part", new List<string>() };
                        UiTest.Call(oForm, "GetCloudAccountsEx", aList);
                        Assert.Equal(new[] { "CN=Partner," + TestEnvironment.szCloudRoot }, (List<string>)aList[2]);
                    }
                });
            }
        }

        [Fact]
        public void LocalListsNameObjectsByAccountMailAndGuid()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                Guid oJohnSource = Guid.NewGuid();
                string szPartner = Guid.NewGuid().ToString(), szLink = Guid.NewGuid().ToString();
                JArray aLocal = oEnv.Entries(TestEnvironment.szLocalHost);
                foreach (JObject o in aLocal)
                {
                    if ((string)o["dn"] == "CN=John Doe," + TestEnvironment.szLocalRoot) { o[TestEnvironment.szUserLink] = szLink; o["ms-Ds-ConsistencyGuid"] = new JObject { ["b64"] = Convert.ToBase64String(oJohnSource.ToByteArray()) }; }
                    if ((string)o["dn"] == "CN=Sales," + TestEnvironment.szLocalRoot) o[TestEnvironment.szGroupLink] = szLink;
                    if ((string)o["dn"] == "CN=Partner," + TestEnvironment.szLocalRoot) { o["objectGUID"] = szPartner; o[TestEnvironment.szContactLink] = szLink; }
                }
                aLocal.Add(new JObject { ["dn"] = "CN=Vendor," + TestEnvironment.szLocalRoot, ["objectClass"] = "contact", ["mail"] = "vendor@other.test" });
                oEnv.SeedDirectory(TestEnvironment.szLocalHost, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, "DC=local,DC=test", aLocal.OfType<JObject>().ToArray());
                // the synced list and the local list of the localhost instance take the sync group's contacts
                Func<string, object[]> fnContactArgs = szMethod => szMethod == "GetLocalAccounts"
                    ? new object[] { "Contacts", "none", new List<string>(), "" } : new object[] { "Contacts", "none", new List<string>() };
                UiTest.OnStaThread(() =>
                {
                    using (GalmeTec.Form5 oForm = MappingDialog(oEnv))
                    {
                        // mapped objects: a group by its account name, a contact by its GUID
                        foreach (var oCase in new[] { new { szType = "group", szName = "Sales" }, new { szType = "contact", szName = szPartner } })
                        {
                            object[] aMapped = { oCase.szType, szLink, new Dictionary<string, string>() };
                            UiTest.Call(oForm, "GetMappedObjects", aMapped);
                            Assert.Equal(new[] { oCase.szName }, ((Dictionary<string, string>)aMapped[2]).Keys);
                        }
                        // synced objects: the members of the sync group, by their GUIDs
                        object[] aSynced = { "user", szLink, new List<string>() };
                        UiTest.Call(oForm, "GetSyncedObjects", aSynced);
                        Assert.Equal(new[] { oJohnSource.ToString() }, (List<string>)aSynced[2]);
                        foreach (string szMethod in new[] { "GetSyncedObjectsEx", "GetLocalAccounts" })
                        {
                            object[] aContacts = fnContactArgs(szMethod);
                            UiTest.Call(oForm, szMethod, aContacts);
                            Assert.Equal(new[] { szPartner }, (List<string>)aContacts[2]);
                        }
                        // a local contact outside the sync group, found by its mail
                        object[] aLocalContacts = { "contact", "vendor@other.test", new List<string>(), "" };
                        UiTest.Call(oForm, "GetLocalAccountsEx", aLocalContacts);
                        Assert.Equal(new[] { "vendor@other.test" }, (List<string>)aLocalContacts[2]);
                    }
                    // a directory error reaches the tab load that shows it
                    using (GalmeTec.Form5 oForm = MappingDialog(oEnv, "wrong"))
                        foreach (string szMethod in new[] { "GetSyncedObjectsEx", "GetLocalAccounts" })
                            Assert.Throws<TargetInvocationException>(() => UiTest.Call(oForm, szMethod, fnContactArgs(szMethod)));
                });
            }
        }
    }
}
