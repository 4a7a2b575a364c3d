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
    /// The sync operations of HCdirSyncProc that run with the hidden strings' placeholders (the delete job), through the
    /// ADOperations job it calls, on the AD stand-in.
    /// </summary>
    public class ProcOperationsTests
    {
        private const string szJohn = "CN=John Doe," + TestEnvironment.szLocalRoot;

        private static ADOperations Job(string szLastSync = "", string szInstance = "Default")
        {
            return new ADOperations(szLastSync, TestEnvironment.szLocalRoot, TestEnvironment.CloudPath, szInstance, 0);
        }

        private static string CloudDN(string szCN) => "CN=" + szCN + "," + TestEnvironment.szCloudRoot;

        /// <summary>
        /// John and Sales linked both ways to their cloud objects, as the create job leaves them.
        /// </summary>
        internal static void SeedLinkedPair(TestEnvironment oEnv, string szCloudUPN = "jdoe@cloud.test")
        {
            string szLocalJohn = Guid.NewGuid().ToString(), szLocalSales = Guid.NewGuid().ToString();
            string szCloudJohn = Guid.NewGuid().ToString(), szCloudSales = Guid.NewGuid().ToString();
            JArray aLocal = oEnv.Entries(TestEnvironment.szLocalHost);
            foreach (JObject o in aLocal)
            {
                if ((string)o["dn"] == szJohn) { o["objectGUID"] = szLocalJohn; o[TestEnvironment.szUserLink] = szCloudJohn; }
                if ((string)o["dn"] == "CN=Sales," + TestEnvironment.szLocalRoot) { o["objectGUID"] = szLocalSales; o[TestEnvironment.szGroupLink] = szCloudSales; }
            }
            oEnv.SeedDirectory(TestEnvironment.szLocalHost, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, "DC=local,DC=test", aLocal.OfType<JObject>().ToArray());
            oEnv.SeedDirectory(TestEnvironment.szCloudHost, TestEnvironment.szCloudAdmin, TestEnvironment.szCloudPassword, "DC=cloud,DC=test",
                new JObject { ["dn"] = TestEnvironment.szCloudRoot, ["objectClass"] = "organizationalUnit" },
                new JObject { ["dn"] = CloudDN("John Doe"), ["objectClass"] = "user", ["objectGUID"] = szCloudJohn, ["sAMAccountName"] = "jdoe", ["userPrincipalName"] = szCloudUPN, [TestEnvironment.szUserLink] = szLocalJohn },
                new JObject { ["dn"] = CloudDN("Sales"), ["objectClass"] = "group", ["objectGUID"] = szCloudSales, ["sAMAccountName"] = "Sales", [TestEnvironment.szGroupLink] = szLocalSales });
        }

        /// <summary>The cloud object is gone or a tombstone.</summary>
        internal static bool CloudDeleted(TestEnvironment oEnv, string szCN)
        {
            JObject o = oEnv.Entry(TestEnvironment.szCloudHost, CloudDN(szCN));
            return o == null || ((bool?)o["isDeleted"] ?? false);
        }

        /// <summary>The linked pair, with John then deleted in the local directory (a tombstone).</summary>
        internal static void SeedTombstonedLinkedUser(TestEnvironment oEnv)
        {
            SeedLinkedPair(oEnv);
            DeleteJohn();
        }

        internal static void DeleteJohn()
        {
            using (DirectoryEntry oJohn = new DirectoryEntry("LDAP://" + TestEnvironment.szLocalHost + "/" + szJohn, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, AuthenticationTypes.Secure))
                oJohn.DeleteTree();
        }

        [Fact]
        public void DeleteSyncDeletesTheCloudObjectOfATombstonedLocalObject()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                SeedTombstonedLinkedUser(oEnv);

                Job().ADUserDeleteSync();

                Assert.True(CloudDeleted(oEnv, "John Doe"));
                Assert.False(CloudDeleted(oEnv, "Sales"));
            }
        }

        [Fact]
        public void DeleteSyncOfAnotherInstanceFindsTheCloudUserByItsLinkedName()
        {
            // another instance keeps its links in its database, by the cloud user's name (here with parentheses)
            using (TestEnvironment oEnv = new TestEnvironment("Branch"))
            {
                SeedLinkedPair(oEnv, "john(sales)@cloud.test");
                using (SQLite oDB = new SQLite(oEnv.szFolder, "Branch", false))
                    oDB.SetLinkedUserGUID("john(sales)@cloud.test", (string)oEnv.Entry(TestEnvironment.szLocalHost, szJohn)["objectGUID"], true);
                DeleteJohn();

                Job(szInstance: "Branch").ADUserDeleteSync();

                Assert.True(CloudDeleted(oEnv, "John Doe"));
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
                SeedTombstonedLinkedUser(oEnv);
                RunProc("ADUserDeleteSync", 7);
                Assert.True(CloudDeleted(oEnv, "John Doe"));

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
