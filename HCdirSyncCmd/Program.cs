/*
 * Links one on-premises directory account to its counterpart in a second directory (the Cloud*
 * settings) over LDAP, then adds it to a sync group. Main reads three command-line switches and
 * loads connection settings and decrypted admin passwords from the registry into oRegVal and
 * static fields. LoadUsers then builds ListUsers from four lookups: already mapped objects,
 * already synced objects, local accounts and cloud accounts. Main trims ListUsers to the requested
 * local mailbox, SaveMapping writes each side's object GUID into the other side's linking
 * attribute, and EnableObjectSync adds the value taken from dicLocalDNs to the universal group
 * entry. All state is static, so the order matters: the searches read roots, attributes and SSL
 * mode that Main sets after LoadRegistry, and Main's last step reads dicLocalDNs filled by
 * GetLocalAccounts.
 */
using System;
using ObviNex;
using System.DirectoryServices;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace HCdirSyncCmd
{
    /// <summary>
    /// All members are static and share state, so the class runs as a single-pass job: the LDAP
    /// methods read settings that Main copies out of oRegVal, and results pass between methods
    /// through ListUsers, liOriginalCloudUPNs and dicLocalDNs.
    /// </summary>
    class Program
    {
        #region SPLA Code

        /// <summary>
        /// Native export whose StringBuilder argument is marshalled as a writable buffer the native
        /// side can fill with error text, while the bool return reports success.
        /// </summary>
        [DllImport("HCdirSyncOps.dll")]
        static extern bool SubmitSPLAReport(string reportParam, string szServiceType, StringBuilder sbErrorMessage);

        [DllImport("HCdirSyncOps.dll")]
        static extern bool RefreshSerial(StringBuilder sbErrorMessage);

        /// <summary>
        /// Adapter taking object arguments: a non-string argument makes the cast throw
        /// InvalidCastException, while null passes through as a null string.
        /// </summary>
        static bool SubmitSPLAReport(object szReportParam, object szServiceType, ref StringBuilder sbErrorMessage)
        {
            // Call the original function with an explicit cast because of the object param
            return SubmitSPLAReport((string)szReportParam, (string)szServiceType, sbErrorMessage);
        }

        /// <summary>
        /// Forwards the caller's own StringBuilder instance, so any error text written by the
        /// native side is visible to the caller afterwards.
        /// </summary>
        static bool RefreshKey(ref StringBuilder sbErrorMessage)
        {
            return RefreshSerial(sbErrorMessage);
        }

        /// <summary>
        /// Returns a pointer to an ANSI string produced by the native library; the managed side
        /// only copies from it and does not free it.
        /// </summary>
        [DllImport("HCdirSyncOps.dll")]
        static extern IntPtr Decrypt(string encString);
        /// <summary>
        /// Casts to string, so other types throw InvalidCastException, and copies the native result
        /// into a managed string; a null pointer yields null. LoadRegistry uses it for both stored
        /// admin passwords.
        /// </summary>
        static string DecStr(object encString)
        {

            return Marshal.PtrToStringAnsi(Decrypt((string)encString));
        }

        #endregion SPLA Code

        /// <summary>
        /// Registry names, LDAP filter pieces, attribute names and console messages are fetched by
        /// numeric id through this method, so equal ids always mean equal text. For example, ids
        /// 1356, 1406 and 1452 are the three object-type values tested throughout.
        /// </summary>
        private static string GetLookupString(int id)
        {
            return StringResources.StringLookup.GetString(id);
        }

        #region

        /// <summary>
        /// Holds the settings LoadRegistry reads. Main copies several of them into the fields
        /// below, and the LDAP methods read domain, admin, password and SSL values from it
        /// directly.
        /// </summary>
        private static RegistryValues oRegVal = new RegistryValues();
        /// <summary>
        /// Cloud account values found by LoadUsers; entries are removed as they are paired with
        /// local accounts.
        /// </summary>
        private static List<string> liCloudUPNs = null;
        /// <summary>
        /// Snapshot of liCloudUPNs taken before pairing removes anything, so SaveMapping can still
        /// test every cloud account found; SaveMapping removes each value it processes.
        /// </summary>
        private static ArrayList liOriginalCloudUPNs = null;
        private static List<string> liCloudSAMs = null;
        private static object liOriginalCloudSAMs = null;
        /// <summary>
        /// Cloud SSL mode copied from the registry in Main. 0 binds with signing and sealing; 1
        /// forces TLS 1.2 and uses SSL; 2 allows TLS 1.0 to 1.2 and uses SSL.
        /// </summary>
        private static int iCloudSSL = 0;
        /// <summary>
        /// Set from the command line. The local value is the search term for LoadUsers and also the
        /// key Main keeps in ListUsers and looks up in dicLocalDNs.
        /// </summary>
        private static object szLocalMailbox = "";
        private static object szCloudMailbox = "";
        /// <summary>
        /// Index into the registry's multi-string list of local roots; it stays 0, the first root,
        /// when no switch sets it.
        /// </summary>
        private static int iADno = 0;
        private static string szLocalADroot = "";
        /// <summary>
        /// Cloud search root, which Main reads from the registry subkey named after the selected
        /// local root.
        /// </summary>
        private static object szCloudADroot = "";

        #region HC Proprietary Sync Attribute Names

        /// <summary>
        /// Names of the attributes in which each side stores the other side's object GUID; they
        /// stay empty until Main copies them from oRegVal.
        /// </summary>
        private static string szUserLinkingAttribute = "";
        private static string szGroupLinkingAttribute = "";
        private static string szContactLinkingAttribute = "";
        /// <summary>
        /// When this is empty, GetSyncedObjects, GetLocalAccounts and EnableObjectSync derive the
        /// universal group DN from szLocalADroot instead.
        /// </summary>
        private static string szUniGrpDN = "";
        #endregion HC Proprietary Sync Attribute Names

        /// <summary>
        /// Maps each local account value to the id 3244 attribute of the same object.
        /// GetLocalAccounts recreates it only when its search returns results, and Main reads it to
        /// choose the value added to the group.
        /// </summary>
        private static Dictionary<string, string> dicLocalDNs = null;


        #region User Objects

        /// <summary>
        /// Maps a local account to its cloud account, an empty string, or the id 3706 marker for
        /// already-synced objects. Dictionary.Add throws on a repeated key, so an account produced
        /// by two lookups ends LoadUsers early.
        /// </summary>
        private static Dictionary<string, string> ListUsers = new Dictionary<string, string>();

        #endregion User Objects

        #endregion System Wide Variables

        #region Network Functions

        /// <summary>
        /// Connection state for receiveResponse: tcpc must be connected, ssl is the stream commands
        /// are written to and replies read from, and sw receives a copy of each reply.
        /// </summary>
        private static TextWriter sw = null;
        private static TcpClient tcpc = null;
        private static Stream ssl = null;
        private static object username = null;       
        private static object password = null;
        private static object path = null;
        private static int bytes = -1;
        private static byte[] buffer = null;
        /// <summary>
        /// Collects one reply at a time; receiveResponse replaces it with a new instance after
        /// printing it.
        /// </summary>
        private static StringBuilder sb = new System.Text.StringBuilder();
        private static byte[] commandBytes = null;
      
        #endregion Network Functions

        // This function is used to load the HybridConfig Registry
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool LoadRegistry()
        {
            // The registry is read in two stages from two subkeys. A missing key makes OpenSubKey
            // return null, and a missing value makes GetValue(...).ToString() throw; either is
            // caught, printed and turned into false so that Main stops.
            try
            {
                RegistryKey HC_CUMAIN = Registry.LocalMachine;
                RegistryKey HC_CUSUBMAIN = HC_CUMAIN.OpenSubKey(GetLookupString(0));

                // These three values come from the first subkey; a failure here returns false
                // before the second subkey is opened.
                oRegVal.ReleaseDate = HC_CUSUBMAIN.GetValue(GetLookupString(562)).ToString();
                oRegVal.InstallationPath = HC_CUSUBMAIN.GetValue(GetLookupString(588)).ToString();
                oRegVal.PwdStoringAttribute = HC_CUSUBMAIN.GetValue(GetLookupString(614)).ToString();
                HC_CUSUBMAIN.Close();
                HC_CUMAIN.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(660), ex.Message));
                return false;
            }

            try
            {
                RegistryKey HC_MACHINE = Registry.LocalMachine;
                RegistryKey HC_SUBMAIN = HC_MACHINE.OpenSubKey(GetLookupString(728));
                // Convert.ToString turns a missing value into an empty string instead of throwing,
                // which is what lets the universal group DN be derived later when none is
                // configured.
                oRegVal.UniversalGroupDN = Convert.ToString(HC_SUBMAIN.GetValue(GetLookupString(784)));
                oRegVal.LogPath = HC_SUBMAIN.GetValue(GetLookupString(820)).ToString();
                oRegVal.LogType = HC_SUBMAIN.GetValue(GetLookupString(842)).ToString();
                oRegVal.LocalADDomain = HC_SUBMAIN.GetValue(GetLookupString(860)).ToString();
                // This must be a multi-string value. Main indexes it with iADno, so the index has
                // to fall within its length.
                oRegVal.LocalADRoot = (string[])HC_SUBMAIN.GetValue(GetLookupString(264));
                oRegVal.LocalADAdmin = HC_SUBMAIN.GetValue(GetLookupString(886)).ToString();
                // Both admin passwords are stored encrypted and are decrypted through the native
                // Decrypt export before use.
                oRegVal.LocalADAdminPwd = DecStr(HC_SUBMAIN.GetValue(GetLookupString(910)).ToString());
                oRegVal.UserLinkingAttribute = HC_SUBMAIN.GetValue(GetLookupString(940)).ToString();
                oRegVal.GroupLinkingAttribute = HC_SUBMAIN.GetValue(GetLookupString(984)).ToString();
                oRegVal.ContactLinkingAttribute = HC_SUBMAIN.GetValue(GetLookupString(1030)).ToString();
                oRegVal.CloudADDomain = HC_SUBMAIN.GetValue(GetLookupString(1080)).ToString();
                oRegVal.CloudADAdmin = HC_SUBMAIN.GetValue(GetLookupString(1106)).ToString();
                oRegVal.CloudADAdminPwd = DecStr(HC_SUBMAIN.GetValue(GetLookupString(1130)).ToString());
                // Convert.ToInt32 of a missing value gives 0, which selects the
                // signing-and-sealing bind.
                oRegVal.CloudSSL = Convert.ToInt32(HC_SUBMAIN.GetValue(GetLookupString(1160)));
                // For these three flags a missing value counts as enabled: no value at id 146
                // gives true, while a stored false gives false. The delete flag works the other
                // way and stays off unless a value is present and true.
                oRegVal.AttSyncEnabled = HC_SUBMAIN.GetValue(GetLookupString(146)) == null || Convert.ToBoolean(HC_SUBMAIN.GetValue(GetLookupString(146)));
                oRegVal.PasswordSyncEnabled = HC_SUBMAIN.GetValue(GetLookupString(178)) == null || Convert.ToBoolean(HC_SUBMAIN.GetValue(GetLookupString(178)));
                oRegVal.ObjSyncCreateEnabled = HC_SUBMAIN.GetValue(GetLookupString(1180)) == null || Convert.ToBoolean(HC_SUBMAIN.GetValue(GetLookupString(1180)));
                oRegVal.ObjSyncDeleteEnabled = HC_SUBMAIN.GetValue(GetLookupString(220)) != null && Convert.ToBoolean(HC_SUBMAIN.GetValue(GetLookupString(220)));
                HC_SUBMAIN.Close();
                HC_MACHINE.Close();

                // LogType is limited to three accepted values; anything else falls back to the
                // first one.
                if (oRegVal.LogType != GetLookupString(1224) && oRegVal.LogType != GetLookupString(70) && oRegVal.LogType != GetLookupString(1230))
                {
                    oRegVal.LogType = GetLookupString(1224);
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(1236), ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Reads one account attribute from the cloud object addressed by a GUID. GetMappedObjects
        /// passes a local object's linking value as szUserGUID, so a stored cloud GUID resolves to
        /// a cloud account name. Returns an empty string on any failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetCloudObjectAccount(string szUserGUID, string szObjectType)
        {
            AuthenticationTypes oAT = AuthenticationTypes.None;
            string szLDAPIP = "";

            DirectoryEntry oDE = null;
            string szData = "";
            try
            {

                // ServicePointManager.SecurityProtocol is process-wide. Mode 1 pins it to TLS 1.2,
                // mode 2 allows TLS 1.0 to 1.2, and any other value leaves the current setting as
                // it is.
                switch (iCloudSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;

                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                }
                // With SSL the bind uses Secure plus SecureSocketsLayer. Without SSL it uses
                // Secure with Signing and Sealing, so traffic is still signed and encrypted.
                oAT = iCloudSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

                // The path combines the cloud domain and the GUID through the format string of id
                // 1310.
                szLDAPIP = string.Format(GetLookupString(1310), oRegVal.CloudADDomain, szUserGUID);

                oDE = new DirectoryEntry(szLDAPIP, Convert.ToString(oRegVal.CloudADAdmin), Convert.ToString(oRegVal.CloudADAdminPwd), oAT);

                if (oDE != null)
                {
                    // The type is upper-cased before comparison, so callers may pass any case; a
                    // type matching none of the three branches leaves the result empty.
                    string szType = szObjectType.ToUpper();
                    if (szType == GetLookupString(1356))
                    {
                        if (oDE.Properties[GetLookupString(1368)] != null)
                        {
                            // Binding to the server happens on this first property access. If the
                            // attribute has no value, Value is null and ToString throws, and the
                            // catch then returns an empty string.
                            szData = oDE.Properties[GetLookupString(1368)].Value.ToString() == "" ? "" : oDE.Properties[GetLookupString(1368)].Value.ToString();
                        }
                    }
                    else if (szType == GetLookupString(1406))
                    {
                        if (oDE.Properties[GetLookupString(1420)] != null)
                        {
                            szData = oDE.Properties[GetLookupString(1420)].Value.ToString() == "" ? "" : oDE.Properties[GetLookupString(1420)].Value.ToString();
                        }
                    }
                    else if (szType == GetLookupString(1452))
                    {
                        if (oDE.Properties[GetLookupString(1470)] != null)
                        {
                            szData = oDE.Properties[GetLookupString(1470)].Value.ToString() == "" ? "" : oDE.Properties[GetLookupString(1470)].Value.ToString();
                        }
                    }
                }

                oDE.Close();
                oDE.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(1482), ex.Message));
                szData = "";
            }
            return szData;
        }

        /// <summary>
        /// Finds local objects whose linking attribute matches a filter built from szObjectName,
        /// and adds one entry per result to the caller's dictionary. The key is the account value.
        /// The value is the cloud account that GetCloudObjectAccount finds for the stored linking
        /// value, or an empty string. Errors are printed rather than thrown, so the dictionary
        /// keeps whatever was added before a failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GetMappedObjects(string szObjectType, object szObjectName, ref Dictionary<string, string> dictionary)
        {
            string szLDAPIP = "";
            string szData = "";
            string szKeyData = "";
            string szCloudData = "";
            try
            {
                // Searches the local directory under the root Main selected with iADno.
                szLDAPIP = string.Format(GetLookupString(1558), oRegVal.LocalADDomain, szLocalADroot);
                string szFilter = "";
                string szType = szObjectType.ToUpper();
                if (szType == GetLookupString(1356))
                {
                    // Each filter is a fixed prefix, the linking attribute, a middle piece, the
                    // object name and the closing text of id 1732; szObjectName must hold a
                    // string, since it is cast.
                    szFilter = GetLookupString(1590) + szUserLinkingAttribute + GetLookupString(1682) + (string)szObjectName + GetLookupString(1732);
                }
                else if (szType == GetLookupString(1406))
                {
                    szFilter = GetLookupString(1742) + szGroupLinkingAttribute + GetLookupString(1796) + (string)szObjectName + GetLookupString(1732);
                }
                else if (szType == GetLookupString(1452))
                {
                    szFilter = GetLookupString(1840) + szContactLinkingAttribute + GetLookupString(1938) + (string)szObjectName + GetLookupString(1732);
                }
                Console.WriteLine(string.Format(GetLookupString(1962), szFilter));
                switch (oRegVal.LocalSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;

                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                }
                AuthenticationTypes oAT = oRegVal.LocalSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

                DirectoryEntry oDE = new DirectoryEntry(szLDAPIP, Convert.ToString(oRegVal.LocalADAdmin), Convert.ToString(oRegVal.LocalADAdminPwd), oAT);

                DirectorySearcher searcher = new DirectorySearcher(oDE);
                // Any nonzero PageSize makes the searcher request paged results, so FindAll can
                // return more entries than one server page holds.
                searcher.PageSize = int.MaxValue;
                searcher.Filter = szFilter;
                // All three account attributes and all three linking attributes are loaded, so one
                // result can be read whatever its type.
                searcher.PropertiesToLoad.Add(GetLookupString(1368));
                searcher.PropertiesToLoad.Add(GetLookupString(1420));
                searcher.PropertiesToLoad.Add(GetLookupString(1470));
                searcher.PropertiesToLoad.Add(szUserLinkingAttribute);
                searcher.PropertiesToLoad.Add(szGroupLinkingAttribute);
                searcher.PropertiesToLoad.Add(szContactLinkingAttribute);
                SearchResultCollection col = searcher.FindAll();

                if (col != null)
                {
                    Console.WriteLine(string.Format(GetLookupString(2040), col.Count.ToString()));
                    foreach (SearchResult rs in col)
                    {
                        szCloudData = "";
                        szKeyData = "";
                        szData = "";
                        if (szType == GetLookupString(1356))
                        {
                            // A missing or empty property yields an empty string rather than an
                            // exception.
                            szKeyData = rs.Properties[GetLookupString(1368)] != null && rs.Properties[GetLookupString(1368)].Count > 0 ? rs.Properties[GetLookupString(1368)][0].ToString() : "";
                            szData = rs.Properties[szUserLinkingAttribute] != null && rs.Properties[szUserLinkingAttribute].Count > 0 ? rs.Properties[szUserLinkingAttribute][0].ToString() : "";
                        }
                        else if (szType == GetLookupString(1406))
                        {
                            szKeyData = rs.Properties[GetLookupString(1420)] != null && rs.Properties[GetLookupString(1420)].Count > 0 ? rs.Properties[GetLookupString(1420)][0].ToString() : "";
                            szData = rs.Properties[szGroupLinkingAttribute] != null && rs.Properties[szGroupLinkingAttribute].Count > 0 ? rs.Properties[szGroupLinkingAttribute][0].ToString() : "";
                        }
                        else if (szType == GetLookupString(1452))
                        {
                            szKeyData = rs.Properties[GetLookupString(1470)] != null && rs.Properties[GetLookupString(1470)].Count > 0 ? rs.Properties[GetLookupString(1470)][0].ToString() : "";
                            szData = rs.Properties[szContactLinkingAttribute] != null && rs.Properties[szContactLinkingAttribute].Count > 0 ? rs.Properties[szContactLinkingAttribute][0].ToString() : "";
                        }
                        Console.WriteLine(string.Format(GetLookupString(2130), szKeyData, szObjectType));
                        Console.WriteLine(string.Format(GetLookupString(2246), szData));
                        // An empty linking value means the object has no stored counterpart, so no
                        // cloud lookup is made and the entry maps to an empty string.
                        if (szData != "")
                        {
                            szCloudData = GetCloudObjectAccount(szData, szObjectType);
                        }
                        // A second result with the same key throws here, which jumps to the catch
                        // and ends the loop.
                        dictionary.Add(szKeyData, szCloudData);
                    }
                }
                col.Dispose();
                searcher.Dispose();
                oDE.Close();
                oDE.Dispose();
            }
            catch (Exception ex)
            {
                // The error is printed and swallowed; the caller carries on with a partly filled
                // dictionary.
                Console.WriteLine(string.Format(GetLookupString(2324), ex.Message));
            }
        }

        /// <summary>
        /// Collects the account values of local objects matched by a filter that combines the
        /// universal group DN with the linking-attribute match. It appends them to the caller's
        /// list, empty strings included, and LoadUsers gives each one the id 3706 marker value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GetSyncedObjects(string szObjectType, object szObjectName, ref List<string> liSyncObjects)
        {
            string szLDAPIP = "";
            string szData = "";
            try
            {
                string szNewUniGrpDN = "";
                string szUniGrpCN = "";
                // With no configured group DN, the name is cut from szLocalADroot between the
                // first '=' and the first ','. For example, "OU=Sales,DC=a,DC=b" gives start 2,
                // end 8 and len 6, so Substring(3, 5) is "Sales". The id 2390 suffix is then
                // appended and the result is wrapped into a DN under the root. A root with no
                // comma makes end -1, and Substring throws into the catch.
                if (szUniGrpDN == "")
                {
                    int start = szLocalADroot.IndexOf('=');
                    int end = szLocalADroot.IndexOf(',');
                    int len = end - start;
                    szUniGrpCN = szLocalADroot.Substring(start + 1, len - 1);
                    szUniGrpCN = szUniGrpCN + GetLookupString(2390);
                    szNewUniGrpDN = GetLookupString(2404) + szUniGrpCN + GetLookupString(2414) + szLocalADroot;
                }
                else
                {
                    szNewUniGrpDN = szUniGrpDN;
                }

                string szFilter = "";
                string szType = szObjectType.ToUpper();
                if (szType == GetLookupString(1356))
                {
                    szFilter = GetLookupString(2420) + szNewUniGrpDN + GetLookupString(2530) + szUserLinkingAttribute + GetLookupString(2542) + (string)szObjectName + GetLookupString(1732);
                }
                else if (szType == GetLookupString(1406))
                {
                    szFilter = GetLookupString(2594) + szNewUniGrpDN + GetLookupString(2530) + szGroupLinkingAttribute + GetLookupString(2666) + (string)szObjectName + GetLookupString(1732);
                }
                else if (szType == GetLookupString(1452))
                {
                    szFilter = GetLookupString(2712) + szNewUniGrpDN + GetLookupString(2530) + szContactLinkingAttribute + GetLookupString(2828) + (string)szObjectName + GetLookupString(1732);
                }
                // The search still runs under the local root; the group DN is used only inside the
                // filter.
                szLDAPIP = string.Format(GetLookupString(1558), oRegVal.LocalADDomain, szLocalADroot);
                switch (oRegVal.LocalSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;

                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                }
                AuthenticationTypes oAT = oRegVal.LocalSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

                DirectoryEntry oDE = new DirectoryEntry(szLDAPIP, Convert.ToString(oRegVal.LocalADAdmin), Convert.ToString(oRegVal.LocalADAdminPwd), oAT);

                DirectorySearcher searcher = new DirectorySearcher(oDE);
                searcher.PageSize = int.MaxValue;
                searcher.Filter = szFilter;
                searcher.PropertiesToLoad.Add(GetLookupString(1368));
                searcher.PropertiesToLoad.Add(GetLookupString(1420));
                searcher.PropertiesToLoad.Add(GetLookupString(1470));
                SearchResultCollection col = searcher.FindAll();

                if (col != null)
                {
                    foreach (SearchResult rs in col)
                    {
                        szData = "";
                        if (szType == GetLookupString(1356))
                        {
                            szData = rs.Properties[GetLookupString(1368)] != null && rs.Properties[GetLookupString(1368)].Count > 0 ? rs.Properties[GetLookupString(1368)][0].ToString() : "";
                        }
                        else if (szType == GetLookupString(1406))
                        {
                            szData = rs.Properties[GetLookupString(1420)] != null && rs.Properties[GetLookupString(1420)].Count > 0 ? rs.Properties[GetLookupString(1420)][0].ToString() : "";
                        }
                        else if (szType == GetLookupString(1452))
                        {
                            szData = rs.Properties[GetLookupString(1470)] != null && rs.Properties[GetLookupString(1470)].Count > 0 ? rs.Properties[GetLookupString(1470)][0].ToString() : "";
                        }
                        // Unlike GetLocalAccounts, this also adds empty values.
                        liSyncObjects.Add(szData);
                    }
                }
                col.Dispose();
                searcher.Dispose();
                oDE.Close();
                oDE.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(2854), ex.Message));
            }
        }

        // This function returns all On-prem local AD accounts based on existing Sync attributes
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GetLocalAccounts(string szObjectType, object szObjectName, ref List<string> liLocalAccounts, string szSyncGroupDN)
        {
            // Besides filling liLocalAccounts, this replaces dicLocalDNs with a new map from each
            // account value to the id 3244 attribute. The map is recreated only when the search
            // finds something, so with no results it keeps its previous content, which is null on
            // the first call.
            string szLDAPIP = "";
            string szData = "";
            string szSAMData = "";
            try
            {
                string szNewUniGrpDN = "";
                string szUniGrpCN = "";
                // The group DN is derived the same way as in GetSyncedObjects when none is
                // configured.
                if (szUniGrpDN == "")
                {
                    int start = szLocalADroot.IndexOf('=');
                    int end = szLocalADroot.IndexOf(',');
                    int len = end - start;
                    szUniGrpCN = szLocalADroot.Substring(start + 1, len - 1);
                    szUniGrpCN = szUniGrpCN + GetLookupString(2390);
                    szNewUniGrpDN = GetLookupString(2404) + szUniGrpCN + GetLookupString(2414) + szLocalADroot;
                }
                else
                {
                    szNewUniGrpDN = szUniGrpDN;
                }

                string szFilter = "";
                string szType = szObjectType.ToUpper();
                if (szType == GetLookupString(1356))
                {
                    szFilter = GetLookupString(2920) + szNewUniGrpDN + GetLookupString(3034) + szUserLinkingAttribute + GetLookupString(2542) + (string)szObjectName + GetLookupString(1732);
                }
                else if (szType == GetLookupString(1406))
                {
                    szFilter = GetLookupString(3048) + szNewUniGrpDN + GetLookupString(3034) + szGroupLinkingAttribute + GetLookupString(2666) + (string)szObjectName + GetLookupString(1732);
                }
                else if (szType == GetLookupString(1452))
                {
                    szFilter = GetLookupString(3124) + szNewUniGrpDN + GetLookupString(3034) + szContactLinkingAttribute + GetLookupString(2828) + (string)szObjectName + GetLookupString(1732);
                }
                szLDAPIP = string.Format(GetLookupString(1558), oRegVal.LocalADDomain, szLocalADroot);
                switch (oRegVal.LocalSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;

                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                }
                AuthenticationTypes oAT = oRegVal.LocalSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

                DirectoryEntry oDE = new DirectoryEntry(szLDAPIP, Convert.ToString(oRegVal.LocalADAdmin), Convert.ToString(oRegVal.LocalADAdminPwd), oAT);
                DirectorySearcher searcher = new DirectorySearcher(oDE);
                searcher.PageSize = int.MaxValue;
                searcher.Filter = szFilter;
                searcher.PropertiesToLoad.Add(GetLookupString(1368));
                searcher.PropertiesToLoad.Add(GetLookupString(1420));
                // The extra attribute loaded here is the one stored in dicLocalDNs and later
                // handed to EnableObjectSync.
                searcher.PropertiesToLoad.Add(GetLookupString(3244));
                searcher.PropertiesToLoad.Add(GetLookupString(1470));
                SearchResultCollection col = searcher.FindAll();

                if ((col != null) && (col.Count > 0))
                {
                    dicLocalDNs = new Dictionary<string, string>();
                    foreach (SearchResult rs in col)
                    {
                        szData = "";
                        szSAMData = "";
                        szSAMData = rs.Properties[GetLookupString(3244)] != null && rs.Properties[GetLookupString(3244)].Count > 0 ? rs.Properties[GetLookupString(3244)][0].ToString() : "";

                        if (szType == GetLookupString(1356))
                        {
                            szData = rs.Properties[GetLookupString(1368)] != null && rs.Properties[GetLookupString(1368)].Count > 0 ? rs.Properties[GetLookupString(1368)][0].ToString() : "";
                        }
                        else if (szType == GetLookupString(1406))
                        {
                            // In the second type branch, an object whose id 3244 value equals
                            // szSyncGroupDN, ignoring case, is left out; LoadUsers passes an empty
                            // szSyncGroupDN.
                            if (szSAMData.ToUpper() != szSyncGroupDN.ToUpper())
                            {
                                szData = rs.Properties[GetLookupString(1420)] != null && rs.Properties[GetLookupString(1420)].Count > 0 ? rs.Properties[GetLookupString(1420)][0].ToString() : "";
                            }
                        }
                        else if (szType == GetLookupString(1452))
                        {
                            szData = rs.Properties[GetLookupString(1470)] != null && rs.Properties[GetLookupString(1470)].Count > 0 ? rs.Properties[GetLookupString(1470)][0].ToString() : "";
                        }

                        // Only non-empty values are kept. A repeated value makes dicLocalDNs.Add
                        // throw, which stops the loop through the catch while keeping earlier
                        // entries.
                        if (szData != "")
                        {
                            liLocalAccounts.Add(szData);
                            dicLocalDNs.Add(szData, szSAMData);
                        }
                    }
                }
                col.Dispose();
                searcher.Dispose();
                oDE.Close();
                oDE.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(3282), ex.Message));
            }
        }

        // Function to get the Cloud Account Names
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GetCloudAccounts(string szObjectType, object szObjectName, ref List<string> liCloudAccounts)
        {
            // Searches the cloud root for objects matching the linking-attribute filter. It
            // appends each result's account value, or an empty string when that attribute is
            // missing, to the caller's list, and does not clear the list first.
            string szLDAPIP = "";
            try
            {
                #region LDAP Filter Building

                string szFilter = "";
                string szType = szObjectType.ToUpper();
                if (szType == GetLookupString(1356))
                {
                    szFilter = GetLookupString(3348) + szUserLinkingAttribute + GetLookupString(2542) + (string)szObjectName + GetLookupString(1732);
                }
                else if (szType == GetLookupString(1406))
                {
                    szFilter = GetLookupString(3444) + szGroupLinkingAttribute + GetLookupString(2666) + (string)szObjectName + GetLookupString(1732);
                }
                else if (szType == GetLookupString(1452))
                {
                    szFilter = GetLookupString(3502) + szContactLinkingAttribute + GetLookupString(2828) + (string)szObjectName + GetLookupString(1732);
                }

                #endregion LDAP Filter Building

                switch (iCloudSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;

                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                }

                // szCloudADroot is an object field; string.Format inserts its string form.
                szLDAPIP = string.Format(GetLookupString(1558), oRegVal.CloudADDomain, szCloudADroot);
                // This uses the same SSL-or-signing choice as GetCloudObjectAccount, driven by
                // iCloudSSL.
                DirectoryEntry oDE = new DirectoryEntry(szLDAPIP, Convert.ToString(oRegVal.CloudADAdmin), Convert.ToString(oRegVal.CloudADAdminPwd), iCloudSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
                DirectorySearcher searcher = new DirectorySearcher(oDE);
                searcher.PageSize = int.MaxValue;
                searcher.Filter = szFilter;
                searcher.PropertiesToLoad.Add(GetLookupString(1368));
                searcher.PropertiesToLoad.Add(GetLookupString(1420));
                searcher.PropertiesToLoad.Add(GetLookupString(1470));
                SearchResultCollection col = searcher.FindAll();

                if (col != null)
                {
                    foreach (SearchResult rs in col)
                    {
                        if (szType == GetLookupString(1356))
                        {
                            liCloudAccounts.Add(rs.Properties[GetLookupString(1368)] != null && rs.Properties[GetLookupString(1368)].Count > 0 ? rs.Properties[GetLookupString(1368)][0].ToString() : "");
                        }
                        else if (szType == GetLookupString(1406))
                        {
                            liCloudAccounts.Add(rs.Properties[GetLookupString(1420)] != null && rs.Properties[GetLookupString(1420)].Count > 0 ? rs.Properties[GetLookupString(1420)][0].ToString() : "");
                        }
                        else if (szType == GetLookupString(1452))
                        {
                            liCloudAccounts.Add(rs.Properties[GetLookupString(1470)] != null && rs.Properties[GetLookupString(1470)].Count > 0 ? rs.Properties[GetLookupString(1470)][0].ToString() : "");
                        }
                    }
                }
                col.Dispose();
                searcher.Dispose();
                oDE.Close();
                oDE.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(3604), ex.Message));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadUsers(object szSearchFilter)
        {
            // Builds ListUsers from four lookups in a fixed order. First come mapped objects; then
            // already-synced objects with the marker value; then local accounts paired
            // case-insensitively with cloud accounts; and last the unpaired local accounts with an
            // empty value. Every step uses Dictionary.Add, so an account produced by two steps
            // throws, and the catch skips the remaining steps.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            try
            {
                GetMappedObjects(GetLookupString(3670), szSearchFilter, ref dictionary);
                foreach (KeyValuePair<string, string> item in dictionary)
                {
                    Console.WriteLine(string.Format(GetLookupString(3682), item.Key, item.Value));
                    ListUsers.Add(item.Key, item.Value);
                }
                // The local dictionary is emptied and later recreated, so it can hold the pairs
                // built below.
                dictionary.Clear();
                dictionary = null;

                #region User Objects

                List<string> liSyncedUsers = new List<string>();
                GetSyncedObjects(GetLookupString(3670), szSearchFilter, ref liSyncedUsers);
                foreach (string szKeyData in liSyncedUsers)
                {
                    Console.WriteLine(string.Format(GetLookupString(3682), szKeyData, GetLookupString(3706)));
                    ListUsers.Add(szKeyData, GetLookupString(3706));
                }
                liSyncedUsers = null;

                List<string> liLocalUPNs = new List<string>();
                // As a side effect this also refreshes dicLocalDNs, which Main needs at the end.
                GetLocalAccounts(GetLookupString(3670), szSearchFilter, ref liLocalUPNs, "");

                liCloudUPNs = new List<string>();
                GetCloudAccounts(GetLookupString(3670), szSearchFilter, ref liCloudUPNs);
                // The snapshot is taken before the pairing loop shrinks liCloudUPNs.
                liOriginalCloudUPNs = new ArrayList(liCloudUPNs);

                dictionary = new Dictionary<string, string>();
                //Core logic for Users pair list UPNs
                int nCount = 0;
                // When a local account is found in the cloud list, the pair is stored and both
                // entries are removed. Removing liLocalUPNs[nCount] shifts the next item into the
                // same index, so nCount is decremented and the loop's increment revisits that
                // index. For example, with local [a, b, c] and cloud [b, d], b is paired at nCount
                // 1 and local becomes [a, c]. nCount goes to 0 and back to 1, so c is checked;
                // without the decrement nCount would reach 2 and c would be skipped.
                for (nCount = 0; nCount < liLocalUPNs.Count; nCount++)
                {
                    if (liCloudUPNs.Contains(liLocalUPNs[nCount], StringComparer.OrdinalIgnoreCase))
                    {
                        // FindIndex uses the same case-insensitive rule as Contains, so the stored
                        // value keeps the cloud directory's own casing.
                        var iLoc = liCloudUPNs.FindIndex(szCloudUPN => szCloudUPN.Equals(liLocalUPNs[nCount], StringComparison.OrdinalIgnoreCase));
                        dictionary.Add(liLocalUPNs[nCount], liCloudUPNs[iLoc]);
                        liCloudUPNs.Remove(liLocalUPNs[nCount]);
                        liLocalUPNs.Remove(liLocalUPNs[nCount--]); //nCount has to be updated here
                    }
                }

                //Assigning pair Users to ListUsers
                foreach (KeyValuePair<string, string> item in dictionary)
                {
                    Console.WriteLine(string.Format(GetLookupString(3682), item.Key, item.Value));
                    ListUsers.Add(item.Key, item.Value);
                }

                //Local users does not exist on cloud
                foreach (string szKeyData in liLocalUPNs)
                {
                    Console.WriteLine(string.Format(GetLookupString(3682), szKeyData, ""));
                    ListUsers.Add(szKeyData, "");
                }

                #endregion User Objects
            }
            catch (Exception ex)
            {
                // Any failure, including a repeated ListUsers key, ends the remaining steps here
                // after printing the message.
                Console.WriteLine(string.Format(GetLookupString(3830), ex.Message));
            }
        }
        /// <summary>
        /// Finds the first cloud object matching the account filter, writes szLocalObjectGUID into
        /// its linking attribute for the given type, and commits. It returns the cloud object's own
        /// GUID in the default hyphenated Guid format, or an empty string when nothing is found or
        /// any step throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SetCloudGUIDAttr(string szLocalObjectGUID, string szLocalObjectAccountName, string szObjectType)
        {
            string szData = "";
            string szLDAPIP = "";
            try
            {
                #region LDAP Filter Building
                string szFilter = "";
                string szType = szObjectType.ToUpper();
                if (szType == GetLookupString(1356))
                {
                    // The account name is placed between the fixed pieces of ids 3888 and 4018;
                    // the other two types use their own prefixes with the same closing text.
                    szFilter = GetLookupString(3888) + szLocalObjectAccountName + GetLookupString(4018);
                }
                else if (szType == GetLookupString(1406))
                {
                    szFilter = GetLookupString(4028) + szLocalObjectAccountName + GetLookupString(4018);
                }
                else if (szType == GetLookupString(1452))
                {
                    szFilter = GetLookupString(4114) + szLocalObjectAccountName + GetLookupString(4018);
                }
                #endregion

                switch (iCloudSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;

                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                }

                szLDAPIP = string.Format(GetLookupString(1558), oRegVal.CloudADDomain, szCloudADroot);

                DirectoryEntry oDE = new DirectoryEntry(szLDAPIP, Convert.ToString(oRegVal.CloudADAdmin), Convert.ToString(oRegVal.CloudADAdminPwd), iCloudSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
                DirectorySearcher searcher = new DirectorySearcher(oDE);
                searcher.PageSize = int.MaxValue;
                searcher.Filter = szFilter;

                SearchResult rs = searcher.FindOne();
                if (rs != null)
                {
                    DirectoryEntry oCloudDE = rs.GetDirectoryEntry();
                    Guid guid = oCloudDE.Guid;
                    // The GUID is captured before the write so it can be returned; if
                    // CommitChanges then throws, the catch resets it to empty.
                    szData = guid.ToString();

                    if (szType == GetLookupString(1356))
                    {
                        oCloudDE.Properties[szUserLinkingAttribute].Value = szLocalObjectGUID;
                    }
                    else if (szType == GetLookupString(1406))
                    {
                        oCloudDE.Properties[szGroupLinkingAttribute].Value = szLocalObjectGUID;
                    }
                    else if (szType == GetLookupString(1452))
                    {
                        oCloudDE.Properties[szContactLinkingAttribute].Value = szLocalObjectGUID;
                    }
                    oCloudDE.CommitChanges();
                    Console.WriteLine(string.Format(GetLookupString(4224), szLocalObjectGUID, szLocalObjectAccountName));
                    oCloudDE.Close();
                    oCloudDE.Dispose();
                }
                searcher.Dispose();
                oDE.Close();
                oDE.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(4306), ex.Message));
                szData = "";
            }
            return szData;
        }

        #region Save Mapping Both Ways

        /// <summary>
        /// For each ListUsers entry whose value is still to be handled, links the two objects both
        /// ways. SetCloudGUIDAttr writes the local GUID to the cloud object, and the cloud GUID it
        /// returns is written to the local object's user linking attribute. A failure for one entry
        /// is printed with its message, HResult and HelpLink, and the loop moves on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SaveMapping()
        {
            string szLDAPIP = "";
            try
            {
                foreach (KeyValuePair<string, string> item in ListUsers)
                {
                    bool bCloudUPNFound = false;
                    //Start:Handling CloudUPNs to see whether the Guid mapped to other object
                    if (item.Value != null)
                    {
                        List<string> liCloudCheckUPNs = new List<string>();
                        GetCloudAccounts(GetLookupString(3670), item.Value.ToString(), ref liCloudCheckUPNs);
                        bCloudUPNFound = liCloudCheckUPNs.Contains(item.Value.ToString());
                    }
                    //End:Handling CloudUPNs to see whether the Guid mapped to other object
                    if ((item.Value != null))
                    {
                        // An entry is processed when its value is in the pre-pairing snapshot or
                        // was just found. Removing it from the snapshot means a later entry with
                        // the same value relies on the fresh search alone.
                        if (liOriginalCloudUPNs.Contains(item.Value.ToString()) || bCloudUPNFound)
                        {
                            try
                            {
                                liOriginalCloudUPNs.Remove(item.Value.ToString());
                                szLDAPIP = string.Format(GetLookupString(1558), oRegVal.LocalADDomain, szLocalADroot);

                                switch (oRegVal.LocalSSL)
                                {
                                    case 1:
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                        break;

                                    case 2:
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                        break;
                                }

                                DirectoryEntry oDE = new DirectoryEntry(szLDAPIP, Convert.ToString(oRegVal.LocalADAdmin), Convert.ToString(oRegVal.LocalADAdminPwd), oRegVal.LocalSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
                                DirectorySearcher searcher = new DirectorySearcher(oDE);
                                searcher.PageSize = int.MaxValue;
                                // The local object is found by its account name, using the filter
                                // pieces SetCloudGUIDAttr uses for its first type branch.
                                searcher.Filter = GetLookupString(3888) + item.Key + GetLookupString(4018);

                                SearchResult sr = searcher.FindOne();
                                if (sr != null)
                                {
                                    DirectoryEntry oLocalDE = sr.GetDirectoryEntry();
                                    Guid localGuid = oLocalDE.Guid;
                                    string szLocalGUID = localGuid.ToString();
                                    Console.WriteLine(string.Format(GetLookupString(4372), szLocalGUID));

                                    // The returned cloud GUID, which is empty if the cloud step
                                    // found nothing or failed, is what gets written to the local
                                    // object next.
                                    string szData = SetCloudGUIDAttr(szLocalGUID, item.Value.ToString(), GetLookupString(3670));
                                    Console.WriteLine(string.Format(GetLookupString(4406), szData));

                                    oLocalDE.Properties[szUserLinkingAttribute].Value = szData;
                                    Console.WriteLine(string.Format(GetLookupString(4440), szUserLinkingAttribute, szData));
                                    // The local write is committed only after the cloud side has
                                    // been attempted, so the cloud GUID is known before the local
                                    // object is changed.
                                    oLocalDE.CommitChanges();
                                    Console.WriteLine(string.Format(GetLookupString(4528), szData, item.Key));
                                    oLocalDE.Close();
                                    oLocalDE.Dispose();
                                }

                                searcher.Dispose();
                                oDE.Close();
                                oDE.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(string.Format(GetLookupString(4610), ex.Message));
                                Console.WriteLine(string.Format(GetLookupString(4690), ex.HResult));
                                Console.WriteLine(string.Format(GetLookupString(4766), ex.HelpLink));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(4844), ex.Message));
            }
        }

        #endregion Save Mapping Both Ways

        // Enables Object Sync on AD by adding the selected object into the universal sync group.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool EnableObjectSync(string sAMAccountName, string szObjectType, Boolean bIsUsersMapping)
        {
            // Adds sAMAccountName to the multi-valued id 4922 attribute of the universal group
            // entry and commits. It returns true only when CommitChanges succeeds; Main passes the
            // id 3244 value from dicLocalDNs with bIsUsersMapping set to true.
            bool bResult = false;
            string szLDAPIP = "";
            try
            {
                string szNewUniGrpDN = "";

                // The group DN is derived as in GetSyncedObjects, but here the entry is bound to
                // the group itself rather than to the root.
                if (szUniGrpDN != "")
                {
                    szNewUniGrpDN = szUniGrpDN;
                }
                else
                {
                    int start = szLocalADroot.IndexOf('=');
                    int end = szLocalADroot.IndexOf(',');
                    int len = end - start;
                    string szUniGrpCN = szLocalADroot.Substring(start + 1, len - 1);
                    szUniGrpCN = szUniGrpCN + GetLookupString(2390);
                    szNewUniGrpDN = GetLookupString(2404) + szUniGrpCN + GetLookupString(2414) + szLocalADroot;
                }

                szLDAPIP = string.Format(GetLookupString(1558), oRegVal.LocalADDomain, szNewUniGrpDN);

                switch (oRegVal.LocalSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;

                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                }
                AuthenticationTypes oAT = oRegVal.LocalSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                DirectoryEntry uniGrpEntry = new DirectoryEntry(szLDAPIP, Convert.ToString(oRegVal.LocalADAdmin), Convert.ToString(oRegVal.LocalADAdminPwd), oAT);

                // The existing values are read first, skipping null entries. The new value is
                // added only if no exact, case-sensitive match is present.
                if (bIsUsersMapping)
                {
                    List<string> liMembers = new List<string>();
                    for (int nIndex = 0; nIndex < uniGrpEntry.Properties[GetLookupString(4922)].Count; nIndex++)
                    {
                        string szMember = uniGrpEntry.Properties[GetLookupString(4922)][nIndex] != null ? uniGrpEntry.Properties[GetLookupString(4922)][nIndex].ToString() : "";
                        if (szMember != "")
                        {
                            liMembers.Add(szMember);
                        }
                    }
                    if (!liMembers.Contains(sAMAccountName))
                    {
                        uniGrpEntry.Properties[GetLookupString(4922)].Add(sAMAccountName);
                    }
                }
                else
                {
                    // Otherwise the value is added without a duplicate check for any of the three
                    // types. A type matching none of them adds nothing, yet the commit still runs
                    // and the method still returns true.
                    string szType = szObjectType.ToUpper();
                    if (szType == GetLookupString(1356))
                    {
                        uniGrpEntry.Properties[GetLookupString(4922)].Add(sAMAccountName);
                    }
                    else if (szType == GetLookupString(1406))
                    {
                        uniGrpEntry.Properties[GetLookupString(4922)].Add(sAMAccountName);
                    }
                    else if (szType == GetLookupString(1452))
                    {
                        uniGrpEntry.Properties[GetLookupString(4922)].Add(sAMAccountName);
                    }
                }

                uniGrpEntry.CommitChanges();
                uniGrpEntry.Close();
                uniGrpEntry.Dispose();
                bResult = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(4938), ex.Message));
            }
            return bResult;
        }

        #region Networking

        /// <summary>
        /// Sends an ASCII command when one is given and then, unless sendOnly is set, reads a
        /// single chunk of up to 2048 bytes and echoes it to the console and sw. tcpc, ssl and sw
        /// must be set beforehand. Any failure is rethrown as an ApplicationException that carries
        /// only the original message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void receiveResponse(object command, Boolean sendOnly = false)
        {
            try
            {
                // The cast throws for a non-string command. An empty command skips the send but
                // still flushes and, unless sendOnly, waits for a reply.
                if ((string)command != "")
                {
                    if (!tcpc.Connected)
                    {
                        throw new System.ApplicationException(GetLookupString(5004));
                    }
                    commandBytes = Encoding.ASCII.GetBytes((string)command);
                    ssl.Write(commandBytes, 0, commandBytes.Length);
                }

                ssl.Flush();
                if (sendOnly != true)
                {
                    buffer = new Byte[2048];
                    // Read may return fewer bytes than the reply holds; only the bytes actually
                    // read are decoded.
                    bytes = ssl.Read(buffer, 0, 2048);
                    sb.Append(Encoding.ASCII.GetString(buffer, 0, bytes));
                    Console.WriteLine(sb.ToString());
                    sw.WriteLine(sb.ToString());
                    sb = new System.Text.StringBuilder();
                }
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.Message);
            }
        }

        #endregion Networking

        #region Misc. Functions

        /// <summary>
        /// Builds a string of pwdLength characters, each picked from the id 5062 key set by a fresh
        /// 4-byte random number taken modulo the set's length. For example, a draw of 1000 with a
        /// 62-character set picks index 1000 % 62 = 8. Zero or negative lengths return an empty
        /// string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetRandomPassword(int pwdLength)
        {
            string szkeys = GetLookupString(5062);

            string szPassword = "";
            using (RNGCryptoServiceProvider oRandom = new RNGCryptoServiceProvider())
            {
                byte[] abRandom = new byte[4];
                int nlen = pwdLength;
                // The post-decrement tests the old value, so pwdLength 3 runs the body for nlen
                // values 3, 2 and 1, exactly three times.
                while (0 < nlen--)
                {
                    oRandom.GetBytes(abRandom);
                    szPassword = szPassword + szkeys[(int)(BitConverter.ToUInt32(abRandom, 0) % (uint)szkeys.Length)];
                }
            }
            return szPassword;
        }
        #endregion

        /// <summary>
        /// Runs the whole job once: parse switches, load settings, select the roots, build and trim
        /// ListUsers, write the mapping, and add the account to the sync group. An exception not
        /// handled inside the helpers is printed by the outer catch, and the program ends.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Main(string[] args)
        {
            try
            {
                // Switch names are compared lower-cased and the argument after a switch is taken
                // as its value. A switch given last has no value, so indexing past the array
                // throws into the outer catch.
                for (int nArguCount = 0; nArguCount < args.Length; nArguCount++)
                {
                    string szArgument = args[nArguCount].ToLower();
                    if (szArgument == GetLookupString(5216))
                    {
                        iADno = Convert.ToInt32(args[nArguCount + 1]);
                    }
                    else if (szArgument == GetLookupString(5230))
                    {
                        szLocalMailbox = Convert.ToString(args[nArguCount + 1]);
                    }
                    else if (szArgument == GetLookupString(5252))
                    {
                        szCloudMailbox = Convert.ToString(args[nArguCount + 1]);
                    }
                }

                Console.WriteLine();
                Console.WriteLine(string.Format(GetLookupString(5274), szLocalMailbox));
                Console.WriteLine(string.Format(GetLookupString(5314), szCloudMailbox));
                Console.Write(string.Format(GetLookupString(5354)));
                // A false return means the settings could not be read, and nothing else runs.
                if (LoadRegistry() == false)
                {
                    Console.WriteLine(string.Format(GetLookupString(5406)));
                    return;
                }
                Console.WriteLine(string.Format(GetLookupString(5438)));

                // These statics must be set before any search runs, because the search methods
                // read them rather than oRegVal.
                szUniGrpDN = oRegVal.UniversalGroupDN;
                szUserLinkingAttribute = oRegVal.UserLinkingAttribute;
                szGroupLinkingAttribute = oRegVal.GroupLinkingAttribute;
                szContactLinkingAttribute = oRegVal.ContactLinkingAttribute;
                iCloudSSL = oRegVal.CloudSSL;
                Console.WriteLine(string.Format(GetLookupString(5454), szUniGrpDN));
                Console.WriteLine(string.Format(GetLookupString(5504), szUserLinkingAttribute));
                Console.WriteLine(string.Format(GetLookupString(5562), szGroupLinkingAttribute));
                Console.WriteLine(string.Format(GetLookupString(5622), szContactLinkingAttribute));
                Console.WriteLine(string.Format(GetLookupString(5686), oRegVal.LocalADDomain, oRegVal.LocalADAdmin));
                Console.WriteLine(string.Format(GetLookupString(5784), oRegVal.CloudADDomain, oRegVal.CloudADAdmin));
                Console.WriteLine(string.Format(GetLookupString(5882)));

                // The key named by the selected local root holds the cloud root as value 332. A
                // missing key makes OpenSubKey return null, and the next call then throws.
                szLocalADroot = oRegVal.LocalADRoot[iADno];
                szCloudADroot = "";
                RegistryKey HC_MACHINE = Registry.LocalMachine;
                RegistryKey HC_SUBMAIN = HC_MACHINE.OpenSubKey(GetLookupString(728), true);
                RegistryKey HC_ROOTKEY = HC_SUBMAIN.OpenSubKey(szLocalADroot);
                // Convert.ToString gives an empty cloud root when the value is absent, instead of
                // throwing.
                szCloudADroot = Convert.ToString(HC_ROOTKEY.GetValue(GetLookupString(332)));
                Console.WriteLine(string.Format(GetLookupString(3682), szLocalADroot, szCloudADroot));

                Console.WriteLine(string.Format(GetLookupString(5922)));
                LoadUsers(szLocalMailbox);
                // Only the entry whose key equals the local mailbox exactly, case-sensitively, is
                // kept, so SaveMapping handles at most that one account.
                ListUsers = ListUsers.Where(item => item.Key == (string)szLocalMailbox).ToDictionary(item => item.Key, item => item.Value);
                Console.WriteLine(string.Format(GetLookupString(5972)));
                SaveMapping();
                Console.Write(string.Format(GetLookupString(6006)));
                // dicLocalDNs must have been filled by GetLocalAccounts with the mailbox as a key.
                // Otherwise it is null or lacks the key, and the lookup throws into the outer
                // catch.
                if (EnableObjectSync(dicLocalDNs[(string)szLocalMailbox], "", true))
                {
                    Console.Write(string.Format(GetLookupString(6042)));
                }
                else
                {
                    Console.Write(string.Format(GetLookupString(6060)));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(GetLookupString(6112), ex.Message));
            }
        }
    }
}
