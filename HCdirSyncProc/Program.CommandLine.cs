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

        private static readonly Dictionary<string, int> _command_args = new Dictionary<string, int>
        {
            { "-procid", (int)enmCommandArgs.ProcID },
            { "-operation", (int)enmCommandArgs.Operation },
            { "-instancename", (int)enmCommandArgs.InstanceName },
            { "-lastsynctime", (int)enmCommandArgs.LastSyncTime },
            { "-localpath", (int)enmCommandArgs.LocalPath },
            { "-cloudpath", (int)enmCommandArgs.CloudPath },
            { "-iterationid", (int)enmCommandArgs.IterationID }
        };

        #endregion

        #region Operations

        private const string szATTRIBUTES_USERACCCONTROL = "ADPwdSync";
        private const string szATTRIBUTES_CREATE_USER = "ADUserCreateSync";
        private const string szATTRIBUTES_DELETE_USER = "ADUserDeleteSync";
        private const string szATTRIBUTES_MACHINENAME = "ADAttSync";

        // The member-server instance keeps its links in the SQLite database: its jobs are the ...Ex variants.
        private const string szPASSWORD_MN_SERVER = ObviNex.CSConstants.MemberServer;

        #endregion
    }
}
