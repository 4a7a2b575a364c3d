using System;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using HCdirSyncCmd;

namespace HCdirSync
{
    /// <summary>
    /// The HCdirSync Windows service: polls the configuration and runs the routine sync (SyncJob) when it is due or triggered.
    /// </summary>
    public class HCdirSyncService : ServiceBase
    {
        #region Members

        public const string szServiceName = "HCdirSync";
        private const double dPollInterval = 10000;

        private readonly SyncJob oSyncJob = new SyncJob();
        private readonly object oSyncLock = new object();
        private Timer oTimer;

        #endregion

        public HCdirSyncService()
        {
            ServiceName = szServiceName;
        }

        protected override void OnStart(string[] args)
        {
            oTimer = new Timer(dPollInterval);
            oTimer.Elapsed += OnTimerElapsed;
            oTimer.Start();
            WriteLog("Start", "service", "Success");
        }

        protected override void OnStop()
        {
            oTimer.Stop();
            lock (oSyncLock)
            {
                WriteLog("Stop", "service", "Success");
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!System.Threading.Monitor.TryEnter(oSyncLock))
                return;
            try
            {
                oSyncJob.DoSync();
            }
            catch (Exception ex)
            {
                WriteLog("DoSync", "routine sync", ex.Message);
            }
            finally
            {
                System.Threading.Monitor.Exit(oSyncLock);
            }
        }

        private static void WriteLog(string szAction, string szObject, string szResult)
        {
            try
            {
                Logging oLog = new Logging(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, szServiceName + ".log"));
                oLog.Log(szAction, szObject, szResult);
                oLog.Close();
            }
            catch (Exception)
            {
                // the service goes on without its own log
            }
        }
    }

    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new HCdirSyncService());
        }
    }
}
