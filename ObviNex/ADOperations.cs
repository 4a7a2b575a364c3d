/*
 * Sets up and supports an Active Directory sync worker. A constructor calls Initialization, which
 * reads shared and per-instance settings from HKLM into a RegistryValues object, decrypts the
 * stored admin passwords through a native library, and derives the TLS protocol, directory
 * authentication flags and password encoding from the SSL settings. InitiateLogging then builds a
 * dated log file from those same settings, so it needs oRegVal filled first. When a nonzero
 * iteration id is given, LogIterationActionDetails records each action together with the service
 * process's memory figures before and after it, read through WMI.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Data.SQLite;
using System.Security.Principal;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using ObbeLix;

namespace ObviNex
{
    public partial class ADOperations
    {
        #region DLL Import Functions

        /// <summary>
        /// Native entry points return a pointer to an ANSI string, which the wrappers below turn
        /// into managed strings with Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport("HCdirSyncOps.dll", EntryPoint = "Encrypt", CallingConvention = CallingConvention.Winapi)]
        static extern IntPtr Encrypt(string decString);

        [DllImport("HCdirSyncOps.dll", EntryPoint = "Decrypt", CallingConvention = CallingConvention.Winapi)]
        static extern IntPtr Decrypt(string encString);

        /// <summary>
        /// The flags and counters are filled by the native call through the ref parameters, and the
        /// StringBuilder receives a date string written by the native side.
        /// </summary>
        [DllImport("HCdirSyncOps.dll", EntryPoint = "ADSyncLimits", CallingConvention = CallingConvention.Winapi)]
        static extern IntPtr ADSyncLimits(ref bool bIsDemo, ref bool bIsExpired, ref bool bIsActivated, ref bool bIsLicensed, ref int nRemaingDays, ref int nSyncLimits, ref bool bIsBlocked, ref bool bIsRental, ref bool bIsAnnual, System.Text.StringBuilder ssupDate);

        [MethodImpl(MethodImplOptions.NoInlining)]
        static String EncStr(object decString)
        {
            // The object argument is cast to string, so passing anything that is not a string
            // throws InvalidCastException here.
            return Marshal.PtrToStringAnsi(Encrypt((string)decString));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static String DecStr(object encString)
        {
            // Used by Initialization to turn the stored LocalPassword and CloudPassword registry
            // values into the plain passwords kept in oRegVal.
            return Marshal.PtrToStringAnsi(Decrypt((string)encString));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static String GetADSyncLimits(ref bool bIsDemo, ref bool bIsExpired, ref bool bIsActivated, ref bool bIsLicensed, ref int nRemaingDays, ref int nSyncLimits, ref bool bIsBlocked, ref bool bIsRental, ref bool bIsAnnual, ref System.Text.StringBuilder ssupDate)
        {
            // The StringBuilder is passed on by value to the native call, which writes into its
            // buffer; the ref on the wrapper does not change that.
            return Marshal.PtrToStringAnsi(ADSyncLimits(ref bIsDemo, ref bIsExpired, ref bIsActivated, ref bIsLicensed, ref nRemaingDays, ref nSyncLimits, ref bIsBlocked, ref bIsRental, ref bIsAnnual, ssupDate));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static object GetResourceText(int id)
        {
            return LiteralStrings.StringTable.LookupString(id);
        }

        #endregion
        #region Private Variables

        /// <summary>
        /// Directory authentication flags for the local and the cloud side, set in Initialization
        /// from LocalSSL and CloudSSL respectively.
        /// </summary>
        private AuthenticationTypes lAuthType;
        private AuthenticationTypes cAuthType;
        /// <summary>
        /// Password encoding follows CloudSSL only: SSL encoding when it is nonzero, clear text
        /// when it is zero.
        /// </summary>
        private PasswordEncodingMethod oPassEnc;
        private RegistryValues oRegVal = new RegistryValues();
        private Logging log;
        private Boolean ADOperationInitialized;
        private string instanceName = "HCADSyncService";
        /// <summary>
        /// Zero disables iteration logging: LogIterationActionDetails and the parameterless
        /// GetServiceMemoryUsage both return at once while it is zero.
        /// </summary>
        private int iterationId = 0;
        private ServiceClient serviceClient;
        private static readonly object oRegistryLock = new object();

        private Dictionary<string, string> usersList = new Dictionary<string, string>();
        private Dictionary<string, string> groupsList = new Dictionary<string, string>();
        private Dictionary<string, string> contactsList = new Dictionary<string, string>();

        private string attr_CN = "cn";
        private string attr_CloudObjectId = "objectGUID";
        private string objectClass_User = "user";
        private string objectClass_Group = "group";
        private string objectClass_Contact = "contact";
        private string UserListPath = "hidden string"; // no code gives it a value: it holds the placeholder of the hidden strings

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogIterationActionDetails(int iterationId, string actionName, int objectCount, string startTime, string pagedServiceMemoryBE, string npMemoryBE, string sourceOU)
        {
            // An id of zero means the caller is not tracking an iteration, so nothing is written.
            if (iterationId == 0)
                return;
            try
            {
                SQLite sq;
                string pagedServiceMemoryAE = "", npMemoryAE = "";
                // The BE values come in from the caller, taken before the action; the AE values
                // are read here after it. If the lookup fails, they stay empty strings.
                GetServiceMemoryUsage(ref pagedServiceMemoryAE, ref npMemoryAE);
                sq = new SQLite();
                sq.LogIterationActionDetails(iterationId, actionName, objectCount, startTime, pagedServiceMemoryBE, pagedServiceMemoryAE, npMemoryBE, npMemoryAE, sourceOU);
                sq.Close();
            }
            catch
            {
                //do nothing
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetADSyncCurrentDate()
        {
            // Takes the local time, converts it to UTC, and formats it with a literal Z suffix,
            // for example a value of the form yyyy-MM-ddTHH:mm:ssZ with 24-hour time.
            return ((DateTime.Now.ToUniversalTime()).ToString("yyyy-MM-ddTHH:mm:ssZ"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetServiceMemoryUsage(ref string pagedMemory, ref string NPMemory)
        {
            try
            {
                ServiceController sc = new ServiceController("HCdirSync");
                int pid = 0;
                // WMI's Win32_Service class gives the process id of the named service; the uint is
                // cast to int for Process.GetProcessById.
                ManagementObject mo = new ManagementObject("Win32_Service.Name='" + sc.ServiceName + "'");
                uint processId = (uint)mo.GetPropertyValue("ProcessId");
                pid = (int)processId;
                Process ps = Process.GetProcessById(pid);
                if (ps != null)
                {
                    // Both sizes are in bytes and written as decimal strings; on any exception the
                    // ref strings keep whatever values the caller passed in.
                    pagedMemory = ps.PagedMemorySize64.ToString();
                    NPMemory = ps.NonpagedSystemMemorySize64.ToString();
                }
            }
            catch
            {
                //do nothing
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetServiceMemoryUsage()
        {
            string serviceMemory = string.Empty;
            // Returns an empty string without touching WMI when no iteration is being tracked.
            if (iterationId == 0)
                return serviceMemory;
            try
            {
                ServiceController sc = new ServiceController("HCdirSync");
                int pid = 0;
                ManagementObject mo = new ManagementObject("Win32_Service.Name='" + sc.ServiceName + "'");
                uint processId = (uint)mo.GetPropertyValue("ProcessId");
                pid = (int)processId;
                Process ps = Process.GetProcessById(pid);
                if (ps != null)
                {
                    long serviceMemoryPaged = ps.PagedMemorySize64;
                    long serviceMemoryNonpaged = ps.NonpagedSystemMemorySize64;
                    // Only the paged size is returned; the result is empty if the lookup throws.
                    serviceMemory = serviceMemoryPaged.ToString();
                }
                Console.WriteLine("{0} : {1}", sc.ServiceName, pid);
            }
            catch
            {
                //do nothing
            }

            return serviceMemory;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ADOperations(String szLastSyncDate, String szLocalADRootPath, String szCloudADRootPath, string currentInstance, int iterationId = 0)
        {
            try
            {
                // Initialization catches its own exceptions and leaves oRegVal null instead of
                // rethrowing, so a failed registry read does not reach this catch and the flag is
                // still set to true.
                Initialization(szLastSyncDate, szLocalADRootPath, szCloudADRootPath, currentInstance);
                ADOperationInitialized = true;
                // The iteration id is stored only after Initialization returns; the other two
                // constructors leave it at zero.
                this.iterationId = iterationId;
            }
            catch (Exception)
            {
                oRegVal = null;
                ADOperationInitialized = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ADOperations(String szLocalADRootPath, string currentInstance)
        {
            try
            {
                // Last sync date and cloud root path are empty here, so no cloud sub-OUs or
                // default suffix are parsed.
                Initialization("", szLocalADRootPath, "", currentInstance);
                ADOperationInitialized = true;
            }
            catch (Exception)
            {
                oRegVal = null;
                ADOperationInitialized = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ADOperations(string currentInstance)
        {
            try
            {
                // With all paths empty, only the registry-backed settings and the instance name
                // are loaded.
                Initialization("", "", "", currentInstance);
                ADOperationInitialized = true;
            }
            catch (Exception)
            {
                oRegVal = null;
                ADOperationInitialized = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Initialization(String szLastSyncDate, String szLocalADRootPath, String szCloudADRootPath, string currentInstance)
        {
            instanceName = currentInstance;
            #region ReadRegistry
            RegistryKey rkParent = null, rk = null;
            // The lock covers the whole try/catch below, so the registry read and its cleanup
            // happen under it together.
            lock (oRegistryLock) // Mono's registry loses a key that another thread closes meanwhile: one reader at a time
            try
            {
                rkParent = Registry.LocalMachine;
                // Shared settings come from the product key itself, and per-instance settings from
                // a subkey named after instanceName. A missing key or value makes rk or GetValue
                // null, so the ToString call throws and the catch leaves oRegVal null.
                rk = rkParent.OpenSubKey("SOFTWARE\\dalmeTia.NET\\obbeLix");
                oRegVal.InstallationPath = rk.GetValue("AppPath").ToString();
                oRegVal.PwdStoringAttribute = rk.GetValue("PasswordSyncAttribute").ToString();
                rk.Close();

                rk = rkParent.OpenSubKey(string.Format("{0}\\{1}", "SOFTWARE\\dalmeTia.NET\\obbeLix", instanceName));
                oRegVal.LocalADDomain = rk.GetValue("LocalDomain").ToString();
                oRegVal.LocalADRootPath = szLocalADRootPath;
                oRegVal.LocalADAdmin = rk.GetValue("LocalAdmin").ToString();
                // The stored password is kept encrypted in the registry and decrypted through the
                // native Decrypt before use.
                oRegVal.LocalADAdminPwd = DecStr(rk.GetValue("LocalPassword").ToString());
                // Convert.ToInt32 of a missing value gives 0, so an absent LocalSSL, ConnectorType
                // or CloudSSL counts as zero rather than failing.
                oRegVal.LocalSSL = Convert.ToInt32(rk.GetValue("LocalSSL"));
                oRegVal.ConnectorType = Convert.ToInt32(rk.GetValue("ConnectorType"));
                oRegVal.UserLinkingAttribute = rk.GetValue("UserLinkingAttribute").ToString();
                oRegVal.GroupLinkingAttribute = rk.GetValue("GroupLinkingAttribute").ToString();
                oRegVal.ContactLinkingAttribute = rk.GetValue("ContactLinkingAttribute").ToString();
                oRegVal.LogType = rk.GetValue("LogType").ToString();
                oRegVal.LogPath = rk.GetValue("LogFolder").ToString();
                oRegVal.PushType = rk.GetValue("PushType").ToString();
                oRegVal.PushURL = rk.GetValue("PushURL").ToString();
                oRegVal.SecurityKey = rk.GetValue("SecurityKey").ToString();
                oRegVal.CloudADDomain = rk.GetValue("CloudDomain").ToString();
                oRegVal.CloudADAdmin = rk.GetValue("CloudAdmin").ToString();
                oRegVal.CloudADAdminPwd = DecStr(rk.GetValue("CloudPassword").ToString());
                // Convert.ToString turns a missing value into an empty string, so these two
                // entries are optional, unlike the ToString reads above.
                oRegVal.UniversalGroupDN = Convert.ToString(rk.GetValue("UniversalGroupDN"));
                oRegVal.ObjSyncCreateRegex = Convert.ToString(rk.GetValue("ObjSyncCreateRegex"));
                oRegVal.LastSyncDate = szLastSyncDate;
                oRegVal.CloudSSL = Convert.ToInt32(rk.GetValue("CloudSSL"));
                oRegVal.CloudADRootPath = "";
                if (szCloudADRootPath != "")
                {
                    // The cloud root argument packs up to five fields separated by '!'. For
                    // example, "OU=Root!Users!Groups" gives the root "OU=Root", users "Users" and
                    // groups "Groups"; indexes 3 and 4 are out of range, so contacts and the
                    // default suffix become empty.
                    string[] strParameters = szCloudADRootPath.Split('!');
                    oRegVal.CloudADRootPath = strParameters[0];
                    try { oRegVal.CloudSubOUUsers = strParameters[1]; } catch { oRegVal.CloudSubOUUsers = ""; };
                    try { oRegVal.CloudSubOUGroups = strParameters[2]; } catch { oRegVal.CloudSubOUGroups = ""; };
                    try { oRegVal.CloudSubOUContacts = strParameters[3]; } catch { oRegVal.CloudSubOUContacts = ""; };
                    try { oRegVal.DefaultSuffix = strParameters[4]; } catch { oRegVal.DefaultSuffix = ""; };
                }
                #region LocalADSecure
                switch (oRegVal.LocalSSL)
                {
                    case 1:
                        // ServicePointManager.SecurityProtocol is process-wide. The cloud switch
                        // below runs second, so when CloudSSL is 1 or 2 it replaces whatever the
                        // local setting chose.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;
                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                    case 0:
                        break;
                }
                #endregion
                #region CloudADSecure
                switch (oRegVal.CloudSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;
                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                    case 0:
                        break;
                }
                #endregion
                #region AuthenticationType
                // Convert.ToBoolean treats any nonzero SSL value as true. For example, LocalSSL 2
                // gives SSL plus Secure, while 0 gives Sealing, Signing and Secure.
                lAuthType = Convert.ToBoolean(oRegVal.LocalSSL) ? AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.Secure : AuthenticationTypes.Sealing | AuthenticationTypes.Signing | AuthenticationTypes.Secure;
                cAuthType = Convert.ToBoolean(oRegVal.CloudSSL) ? AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.Secure : AuthenticationTypes.Sealing | AuthenticationTypes.Signing | AuthenticationTypes.Secure;
                #endregion
                #region PasswordEncoding
                oPassEnc = Convert.ToBoolean(oRegVal.CloudSSL) ? PasswordEncodingMethod.PasswordEncodingSsl : PasswordEncodingMethod.PasswordEncodingClear;
                #endregion
                rk.Close();
                rkParent.Close();
                rk = null;
                rkParent = null;
                // Only non-Enterprise connector types get a ServiceClient, built from the cloud
                // domain, root path and admin name read above.
                if (oRegVal.ConnectorType != (int)General.ConnectorType.Enterprise)
                    serviceClient = new ServiceClient(oRegVal.CloudADDomain, oRegVal.CloudADRootPath, oRegVal.CloudADAdmin);
            }
            catch (Exception)
            {
                // On failure only the subkey is closed; oRegVal is set to null, so later uses of
                // it in this object throw.
                if (rk != null) rk.Close();
                oRegVal = null;
                return;
            }
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitiateLogging(string szLogFileName)
        {
            try
            {
                Logging.logType logType = Logging.logType.Error;
                // LogType "0" maps to Error, "1" to Success and "2" to Complete; any other value
                // keeps the Error default.
                if (oRegVal.LogType == "0")
                    logType = Logging.logType.Error;
                else if (oRegVal.LogType == "1")
                    logType = Logging.logType.Success;
                else if (oRegVal.LogType == "2")
                    logType = Logging.logType.Complete;
                // The file name is szLogFileName followed by the local date as yyyy-MM-dd and
                // ".log", inside LogFolder. Pushing is enabled only when PushType is exactly
                // "Error" or "Verbose". A null oRegVal throws here, and the exception is
                // swallowed, leaving log unset.
                this.log = new Logging(System.IO.Path.Combine(oRegVal.LogPath, string.Format(szLogFileName + "{0}.log", DateTime.Now.ToString("yyyy-MM-dd"))), logType, oRegVal.PushURL, oRegVal.SecurityKey, instanceName, (oRegVal.PushType == "Error" || oRegVal.PushType == "Verbose"));
            }
            catch
            {
                //do nothing
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitiateLogging(string szLogFileName, ref Logging logEntry)
        {
            try
            {
                Logging.logType logType = Logging.logType.Error;
                if (oRegVal.LogType == "0")
                    logType = Logging.logType.Error;
                else if (oRegVal.LogType == "1")
                    logType = Logging.logType.Success;
                else if (oRegVal.LogType == "2")
                    logType = Logging.logType.Complete;
                // Same construction as the public overload, but the Logging object goes to the
                // caller's reference instead of this.log; on any exception the reference is left
                // unchanged.
                logEntry = new Logging(System.IO.Path.Combine(oRegVal.LogPath, string.Format(szLogFileName + "{0}.log", DateTime.Now.ToString("yyyy-MM-dd"))), logType, oRegVal.PushURL, oRegVal.SecurityKey, instanceName, (oRegVal.PushType == "Error" || oRegVal.PushType == "Verbose"));
            }
            catch
            {
                //do nothing
            }
        }
    }
}
