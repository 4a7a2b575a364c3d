using System.IO;
using System.Linq;
using HCdirSyncCmd;
using Xunit;

namespace HCdirSync.Tests
{
    /// <summary>
    /// The HCdirSync service's routine (SyncJob), on the key it reads; of its jobs the delete job runs past the hidden
    /// strings' placeholders.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void TriggeredSyncDeletesTheCloudObjectAndResetsTheFlag()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                ProcOperationsTests.SeedTombstonedLinkedUser(oEnv);
                TestEnvironment.SetInstanceValue("TriggerADSync", 1, TestEnvironment.szServiceKey);

                new SyncJob().DoSync();

                Assert.True(ProcOperationsTests.CloudDeleted(oEnv, "John Doe"));
                Assert.Equal(0, TestEnvironment.InstanceValue("TriggerADSync", TestEnvironment.szServiceKey));
            }
        }

        [Fact]
        public void RoutineSyncWithoutSyncIntervalRunsEveryFiveMinutes()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                ProcOperationsTests.SeedTombstonedLinkedUser(oEnv);
                using (Microsoft.Win32.RegistryKey oKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TestEnvironment.szServiceKey, true))
                    oKey.DeleteValue("SyncInterval");
                SyncJob oJob = new SyncJob();
                // its last run six minutes ago
                typeof(SyncJob).GetField("_lastRunTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(oJob, System.DateTime.UtcNow.AddMinutes(-6));

                oJob.DoSync();

                Assert.True(ProcOperationsTests.CloudDeleted(oEnv, "John Doe"));
            }
        }

        [Fact]
        public void StartedServiceRunsTheTriggeredSyncAndStops()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                // the service as installed: its registry key names the exe the stand-in starts with mono-service
                using (Microsoft.Win32.RegistryKey oServiceKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\HCdirSync"))
                    oServiceKey.SetValue("ImagePath", Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "HCdirSync", "bin", "Debug", "HCdirSync.exe")));
                ProcOperationsTests.SeedTombstonedLinkedUser(oEnv);
                TestEnvironment.SetInstanceValue("TriggerADSync", 1, TestEnvironment.szServiceKey);
                System.ServiceProcess.ServiceController oService = new System.ServiceProcess.ServiceController("HCdirSync");
                try
                {
                    oService.Start();
                    oService.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, System.TimeSpan.FromSeconds(30));

                    // the service sees the flag on its next pass (every 10 s), syncs and resets it
                    for (int i = 0; i < 60 && !ProcOperationsTests.CloudDeleted(oEnv, "John Doe"); i++)
                        System.Threading.Thread.Sleep(500);
                    Assert.True(ProcOperationsTests.CloudDeleted(oEnv, "John Doe"));

                    oService.Stop();
                    oService.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, System.TimeSpan.FromSeconds(30));
                }
                finally
                {
                    if (oService.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                        oService.Stop();
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\HCdirSync", false);
                }
            }
        }

        [Fact]
        public void TriggeredSyncIsOneIterationWithTheActionsItRan()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                TestEnvironment.SetInstanceValue("TriggerADSync", 1, TestEnvironment.szServiceKey);
                SyncJob oJob = new SyncJob();
                oJob.DoSync();
                oJob.DoSync();    // the next poll finds nothing due: no iteration

                // read as the Logging tab reads them: the iterations of today, then the actions of one
                using (ObviNex.SQLite oDb = new ObviNex.SQLite())
                {
                    ObviNex.SQLite.IterationModel oIteration = Assert.Single(oDb.GetIterationsLog(System.DateTime.Today.ToString("s"), System.DateTime.Now.ToString("s"), "Default").Iterations);
                    Assert.NotEqual("", oIteration.ExecutionEndTime);
                    ObviNex.SQLite.IterationActionsModel oDelete = Assert.Single(oDb.GetIterationActionsLog(int.Parse(oIteration.IterationId)).Logs, a => a.ActionName == "PERFORMANCE");
                    Assert.Equal(TestEnvironment.szLocalRoot, oDelete.SourceOU);
                }
            }
        }

        [Fact]
        public void SyncSwitchedOffChangesNothing()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                ProcOperationsTests.SeedTombstonedLinkedUser(oEnv);
                foreach (string szSwitch in new[] { "AttSyncEnabled", "PasswordSyncEnabled", "ObjSyncCreateEnabled", "ObjSyncDeleteEnabled" })
                    TestEnvironment.SetInstanceValue(szSwitch, 0, TestEnvironment.szServiceKey);
                TestEnvironment.SetInstanceValue("TriggerADSync", 1, TestEnvironment.szServiceKey);
                string szCloud = File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json"));

                new SyncJob().DoSync();

                Assert.Equal(szCloud, File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json")));
            }
        }
    }
}
