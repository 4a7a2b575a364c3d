// Stand-in for System.ServiceProcess.ServiceController (Mono's throws NotImplementedException; Linux has no
// Service Control Manager). A service is the registry key HKLM\SYSTEM\CurrentControlSet\Services\<name>
// (ImagePath = the service .exe, Start 4 = disabled); it runs as a mono-service process whose files live in
// $XDG_RUNTIME_DIR (or /tmp)/mono-service-<name>/: lock (pid, written by mono-service), start.pid, stop.pid, output.log.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        #region Members and constructor

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int iPid, int iSignal);

        private const int SIGTERM = 15;
        private readonly string szName;

        public ServiceController(string name)
        {
            szName = name;
        }

        public string ServiceName => szName;

        public string DisplayName
        {
            get
            {
                using (RegistryKey oKey = OpenKey())
                    return (oKey.GetValue("DisplayName") ?? szName).ToString();
            }
        }

        #endregion

        #region Status

        public ServiceControllerStatus Status
        {
            get
            {
                int iPid;
                return QueryStatus(out iPid);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime dtEnd = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= dtEnd)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        #endregion

        #region Start, Stop, Close

        public void Start()
        {
            RegistryKey oKey = OpenKey();
            string szImagePath = (oKey.GetValue("ImagePath") ?? "").ToString().Trim();
            object oStart = oKey.GetValue("Start");
            oKey.Close();
            if (oStart != null && Convert.ToInt32(oStart) == 4)
                throw Failure("Cannot start service {0} on computer '.'.", 1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it");
            if (Status != ServiceControllerStatus.Stopped)
                throw Failure("Cannot start service {0} on computer '.'.", 1056, "An instance of the service is already running");

            // ImagePath may be quoted: "path with spaces.exe" arguments
            if (szImagePath.StartsWith("\""))
                szImagePath = szImagePath.Substring(1, szImagePath.IndexOf('"', 1) - 1);
            if (!File.Exists(szImagePath))
                throw Failure("Cannot start service {0} on computer '.'.", 2, "The system cannot find the file specified");

            string szDir = ServiceDir();
            Directory.CreateDirectory(szDir);
            foreach (string szFile in new[] { "lock", "start.pid", "stop.pid" })
                File.Delete(Path.Combine(szDir, szFile));
            // sh redirects the output, then execs (same pid) mono in a session of its own, apart from the caller's terminal
            string szArgs = "-c " + Quote("log=$1; shift; exec setsid mono \"$@\" </dev/null >>\"$log\" 2>&1") + " sh "
                + Quote(Path.Combine(szDir, "output.log")) + " " + Quote(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "mono-service.exe"))
                + " " + Quote("-l:" + Path.Combine(szDir, "lock")) + " " + Quote("-d:" + Path.GetDirectoryName(Path.GetFullPath(szImagePath)))
                + " " + Quote("-m:" + szName) + " " + Quote(Path.GetFullPath(szImagePath));
            using (Process oProcess = Process.Start(new ProcessStartInfo("/bin/sh", szArgs) { UseShellExecute = false }))
                File.WriteAllText(Path.Combine(szDir, "start.pid"), oProcess.Id.ToString());
        }

        public void Stop()
        {
            int iPid;
            ServiceControllerStatus eStatus = QueryStatus(out iPid);
            if (eStatus != ServiceControllerStatus.Running)
                throw Failure("Cannot stop {0} service on computer '.'.", eStatus == ServiceControllerStatus.Stopped ? 1062 : 1061,
                    eStatus == ServiceControllerStatus.Stopped ? "The service has not been started" : "The service cannot accept control messages at this time");
            File.WriteAllText(Path.Combine(ServiceDir(), "stop.pid"), iPid.ToString());
            // mono-service answers SIGTERM by calling the service's OnStop, then exits
            kill(iPid, SIGTERM);
        }

        public void Close()
        {
            // nothing is held open between calls
        }

        #endregion

        #region Helpers

        // mono-service writes the lock, calls OnStart, then catches SIGTERM; it deletes the lock after OnStop
        private ServiceControllerStatus QueryStatus(out int iPid)
        {
            OpenKey().Close();
            int iStarted = ReadPid("start.pid"), iStopped = ReadPid("stop.pid");
            string szProc = ProcStatus(iPid = ReadPid("lock"));
            if (szProc == null && (szProc = ProcStatus(iStarted)) != null)
                iPid = iStarted;
            if (szProc == null)
                return ServiceControllerStatus.Stopped;
            if (iStopped == iPid)
                return ServiceControllerStatus.StopPending;
            return CatchesSigterm(szProc) ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
        }

        private RegistryKey OpenKey()
        {
            RegistryKey oKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + szName);
            if (oKey == null)
                throw Failure("Service {0} was not found on computer '.'.", 1060, "The specified service does not exist as an installed service");
            return oKey;
        }

        private InvalidOperationException Failure(string szFormat, int iError, string szError)
        {
            return new InvalidOperationException(string.Format(szFormat, szName), new Win32Exception(iError, szError));
        }

        private string ServiceDir()
        {
            string szBase = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            return Path.Combine(string.IsNullOrEmpty(szBase) ? Path.GetTempPath() : szBase, "mono-service-" + szName);
        }

        private int ReadPid(string szFile)
        {
            int iPid;
            try
            {
                return int.TryParse(File.ReadAllText(Path.Combine(ServiceDir(), szFile)).Trim(), out iPid) ? iPid : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        // /proc status of a live (not zombie) mono-service process, else null
        private static string ProcStatus(int iPid)
        {
            try
            {
                string szStatus = File.ReadAllText("/proc/" + iPid + "/status");
                return iPid > 0 && File.ReadAllText("/proc/" + iPid + "/cmdline").Contains("mono-service.exe")
                    && !szStatus.Contains("\nState:\tZ") ? szStatus : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool CatchesSigterm(string szStatus)
        {
            int iAt = szStatus.IndexOf("SigCgt:");
            ulong uMask = iAt < 0 ? 0 : Convert.ToUInt64(szStatus.Substring(iAt + 7).Trim().Split('\n')[0], 16);
            return (uMask & (1UL << (SIGTERM - 1))) != 0;
        }

        // one argument for Mono's command-line parser (shell rules inside double quotes)
        private static string Quote(string szArg)
        {
            return "\"" + szArg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        #endregion
    }
}
