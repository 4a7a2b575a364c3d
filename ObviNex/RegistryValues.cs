/*
 * Gathers the connector's settings for a local directory and a cloud directory into one mutable
 * object. This covers domains, root paths, admin credentials, attribute names, logging and push
 * settings, sync switches and cloud sub-OU names. Each value sits in a private field behind a
 * get/set property that stores whatever it is given without validation. The constructor sets every
 * string to empty, every sync switch to true, both SSL values to 0 and the connector type to the
 * enterprise value. It also fills the local root list by calling General.GetRootDSE, so every new
 * instance runs that call.
 */
using System;
using System.Windows.Forms;
using System.DirectoryServices;
using System.Net.Http;
using Newtonsoft.Json;
using System.Management;
using System.Data.SQLite;

namespace ObviNex
{
    public class RegistryValues
    {
        private string szReleaseDate;
        private string szLocalADDomain;
        private string szLocalADRootPath;
        private string szLocalADAdmin;
        private string szLocalADAdminPwd;
        private string szPwdStoringAttribute;
        private string szUserLinkingAttribute;
        private string szGroupLinkingAttribute;
        private string szContactLinkingAttribute;
        private string szLogPath;
        /// <summary>
        /// The push URL is kept as a string; it is not parsed or checked as a URI here.
        /// </summary>
        private string szPushURL;
        private string szSecurityKey;
        private string szInstallationPath;
        /// <summary>
        /// Held as a plain Int32 rather than the General.ConnectorType enum, so callers cast to and
        /// from the enum themselves, and any integer is accepted.
        /// </summary>
        private Int32 iConnectorType;
        private string szCloudADDomain;
        private string szCloudADRootPath;
        private string szCloudADAdmin;
        private string szCloudADAdminPwd;
        /// <summary>
        /// The last sync date is text; nothing here parses or compares it, so its format is set by
        /// whoever writes it.
        /// </summary>
        private string szLastSyncDate;
        /// <summary>
        /// Log type and push type are free text with no restriction to known values.
        /// </summary>
        private string szLogType;
        private string szPushType;
        private string szCloudSubOUUsers;
        private string szCloudSubOUGroups;
        private string szCloudSubOUContacts;
        private string szDefaultSuffix;
        private string szUniversalGroupDN;

        /// <summary>
        /// The local (lSSL) and cloud (cSSL) SSL settings are integers rather than booleans, so
        /// values other than 0 and 1 pass through untouched; both start at 0.
        /// </summary>
        private Int32 lSSL;

        private Int32 cSSL;

        /// <summary>
        /// Filled by General.GetRootDSE in the constructor; the getter returns the stored array
        /// itself, so changing its elements through the property changes this object's data.
        /// </summary>
        private string[] szLocalADRoot;
        public string[] LocalADRoot
        {
            get { return szLocalADRoot; }
            set { szLocalADRoot = value; }
        }

        public int CloudSSL
        {
            get
            {
                return cSSL;
            }

            set
            {
                cSSL = value;
            }
        }

        public int LocalSSL
        {
            get
            {
                return lSSL;
            }

            set
            {
                lSSL = value;
            }
        }

        public string ReleaseDate
        {
            get
            {
                return szReleaseDate;
            }

            set
            {
                szReleaseDate = value;
            }
        }

        public string LocalADDomain
        {
            get
            {
                return szLocalADDomain;
            }

            set
            {
                szLocalADDomain = value;
            }
        }

        public string LocalADRootPath
        {
            get
            {
                return szLocalADRootPath;
            }

            set
            {
                szLocalADRootPath = value;
            }
        }

        public string LocalADAdmin
        {
            get
            {
                return szLocalADAdmin;
            }

            set
            {
                szLocalADAdmin = value;
            }
        }

        public string LocalADAdminPwd
        {
            get
            {
                return szLocalADAdminPwd;
            }

            set
            {
                szLocalADAdminPwd = value;
            }
        }

        public string PwdStoringAttribute
        {
            get
            {
                return szPwdStoringAttribute;
            }

            set
            {
                szPwdStoringAttribute = value;
            }
        }

