using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Management;
using System.DirectoryServices;
using System.Threading;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Web;

namespace ObviNex
{
    public class SQLite : IDisposable
    {
        #region

        /// <summary>
        /// Native entry points in CalleNo.dll. Each takes a managed string and returns a pointer to
        /// an ANSI string, which EncStr and DecStr copy back into managed strings.
        /// </summary>
        [DllImport("CalleNo.dll")]
        static extern IntPtr Encrypt(string decString);
        [DllImport("CalleNo.dll")]
        static extern IntPtr Decrypt(string encString);

        /// <summary>
        /// Used by AddLocalDomain, UpdateLocalDomain and AddCloudDomain so that passwords are
        /// transformed before they reach ExecDomainMap. If the native call returns a null pointer,
        /// PtrToStringAnsi gives null, and that null is stored in the column.
        /// </summary>
        string EncStr(string decString) { return Marshal.PtrToStringAnsi(Encrypt(decString)); }
        /// <summary>
        /// Sends text through the native Decrypt call and returns the ANSI result as a managed
        /// string, the reverse of EncStr.
        /// </summary>
        string DecStr(string encString) { return Marshal.PtrToStringAnsi(Decrypt(encString)); }
        #endregion

        #region members and constructors
        /// <summary>
        /// Only the file names are fixed. The folder comes from the registry or from the caller,
        /// and auditDB selects AUDITDB when it is true and APPDB when it is false.
        /// </summary>
        public const String APPDB = "ADConnectSync.sqlite";
        public const String AUDITDB = "ADConnectSyncAudit.sqlite";
        /// <summary>
        /// The single connection that every method in the class uses. It is opened in the
        /// constructor and closed by Close or Dispose. Because last_insert_rowid and
        /// LastInsertRowId are tracked per connection, the id reads in SessionStart, LogProc and
        /// LogIterationStart depend on no other insert running on this connection in between.
        /// </summary>
        SQLiteConnection m_sqlConn;

        /// <summary>
        /// Used to tag and filter sessions, linked accounts, passwords and instance rows. The
        /// parameterless constructor keeps "DEFAULT" in upper case, and the other constructors
        /// store the lower-cased instance name. GetAuditLogs lowercases both sides when it
        /// compares, but the linked account and password queries compare the value exactly as
        /// stored.
        /// </summary>
        private string currentInstance = "DEFAULT";
        /// <summary>
        /// Set only by the constructor that takes a push URL. With the other constructors it stays
        /// null, and PushThread then does nothing.
        /// </summary>
        private LoggingEx logEx;

        /// <summary>
        /// Holds the push thread started by the most recent LogAction call that requested a push.
        /// Each such call replaces the array, and LocalTimer reads the field when the timer fires,
        /// so it joins whichever array is current at that moment.
        /// </summary>
        Thread[] pushThread = null;
        /// <summary>
        /// Static, so one mutex is shared by every SQLite instance in the process. Only one PushLog
        /// call runs at a time, whichever object started it.
        /// </summary>
        static Mutex localMutex = new Mutex();
        /// <summary>
        /// Replaced by each LogAction call that pushes. The timer disposes itself in LocalTimer
        /// after its first tick.
        /// </summary>
        System.Timers.Timer localTimer = null;

        /// <summary>
        /// Reads the database folder from the DBPath value under HKLM\SOFTWARE\ADConnect Sync and
        /// always opens the audit file. Nothing here is caught. If the key or the value is missing,
        /// the null that results makes the next member access throw, and the constructor fails
        /// without an open connection.
        /// </summary>
        public SQLite()
        {
            RegistryKey baseRegistryKey = Registry.LocalMachine,
                sk1RegistryKey =
                baseRegistryKey.OpenSubKey(@"SOFTWARE\ADConnect Sync", false);
            // GetValue returns an object. Its ToString is used when the file path is built, so a
            // string value is assumed.
            var dpfileloc = sk1RegistryKey.GetValue("DBPath");
            sk1RegistryKey.Close();
            baseRegistryKey.Close();
            // Compress = True and Version = 3 are the same in all three constructors. Only the
            // file name differs, chosen by the auditDB flag.
            this.m_sqlConn =
                  new SQLiteConnection(String.Format("Data Source={0}; Version = 3; Compress = True; ",
                  System.IO.Path.Combine(dpfileloc.ToString(), AUDITDB)));
            // The connection must be open before CreateSchema runs, and the schema must exist
            // before any other method is called. That is why both steps happen inside every
            // constructor.
            this.m_sqlConn.Open();
            this.CreateSchema();
        }
        /// <summary>
        /// Opens the file named by auditDB in filePath. No LoggingEx is created, so LogAction calls
        /// with pushNotification still start the thread and the timer but send nothing.
        /// </summary>
        public SQLite(string filePath, string instanceName, bool auditDB = true)
        {
            this.m_sqlConn =
                new SQLiteConnection(String.Format("Data Source={0}; Version = 3; Compress = True; ",
                System.IO.Path.Combine(filePath.ToString(), (auditDB ? AUDITDB : APPDB))));
            this.m_sqlConn.Open();
            this.CreateSchema();
            // The instance name is lowercased only after the connection is open and the schema has
            // run. A null instanceName therefore throws here while the connection stays open, and
            // no object is returned that could close it.
            this.currentInstance = instanceName.ToLowerInvariant();
        }
        /// <summary>
        /// The only constructor that sets up remote pushing. LoggingEx receives the URL, the key,
        /// the lower-cased instance and the fixed source label "DBLayer".
        /// </summary>
        public SQLite(string filePath, string pushURL, string securityKey, string instanceName, bool auditDB = true)
        {
            this.m_sqlConn =
                new SQLiteConnection(String.Format("Data Source={0}; Version = 3; Compress = True; ",
                System.IO.Path.Combine(filePath.ToString(), (auditDB ? AUDITDB : APPDB))));
            this.m_sqlConn.Open();
            this.CreateSchema();
            this.currentInstance = instanceName.ToLowerInvariant();
            // currentInstance is assigned before this line, so LoggingEx sees the lower-cased
            // name.
            this.logEx = new LoggingEx(pushURL, securityKey, currentInstance, "DBLayer");
        }

