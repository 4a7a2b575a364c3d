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

                Assert.True(Job().ADUserCreateSync());
                JObject oJohn = oEnv.CloudObjects().Cast<JObject>().Single(o => (string)o["UserPrincipalName"] == "jdoe@cloud.test");
                Assert.Equal((string)oJohn["CloudGUID"], (string)oEnv.Entry(TestEnvironment.szLocalHost, "CN=John Doe," + TestEnvironment.szLocalRoot)[TestEnvironment.szUserLink]);
                Assert.Equal(3, oEnv.CloudObjects().Count);

                using (DirectoryEntry oLocalJohn = new DirectoryEntry("LDAP://" + TestEnvironment.szLocalHost + "/CN=John Doe," + TestEnvironment.szLocalRoot, TestEnvironment.szLocalAdmin, TestEnvironment.szLocalPassword, AuthenticationTypes.Secure))
                    oLocalJohn.DeleteTree();
                Assert.True(Job().ADUserDeleteSync());
                Assert.DoesNotContain(oEnv.CloudObjects(), o => (string)o["CloudGUID"] == (string)oJohn["CloudGUID"]);

                string szPushLog = Path.Combine(oEnv.szFolder, "cloud", "pushlog.txt");
                for (int i = 0; i < 100 && !(File.Exists(szPushLog) && File.ReadAllText(szPushLog).Contains("Cloud User Delete Sync")); i++)
                    Thread.Sleep(100);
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
            }
        }
    }
}