        /// <summary>
        /// The user, group and contact linking attribute names are independent strings, each
        /// starting empty, and nothing here falls back from one to another when one is unset.
        /// </summary>
        public string UserLinkingAttribute
        {
            get
            {
                return szUserLinkingAttribute;
            }

            set
            {
                szUserLinkingAttribute = value;
            }
        }

        public string GroupLinkingAttribute
        {
            get
            {
                return szGroupLinkingAttribute;
            }

            set
            {
                szGroupLinkingAttribute = value;
            }
        }

        public string ContactLinkingAttribute
        {
            get
            {
                return szContactLinkingAttribute;
            }

            set
            {
                szContactLinkingAttribute = value;
            }
        }

        public string LogPath
        {
            get
            {
                return szLogPath;
            }

            set
            {
                szLogPath = value;
            }
        }

        public string PushURL
        {
            get
            {
                return szPushURL;
            }

            set
            {
                szPushURL = value;
            }
        }

        public string SecurityKey
        {
            get
            {
                return szSecurityKey;
            }

            set
            {
                szSecurityKey = value;
            }
        }

        public string InstallationPath
        {
            get
            {
                return szInstallationPath;
            }

            set
            {
                szInstallationPath = value;
            }
        }

        /// <summary>
        /// Exposed as int, so a value such as (int)General.ConnectorType.Enterprise goes in and
        /// comes out unchanged, and no range check rejects numbers outside the enum.
        /// </summary>
        public int ConnectorType
        {
            get
            {
                return iConnectorType;
            }

            set
            {
                iConnectorType = value;
            }
        }
        public string CloudADDomain
        {
            get
            {
                return szCloudADDomain;
            }

            set
            {
                szCloudADDomain = value;
            }
        }

        public string CloudADRootPath
        {
            get
            {
                return szCloudADRootPath;
            }

            set
            {
                szCloudADRootPath = value;
            }
        }

        public string CloudADAdmin
        {
            get
            {
                return szCloudADAdmin;
            }

            set
            {
                szCloudADAdmin = value;
            }
        }

        public string CloudADAdminPwd
        {
            get
            {
                return szCloudADAdminPwd;
            }

            set
            {
                szCloudADAdminPwd = value;
            }
        }

        public string LastSyncDate
        {
            get
            {
                return szLastSyncDate;
            }

            set
            {
                szLastSyncDate = value;
            }
        }

        public string LogType
        {
            get
            {
                return szLogType;
            }

            set
            {
                szLogType = value;
            }
        }

        public string PushType
        {
            get
            {
                return szPushType;
            }

            set
            {
                szPushType = value;
            }
        }

        //Sync
        private bool bAttSyncEnabled;

        /// <summary>
        /// Every sync switch is set to true in the constructor, so a new instance has attribute,
        /// password, object create, object delete and global attribute sync all on until a caller
        /// turns them off.
        /// </summary>
        public bool AttSyncEnabled
        {
            get
            {
                return bAttSyncEnabled;
            }

            set
            {
                bAttSyncEnabled = value;
            }
        }

        private bool bPasswordSyncEnabled;

        public bool PasswordSyncEnabled
        {
            get
            {
                return bPasswordSyncEnabled;
            }

            set
            {
                bPasswordSyncEnabled = value;
            }
        }

        /// <summary>
        /// A flag separate from AttSyncEnabled; both start true, and neither property reads or
        /// changes the other.
        /// </summary>
        private bool bGlobalSyncAtt;

        public bool GlobalSyncAtt
        {
            get
            {
                return bGlobalSyncAtt;
            }

            set
            {
                bGlobalSyncAtt = value;
            }
        }

        /********** Start SyncProfile - Object Synchronization **********/
        /// <summary>
        /// this property will enable you to select how MideLix should auto synchronization of object, created object on cloud will be created on AD and vice versa
        /// Default value: true
        /// </summary>
        private bool bObjSyncCreateEnabled;

        public bool ObjSyncCreateEnabled
        {
            get
            {
                return bObjSyncCreateEnabled;
            }

            set
            {
                bObjSyncCreateEnabled = value;
            }
        }

