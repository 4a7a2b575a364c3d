using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using ObviNex;
using Xunit;

namespace HCdirSync.Tests
{
    /// <summary>
    /// The jobs with the web-service connector (ConnectorType 1) against the web-service stand-in.
    /// </summary>
    public class CloudServiceTests
    {
        private static ADOperations Job() => new ADOperations("", TestEnvironment.szLocalRoot, TestEnvironment.CloudPath, "Default", 0);

        [Fact]
        public void CreateAndDeleteThroughTheWebServicePushingTheLog()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                string szUrl = oEnv.UseCloudService("K3y=");
                TestEnvironment.SetInstanceValue("PushType", 2);
                TestEnvironment.SetInstanceValue("PushURL", szUrl + "/logs");
                TestEnvironment.SetInstanceValue("SecurityKey", "K3y=");
                string szPushLog = Path.Combine(oEnv.szFolder, "cloud", "pushlog.txt");

                // the create runs in HCdirSyncProc: every record of its run has reached the push URL when it exits
                ProcOperationsTests.RunProc("ADUserCreateSync", 1);
                JObject oJohn = oEnv.CloudObjects().Cast<JObject>().Single(o => (string)o["UserPrincipalName"] == "jdoe@cloud.test");
                Assert.Equal((string)oJohn["CloudGUID"], (string)oEnv.Entry(TestEnvironment.szLocalHost, "CN=John Doe," + TestEnvironment.szLocalRoot)[TestEnvironment.szUserLink]);
                Assert.Equal(3, oEnv.CloudObjects().Count);
                int iRecords = Directory.GetFiles(Path.Combine(oEnv.szFolder, "logs")).Sum(f => File.ReadAllLines(f).Length - 1);
                Assert.True(iRecords >= 3);
                Assert.Equal(iRecords, File.ReadAllLines(szPushLog).Length);

                using (DirectoryEntry oLocalJohn = new DirectoryEntry("LDAP://" + TestEnvironment.szLocalHost + "/CN=John Doe," + TestEnvironment.szLocalRoot, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, AuthenticationTypes.Secure))
                    oLocalJohn.DeleteTree();
                Assert.True(Job().ADUserDeleteSync());
                Assert.DoesNotContain(oEnv.CloudObjects(), o => (string)o["CloudGUID"] == (string)oJohn["CloudGUID"]);
                Assert.Contains("Cloud User Delete Sync", File.ReadAllText(szPushLog));
            }
        }

        [Fact]
        public void WrongKeyIsRefusedAndTheRefusalLogged()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                oEnv.UseCloudService("K3y");
                TestEnvironment.SetInstanceValue("CloudAdmin", "WrongKey");

                Assert.False(Job().ADUserCreateSync());

                Assert.Empty(oEnv.CloudObjects());
                string szLogs = string.Concat(Directory.GetFiles(Path.Combine(oEnv.szFolder, "logs")).Select(File.ReadAllText));
                Assert.Contains("Unauthorized", szLogs);

                // an attribute update that the service refuses is logged as a failure with its message
                TestEnvironment.SetInstanceValue("CloudAdmin", "K3y");
                Assert.True(Job().ADUserCreateSync());
                TestEnvironment.SetInstanceValue("CloudAdmin", "WrongKey");
                using (DirectoryEntry oJohn = new DirectoryEntry("LDAP://" + TestEnvironment.szLocalHost + "/CN=John Doe," + TestEnvironment.szLocalRoot, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, AuthenticationTypes.Secure))
                {
                    oJohn.Properties["title"].Value = "Manager";
                    oJohn.CommitChanges();
                }
                new ADOperations("19700101000000", TestEnvironment.szLocalRoot, TestEnvironment.CloudPath, "Default", 0).ADAttSync();

                Assert.NotEqual("Manager", (string)oEnv.CloudObjects().Cast<JObject>().Single(o => (string)o["UserPrincipalName"] == "jdoe@cloud.test")["Properties"]?["title"]);
                string[] aLines = Directory.GetFiles(Path.Combine(oEnv.szFolder, "logs")).SelectMany(File.ReadAllLines).ToArray();
                Assert.Contains(aLines, l => l.Contains("\tUser Attribute Sync\tjdoe") && l.Contains("\tFail\tUnauthorized: invalid security key"));
                Assert.DoesNotContain(aLines, l => l.Contains("\tUser Attribute Sync\tjdoe") && l.Contains("\tSuccess"));
            }
        }
    }
}
