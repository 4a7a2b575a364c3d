/*
 * Runs one directory sync job per process launch. Main reads flag/value pairs from the command
 * line, logs the request to a SQLite store, then dispatches on the operation string to one of four
 * private sync methods. Each sync method builds an ObviNex.ADOperations with the local and cloud
 * root paths, instance name and iteration id. The password, user-create and attribute methods call
 * an "Ex" variant when the instance name matches szMEMBER_SERVER. The process then exits with
 * Environment.ExitCode.
 */
using System;
using ObviNex;

namespace HCdirSyncProc
{
    partial class Program
    {
        /// <summary>
        /// This process syncs users, attributes and passwords for the instance specified
        /// </summary>

        private static void Main(string[] args)
        {
            // Every setting starts as 0 or string.Empty, so a flag left off the command line keeps
            // this default through to the sync call.
            int iProcId = 0;
            string szOperation = string.Empty;

            #region Initialization
            string szInstanceName = string.Empty;
            int iIterationId = 0;

            string szLastSyncDate = string.Empty;

            string szLocalADRootPath = string.Empty;
            string szCloudADRootPath = string.Empty;
            #endregion

            #region Command Line Arguments Parsing 
            /* parse the args, we need to have the operation, instance name,
             * local ADrootPath and cloud ADrootpath */
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Flags match case-insensitively through the lowercased lookup, and unknown
                    // tokens are skipped. For args {flag, "5"}, i=0 matches and reads args[1]; at
                    // i=1, "5" is not a flag and is skipped.
                    if (!_command_args.TryGetValue(args[i].ToLower(), out enmCommandArgs val))
                    {
                        continue;
                    }

                    switch (val)
                    {
                        case enmCommandArgs.ProcID:
                            // The value always comes from the next argument. A flag that is last
                            // with no value, or a non-integer id, throws and ends the loop; any
                            // values already read are kept.
                            iProcId = Convert.ToInt32(args[i + 1]);
                            break;

                        case enmCommandArgs.Operation:
                            szOperation = Convert.ToString(args[i + 1]);
                            break;

                        case enmCommandArgs.InstanceName:
                            szInstanceName = Convert.ToString(args[i + 1]);
                            break;

                        case enmCommandArgs.LastSyncTime:
                            szLastSyncDate = Convert.ToString(args[i + 1]);
                            break;

                        case enmCommandArgs.LocalPath:
                            szLocalADRootPath = Convert.ToString(args[i + 1]);
                            break;

                        case enmCommandArgs.CloudPath:
                            szCloudADRootPath = Convert.ToString(args[i + 1]);
                            break;

                        case enmCommandArgs.IterationID:
                            iIterationId = Convert.ToInt32(args[i + 1]);
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            #endregion

            #region Log the received process
            SQLite db = new SQLite();

            // The log message adds the last sync date only when one was supplied, so runs other
            // than attribute syncs usually log just the two root paths.
            if (szLastSyncDate == string.Empty)
            {
                // Records the caller's process id with this OS process id, so a logged request can
                // be matched to the running process.
                db.LogProcRecvd(
                    iProcId,
                    System.Diagnostics.Process.GetCurrentProcess().Id,
                    string.Format("Process received. Local AD root path: {0}, Cloud AD root path: {1}", szLocalADRootPath, szCloudADRootPath)
                );
            }
            else
            {
                db.LogProcRecvd(
                    iProcId,
                    System.Diagnostics.Process.GetCurrentProcess().Id,
                    string.Format("Process received. Local AD root path: {0}, Cloud AD root path: {1}, Last sync date: {2}", szLocalADRootPath, szCloudADRootPath, szLastSyncDate)
                );
            }

            // The connection is closed before the sync starts, so the sync work below runs with no
            // open handle from this method.
            db.Close();
            #endregion

            #region Run ADSync for the server passed in the command line agrument
            // The operation must equal one of the operation constants exactly, with case kept,
            // unlike flags. An empty or unknown operation reaches default and exits without
            // syncing.
            switch (szOperation)
            {
                #region Passwords Sync
                case (szOPERATION_PWD_SYNC):
                    SyncPasswords(szInstanceName, szLocalADRootPath, szCloudADRootPath, iIterationId);
                    break;
                #endregion

                #region User Sync
                case (szOPERATION_USER_CREATE_SYNC):
                    SyncCreateUsers(szInstanceName, szLocalADRootPath, szCloudADRootPath, iIterationId);
                    break;
                case (szOPERATION_USER_DELETE_SYNC):
                    SyncDeleteUsers(szInstanceName, szLocalADRootPath, szCloudADRootPath, iIterationId);
                    break;
                #endregion

                #region Attributes Sync
                // This sync is based on the date of the snapshot
                case (szOPERATION_ATT_SYNC):
                    // This is the only operation that forwards szLastSyncDate; the others pass an
                    // empty date to ADOperations.
                    SyncAttributes(
                        szInstanceName,
                        szLastSyncDate,
                        szLocalADRootPath,
                        szCloudADRootPath,
                        iIterationId
                    );
                    break;
                #endregion

                #region Exit when there is nothing to do
                default:
                    // Exits here so an unrecognised operation never reaches any sync call.
                    Environment.Exit(Environment.ExitCode);
                    break;
                    #endregion
            }
            #endregion

            #region Termination
            Environment.Exit(Environment.ExitCode);
            #endregion
        }

        #region Private Functions

        /// <summary>
        /// The instance name is compared case-insensitively with szMEMBER_SERVER. A match runs
        /// ADPwdSyncEx; any other name, including an empty one, runs ADPwdSync. An empty string is
        /// the default, so ToLower here does not meet null from Main.
        /// </summary>
        private static void SyncPasswords(string szInstanceName, string szLocalADRootPath, string szCloudADRootPath, int iIterationId)
        {
            /* Call ADSync */
            if (szInstanceName.ToLower() != szMEMBER_SERVER.ToLower())
            {
                ObviNex.ADOperations oOPs = new ObviNex.ADOperations("", szLocalADRootPath, szCloudADRootPath, szInstanceName, iIterationId);
                oOPs.ADPwdSync();
                return;
            }

            ObviNex.ADOperations oOPsEx = new ObviNex.ADOperations("", szLocalADRootPath, szCloudADRootPath, szInstanceName, iIterationId);
            oOPsEx.ADPwdSyncEx();
        }

        /// <summary>
        /// Uses the same member-server split as SyncPasswords, choosing ADUserCreateSyncEx for a
        /// match and ADUserCreateSync otherwise.
        /// </summary>
        private static void SyncCreateUsers(string szInstanceName, string szLocalADRootPath, string szCloudADRootPath, int iIterationId)
        {
            /* Call ADSync */
            if (szInstanceName.ToLower() != szMEMBER_SERVER.ToLower())
            {
                ObviNex.ADOperations oOPs = new ObviNex.ADOperations("", szLocalADRootPath, szCloudADRootPath, szInstanceName, iIterationId);
                oOPs.ADUserCreateSync();
                return;
            }

            ObviNex.ADOperations oOPsEx = new ObviNex.ADOperations("", szLocalADRootPath, szCloudADRootPath, szInstanceName, iIterationId);
            oOPsEx.ADUserCreateSyncEx();
        }

        private static void SyncAttributes(string szInstanceName, string szLastSyncDate, string szLocalADRootPath, string szCloudADRootPath, int iIterationId)
        {
            /* Call ADSync */
            if (szInstanceName.ToLower() != szMEMBER_SERVER.ToLower())
            {
                // The last sync date goes in as the first constructor argument, where the other
                // operations pass "".
                ObviNex.ADOperations oOPs = new ObviNex.ADOperations(szLastSyncDate, szLocalADRootPath, szCloudADRootPath, szInstanceName, iIterationId);
                oOPs.ADAttSync();
                return;
            }

            ObviNex.ADOperations oOPsEx = new ObviNex.ADOperations(szLastSyncDate, szLocalADRootPath, szCloudADRootPath, szInstanceName, iIterationId);
            oOPsEx.ADAttSyncEx();
        }

        /// <summary>
        /// Unlike the other sync methods, deletion has no member-server branch, so every instance
        /// runs ADUserDeleteSync.
        /// </summary>
        private static void SyncDeleteUsers(string szInstanceName, string szLocalADRootPath, string szCloudADRootPath, int iIterationId)
        {
            /* Call ADSync */
            ObviNex.ADOperations oOPs = new ObviNex.ADOperations("", szLocalADRootPath, szCloudADRootPath, szInstanceName, iIterationId);
            oOPs.ADUserDeleteSync();
        }
        #endregion
    }
}
