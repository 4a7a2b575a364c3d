using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ObviNex;
using Xunit;

namespace HCdirSync.Tests
{
    /// <summary>
    /// The four sync operations of HCdirSyncProc, through the ADOperations jobs it calls, on the AD stand-in.
    /// </summary>
    public class ProcOperationsTests
    {
        private const string szJohn = "CN=John Doe," + TestEnvironment.szLocalRoot;

        private static ADOperations Job(string szLastSync = "", string szInstance = "Default")
        {
            return new ADOperations(szLastSync, TestEnvironment.szLocalRoot, TestEnvironment.CloudPath, szInstance, 0);
        }

        private static string CloudDN(string szCN) => "CN=" + szCN + "," + TestEnvironment.szCloudRoot;

        [Fact]
        public void CreateSyncCreatesEachObjectAndLinksBothSides()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                Assert.True(Job().ADUserCreateSync());

                foreach (string[] aObject in new[] { new[] { "John Doe", TestEnvironment.szUserLink }, new[] { "Sales", TestEnvironment.szGroupLink }, new[] { "Partner", TestEnvironment.szContactLink } })
                {
                    JObject oLocal = oEnv.Entry(TestEnvironment.szLocalHost, "CN=" + aObject[0] + "," + TestEnvironment.szLocalRoot);
                    JObject oCloud = oEnv.Entry(TestEnvironment.szCloudHost, CloudDN(aObject[0]));
                    Assert.NotNull(oCloud);
                    Assert.Equal((string)oCloud["objectGUID"], (string)oLocal[aObject[1]]);
                    Assert.Equal((string)oLocal["objectGUID"], (string)oCloud[aObject[1]]);
                }
                Assert.Equal("jdoe@cloud.test", (string)oEnv.Entry(TestEnvironment.szCloudHost, CloudDN("John Doe"))["userPrincipalName"]);
            }
        }

        [Fact]
        public void AttributeSyncCopiesChangedAttributesAndMembership()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                Assert.True(Job().ADUserCreateSync());
                using (DirectoryEntry oJohn = new DirectoryEntry("LDAP://" + TestEnvironment.szLocalHost + "/" + szJohn, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, AuthenticationTypes.Secure))
                {
                    oJohn.Properties["title"].Value = "Manager";
                    oJohn.CommitChanges();
                }

                Assert.True(Job("19700101000000").ADAttSync());

                Assert.Equal("Manager", (string)oEnv.Entry(TestEnvironment.szCloudHost, CloudDN("John Doe"))["title"]);
                Assert.Equal(CloudDN("John Doe"), (string)oEnv.Entry(TestEnvironment.szCloudHost, CloudDN("Sales"))["member"], StringComparer.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void PasswordSyncSetsTheStoredPasswordOnTheCloudUser()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                Assert.True(Job().ADUserCreateSync());
                using (DirectoryEntry oJohn = new DirectoryEntry("LDAP://" + TestEnvironment.szLocalHost + "/" + szJohn, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, AuthenticationTypes.Secure))
                {
                    oJohn.Properties[TestEnvironment.szPwdAttribute].Value = TestEnvironment.Encrypt("N3w!passw0rd");
                    oJohn.CommitChanges();
                }

                Assert.True(Job().ADPwdSync());

                using (DirectoryEntry oCloudJohn = new DirectoryEntry("LDAP://" + TestEnvironment.szCloudHost + "/" + CloudDN("John Doe"), "jdoe", "N3w!passw0rd", AuthenticationTypes.Secure))
                    Assert.NotEqual(Guid.Empty, oCloudJohn.Guid);
            }
        }

        [Fact]
        public void DeleteSyncDeletesTheCloudObjectOfATombstonedLocalObject()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                Assert.True(Job().ADUserCreateSync());
                using (DirectoryEntry oJohn = new DirectoryEntry("LDAP://" + TestEnvironment.szLocalHost + "/" + szJohn, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, AuthenticationTypes.Secure))
                    oJohn.DeleteTree();

                Job().ADUserDeleteSync();

                Assert.True((bool?)oEnv.Entry(TestEnvironment.szCloudHost, CloudDN("John Doe"))?["isDeleted"] ?? true);
                Assert.NotNull(oEnv.Entry(TestEnvironment.szCloudHost, CloudDN("Sales")));
            }
        }

        [Fact]
        public void MemberServerInstanceKeepsItsLinksInTheDatabase()
        {
            using (TestEnvironment oEnv = new TestEnvironment(CSConstants.MemberServer))
            {
                Assert.True(Job("", CSConstants.MemberServer).ADUserCreateSyncEx());

                JObject oCloud = oEnv.Entry(TestEnvironment.szCloudHost, CloudDN("John Doe"));
                Assert.Null(oEnv.Entry(TestEnvironment.szLocalHost, szJohn)[TestEnvironment.szUserLink]);
                using (SQLite oDB = new SQLite(oEnv.szFolder, CSConstants.MemberServer, false))
                    Assert.Equal((string)oCloud["objectGUID"], oDB.GetLinkedUserGUID("jdoe@local.test"));

                // the attribute sync of the instance, with a two-valued attribute added to its own attribute list
                string szConfig = Path.Combine(oEnv.szFolder, "Configs", CSConstants.MemberServer);
                Directory.CreateDirectory(szConfig);
                File.WriteAllText(Path.Combine(szConfig, "HCAttributeConfig.xml"), File.ReadAllText(Path.Combine(oEnv.szFolder, "HCAttributeConfig.xml"))
                    .Replace("</AttributeConfig>", "<LDAPAttribute><name>otherTelephone</name></LDAPAttribute></AttributeConfig>"));
                using (DirectoryEntry oJohn = new DirectoryEntry("LDAP://" + TestEnvironment.szLocalHost + "/" + szJohn, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, AuthenticationTypes.Secure))
                {
                    oJohn.Properties["description"].Value = "first user";
                    oJohn.Properties["otherTelephone"].Value = new object[] { "+49 1 111", "+49 2 222" };
                    oJohn.CommitChanges();
                }

                Assert.True(Job("19700101000000", CSConstants.MemberServer).ADAttSyncEx());

                oCloud = oEnv.Entry(TestEnvironment.szCloudHost, CloudDN("John Doe"));
                Assert.Equal("first user", (string)oCloud["description"]);
                Assert.Equal(new[] { "+49 1 111", "+49 2 222" }, oCloud["otherTelephone"].Select(t => (string)t));
            }
        }

        internal static void RunProc(string szOperation, int iProcId)
        {
            ProcessStartInfo oStart = new ProcessStartInfo("mono", "HCdirSyncProc.exe -procid " + iProcId + " -operation " + szOperation + " -instancename Default -localpath \"" + TestEnvironment.szLocalRoot + "\" -cloudpath \"" + TestEnvironment.CloudPath + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            using (Process oProc = Process.Start(oStart))
                Assert.True(oProc.WaitForExit(60000));
        }

        [Fact]
        public void ProcessRunsItsOperationLogsItAndIgnoresAnUnknownOne()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                RunProc("ADUserCreateSync", 7);
                Assert.NotNull(oEnv.Entry(TestEnvironment.szCloudHost, CloudDN("John Doe")));

                string szCloudBefore = File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json"));
                string szLocalBefore = File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szLocalHost + ".json"));
                RunProc("NoSuchOperation", 8);
                Assert.Equal(szCloudBefore, File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json")));
                Assert.Equal(szLocalBefore, File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szLocalHost + ".json")));

                using (System.Data.SQLite.SQLiteConnection oConn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(oEnv.szFolder, SQLite.AUDITDB)))
                {
                    oConn.Open();
                    using (System.Data.SQLite.SQLiteCommand oCmd = new System.Data.SQLite.SQLiteCommand("select ParamRecvd from ProcessRecvdParams where SessionId = 7", oConn))
                        Assert.Contains(TestEnvironment.szLocalRoot, (string)oCmd.ExecuteScalar());
                }
            }
        }
    }
}
