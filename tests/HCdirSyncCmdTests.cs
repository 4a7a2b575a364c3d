// Tests of HCdirSyncCmd (004): the real Program.Main on a TestEnvironment (private registry, AD stand-in data files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HCdirSync.Tests
{
    public class HCdirSyncCmdTests
    {
        #region Helpers

        private const string szLocalJohn = "CN=John Doe," + TestEnvironment.szLocalRoot;
        private const string szCloudJohn = "CN=John Doe," + TestEnvironment.szCloudRoot;
        private const string szLocalAnn = "CN=Ann Doe," + TestEnvironment.szLocalRoot;
        private const string szCloudAnn = "CN=Ann Doe," + TestEnvironment.szCloudRoot;

        // Both directories hold John Doe (jdoe@contoso.com) and Ann Doe (ajdoe@contoso.com), unlinked; the local sync group has no members.
        private static TestEnvironment NewEnvironment()
        {
            TestEnvironment oEnv = new TestEnvironment();
            oEnv.SeedDirectory(TestEnvironment.szLocalHost, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, "DC=local,DC=test",
                new JObject { ["dn"] = TestEnvironment.szLocalRoot, ["objectClass"] = "organizationalUnit" },
                new JObject { ["dn"] = TestEnvironment.szSyncGroup, ["objectClass"] = "group", ["sAMAccountName"] = "Sync_Sync", ["groupType"] = -2147483640 },
                new JObject { ["dn"] = szLocalJohn, ["objectClass"] = "user", ["sAMAccountName"] = "jdoe", ["userPrincipalName"] = "jdoe@contoso.com" },
                new JObject { ["dn"] = szLocalAnn, ["objectClass"] = "user", ["sAMAccountName"] = "ajdoe", ["userPrincipalName"] = "ajdoe@contoso.com" });
            oEnv.SeedDirectory(TestEnvironment.szCloudHost, TestEnvironment.szCloudAdmin, TestEnvironment.szCloudPassword, "DC=cloud,DC=test",
                new JObject { ["dn"] = TestEnvironment.szCloudRoot, ["objectClass"] = "organizationalUnit" },
                new JObject { ["dn"] = szCloudJohn, ["objectClass"] = "user", ["sAMAccountName"] = "jdoe", ["userPrincipalName"] = "jdoe@contoso.com" },
                new JObject { ["dn"] = szCloudAnn, ["objectClass"] = "user", ["sAMAccountName"] = "ajdoe", ["userPrincipalName"] = "ajdoe@contoso.com" });
            return oEnv;
        }

        private static List<string> Values(JObject oEntry, string szAttr)
        {
            JToken oValue = oEntry[szAttr];
            return oValue == null ? new List<string>() : oValue is JArray ? oValue.Select(v => (string)v).ToList() : new List<string> { (string)oValue };
        }

        // Runs HCdirSyncCmd's Main in this process (its static lists reset first, as in a fresh process) and gives what it printed.
        private static string RunTool(params string[] aArgs)
        {
            Type oProgram = typeof(HCdirSyncCmd.SyncJob).Assembly.GetType("HCdirSyncCmd.Program", true);
            oProgram.GetField("ListUsers", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Dictionary<string, string>());
            oProgram.GetField("dicLocalDNs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            TextWriter oOldOut = Console.Out;
            StringWriter oOut = new StringWriter();
            Console.SetOut(oOut);
            try
            {
                oProgram.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { aArgs });
            }
            finally
            {
                Console.SetOut(oOldOut);
            }
            return oOut.ToString();
        }

        #endregion

        [Fact]
        public void LinksLocalMailboxToCloudAccount()
        {
            using (TestEnvironment oEnv = NewEnvironment())
            {
                string szOut = RunTool("-adno", "0", "-mbxlocal", "jdoe@contoso.com", "-mbxcloud", "jdoe@contoso.com");

                JObject oLocal = oEnv.Entry(TestEnvironment.szLocalHost, szLocalJohn);
                JObject oCloud = oEnv.Entry(TestEnvironment.szCloudHost, szCloudJohn);
                Assert.Equal(new[] { (string)oCloud["objectGUID"] }, Values(oLocal, TestEnvironment.szUserLink));
                Assert.Equal(new[] { (string)oLocal["objectGUID"] }, Values(oCloud, TestEnvironment.szUserLink));
                Assert.Equal(new[] { szLocalJohn }, Values(oEnv.Entry(TestEnvironment.szLocalHost, TestEnvironment.szSyncGroup), "member"));
                Assert.Contains("Mapped cloud GUID " + oCloud["objectGUID"] + " to local user jdoe@contoso.com", szOut);
                Assert.EndsWith("Enabling sync... Done.\n", szOut);
                // the pair whose UPN contains the named one stays as it was
                Assert.Empty(Values(oEnv.Entry(TestEnvironment.szLocalHost, szLocalAnn), TestEnvironment.szUserLink));
                Assert.Empty(Values(oEnv.Entry(TestEnvironment.szCloudHost, szCloudAnn), TestEnvironment.szUserLink));
            }
        }

        [Fact]
        public void UnknownMailboxEndsInTheErrorPathAndChangesNothing()
        {
            using (TestEnvironment oEnv = NewEnvironment())
            {
                string szOut = RunTool("-adno", "0", "-mbxlocal", "doe@contoso.com", "-mbxcloud", "doe@contoso.com");

                Assert.Contains("Exception in Main(): ", szOut);
                foreach (string szDN in new[] { szLocalJohn, szLocalAnn })
                    Assert.Empty(Values(oEnv.Entry(TestEnvironment.szLocalHost, szDN), TestEnvironment.szUserLink));
                foreach (string szDN in new[] { szCloudJohn, szCloudAnn })
                    Assert.Empty(Values(oEnv.Entry(TestEnvironment.szCloudHost, szDN), TestEnvironment.szUserLink));
                Assert.Empty(Values(oEnv.Entry(TestEnvironment.szLocalHost, TestEnvironment.szSyncGroup), "member"));
            }
        }
    }
}
