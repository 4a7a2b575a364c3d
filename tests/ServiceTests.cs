using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using HCdirSyncCmd;
using Microsoft.Win32;
using Xunit;

namespace HCdirSync.Tests
{
    /// <summary>
    /// The HCdirSync service: its routine (SyncJob) and its start and stop through the Service Control Manager stand-in.
    /// </summary>
    public class ServiceTests
    {
        private static void SetInstanceValue(string szName, object oValue)
        {
            using (RegistryKey oInstance = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\HCdirSync\Default", true))
                oInstance.SetValue(szName, oValue);
        }

        private static int TriggerFlag()
        {
            using (RegistryKey oInstance = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\HCdirSync\Default"))
                return (int)oInstance.GetValue("TriggerADSync");
        }

        [Fact]
        public void TriggeredSyncCreatesTheCloudObjectsAndResetsTheFlag()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                SetInstanceValue("TriggerADSync", 1);

                new SyncJob().DoSync();

                Assert.NotNull(oEnv.Entry(TestEnvironment.szCloudHost, "CN=John Doe," + TestEnvironment.szCloudRoot));
                Assert.NotNull(oEnv.Entry(TestEnvironment.szCloudHost, "CN=Sales," + TestEnvironment.szCloudRoot));
                Assert.Equal(0, TriggerFlag());
            }
        }

        [Fact]
        public void SyncSwitchedOffChangesNothing()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                foreach (string szSwitch in new[] { "AttSyncEnabled", "PasswordSyncEnabled", "ObjSyncCreateEnabled", "ObjSyncDeleteEnabled" })
                    SetInstanceValue(szSwitch, 0);
                SetInstanceValue("TriggerADSync", 1);
                string szCloud = File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json"));

                new SyncJob().DoSync();

                Assert.Equal(szCloud, File.ReadAllText(Path.Combine(oEnv.szFolder, "ad", TestEnvironment.szCloudHost + ".json")));
            }
        }

        [Fact]
        public void ServiceStartedThroughTheStandInSyncsOnTriggerAndStops()
        {
            using (TestEnvironment oEnv = new TestEnvironment())
            {
                string szExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "002_HCdirSyncmaster", "bin", "Debug", "HCdirSync.exe"));
                using (RegistryKey oServiceKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\HCdirSync"))
                {
                    oServiceKey.SetValue("ImagePath", szExe);
                    oServiceKey.SetValue("Start", 3);
                }
                SetInstanceValue("TriggerADSync", 1);
                ServiceController oService = new ServiceController("HCdirSync");
                try
                {
                    oService.Start();
                    oService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    Assert.Equal(ServiceControllerStatus.Running, oService.Status);

                    for (int i = 0; i < 60 && TriggerFlag() != 0; i++)
                        Thread.Sleep(500);
                    Thread.Sleep(2000);
                    Assert.NotNull(oEnv.Entry(TestEnvironment.szCloudHost, "CN=John Doe," + TestEnvironment.szCloudRoot));

                    oService.Stop();
                    oService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    Assert.Equal(ServiceControllerStatus.Stopped, oService.Status);
                }
                finally
                {
                    if (oService.Status != ServiceControllerStatus.Stopped)
                        oService.Stop();
                    Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\HCdirSync", false);
                }
            }
        }
    }
}
