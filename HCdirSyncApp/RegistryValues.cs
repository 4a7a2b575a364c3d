/*
 * Collects the program's settings as public fields: local and cloud connection details, sync
 * interval and push options, feature switches, linking attribute names and logging options. Any
 * number of RegistrySubNodes records sit in the CloudADRoot list.
 */
using System.Collections.Generic;

namespace HCdirSyncApp
{
    public class RegistryValues
    {
        public string LocalAdmin;
        public string LocalPassword;
        /// <summary>
        /// Unlike the string fields, this array is not set by the constructor, so it stays null
        /// until a caller assigns it.
        /// </summary>
        public string[] LocalADRoot;
        public string LocalDomain;
        public int LocalSSL;

        public string CloudAdmin;
        public string CloudPassword;
        public string CloudDomain;
        public int CloudSSL;
        public string UniversalGroupDN;

        public int SyncInterval;
        public string SecurityKey;
        public string PushURL;
        public int PushType;

        public bool AttSyncEnabled;
        public string AttSyncDate;

        public bool PasswordSyncEnabled;
        public string PasswordSyncAttribute;
        public bool TriggerPasswordSync;

        public bool ObjSyncCreateEnabled;
        public string ObjSyncCreateRegex;
        public List<RegistrySubNodes> CloudADRoot;

        public bool ObjSyncDeleteEnabled;
        public string UserLinkingAttribute;
        public string GroupLinkingAttribute;
        public string ContactLinkingAttribute;

        public string LogFolder;
        public int LogType;
        public bool TriggerADSync;


        /// <summary>
        /// Strings start empty, SyncInterval starts at 5, and the attribute, password and
        /// object-create switches start true. Fields not set here keep C# defaults, so the two
        /// trigger flags and ObjSyncDeleteEnabled are false, and LocalSSL, CloudSSL and LogType are
        /// 0.
        /// </summary>
        public RegistryValues()
        {
            LocalAdmin = "";
            LocalPassword = "";
            LocalDomain = "";
            CloudAdmin = "";
            CloudPassword = "";
            CloudDomain = "";
            UniversalGroupDN = "";
            SyncInterval = 5;
            SecurityKey = "";
            PushURL = "";
            PushType = 0;

            AttSyncEnabled = true;
            AttSyncDate = "";

            PasswordSyncEnabled = true;
            PasswordSyncAttribute = "";

            ObjSyncCreateEnabled = true;
            ObjSyncCreateRegex = "";
            // Starts as an empty list rather than null, so callers can add to it or loop over it
            // at once.
            CloudADRoot = new List<RegistrySubNodes>();

            UserLinkingAttribute = "";
            GroupLinkingAttribute = "";
            ContactLinkingAttribute = "";

            LogFolder = "";
        }
    }
}