        /// <summary>
        /// this property will enable you to select how MideLix should delete synchronised object automatically
        /// Default value: true
        /// </summary>
        private bool bObjSyncDeleteEnabled;

        public bool ObjSyncDeleteEnabled
        {
            get
            {
                return bObjSyncDeleteEnabled;
            }

            set
            {
                bObjSyncDeleteEnabled = value;
            }
        }

        /// <summary>
        /// This property stores the regex value and objects in scope of sync will be created based on matching this regex
        /// </summary>
        private string szObjSyncCreateRegex;

        /// <summary>
        /// Stored as raw pattern text and neither compiled nor validated here, so a malformed
        /// pattern only shows up where another part of the code uses it.
        /// </summary>
        public string ObjSyncCreateRegex
        {
            get
            {
                return szObjSyncCreateRegex;
            }

            set
            {
                szObjSyncCreateRegex = value;
            }
        }

        /// <summary>
        /// The sub-OU names for cloud users, groups and contacts are three separate strings, each
        /// starting empty, with no shared default between them.
        /// </summary>
        public string CloudSubOUUsers
        {
            get
            {
                return szCloudSubOUUsers;
            }

            set
            {
                szCloudSubOUUsers = value;
            }
        }

        public string CloudSubOUGroups
        {
            get
            {
                return szCloudSubOUGroups;
            }

            set
            {
                szCloudSubOUGroups = value;
            }
        }

        public string CloudSubOUContacts
        {
            get
            {
                return szCloudSubOUContacts;
            }

            set
            {
                szCloudSubOUContacts = value;
            }
        }

        /// <summary>
        /// Held here only as configuration; ADOperations.InvokeGetDomainSuffix fetches a suffix
        /// from the service separately, and nothing in this class links the two.
        /// </summary>
        public string DefaultSuffix
        {
            get
            {
                return szDefaultSuffix;
            }

            set
            {
                szDefaultSuffix = value;
            }
        }

        /// <summary>
        /// Distinguished name kept as plain text with no syntax check.
        /// </summary>
        public string UniversalGroupDN
        {
            get
            {
                return szUniversalGroupDN;
            }

            set
            {
                szUniversalGroupDN = value;
            }
        }

        #region Constructor
        /// <summary>
        /// Strings start empty rather than null, so callers can read any setting without a null
        /// check. Booleans and integers get explicit values below because several, such as the sync
        /// switches, differ from the language's false and 0 defaults.
        /// </summary>
        public RegistryValues()
        {
            szReleaseDate = "";
            szLocalADDomain = "";
            szLocalADRootPath = "";
            szLocalADAdmin = "";
            szLocalADAdminPwd = "";
            szPwdStoringAttribute = "";
            szUserLinkingAttribute = "";
            bAttSyncEnabled = true;
            bPasswordSyncEnabled = true;
            bObjSyncCreateEnabled = true;
            bObjSyncDeleteEnabled = true; 
            szObjSyncCreateRegex = "";
            szGroupLinkingAttribute = "";
            szContactLinkingAttribute = "";
            szLogPath = "";
            szPushURL = "";
            szSecurityKey = "";
            szInstallationPath = "";
            // The enterprise connector is the default, stored as the enum member's integer value
            // because the field is Int32.
            iConnectorType = (int)General.ConnectorType.Enterprise;
            szCloudADDomain = "";
            szCloudADRootPath = "";
            szCloudADAdmin = "";
            szCloudADAdminPwd = "";
            szLastSyncDate = "";
            szLogType = "";
            szPushType = "";
            szUniversalGroupDN = "";
            szCloudSubOUUsers = "";
            szCloudSubOUGroups = "";
            szCloudSubOUContacts = "";
            szDefaultSuffix = "";
            // 0 is also what an Int32 field holds before assignment, so a new instance reads 0 for
            // both SSL settings.
            lSSL = 0;
            cSSL = 0;
            // This is the only step that calls outside the class: each new instance runs
            // General.GetRootDSE, and any exception from that call escapes the constructor.
            szLocalADRoot = General.GetRootDSE("");
            // Assigned after the root list rather than with the other sync switches, but like them
            // it defaults to true.
            bGlobalSyncAtt = true;
        }
        #endregion constructor
    }
}
