using System.Collections.Generic;

namespace HCdirSyncProc
{
    partial class Program
    {
        #region Command Line Arguments

        /// <summary>
        /// HCdirSyncProc.exe -operation &lt;op&gt; -instancename &lt;name&gt; -localpath &lt;local root DN&gt;
        ///     -cloudpath &lt;cloud root DN[!users OU!groups OU!contacts OU!default suffix]&gt;
        ///     [-lastsynctime yyyyMMddHHmmss] [-procid &lt;n&gt;] [-iterationid &lt;n&gt;]
        /// </summary>
        private enum enmCommandArgs
        {
            ProcID,
            Operation,
            InstanceName,
            LastSyncTime,
            LocalPath,
            CloudPath,
            IterationID
        }

        private static readonly Dictionary<string, enmCommandArgs> _command_args = new Dictionary<string, enmCommandArgs>
        {
            { "-procid", enmCommandArgs.ProcID },
            { "-operation", enmCommandArgs.Operation },
            { "-instancename", enmCommandArgs.InstanceName },
            { "-lastsynctime", enmCommandArgs.LastSyncTime },
            { "-localpath", enmCommandArgs.LocalPath },
            { "-cloudpath", enmCommandArgs.CloudPath },
            { "-iterationid", enmCommandArgs.IterationID }
        };

        #endregion

        #region Operations

        private const string szOPERATION_PWD_SYNC = "ADPwdSync";
        private const string szOPERATION_USER_CREATE_SYNC = "ADUserCreateSync";
        private const string szOPERATION_USER_DELETE_SYNC = "ADUserDeleteSync";
        private const string szOPERATION_ATT_SYNC = "ADAttSync";

        // The member-server instance keeps its links in the SQLite database: its jobs are the ...Ex variants.
        private const string szMEMBER_SERVER = ObviNex.CSConstants.MemberServer;

        #endregion
    }
}