        //---------------------------
        // function: CreateSchema
        //
        // create the tables of the shipped schema that the database does not have yet
        //---------------------------
        private void CreateSchema()
        {
            // The resource name must exactly match the embedded script's manifest name. If it does
            // not, the stream is null and the StreamReader constructor throws out of the SQLite
            // constructor. The whole script runs as one command text, so it can hold several
            // statements.
            using (var stream = typeof(SQLite).Assembly.GetManifestResourceStream("ObviNex.Schema.sql"))
            using (var reader = new System.IO.StreamReader(stream))
            using (var cmd = new SQLiteCommand(reader.ReadToEnd(), m_sqlConn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Dispose has nothing of its own to release. It only delegates to Close, so any error goes
        /// into m_szError rather than being thrown.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Closes the connection but does not set m_sqlConn to null. Calling it twice calls Close
        /// on the same connection again. An exception is recorded, not rethrown, and unlike the
        /// other methods m_szError is not cleared first.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.m_sqlConn != null)
                {
                    this.m_sqlConn.Close();
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }
        }
        #endregion

        #region basic Get methods
        //---------------------------
        // function: GetError
        //
        // Get the last error text
        //---------------------------
        public string GetError()
        {
            // Because almost every operation empties the text at its start, this reflects only the
            // most recent call. A successful call after a failure erases the earlier message.
            return (m_szError);
        }
        /// <summary>
        /// Shared by every method and every thread that uses this object. Only the message text of
        /// a caught exception is kept.
        /// </summary>
        private string m_szError = "";
        #endregion

        #region General methods
        //---------------------------
        // function: MethodSkeleton
        //
        // skeleton for all methods
        //---------------------------
        public bool MethodSkeleton()
        {
            // Returns false without touching the database. It only clears the last error, as the
            // other methods do before their own work.
            bool bReturn = false;
            m_szError = String.Empty;

            return (bReturn);
        }
        #endregion

        #region Operational Audit Logging
        //---------------------------
        // function: SessionStart
        //
        // Start a session and give a unique ID
        //---------------------------
        public int SessionStart(string currentUser)
        {
            // Stays 0 when the insert affects no row or anything throws. Callers therefore treat 0
            // as "no session".
            int rowID = 0;
            m_szError = String.Empty;

            try
            {
                // datetime('now') is evaluated by SQLite in UTC and stored as text. GetAuditLogs
                // converts it to local time when it reads the value back.
                String query =
                "insert into SessionDetail (username,sessionStart,instance) values (@username,datetime('now'),@instance)";
                int rowsAffected = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@username", currentUser);
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    rowsAffected = cmd.ExecuteNonQuery();
                }

                // The row id is read only after an insert actually happened. Otherwise
                // last_insert_rowid could return an id from an earlier insert on this connection.
                if (rowsAffected > 0)
                {
                    query = "select last_insert_rowid()";
                    using (var cmd = new SQLiteCommand(query, m_sqlConn))
                    {
                        // last_insert_rowid returns a 64-bit value. Convert.ToInt32 throws
                        // OverflowException above Int32.MaxValue, and the catch turns that into a
                        // 0 return with the message stored.
                        rowID = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (rowID);
        }

        //---------------------------
        // function: SessionEnd
        //
        // End the session with the given ID
        //---------------------------
        public bool SessionEnd(int sessionId)
        {
            // True only when at least one SessionDetail row had its end time set.
            bool bReturn = false;
            m_szError = String.Empty;

            try
            {
                // sessionId is an int formatted into the SQL text. There is no instance filter, so
                // any session id in the file can be closed, and calling the method again
                // overwrites sessionEnd with the new time.
                String query = String.Format(
                "update SessionDetail set sessionEnd = datetime('now') where id = {0}", sessionId);
                int rowsAffected = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    rowsAffected = cmd.ExecuteNonQuery();
                }

                // An unknown id updates 0 rows and returns false with an empty error. Only
                // GetError tells this case apart from a thrown exception.
                if (rowsAffected > 0)
                {
                    bReturn = true;
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        //---------------------------
        // function: LogAction
        //
        // log the action
        //---------------------------
        public bool LogAction(int sessionId, string sessionName, string actionDetails, bool pushNotification)
        {
            // Reports only whether the SessionAction row was inserted. The push result never
            // affects it.
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                // Every row is written with depth 1, the only depth that GetAuditLogs reads.
                // sessionId is formatted in as an integer, and the free-text details are bound as
                // a parameter.
                String query = String.Format(
                "insert into SessionAction (SessionId,ActionTime,Details,depth) values ({0},datetime('now'),@details,1)",
                sessionId);
                int rowsAffected = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@details", actionDetails);
                    rowsAffected = cmd.ExecuteNonQuery();
                }

                if (rowsAffected > 0)
                {
                    bReturn = true;
                }

                //Respective log parameters
                if (pushNotification)
                {
                    // Result is always "Success" and Action is always "Action". DateTime is the
                    // local clock time at this moment, not the database timestamp, and sessionName
                    // goes into LocalObject.
                    ServerLogDto logDTO = new ServerLogDto();
                    logDTO.ServerName = Environment.MachineName;
                    logDTO.InstanceName = currentInstance;
                    logDTO.DateTime = DateTime.Now;
                    logDTO.Action = "Action";
                    logDTO.Result = "Success";
                    logDTO.LocalObject = sessionName;
                    logDTO.Detail = actionDetails;

                    // A fresh one-element array replaces any earlier one. A thread already running
                    // from an earlier call keeps running, but this object no longer refers to it.
                    this.pushThread = new Thread[1];

                    try
                    {
                        //Trigger a local audit entry push to API
                        this.pushThread[0] = new Thread(new ThreadStart(() => { this.PushThread(logDTO); }));
                        this.pushThread[0].Start();
                    }
                    catch { }

                    // create a local timer to close open threads after some time
                    try
                    {
                        // A new timer on every pushing call, set to fire after 100 ms. Setting
                        // Enabled to true already starts it, so the Start call afterwards only
                        // repeats that. The handler disposes the timer on its first tick, which
                        // makes it fire only once.
                        this.localTimer = new System.Timers.Timer();
                        this.localTimer.Enabled = true;
                        this.localTimer.Elapsed += new System.Timers.ElapsedEventHandler(LocalTimer);
                        this.localTimer.Interval = 100;
                        this.localTimer.Start();
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        //---------------------------
        // function: LogProc
        //
        // log the process
        //---------------------------
        public int LogProc(string instanceName, string action)
        {
            // Returns the new ProcessDetail row id, which the caller passes as logId to
            // LogProcSent and as processId to LogProcRecvd. It returns 0 when nothing was inserted
            // or an exception was caught.
            int rowID = 0;
            m_szError = String.Empty;

            try
            {
                // The instance written here is the caller's instanceName argument, not
                // currentInstance. It is stored without lowercasing.
                String query =
                "insert into ProcessDetail (instance,action) values (@instance,@action)";
                int rowsAffected = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", instanceName);
                    cmd.Parameters.AddWithValue("@action", action);
                    rowsAffected = cmd.ExecuteNonQuery();
                }

                if (rowsAffected > 0)
                {
                    query = "select last_insert_rowid()";
                    using (var cmd = new SQLiteCommand(query, m_sqlConn))
                    {
                        // The same per-connection id read and Int32 conversion as in SessionStart.
                        rowID = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (rowID);
        }
        //---------------------------
        // function: LogProcSent
        //
        // log the process
        //---------------------------
        public bool LogProcSent(int logId, int processId, string sentParams)
        {
            // True only when a ProcessSentParams row was inserted.
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                // The ProcessId column receives logId, the id returned by LogProc. Only sentParams
                // goes in as a bound parameter, and depth is fixed at 1.
                String query = String.Format(
                "insert into ProcessSentParams (ProcessId, ParamSent,depth) values ({0},@paramSent,1)", logId);
                int rowsAffected = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@paramSent", sentParams);
                    rowsAffected = cmd.ExecuteNonQuery();
                }

                if (rowsAffected > 0)
                {
                    bReturn = true;
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }
        //---------------------------
        // function: LogProcRecvd
        //
        // log the process
        //---------------------------
        public bool LogProcRecvd(int sessionId, int processId, string recvdParams)
        {
            // True only when a ProcessRecvdParams row was inserted.
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                // Both ids are formatted in as integers, which ties the received parameters to a
                // SessionDetail row and a ProcessDetail row. The parameter text is bound, and
                // depth is fixed at 1.
                String query = String.Format(
                "insert into ProcessRecvdParams (ParamRecvd,SessionId,ProcessId,depth) values (@paramRecvd,{0},{1},1)", sessionId, processId);
                int rowsAffected = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@paramRecvd", recvdParams);
                    rowsAffected = cmd.ExecuteNonQuery();
                }

                if (rowsAffected > 0)
                {
                    bReturn = true;
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }
        #endregion

        #region Push Thread
        /// <summary>
        /// Runs on the thread started by LogAction. WaitOne blocks until no other push in the
        /// process holds the mutex. PushLog exceptions are not caught here, so ReleaseMutex runs
        /// only after PushLog returns normally.
        /// </summary>
        public void PushThread(ServerLogDto logDTO)
        {
            localMutex.WaitOne();

            // A null logEx means this object was built without a push URL, so the entry is dropped
            // quietly.
            if (this.logEx != null)
            {
                logEx.PushLog(logDTO);
            }

            localMutex.ReleaseMutex();
        }
        #endregion

        #region Local Timer Section
        /// <summary>
        /// Runs on a thread-pool thread once the 100 ms interval passes. It first disposes the
        /// timer that raised the event so that it does not fire again. It then blocks that pool
        /// thread until every thread in the current pushThread array has finished, which can take
        /// as long as queued pushes wait on the mutex.
        /// </summary>
        private void LocalTimer(Object sender, System.Timers.ElapsedEventArgs e)
        {
            ((System.Timers.Timer)sender).Dispose();

            // pushThread is read here and not when the timer was created. If a later LogAction has
            // already replaced the array, the newer thread is the one that gets joined.
            foreach (Thread thd in this.pushThread)
            {
                thd.Join();
            }
        }
        #endregion


        #region Audit Single Sync Instance Logging
        /// <summary>
        /// Returns the depth 1 action rows of this instance, each joined with its session, whose
        /// local action time falls between startTime and endTime inclusive. The bounds are compared
        /// as text against datetime(...,'localtime'), so they must use the same "YYYY-MM-DD
        /// HH:MM:SS" layout to compare correctly. On error, the rows read so far are returned.
        /// </summary>
        public List<AuditLogItem> GetAuditLogs(string startTime, string endTime)
        {
            List<AuditLogItem> logList = new List<AuditLogItem>();

            m_szError = String.Empty;

            try
            {
                // Every timestamp is converted from its stored UTC text to local time in the
                // query, so the returned strings and the range check both use local time.
                String cmdtxt = @"select SA.Details, datetime(SA.ActionTime,'localtime') as ActionTime, datetime(SD.sessionStart,'localtime') as LoginTime, datetime(SD.sessionEnd,'localtime') as LogoutTime, SD.username
                        from SessionAction SA
                        inner join SessionDetail SD on SA.sessionId = SD.id
                        where SA.depth = 1 and datetime(SA.ActionTime,'localtime') >= @startTime and datetime(SA.ActionTime,'localtime') <= @endTime
                        and LOWER(SD.instance) = @instance";

                using (var cmd = new SQLiteCommand(cmdtxt, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@startTime", startTime);
                    cmd.Parameters.AddWithValue("@endTime", endTime);
                    // Both sides are lowercased. A parameterless-constructor object with "DEFAULT"
                    // therefore matches rows stored as "default" and the other way round.
                    cmd.Parameters.AddWithValue("@instance", currentInstance.ToLower());
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            AuditLogItem item = new AuditLogItem();
                            item.Details = dr["Details"].ToString();
                            item.ActionTime = dr["ActionTime"].ToString();
                            item.LoginTime = dr["LoginTime"].ToString();
                            // A session that SessionEnd never closed has a NULL sessionEnd.
                            // DBNull's ToString gives an empty LogoutTime.
                            item.LogoutTime = dr["LogoutTime"].ToString();
                            item.Username = dr["username"].ToString();
                            logList.Add(item);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return logList;
        }
        #endregion


        #region Linked Account methods
        /// <summary>
        /// Looks up the uc_sAMAccountName mapped to an account name for this instance and account
        /// type. The account type is stored as 0 or 1. When no row matches, ExecuteScalar returns
        /// null, and Convert.ToString turns that into "", the same result as an error.
        /// </summary>
        public string GetLinkedUserGUID(string accountName, bool accountTypeCloud = false)
        {
            string linkedUser = "";

            m_szError = String.Empty;

            try
            {
                String query =
                    @"select uc_sAMAccountName from ExecComboMap where instance = @instance and sAMAccountName = @accountName and accountTypeCloud = @accountTypeCloud";
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    cmd.Parameters.AddWithValue("@accountName", accountName);
                    cmd.Parameters.AddWithValue("@accountTypeCloud", Convert.ToInt32(accountTypeCloud));
                    // Only the first matching row's value is returned if several rows share the
                    // same instance, name and type.
                    linkedUser = Convert.ToString(cmd.ExecuteScalar());
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (linkedUser);
        }

        /// <summary>
        /// The reverse lookup of GetLinkedUserGUID. It finds the sAMAccountName mapped to a
        /// uc_sAMAccountName value, with the same instance and account type filter and the same ""
        /// result when nothing matches.
        /// </summary>
        public string GetLinkedUser(string accountGUID, bool accountTypeCloud = false)
        {
            string linkedUser = "";

            m_szError = String.Empty;

            try
            {
                String query =
                    @"select sAMAccountName from ExecComboMap where instance = @instance and uc_sAMAccountName = @accountGUID and accountTypeCloud = @accountTypeCloud";
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    cmd.Parameters.AddWithValue("@accountGUID", accountGUID);
                    cmd.Parameters.AddWithValue("@accountTypeCloud", Convert.ToInt32(accountTypeCloud));
                    linkedUser = Convert.ToString(cmd.ExecuteScalar());
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (linkedUser);
        }

        //Delete Linked account
        public string DeleteLinkedUser(string accountName, bool accountTypeCloud = false)
        {
            // Holds the mapped value read before the delete, so the caller learns what was
            // unlinked. It stays "" when no mapping existed, and the delete still runs in that
            // case.
            string linkedUser = "";

            m_szError = String.Empty;

            try
            {
                String query =
                    @"select uc_sAMAccountName from ExecComboMap where instance = @instance and sAMAccountName = @accountName and accountTypeCloud = @accountTypeCloud";
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    cmd.Parameters.AddWithValue("@accountName", accountName);
                    cmd.Parameters.AddWithValue("@accountTypeCloud", Convert.ToInt32(accountTypeCloud));
                    linkedUser = Convert.ToString(cmd.ExecuteScalar());
                }

                // Removes every row with this instance, name and type, not just the one whose
                // value was returned.
                query =
                    @"delete from ExecComboMap where instance = @instance and sAMAccountName = @accountName and accountTypeCloud = @accountTypeCloud";
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    cmd.Parameters.AddWithValue("@accountName", accountName);
                    cmd.Parameters.AddWithValue("@accountTypeCloud", Convert.ToInt32(accountTypeCloud));
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (linkedUser);
        }

        /// <summary>
        /// An update-then-insert upsert of a mapping keyed by instance, account name and account
        /// type. It returns true whenever neither command throws, whether it updated or inserted.
        /// </summary>
        public bool SetLinkedUserGUID(string accountName, string linkedGUID, bool accountTypeCloud = false)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                String query =
                    @"update ExecComboMap set uc_sAMAccountName = @linkedGUID where instance = @instance and sAMAccountName = @accountName and accountTypeCloud = @accountTypeCloud";
                int rowsAffected = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    cmd.Parameters.AddWithValue("@accountName", accountName);
                    cmd.Parameters.AddWithValue("@accountTypeCloud", Convert.ToInt32(accountTypeCloud));
                    cmd.Parameters.AddWithValue("@linkedGUID", linkedGUID);
                    rowsAffected = cmd.ExecuteNonQuery();
                }

                // No matching row was updated, so a new mapping is inserted. If several rows
                // already matched, the update changed all of them.
                if (rowsAffected <= 0)
                {
                    query =
                        @"insert into ExecComboMap (instance,sAMAccountName,uc_sAMAccountName,accountTypeCloud) values (@instance,@accountName,@linkedGUID,@accountTypeCloud)";
                    using (var cmd = new SQLiteCommand(query, m_sqlConn))
                    {
                        cmd.Parameters.AddWithValue("@instance", currentInstance);
                        cmd.Parameters.AddWithValue("@accountName", accountName);
                        cmd.Parameters.AddWithValue("@accountTypeCloud", Convert.ToInt32(accountTypeCloud));
                        cmd.Parameters.AddWithValue("@linkedGUID", linkedGUID);
                        cmd.ExecuteNonQuery();
                    }
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }
        #endregion

        #region Instance Paasword
        /// <summary>
        /// Returns the pwdEnc text exactly as stored for this instance and user. It does not
        /// decrypt it. It returns "" when there is no row or when an exception was caught.
        /// </summary>
        public string GetEncryptedPassword(string accountName)
        {
            string password = "";

            m_szError = String.Empty;

            try
            {
                String query =
                    @"select pwdEnc from ExecInstance where instance = @instance and user = @user";
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    cmd.Parameters.AddWithValue("@user", accountName);
                    password = Convert.ToString(cmd.ExecuteScalar());
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (password);
        }

        /// <summary>
        /// An update-then-insert upsert keyed by instance and user. With the default empty
        /// timeStamp, an existing row keeps its changed column. Any other value overwrites it.
        /// </summary>
        public bool SetEncryptedPassword(string accountName, string encryptedPwd, string timeStamp = "")
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                String query = string.Empty;
                // Only the empty string selects the shorter update. A null timeStamp takes the
                // else branch and binds null, which sets changed to NULL.
                if (timeStamp == string.Empty)
                {
                    query = @"update ExecInstance set pwdEnc = @pwdEnc where instance = @instance and user = @user";
                }
                else
                {
                    query = @"update ExecInstance set pwdEnc = @pwdEnc, changed = @changed where instance = @instance and user = @user";
                }
                int rowsAffected = 0;

                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    cmd.Parameters.AddWithValue("@pwdEnc", encryptedPwd);
                    cmd.Parameters.AddWithValue("@user", accountName);
                    if (timeStamp != string.Empty)
                    {
                        cmd.Parameters.AddWithValue("@changed", timeStamp);
                    }
                    rowsAffected = cmd.ExecuteNonQuery();
                }

                // The insert always binds @changed, so a new row gets the timeStamp as given,
                // including "" when none was passed.
                if (rowsAffected <= 0)
                {
                    query = @"insert into ExecInstance (instance,user,pwdEnc,changed) values (@instance,@user,@pwdEnc,@changed)";
                    using (var cmd = new SQLiteCommand(query, m_sqlConn))
                    {
                        cmd.Parameters.AddWithValue("@instance", currentInstance);
                        cmd.Parameters.AddWithValue("@pwdEnc", encryptedPwd);
                        cmd.Parameters.AddWithValue("@user", accountName);
                        cmd.Parameters.AddWithValue("@changed", timeStamp);
                        cmd.ExecuteNonQuery();
                    }
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }
        #endregion

        #region Application Methods
        /// <summary>
        /// Inserts a row that holds only the current instance name, leaving the other columns to
        /// their schema defaults. It returns true whenever the insert does not throw. A repeat call
        /// tries to insert another row for the same instance.
        /// </summary>
        public bool CreateInstance()
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                String query = @"insert into ExecInstance (instance) values (@instance)";
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    cmd.ExecuteNonQuery();
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }
        #endregion

        #region Domain Setup
        /// <summary>
        /// ExecuteScalar on select * returns the first column of the first matching row, and the
        /// method tests whether that value is above zero. No match gives null, which converts to 0
        /// and returns false.
        /// </summary>
        public bool CheckLocalDomain(string szLocalDomain)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                String query = @"select * from ExecDomainMap where localDomain = @localDomain";
                int count = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    // The lookup uses the lower-cased name, which matches only because
                    // AddLocalDomain and UpdateLocalDomain also store lower-cased names.
                    cmd.Parameters.AddWithValue("@localDomain", szLocalDomain.ToLower());
                    // A NULL in that first column would make Convert.ToInt32 throw
                    // InvalidCastException, which is caught, so the method returns false with the
                    // message kept.
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                if (count > 0)
                {
                    bReturn = true;
                }
                else
                {
                    bReturn = false;
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        /// <summary>
        /// An upsert of a local domain's credentials in ExecDomainMap, keyed by the lower-cased
        /// domain name. The password passes through the native Encrypt first, so the plain password
        /// never reaches the table.
        /// </summary>
        public bool AddLocalDomain(string szLocalDomain, string szLocalAdmin, string szLocalPassword,
                                            string szSecurityGroup)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {

                // The encryption runs before any database access. A failure to load or call the
                // native library is caught like any database error and returns false.
                szLocalPassword = EncStr(szLocalPassword);

                String query = @"select * from ExecDomainMap where localDomain = @localDomain";
                int count = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localDomain", szLocalDomain.ToLower());
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                string domainValue;
                // The same "first column above zero" test as CheckLocalDomain decides between
                // updating the existing mapping and inserting a new one. Both branches use the
                // same lower-cased key.
                if (count > 0)
                {
                    query = @"update ExecDomainMap set localAdmin = @localAdmin,localPassword = @localPassword,useSgroup = @useSgroup,sGroup = @sGroup where localDomain = @localDomain";
                    domainValue = szLocalDomain.ToLower();
                }
                else
                {
                    // A new row starts with an empty localRoot. Roots are kept in ExecDomainRoot
                    // by AddLocalDomainRoot.
                    query = @"insert into ExecDomainMap (localDomain,localRoot,localAdmin,localPassword,useSgroup,sGroup) 
                                              values (@localDomain,'',    @localAdmin,    @localPassword,    @useSgroup,    @sGroup)";
                    domainValue = szLocalDomain.ToLower();
                }
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localDomain", domainValue);
                    cmd.Parameters.AddWithValue("@localAdmin", szLocalAdmin);
                    cmd.Parameters.AddWithValue("@localPassword", szLocalPassword);
                    // useSgroup is 1 whenever szSecurityGroup is anything other than "", so a null
                    // group also gives 1, with a NULL sGroup.
                    cmd.Parameters.AddWithValue("@useSgroup", (szSecurityGroup == "") ? 0 : 1);
                    cmd.Parameters.AddWithValue("@sGroup", szSecurityGroup);
                    cmd.ExecuteNonQuery();
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        /// <summary>
        /// Renames and re-credentials a local domain. It finds the row by its previous name
        /// szEditedDC, then rewrites every field of that row by id, including the new lower-cased
        /// name.
        /// </summary>
        public bool UpdateLocalDomain(string szEditedDC, string szLocalDomain, string szLocalAdmin, string szLocalPassword,
                                            string szSecurityGroup)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {

                szLocalPassword = EncStr(szLocalPassword);

                String query = @"select id from ExecDomainMap where localDomain = @localDomain";
                int idValue = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localDomain", szEditedDC.ToLower());
                    // If szEditedDC is not found, idValue is 0. The update then matches only a row
                    // whose Id is 0 and returns true even when nothing changed.
                    idValue = Convert.ToInt32(cmd.ExecuteScalar());
                }

                query = String.Format(
                @"update ExecDomainMap set localDomain = @localDomain,localAdmin = @localAdmin,localPassword = @localPassword,useSgroup = @useSgroup,sGroup = @sGroup where Id = {0}",
                idValue);

                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localDomain", szLocalDomain.ToLower());
                    cmd.Parameters.AddWithValue("@localAdmin", szLocalAdmin);
                    cmd.Parameters.AddWithValue("@localPassword", szLocalPassword);
                    cmd.Parameters.AddWithValue("@useSgroup", (szSecurityGroup == "") ? 0 : 1);
                    cmd.Parameters.AddWithValue("@sGroup", szSecurityGroup);
                    cmd.ExecuteNonQuery();
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        /// <summary>
        /// Deletes the mapping by the id found for the lower-cased name. Rows in ExecDomainRoot
        /// that reference it are not touched here. An unknown name resolves to id 0, and the method
        /// still returns true.
        /// </summary>
        public bool DeleteLocalDomain(string szLocalDomain)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                String query = @"select id from ExecDomainMap where localDomain = @localDomain";
                int idValue = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localDomain", szLocalDomain.ToLower());
                    idValue = Convert.ToInt32(cmd.ExecuteScalar());
                }

                query = String.Format(
                    @"delete from ExecDomainMap where Id = {0}", idValue);
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.ExecuteNonQuery();
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        /// <summary>
        /// Adds a column only when the table lacks it, so it can be called on every start. Table,
        /// column and type are written straight into the SQL text, while the default value is
        /// embedded as a quoted literal.
        /// </summary>
        public void AddColumn2Table(string tableName, string columnName, string columnType, string defaultValue)
        {
            m_szError = String.Empty;

            try
            {
                bool hasColumn = false;

                String query = String.Format("pragma table_info({0})", tableName);
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string columnValue = Convert.ToString(dr[1]);
                        // The comparison ignores case, so asking for "Depth" on a table that has
                        // "depth" counts as present and no ALTER runs.
                        if (columnValue.ToLower() == columnName.ToLower())
                        {
                            hasColumn = true;
                            break;
                        }
                    }
                }

                if (!hasColumn)
                {
                    // The default is always emitted as a quoted string literal with single quotes
                    // doubled. For example, O'Neil becomes 'O''Neil', and a null default becomes
                    // DEFAULT ''.
                    query = String.Format(
                    @"alter table {0} add column {1} {2} DEFAULT '{3}'", tableName, columnName, columnType,
                    (defaultValue ?? String.Empty).Replace("'", "''"));
                    using (var cmd = new SQLiteCommand(query, m_sqlConn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }
        }

        /// <summary>
        /// Inserts one seed row unless a row whose columnName value equals rowName, ignoring case,
        /// already exists. columnItems and columnValues are pasted into the SQL as written. For
        /// example, table T, items "a,b" and values "'x',1" give insert into T (a,b) values
        /// ('x',1), so the values must already be valid SQL literals.
        /// </summary>
        public void AddRow2Table(string tableName, string columnName, string rowName, string columnItems, string columnValues)
        {
            m_szError = String.Empty;

            try
            {
                // The column is qualified with the table name and lowercased in SQL, and rowName
                // is lowercased in C#, so "Admin" and "admin" count as the same row.
                String query = String.Format(
                    @"select count(*) from {0} where LOWER({1}.{2}) = @rowName", tableName, tableName, columnName);
                int count = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@rowName", rowName.ToLower());
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                if (count <= 0)
                {
                    query = String.Format(
                        @"insert into {0} ({1}) values ({2})", tableName, columnItems, columnValues);
                    using (var cmd = new SQLiteCommand(query, m_sqlConn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }
        }
        #endregion

        #region Memory and iteration details
        public bool CreateProcessDetail()
        {
            bool bReturn = false;
            m_szError = String.Empty;

            try
            {
                String query = String.Format(@"PRAGMA main.table_info(ProcessDetail)");

                int val = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    val = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Every statement uses CREATE TABLE IF NOT EXISTS, so running them when the tables
                // already exist leaves those tables and their rows unchanged.
                if(val <= 0)
                {
                    // Two statements share one command text. ProcessSentParams references
                    // ProcessDetail, so ProcessDetail is created first.
                    query = @"
                            CREATE TABLE IF NOT EXISTS ProcessDetail (
	                            Id				INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	                            instance		STRING NULL DEFAULT 'default',
	                            action			STRING NULL DEFAULT ''
                            );

                            CREATE TABLE IF NOT EXISTS ProcessSentParams (
	                            Id				INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	                            ProcessId		INTEGER NULL, 
	                            ParamSent		TEXT NULL,
	                            depth	INT NULL DEFAULT 1,
	                            FOREIGN KEY(ProcessId) REFERENCES ProcessDetail(Id)
                            );";
                    using (var cmd1 = new SQLiteCommand(query, m_sqlConn)) {
                        cmd1.ExecuteNonQuery();
                    }

                    // ProcessRecvdParams also references SessionDetail, which this method does not
                    // create. That table has to come from the schema script.
                    query = @"
                            CREATE TABLE IF NOT EXISTS ProcessRecvdParams (
	                            Id				INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	                            SessionId		INTEGER NULL,
	                            ProcessId		INTEGER NULL, 
	                            ParamRecvd		TEXT NULL,
	                            depth	INT NULL DEFAULT 1,
	                            FOREIGN KEY(ProcessId) REFERENCES ProcessDetail(Id),
                                FOREIGN KEY(SessionId) REFERENCES SessionDetail(Id)
                            );";
                    using (var cmd2 = new SQLiteCommand(query, m_sqlConn)) {
                        cmd2.ExecuteNonQuery();
                    }
                }
                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        public bool CreateIterationMemoryDetail()
        {
            bool bReturn = false;
            m_szError = String.Empty;

            try
            {
                String query = String.Format(@"PRAGMA main.table_info(IterationDetail)");

                int val = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    val = Convert.ToInt32(cmd.ExecuteScalar());
                }

                if(val <= 0)
                {
                    // All memory and count columns are text that defaults to ''. The iteration
                    // models later parse this text as byte counts and treat '' as "not recorded".
                    query = @"
                            CREATE TABLE IF NOT EXISTS IterationDetail (
	                            Id							INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                                instance					STRING KEY, 
	                            StartTime					STRING, 
	                            EndTime						STRING DEFAULT '' NULL,
	                            MemoryBeforExecution		STRING DEFAULT '' NULL,
	                            MemoryAfterExecution		STRING DEFAULT '' NULL,
	                            NPMemoryBeforExecution		STRING DEFAULT '' NULL, 
	                            NPMemoryAfterExecution		STRING DEFAULT '' NULL, 
	                            TotalObjectsProcessed		STRING DEFAULT '' NULL
	                            );";

                    using (var cmd1 = new SQLiteCommand(query, m_sqlConn))
                    {
                        cmd1.ExecuteNonQuery();
                    }

                    // IterationActions is created after IterationDetail because of its foreign key
                    // to IterationDetail(Id).
                    query = @"
                            CREATE TABLE IF NOT EXISTS IterationActions (
	                            Id					INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                                IterationId			STRING KEY, 
                                ActionName			STRING, 
                                SourceOU			STRING, 
                                ExecutionStartTime	STRING,
                                ExecutionEndTime	STRING DEFAULT '' NULL,
                                MemoryBeforExecution	STRING DEFAULT '' NULL,
                                MemoryAfterExecution	STRING DEFAULT '' NULL,
                                NPMemoryBeforExecution	STRING DEFAULT '' NULL, 
                                NPMemoryAfterExecution	STRING DEFAULT '' NULL, 
                                TotalObjectsProcessed	STRING DEFAULT '' NULL,
	                            FOREIGN KEY(IterationId) REFERENCES IterationDetail(Id)
	                            );";

                    using (var cmd2 = new SQLiteCommand(query, m_sqlConn))
                    {
                        cmd2.ExecuteNonQuery();
                    }
                }
                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        /// <summary>
        /// The currentInstance parameter hides the field of the same name, so the row stores the
        /// caller's value as given, without lowercasing. GetIterationsLog compares it exactly.
        /// </summary>
        public int LogIterationStart(string pagedMemory, string nonpagedMemory, string currentInstance)
        {
            // This returns log record id(Iteration id) for further actionlogging
            int rowID = 0;
            m_szError = String.Empty;

            try
            {
                String query =
                "insert into IterationDetail (instance, StartTime, MemoryBeforExecution, NPMemoryBeforExecution) values (@instance,@startTime,@pagedMemory,@nonpagedMemory)";

                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@instance", currentInstance);
                    // The "s" format yields local time as yyyy-MM-ddTHH:mm:ss. Text in this form
                    // sorts in time order, which the range filter in GetIterationsLog relies on.
                    cmd.Parameters.AddWithValue("@startTime", DateTime.Now.ToString("s"));
                    cmd.Parameters.AddWithValue("@pagedMemory", pagedMemory);
                    cmd.Parameters.AddWithValue("@nonpagedMemory", nonpagedMemory);
                    cmd.ExecuteNonQuery();
                }

                // The connection's last insert id, narrowed to int. It remains 0 if the insert or
                // the conversion throws.
                rowID = Convert.ToInt32(m_sqlConn.LastInsertRowId); //m_sqlConn.LastInsertRowId returns Int64 
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (rowID);
        }

        /// <summary>
        /// Fills in the after-execution memory and the end time of one iteration. An unknown id
        /// updates nothing, and nothing reports that, because the method returns no value and
        /// leaves m_szError empty.
        /// </summary>
        public void LogIterationEnd(int iterationId, string afterExecutionMemory, string nonpagedMemory)
        {
            m_szError = String.Empty;

            try
            {
                String query = String.Format(
                "update IterationDetail set MemoryAfterExecution = @afterExecutionMemory, NPMemoryAfterExecution = @nonpagedMemory, EndTime = @endTime where Id = {0}",
                iterationId);

                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@afterExecutionMemory", afterExecutionMemory);
                    cmd.Parameters.AddWithValue("@nonpagedMemory", nonpagedMemory);
                    // The end time uses the same local "s" format as the start time, so both
                    // compare as text the same way.
                    cmd.Parameters.AddWithValue("@endTime", DateTime.Now.ToString("s"));
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }
        }

        /// <summary>
        /// Records one action inside an iteration. iterationId and objectCount are formatted into
        /// the SQL as integers, and the remaining values are bound. It returns true whenever the
        /// insert does not throw.
        /// </summary>
        public bool LogIterationActionDetails(int iterationId, string actionName, int objectCount, string startTime,
                    string pagedMemoryBE, string pagedMemoryAE, string npMemoryBE, string npMemoryAE, string sourceOU)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                String query = String.Format(
                "insert into IterationActions (IterationId, ActionName, TotalObjectsProcessed, ExecutionStartTime, ExecutionEndTime, MemoryBeforExecution, MemoryAfterExecution, NPMemoryBeforExecution, NPMemoryAfterExecution, SourceOU) values ({0},@actionName,{1},@startTime,@endTime,@pagedMemoryBE,@pagedMemoryAE,@npMemoryBE,@npMemoryAE,@sourceOU)",
                iterationId, objectCount);

                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@actionName", actionName);
                    cmd.Parameters.AddWithValue("@startTime", startTime);
                    // The end time is UTC written in the current culture's default format. This
                    // differs from the local "s" format that LogIterationStart uses, and the start
                    // time is whatever string the caller passes.
                    cmd.Parameters.AddWithValue("@endTime", DateTime.UtcNow.ToString());
                    cmd.Parameters.AddWithValue("@pagedMemoryBE", pagedMemoryBE);
                    cmd.Parameters.AddWithValue("@pagedMemoryAE", pagedMemoryAE);
                    cmd.Parameters.AddWithValue("@npMemoryBE", npMemoryBE);
                    cmd.Parameters.AddWithValue("@npMemoryAE", npMemoryAE);
                    cmd.Parameters.AddWithValue("@sourceOU", sourceOU);
                    cmd.ExecuteNonQuery();
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        /// <summary>
        /// Reads every IterationActions row for one iteration into the model list. The raw byte
        /// text goes into the memory setters and is only formatted when read. IterationId and
        /// Instance on each item are not filled in. On error, the items read so far are returned.
        /// </summary>
        public IterationActionsListModel GetIterationActionsLog(int iterationId)
        {
            IterationActionsListModel logs = new IterationActionsListModel();

            m_szError = String.Empty;

            try
            {
                String query = String.Format(
                    "select * from IterationActions where IterationId={0}", iterationId);

                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // The object initializer's order does not matter for the display values,
                        // because the getters combine the main and non-paged memory only when they
                        // are read.
                        logs.Logs.Add(new IterationActionsModel()
                        {
                            ActionName = dr["ActionName"].ToString(),
                            SourceOU = dr["SourceOU"].ToString(),
                            ExecutionStartTime = dr["ExecutionStartTime"].ToString(),
                            ExecutionEndTime = dr["ExecutionEndTime"].ToString(),
                            MemoryBeforeExecution = dr["MemoryBeforExecution"].ToString(),
                            MemoryAfterExecution = dr["MemoryAfterExecution"].ToString(),
                            NPMemoryBeforeExecution = dr["NPMemoryBeforExecution"].ToString(),
                            NPMemoryAfterExecution = dr["NPMemoryAfterExecution"].ToString(),
                            TotalObjectsProcessed = dr["TotalObjectsProcessed"].ToString(),
                        });
                    }
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return logs;
        }

        /// <summary>
        /// Returns the iterations of one instance whose start is at or after startDate and whose
        /// end is at or before endDate, compared as text. An unfinished iteration still has EndTime
        /// '', which sorts below any non-empty endDate, so it is included when its start falls in
        /// range.
        /// </summary>
        public IterationsListModel GetIterationsLog(string startDate, string endDate, string instance)
        {
            IterationsListModel logs = new IterationsListModel();

            m_szError = String.Empty;

            try
            {
                String query =
                    "select * from IterationDetail where StartTime >= @startDate and EndTime <= @endDate and instance = @instance";

                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@startDate", startDate);
                    cmd.Parameters.AddWithValue("@endDate", endDate);
                    // The instance is compared exactly as passed, with no lowercasing on either
                    // side.
                    cmd.Parameters.AddWithValue("@instance", instance);
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            logs.Iterations.Add(new IterationModel()
                            {
                                IterationId = dr["Id"].ToString(),
                                ExecutionStartTime = dr["StartTime"].ToString(),
                                ExecutionEndTime = dr["EndTime"].ToString(),
                                MemoryBeforeExecution = dr["MemoryBeforExecution"].ToString(),
                                MemoryAfterExecution = dr["MemoryAfterExecution"].ToString(),
                                NPMemoryBeforeExecution = dr["NPMemoryBeforExecution"].ToString(),
                                NPMemoryAfterExecution = dr["NPMemoryAfterExecution"].ToString(),
                                TotalObjectsProcessed = dr["TotalObjectsProcessed"].ToString(),
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return logs;
        }

        #endregion
        #region Local Root methods
        /// <summary>
        /// Attaches a lower-cased root to a local domain in ExecDomainRoot. It resolves the
        /// domain's ExecDomainMap id first. An unknown domain resolves to 0, and the root is then
        /// stored with refMapId 0.
        /// </summary>
        public bool AddLocalDomainRoot(string szLocalRoot, string szLocalDomain)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                String query = @"select id from ExecDomainMap where localDomain = @localDomain";
                int idNum = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localDomain", szLocalDomain.ToLower());
                    idNum = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // LIKE against the bound integer has no wildcards here, so it matches a refMapId
                // whose text equals the id.
                query = @"select count(*) from ExecDomainRoot where refMapId like @refMapId and localRoot = @localRoot";
                int count = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@refMapId", idNum);
                    cmd.Parameters.AddWithValue("@localRoot", szLocalRoot.ToLower());
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                string rootValue;
                if (count > 0)
                {
                    // For an existing pair, the update writes back the same root it matched, so
                    // the row keeps its content and no duplicate is added.
                    query = @"update ExecDomainRoot set localRoot = @localRoot where refMapId = @refMapId and localRoot = @localRoot";
                    rootValue = szLocalRoot.ToLower();
                }
                else
                {
                    query = @"insert into ExecDomainRoot (refMapId,localRoot) values (@refMapId,@localRoot)";
                    rootValue = szLocalRoot.ToLower();
                }
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@refMapId", idNum);
                    cmd.Parameters.AddWithValue("@localRoot", rootValue);
                    cmd.ExecuteNonQuery();
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }


        /// <summary>
        /// Removes one root from a local domain, found by the lower-cased domain and root names. It
        /// returns true even when nothing matched, including an unknown domain, which resolves to
        /// refMapId 0.
        /// </summary>
        public bool DeleteLocalDomainRoot(string szLocalRoot, string szLocalDomain)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                String query = @"select id from ExecDomainMap where localDomain = @localDomain";
                int idNum = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localDomain", szLocalDomain.ToLower());
                    idNum = Convert.ToInt32(cmd.ExecuteScalar());
                }

                query = String.Format(@"delete from ExecDomainRoot where refMapId = {0} and localRoot = @localRoot",
                                        idNum);
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localRoot", szLocalRoot.ToLower());
                    cmd.ExecuteNonQuery();
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }
        #endregion
        #region Cloud Domain Setup
        /// <summary>
        /// An upsert of cloud domain settings in ExecDomainMap, keyed by the lower-cased cloud
        /// domain. The password passes through EncStr, and each flag is stored as 1 or 0.
        /// </summary>
        public bool AddCloudDomain(string szCloudDomain, string szCloudAdmin, string szCloudPassword,
                                            int iCloudSSL, bool bObjCreate, bool bObjDelete,
                                            string szObjCreateRegex, bool bAttSync, bool bPasswordSync)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {

                szCloudPassword = EncStr(szCloudPassword);

                String query = @"select * from ExecDomainMap where cloudDomain = @cloudDomain";
                int count = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@cloudDomain", szCloudDomain.ToLower());
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                string domainValue;
                // An existing row gets only its cloud fields rewritten. Its local fields, roots
                // and custom OUs stay as they are.
                if (count > 0)
                {
                    query = @"update ExecDomainMap set cloudAdmin = @cloudAdmin,cloudPassword = @cloudPassword,cloudSSL = @cloudSSL,autoObjectCreation = @autoObjectCreation,autoObjectDelete = @autoObjectDelete,createObjRegex=@createObjRegex,autoAttribSync = @autoAttribSync,autoPasswordSync = @autoPasswordSync where cloudDomain = @cloudDomain";
                    domainValue = szCloudDomain.ToLower();
                }
                else
                {
                    // A new row also uses the cloud domain name as localDomain. It fills
                    // placeholder roots 'dc=', empty local credentials, no security group, and
                    // 'CN=Users' for all three custom OUs with useCustomOUs 0.
                    query = @"insert into ExecDomainMap (localDomain,localRoot,localAdmin,localPassword,useSgroup,sGroup,
                                                    cloudDomain,cloudRoot,cloudAdmin,cloudPassword,cloudSSL,
                                                    autoObjectCreation,autoObjectDelete,createObjRegex,autoAttribSync,autoPasswordSync,
                                                    customUserOU,customGroupOU,customContactOU,useCustomOUs)
                                              values (@cloudDomain,    'dc=','', '',       0,     '',
                                                        @cloudDomain,  'dc=',@cloudAdmin,  @cloudPassword,      @cloudSSL,
                                                        @autoObjectCreation,    @autoObjectDelete,    @createObjRegex,          @autoAttribSync,        @autoPasswordSync
                                                        ,'CN=Users','CN=Users','CN=Users',0)";
                    domainValue = szCloudDomain.ToLower();
                }
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@cloudDomain", domainValue);
                    cmd.Parameters.AddWithValue("@cloudAdmin", szCloudAdmin);
                    cmd.Parameters.AddWithValue("@cloudPassword", szCloudPassword);
                    cmd.Parameters.AddWithValue("@cloudSSL", iCloudSSL);
                    cmd.Parameters.AddWithValue("@autoObjectCreation", bObjCreate ? 1 : 0);
                    cmd.Parameters.AddWithValue("@autoObjectDelete", bObjDelete ? 1 : 0);
                    cmd.Parameters.AddWithValue("@createObjRegex", szObjCreateRegex);
                    cmd.Parameters.AddWithValue("@autoAttribSync", bAttSync ? 1 : 0);
                    cmd.Parameters.AddWithValue("@autoPasswordSync", bPasswordSync ? 1 : 0);
                    cmd.ExecuteNonQuery();
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }

        /// <summary>
        /// Links a local root to a cloud root with custom OUs in ExecRootMap. It resolves the local
        /// domain id, the local root id under that domain and the cloud domain id in that order.
        /// Any lookup that finds nothing yields 0, and that 0 is still used in the link.
        /// </summary>
        public bool AddCloudDomainRoot(string szLocalRoot, string szLocalDomain, string szCloudRoot, string szCloudDomain,
                                        string szUsersOU, string szGroupOU, string szContactsOU)
        {
            bool bReturn = false;

            m_szError = String.Empty;

            try
            {
                String query = "select Id from ExecDomainMap where localDomain = @localDomain";
                int localId = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localDomain", szLocalDomain.ToLower());
                    localId = Convert.ToInt32(cmd.ExecuteScalar());
                }

                query = "select id from ExecDomainRoot where refMapId = @refMapId and localRoot = @localRoot";
                int localRootId = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@refMapId", localId);
                    cmd.Parameters.AddWithValue("@localRoot", szLocalRoot.ToLower());
                    localRootId = Convert.ToInt32(cmd.ExecuteScalar());
                }

                query = "select Id from ExecDomainMap where cloudDomain = @cloudDomain";
                int cloudId = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@cloudDomain", szCloudDomain.ToLower());
                    cloudId = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // An existing link is identified by the local root id, the cloud map id and the
                // lower-cased cloud root together.
                query = "select count(*) from ExecRootMap where localRootId = @localRootId and cloudMapId = @cloudMapId and cloudRoot = @cloudRoot";
                int count = 0;
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localRootId", localRootId);
                    cmd.Parameters.AddWithValue("@cloudMapId", cloudId);
                    cmd.Parameters.AddWithValue("@cloudRoot", szCloudRoot.ToLower());
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }

                string cloudRootValue;
                if (count > 0)
                {
                    // The update changes only the three OU values. useCustomOUs keeps its stored
                    // value, while a new link always starts with it set to 0.
                    query = @"update ExecRootMap set customUserOU = @customUserOU, customGroupOU = @customGroupOU, customContactOU = @customContactOU where localRootId = @localRootId and cloudMapId = @cloudMapId and cloudRoot = @cloudRoot";
                    cloudRootValue = szCloudRoot.ToLower();
                }
                else
                {
                    query = @"insert into ExecRootMap (localRootId,cloudMapId,cloudRoot,customUserOU,customGroupOU,customContactOU,useCustomOUs) values (@localRootId,@cloudMapId,@cloudRoot,@customUserOU,@customGroupOU,@customContactOU,0)";
                    cloudRootValue = szCloudRoot.ToLower();
                }
                using (var cmd = new SQLiteCommand(query, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localRootId", localRootId);
                    cmd.Parameters.AddWithValue("@cloudMapId", cloudId);
                    cmd.Parameters.AddWithValue("@cloudRoot", cloudRootValue);
                    cmd.Parameters.AddWithValue("@customUserOU", szUsersOU);
                    cmd.Parameters.AddWithValue("@customGroupOU", szGroupOU);
                    cmd.Parameters.AddWithValue("@customContactOU", szContactsOU);
                    cmd.ExecuteNonQuery();
                }

                bReturn = true;
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return (bReturn);
        }
        /// <summary>
        /// Lists the root names attached to a local domain by joining ExecDomainRoot to
        /// ExecDomainMap. The names come back lower-cased, as AddLocalDomainRoot stored them. An
        /// unknown domain or an error gives an empty list.
        /// </summary>
        public List<string> GetLocalDomainRoots(string szLocalDomain)
        {
            List<string> logList = new List<string>();

            m_szError = String.Empty;

            try
            {
                String cmdtxt = @"select ExecDomainRoot.localRoot from ExecDomainRoot
                        inner join ExecDomainMap on ExecDomainRoot.refMapId = ExecDomainMap.id
                        where ExecDomainMap.localDomain = @localDomain";

                using (var cmd = new SQLiteCommand(cmdtxt, m_sqlConn))
                {
                    cmd.Parameters.AddWithValue("@localDomain", szLocalDomain.ToLower());
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            logList.Add(dr["localRoot"].ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_szError = e.Message;
            }

            return logList;
        }
        #endregion

        #region Iteration models
        /// <summary>
        /// A display model for one IterationActions row. The memory setters keep the raw byte-count
        /// text, and the getters turn it into whole megabytes when read.
        /// </summary>
        public class IterationActionsModel
        {
            public string IterationId { get; set; }
            public string ActionName { get; set; }
            public string SourceOU { get; set; }
            public string ExecutionStartTime { get; set; }
            public string ExecutionEndTime { get; set; }

            /// <summary>
            /// A private auto-property used as the backing store for the raw text.
            /// </summary>
            private string _memoryBeforExecution { get; set; }
            public string MemoryBeforeExecution
            {
                get
                {
                    if (!string.IsNullOrEmpty(_memoryBeforExecution))
                    {
                        // Integer division by 1048576 (1024 × 1024) truncates. For example,
                        // "52428800" becomes 50, and with a non-paged raw value of "3145728" the
                        // result is "50 MB (NP: 3 MB)". Text that is not numeric throws
                        // FormatException, and values above Int32.MaxValue throw OverflowException
                        // from this getter.
                        return (Convert.ToInt32(_memoryBeforExecution) / 1048576).ToString() + " MB " + NPMemoryBeforeExecution;
                    }
                    // Null or '' raw text, such as the column default before a value is recorded,
                    // displays as empty and includes no non-paged part either.
                    return string.Empty;
                }
                set { _memoryBeforExecution = value; }
            }

            private string _memoryAfterExecution { get; set; }
            public string MemoryAfterExecution
            {
                get
                {
                    if (!string.IsNullOrEmpty(_memoryAfterExecution))
                    {
                        // Same conversion as the before value. It appends the formatted non-paged
                        // after-execution text, or nothing when that is empty.
                        return (Convert.ToInt32(_memoryAfterExecution) / 1048576).ToString() + " MB " + NPMemoryAfterExecution;
                    }
                    return string.Empty;
                }
                set { _memoryAfterExecution = value; }
            }

            private string _npemoryBeforExecution { get; set; }
            public string NPMemoryBeforeExecution
            {
                get
                {
                    if (!string.IsNullOrEmpty(_npemoryBeforExecution))
                    {
                        // The non-paged value is shown alone in parentheses. For example,
                        // "1572864" gives "(NP: 1 MB)" because the 1.5 is truncated.
                        return "(NP: " + (Convert.ToInt32(_npemoryBeforExecution) / 1048576).ToString() + " MB)";
                    }
                    return string.Empty;
                }
                set { _npemoryBeforExecution = value; }
            }

            private string _npMemoryAfterExecution { get; set; }
            public string NPMemoryAfterExecution
            {
                get
                {
                    if (!string.IsNullOrEmpty(_npMemoryAfterExecution))
                    {
                        return "(NP: " + (Convert.ToInt32(_npMemoryAfterExecution) / 1048576).ToString() + " MB)";
                    }
                    return string.Empty;
                }
                set { _npMemoryAfterExecution = value; }
            }

            public string Instance { get; set; }
            public string TotalObjectsProcessed { get; set; }
        }

        /// <summary>
        /// The constructor creates the list, so Logs is never null on a new instance, and
        /// GetIterationActionsLog can add to it directly.
        /// </summary>
        public class IterationActionsListModel
        {
            public IterationActionsListModel()
            {
                Logs = new List<IterationActionsModel>();
            }

            public List<IterationActionsModel> Logs { get; set; }
        }

        /// <summary>
        /// The display model for one IterationDetail row. Its memory getters use the same megabyte
        /// conversion, the same empty-text rule and the same exceptions as IterationActionsModel.
        /// </summary>
        public class IterationModel
        {
            public string IterationId { get; set; }
            public string ExecutionStartTime { get; set; }
            public string ExecutionEndTime { get; set; }

            private string _memoryBeforExecution { get; set; }
            public string MemoryBeforeExecution
            {
                get
                {
                    if (!string.IsNullOrEmpty(_memoryBeforExecution))
                    {
                        // For example, "104857600" with a non-paged raw value of "2097152"
                        // displays as "100 MB (NP: 2 MB)".
                        return (Convert.ToInt32(_memoryBeforExecution) / 1048576).ToString() + " MB " + NPMemoryBeforeExecution;
                    }
                    return string.Empty;
                }
                set { _memoryBeforExecution = value; }
            }

            private string _memoryAfterExecution { get; set; }
            public string MemoryAfterExecution
            {
                get
                {
                    if (!string.IsNullOrEmpty(_memoryAfterExecution))
                    {
                        return (Convert.ToInt32(_memoryAfterExecution) / 1048576).ToString() + " MB " + NPMemoryAfterExecution;
                    }
                    return string.Empty;
                }
                set { _memoryAfterExecution = value; }
            }

            private string _npemoryBeforExecution { get; set; }
            public string NPMemoryBeforeExecution
            {
                get
                {
                    if (!string.IsNullOrEmpty(_npemoryBeforExecution))
                    {
                        return "(NP: " + (Convert.ToInt32(_npemoryBeforExecution) / 1048576).ToString() + " MB)";
                    }
                    return string.Empty;
                }
                set { _npemoryBeforExecution = value; }
            }

            private string _npMemoryAfterExecution { get; set; }
            public string NPMemoryAfterExecution
            {
                get
                {
                    if (!string.IsNullOrEmpty(_npMemoryAfterExecution))
                    {
                        return "(NP: " + (Convert.ToInt32(_npMemoryAfterExecution) / 1048576).ToString() + " MB)";
                    }
                    return string.Empty;
                }
                set { _npMemoryAfterExecution = value; }
            }

            public string TotalObjectsProcessed { get; set; }
        }

        /// <summary>
        /// The constructor creates the list, so Iterations is never null on a new instance, even
        /// when GetIterationsLog fails before reading any row.
        /// </summary>
        public class IterationsListModel
        {
            public IterationsListModel()
            {
                Iterations = new List<IterationModel>();
            }

            public List<IterationModel> Iterations { get; set; }
        }
        #endregion

    }

}
