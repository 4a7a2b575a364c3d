/*
 * Writes sync activity records as tab-separated lines to a log file and, when enabled, also hands
 * each record to a LoggingEx instance on its own background thread. The constructor opens the file
 * once, and the logOpenedForWriting flag it sets decides whether any later Log call does anything.
 * Each Log overload turns the action into text, filters rows by the configured level, then starts
 * a push thread that is remembered in liPushThreads. Close should come last: it waits a bounded
 * time for those threads, then closes the writer and stream, flushing rows the writer still
 * buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ObviNex
{
    public class Logging
    {
        /// <summary>
        /// Error keeps only Error and Exception results, Success keeps Success and Information, and
        /// Complete keeps all four.
        /// </summary>
        public enum logType { Error, Success, Complete }
        /// <summary>
        /// AttSyncUnknown has no branch in Log, so it falls to the default action text, as would
        /// any value not listed there.
        /// </summary>
        public enum actType { PwdSync, AttSyncUser, AttSyncGroup, AttSyncContact, AttSyncUnknown, UserCreateSync, UserDeleteSync, Licensing, UserMapping };
        public enum resType { Error, Success, Exception, Information }

        FileStream logFile = null;
        StreamWriter logWriter = null;
        logType logLevel;
        bool logOpenedForWriting;
        String currentInstance = "[-]";
        LoggingEx logEx = null;
        Boolean pushNotification = false;
        /// <summary>
        /// Push threads started by Log and joined by Close; both lock on the list itself before
        /// touching it.
        /// </summary>
        List<Thread> liPushThreads = new List<Thread>();

        /// <summary>
        /// Any exception while opening leaves logOpenedForWriting false, so every later Log call
        /// writes and pushes nothing and Close skips closing the file.
        /// </summary>
        public Logging(string logFilePath, Logging.logType logType, string pushURL, string securityKey, string instanceName, Boolean bNotification)
        {
            this.currentInstance = instanceName;

            try
            {                
                // An existing file is opened for append so earlier rows are kept; otherwise
                // CreateNew is used, which throws if the file appears between this check and the
                // open, landing in the catch.
                if (File.Exists(logFilePath))
                {
                    logFile = new FileStream(logFilePath, FileMode.Append, FileAccess.Write);
                    if (logFile != null && logFile.CanWrite)
                    {
                        this.logWriter = new StreamWriter(this.logFile);

                        // The header goes only into an empty file, so reopening a file that
                        // already has rows does not repeat it.
                        if (logFile.Length == 0)
                            this.logWriter.WriteLine("Log Type\tAction\t\t\tResult\tADUser\t\tAADUser");

                        this.logLevel = logType;

                        this.logOpenedForWriting = true;

                        pushNotification = bNotification;

                        // Create LoggingEx object here
                        this.logEx = new LoggingEx(pushURL, securityKey, this.currentInstance, "Log File");
                    }
                }
                else
                {
                    logFile = new FileStream(logFilePath, FileMode.CreateNew, FileAccess.Write);
                    if (logFile != null && logFile.CanWrite)
                    {
                        this.logWriter = new StreamWriter(this.logFile);

                        // A file just made with CreateNew is empty, so on this path the header is
                        // always written.
                        if (logFile.Length == 0)
                            this.logWriter.WriteLine("Log Type\tAction\t\t\tResult\tADUser\t\tAADUser");

                        this.logLevel = logType;

                        this.logOpenedForWriting = true;

                        pushNotification = bNotification;

                        // Create LoggingEx object here
                        this.logEx = new LoggingEx(pushURL, securityKey, this.currentInstance, "Log File");
                    }
                }
            }
            catch // IOException or otherwise;
            {
                // The push block in Log sits inside the logOpenedForWriting check, so a failed
                // open also stops pushing even if pushNotification was already set.
                this.logOpenedForWriting = false;
            }
        }

        public void Log(actType act, string localObj, string cloudObj, resType res)
        {
            // Default text for any action not matched below.
            String actStr = "Unknown Object Attribute Sync";

            if (act == actType.PwdSync)
                actStr = "Password Sync";
            else if (act == actType.AttSyncUser)
                actStr = "User Attribute Sync";
            else if (act == actType.AttSyncGroup)
                actStr = "Group Attribute Sync";
            else if (act == actType.AttSyncContact)
                actStr = "Contact Attribute Sync";
            else if (act == actType.UserCreateSync)
                actStr = "Cloud User Create Sync";
            else if (act == actType.UserDeleteSync)
                actStr = "Cloud User Delete Sync";
            else if (act == actType.Licensing)
                actStr = "Licensing";
            else if (act == actType.UserMapping)
                actStr = "User Mapping";

            if (logOpenedForWriting)
            {
                // Example: with logLevel Error, a Success result matches neither branch and writes
                // no row, yet it is still pushed below when notifications are on.
                if ((logLevel == logType.Error || logLevel == logType.Complete) &&
                    (res == resType.Error || res == resType.Exception))
                {
                    // res is Error or Exception here, so the result column reads Fail.
                    logWriter.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), actStr, localObj, cloudObj, (res == resType.Success ? "Success" : "Fail"));
                }
                else if ((logLevel == logType.Success || logLevel == logType.Complete) &&
                    (res == resType.Success || res == resType.Information))
                {
                    // Information results are written with the word Information rather than
                    // Success.
                    logWriter.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), actStr, localObj, cloudObj, (res == resType.Success ? "Success" : "Information"));
                }

                // Pushing ignores logLevel: every call made while the file is open is sent,
                // whatever its result.
                if (pushNotification)
                {
                    // A new DTO per call is captured by the delegate, so each thread pushes its
                    // own record.
                    ServerLogDto logDTO = new ServerLogDto();

                    logDTO.ServerName = Environment.MachineName;
                    logDTO.InstanceName = currentInstance;
                    logDTO.DateTime = DateTime.Now;
                    logDTO.Action = actStr;
                    logDTO.Result = res.ToString();
                    logDTO.LocalObject = localObj;
                    logDTO.CloudObject = cloudObj;

                    try
                    {
                        ThreadStart ts = delegate
                        {
                            this.PushThread(logDTO);
                        };

                        Thread notifPush = new Thread(ts);

                        notifPush.Start();
                        // The thread is tracked only after Start succeeds; if creating or starting
                        // it throws, the empty catch drops this record and nothing is added to the
                        // list.
                        lock (liPushThreads) liPushThreads.Add(notifPush);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs on a push thread; logEx is assigned before any successful open completes, so it is
        /// set whenever Log reaches the push block.
        /// </summary>
        public void PushThread(ServerLogDto logDTO)
        {
            this.logEx.PushLog(logDTO);
        }

        /// <summary>
        /// Same as the four-argument overload, but reason is added as a sixth column and sent as
        /// the DTO's Detail.
        /// </summary>
        public void Log(actType act, string localObj, string cloudObj, resType res, string reason)
        {
            String actStr = "Unknown Object Attribute Sync";

            if (act == actType.PwdSync)
                actStr = "Password Sync";
            else if (act == actType.AttSyncUser)
                actStr = "User Attribute Sync";
            else if (act == actType.AttSyncGroup)
                actStr = "Group Attribute Sync";
            else if (act == actType.AttSyncContact)
                actStr = "Contact Attribute Sync";
            else if (act == actType.UserCreateSync)
                actStr = "Cloud User Create Sync";
            else if (act == actType.UserDeleteSync)
                actStr = "Cloud User Delete Sync";
            else if (act == actType.Licensing)
                actStr = "Licensing";
            else if (act == actType.UserMapping)
                actStr = "User Mapping";

            if (logOpenedForWriting)
            {
                if ((logLevel == logType.Error || logLevel == logType.Complete) &&
                    (res == resType.Error || res == resType.Exception))
                {
                    logWriter.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}",
                        DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"),
                        actStr, localObj, cloudObj, (res == resType.Success ? "Success" : "Fail"), 
                        reason);
                }
                else if ((logLevel == logType.Success || logLevel == logType.Complete) &&
                    (res == resType.Success || res == resType.Information))
                {
                    logWriter.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}",
                        DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"),
                        actStr, localObj, cloudObj, (res == resType.Success ? "Success" : "Information"), 
                        reason);
                }

                if (pushNotification)
                {
                    ServerLogDto logDTO = new ServerLogDto();

                    logDTO.ServerName = Environment.MachineName;
                    logDTO.InstanceName = currentInstance;
                    logDTO.DateTime = DateTime.Now;
                    logDTO.Action = actStr;
                    logDTO.Result = res.ToString();
                    logDTO.LocalObject = localObj;
                    logDTO.CloudObject = cloudObj;
                    logDTO.Detail = reason;

                    try
                    {
                        ThreadStart ts = delegate
                        {
                            this.PushThread(logDTO);
                        };

                        Thread notifPush = new Thread(ts);

                        notifPush.Start();
                        lock (liPushThreads) liPushThreads.Add(notifPush);
                    }
                    catch { }
                }
            }
        }

        public void Close()
        {
            // wait (up to 30 s in all) for the records still being pushed
            DateTime dtPushDeadline = DateTime.Now.AddSeconds(30);
            // The lock is held through all joins, so a Log call trying to record a new push thread
            // waits until Close finishes joining.
            lock (liPushThreads)
                foreach (Thread oPush in liPushThreads)
                    oPush.Join(TimeSpan.FromTicks(Math.Max(0, (dtPushDeadline - DateTime.Now).Ticks)));

            if (logOpenedForWriting)
            {
                // Closing the writer flushes buffered rows; clearing the flag makes later Log
                // calls and a second Close leave the file alone.
                this.logWriter.Close();
                this.logFile.Close();

                this.logOpenedForWriting = false;
            }
        }
    }
}
