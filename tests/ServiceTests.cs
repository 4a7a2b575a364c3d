using System.IO;
using System.Linq;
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
        public void TriggeredSyncIsOneIterationWithTheActionsItRan()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                TestEnvironment.SetInstanceValue("TriggerADSync", 1);
                SyncJob oJob = new SyncJob();
                oJob.DoSync();
                oJob.DoSync();    // the next poll finds nothing due: no iteration

                // read as the Logging tab reads them: the iterations of today, then the actions of one
                using (ObviNex.SQLite oDb = new ObviNex.SQLite())
                {
                    ObviNex.SQLite.IterationModel oIteration = Assert.Single(oDb.GetIterationsLog(System.DateTime.Today.ToString("s"), System.DateTime.Now.ToString("s"), "Default").Iterations);
                    Assert.NotEqual("", oIteration.ExecutionEndTime);
                    Assert.Equal(new[] { "ADPwdSync", "ObjCreateSync", "AttributesSync", "PERFORMANCE" },
                        oDb.GetIterationActionsLog(int.Parse(oIteration.IterationId)).Logs.Select(a => a.ActionName));
                    Assert.All(oDb.GetIterationActionsLog(int.Parse(oIteration.IterationId)).Logs, a => Assert.Equal(TestEnvironment.szLocalRoot, a.SourceOU));
                }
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
