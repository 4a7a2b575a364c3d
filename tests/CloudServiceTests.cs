using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HCdirSync.Tests
{
    /// <summary>
    /// The delete job with the web-service connector (ConnectorType 1) against the web-service stand-in.
    /// </summary>
    public class CloudServiceTests
    {
        private const string szCloudGUID = "6f1c2a52-9d1e-4a43-8f2b-3b7c9e0d1a11";

        // the cloud user of John as the service keeps it once the create job has linked it, then John deleted locally
        private static void LinkedCloudUserOfADeletedLocalUser(TestEnvironment oEnv)
        {
            ProcOperationsTests.SeedLinkedPair(oEnv);
            string szLocalGUID = (string)oEnv.Entry(TestEnvironment.szLocalHost, "CN=John Doe," + TestEnvironment.szLocalRoot)["objectGUID"];
            JArray aObjects = new JArray(new JObject { ["CloudGUID"] = szCloudGUID, ["LocalGUID"] = szLocalGUID, ["UniqueIdentifier"] = "jdoe@cloud.test", ["ObjectType"] = "USER",
                ["CommonName"] = "John Doe", ["SAMAccountName"] = "jdoe", ["UserPrincipalName"] = "jdoe@cloud.test" });
            Directory.CreateDirectory(Path.Combine(oEnv.szFolder, "cloud"));
            File.WriteAllText(Path.Combine(oEnv.szFolder, "cloud", "root_" + TestEnvironment.szCloudRoot + ".json"), aObjects.ToString());
            ProcOperationsTests.DeleteJohn();
        }

        [Fact]
        public void DeleteThroughTheWebService()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                oEnv.UseCloudService("K3y=");
                LinkedCloudUserOfADeletedLocalUser(oEnv);

                ProcOperationsTests.RunProc("ADUserDeleteSync", 1);

                Assert.DoesNotContain(oEnv.CloudObjects(), o => (string)o["CloudGUID"] == szCloudGUID);
                Assert.Contains(Directory.GetFiles(Path.Combine(oEnv.szFolder, "logs")).SelectMany(File.ReadAllLines), l => l.Contains("Cloud User Delete Sync") && l.Contains("Success"));
            }
        }
    }
}
