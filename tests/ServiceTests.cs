using System.IO;
using HCdirSyncCmd;
using Xunit;

namespace HCdirSync.Tests
{
    /// <summary>
    /// The HCdirSync service's routine (SyncJob); its start and stop through the UI and the stand-in are in GalmeTecTabsTests.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void TriggeredSyncCreatesTheCloudObjectsAndResetsTheFlag()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                TestEnvironment.SetInstanceValue("TriggerADSync", 1);

                new SyncJob().DoSync();

                Assert.NotNull(oEnv.Entry(TestEnvironment.szCloudHost, "CN=John Doe," + TestEnvironment.szCloudRoot));
                Assert.NotNull(oEnv.Entry(TestEnvironment.szCloudHost, "CN=Sales," + TestEnvironment.szCloudRoot));
                Assert.Equal(0, TestEnvironment.InstanceValue("TriggerADSync"));
            }
        }

        [Fact]
        public void SyncSwitchedOffChangesNothing()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                foreach (string szSwitch in new[] { "AttSyncEnabled", "PasswordSyncEnabled", "ObjSyncCreateEnabled", "ObjSyncDeleteEnabled" })
                    TestEnvironment.SetInstanceValue(szSwitch, 0);
                TestEnvironment.SetInstanceValue("TriggerADSync", 1);
                string szCloud = File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json"));

                new SyncJob().DoSync();

                Assert.Equal(szCloud, File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json")));
            }
        }
    }
}
