/*
 * Lists directory accounts of one object type (user, group or contact) that match a given name,
 * once from the local directory and once from the cloud side, and appends what it finds to a list
 * the caller supplies. The two LDAP methods each build a type-specific filter, pick TLS and bind
 * options from their own flag (lSSL or cSSL), run the search with stored admin credentials and
 * read one attribute per result. The local search also drops accounts that SQLite already links to
 * a GUID, and it records each kept name's DN in dicLocalDNs. The External methods instead pass the
 * request to ADOperations, built from the current LocalADRoot and CloudADRoot text boxes.
 */
using ObviNex;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using ObbeLix;
using System.DirectoryServices;

namespace GalmeTec
{
    public partial class Form5 : Form
    {
        /***
         * GetLocalAccountsEx() is a generic enumerator, 
         * rendering appropriate LDAP query per objectType
         * leveraged for displaying LOCAL AD accounts.
         ***/
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void GetLocalAccountsEx(string szObjectType, string szObjectName, ref List<string> liLocalAccounts, string szSyncGroupDN)
        {
            // Local failures are rethrown to the caller, unlike the cloud enumerators, which
            // swallow them.
            try
            {
                // Without a unique group DN, the excluded container is derived from the first RDN
                // value of szLocalADRoot. For "dc=corp,dc=example,dc=com", '=' is at 2 and ',' at
                // 7, so the length is 5 and Substring(3, 4) gives "corp". The container becomes
                // the fixed OU prefix plus "dc=corp," plus the full root. If the root has no
                // comma, the length is negative and Substring throws.
                string szSyncGroupContainer = "";
                if (uniqueGroupDn == "")
                {
                    int iADDomainComponentStartIndex = szLocalADRoot.IndexOf('=');
                    int iADDomainComponentEndIndex = szLocalADRoot.IndexOf(',');
                    int iADDomainComponentLength = iADDomainComponentEndIndex - iADDomainComponentStartIndex;
                    string szADDomainComponent = szLocalADRoot.Substring(iADDomainComponentStartIndex + 1, iADDomainComponentLength - 1).ToString();
                    szADDomainComponent = szADDomainComponent.Replace("dc=", "");
                    szSyncGroupContainer = "ou=GalmeTec," + "dc=" + szADDomainComponent + "," + szLocalADRoot;
                }
                else
                {
                    szSyncGroupContainer = uniqueGroupDn;
                }
                string szLDAPFilter = "";
                // An unrecognised object type leaves the filter as an empty string.
                switch (szObjectType.ToLower())
                {
                    case "user":
                        // Users are matched on sAMAccountName and must not have proxyAddresses.
                        // The filter drops krbtgt_ and HybridMailbox names, one sAMAccountType
                        // value, and objects whose memberOf matches the sync container under the
                        // given matching rule.
                        szLDAPFilter = "(&(objectClass=user)(!(cn=krbtgt_*))(!(sAMAccountType=805306370))(!(proxyAddresses=*))(!(CN=HybridMailbox*))(!(memberOf:1.2.840.113556.1.4.1941:=" +
                            szSyncGroupContainer + "))(sAMAccountName=" + EscapeLdapFilterValue(szObjectName) + "))";
                        break;
                    case "group":
                        // Groups are matched on samAccountName and must satisfy the groupType
                        // matching-rule clause. HybridIndexingService names and objects whose
                        // memberOf matches the sync container are excluded.
                        szLDAPFilter = "(&(objectClass=group)(groupType:1.2.840.113556.1.4.803:=2147483656)(!(CN=HybridIndexingService*))(!(memberOf:1.2.840.113556.1.4.1941:=" +
                            szSyncGroupContainer + "))(samAccountName=" + EscapeLdapFilterValue(szObjectName) + "))";
                        break;
                    case "contact":
                        // Contacts are matched on mail, and those flagged hidden from address
                        // lists are skipped.
                        szLDAPFilter = "(&(objectClass=contact)(!(msExchHideFromAddressLists=TRUE))(!(memberOf:1.2.840.113556.1.4.1941:=" +
                            szSyncGroupContainer + "))(mail=" + EscapeLdapFilterValue(szObjectName) + "))";
                        break;
                    default:
                        break;
                }

                // ServicePointManager.SecurityProtocol is process-wide. A value of 1 restricts it
                // to TLS 1.2 and 2 allows TLS 1.0 through 1.2. Any other value leaves the current
                // setting untouched.
                switch (lSSL)
                {
                    case 1:
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                        break;
                    case 2:
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                        break;
                }
                AuthenticationTypes at;
                AuthenticationTypes atSSL = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                AuthenticationTypes atNoSSL = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                // Any nonzero lSSL binds over SSL, so 2 does too. Zero binds with signing and
                // sealing instead.
                at = Convert.ToBoolean(lSSL) ? atSSL : atNoSSL;

                DirectoryEntry deLocalAD = new DirectoryEntry(string.Format("LDAP://{0}/{1}", szLocalDomain, szLocalADRoot), szLocalAdmin, szLocalAdminPwd, at);
                DirectorySearcher dsLocalAD = new DirectorySearcher(deLocalAD);
                dsLocalAD.PageSize = Int32.MaxValue;
                dsLocalAD.Filter = szLDAPFilter;
                dsLocalAD.PropertiesToLoad.Add("cn");
                dsLocalAD.PropertiesToLoad.Add("sAMAccountName");
                dsLocalAD.PropertiesToLoad.Add("DisplayName");
                dsLocalAD.PropertiesToLoad.Add("distinguishedName");
                dsLocalAD.PropertiesToLoad.Add("mail");
                // The distinguished name and mail are loaded because the loop below reads them for
                // the group and contact cases.
                SearchResultCollection src = dsLocalAD.FindAll();

                if (src != null)
                {
                    if (src.Count > 0)
                    {
                        IEnumerator ie = src.GetEnumerator();
                        while (ie.MoveNext())
                        {
                            SearchResult sr = ((SearchResult)ie.Current);

                            string szName = "";
                            // The DN is read before the type branch because the group case
                            // compares it, and it is stored in dicLocalDNs later.
                            string szDN = sr.Properties["distinguishedName"] != null && sr.Properties["distinguishedName"].Count > 0 ? sr.Properties["distinguishedName"][0].ToString() : "";

                            if (szObjectType.ToLower() == "user")
                            {
                                szName = sr.Properties["DisplayName"] != null && sr.Properties["DisplayName"].Count > 0 ? sr.Properties["DisplayName"][0].ToString() : "";
                            }
                            else if (szObjectType.ToLower() == "group")
                            {
                                // The sync group itself is left out by a case-insensitive DN
                                // comparison. Its name stays empty and is skipped below.
                                if (szDN.ToLower() != szSyncGroupDN.ToLower())
                                {
                                    szName = sr.Properties["cn"] != null && sr.Properties["cn"].Count > 0 ? sr.Properties["cn"][0].ToString() : "";
                                }
                            }
                            else if (szObjectType.ToLower() == "contact")
                            {
                                szName = sr.Properties["mail"] != null && sr.Properties["mail"].Count > 0 ? sr.Properties["mail"][0].ToString() : "";
                            }

                            // A separate SQLite connection is opened and closed for each search
                            // result.
                            SQLite sqlite = new SQLite(installPath, instanceName, false);
                            string response = sqlite.GetLinkedUserGUID(szName, false);
                            sqlite.Close();

                            // Any response other than the empty string, including null, means the
                            // account is already linked, so it is not listed. Unnamed entries are
                            // skipped too.
                            if (response != string.Empty) { continue; }
                            if (szName == "") { continue; }

                            liLocalAccounts.Add(szName);
                            // Keyed by name, so two results with the same name both enter the list
                            // while the dictionary keeps only the later DN.
                            dicLocalDNs[szName] = szDN;
                        }
                    }
                }
                src.Dispose();
                dsLocalAD.Dispose();
                src = null;
                dsLocalAD = null;
                deLocalAD.Close();
                deLocalAD.Dispose();
                deLocalAD = null;
            }
            catch
            {
                // Rethrown so the calling tab load can show the error.
                throw;//the tab load shows the error
            }
        }

        /***
         * GetCloudAccounts() is a generic enumerator, 
         * rendering appropriate LDAP query per objectType
         * leveraged for displaying REMOTE AD accounts.
         ***/
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void GetCloudAccounts(string szObjectType, string szObjectName, ref List<string> liCloudAccounts)
        {
            try
            {
                string szLDAPFilter = "";
                switch (szObjectType.ToLower())
                {
                    case "user":
                        // Cloud objects are matched on the configured linking attribute for each
                        // type, not on a fixed attribute name.
                        szLDAPFilter = "(&(objectClass=user)" + "(" + szUserLinkingAttribute + "=" + EscapeLdapFilterValue(szObjectName) + "))";
                        break;
                    case "group":
                        szLDAPFilter = "(&(objectClass=group)" + "(" + szGroupLinkingAttribute + "=" + EscapeLdapFilterValue(szObjectName) + "))";
                        break;
                    case "contact":
                        szLDAPFilter = "(&(objectClass=contact)" + "(" + szContactLinkingAttribute + "=" + EscapeLdapFilterValue(szObjectName) + "))";
                        break;
                    default:
                        break;
                }

                switch (cSSL)
                {
                    case 1:
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                        break;
                    case 2:
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                        break;
                }
                AuthenticationTypes at;
                AuthenticationTypes atSSL = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                AuthenticationTypes atNoSSL = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                // Same TLS and bind choice as the local search, driven by cSSL.
                at = Convert.ToBoolean(cSSL) ? atSSL : atNoSSL;

                DirectoryEntry deCloudAD = new DirectoryEntry(string.Format("LDAP://{0}/{1}", szCloudDomain, szCloudADRoot), szCloudAdmin, szCloudAdminPwd, at);
                DirectorySearcher dsCloudAD = new DirectorySearcher(deCloudAD);
                dsCloudAD.PageSize = Int32.MaxValue;
                dsCloudAD.Filter = szLDAPFilter;
                dsCloudAD.PropertiesToLoad.Add("cn");
                dsCloudAD.PropertiesToLoad.Add("sAMAccountName");
                dsCloudAD.PropertiesToLoad.Add("DisplayName");
                SearchResultCollection src = dsCloudAD.FindAll();

                // Unlike the local search, every result is added: there is no sync-group exclusion
                // and no SQLite link check, and a missing attribute adds an empty string.
                if (src != null)
                {
                    IEnumerator ie = src.GetEnumerator();
                    while (ie.MoveNext())
                    {
                        SearchResult sr = ((SearchResult)ie.Current);

                        if (szObjectType.ToLower() == "user")
                        {
                            liCloudAccounts.Add( sr.Properties["DisplayName"] != null && sr.Properties["DisplayName"].Count > 0 ? sr.Properties["DisplayName"][0].ToString() : "" );
                        }
                        else if (szObjectType.ToLower() == "group")
                        {
                            liCloudAccounts.Add(sr.Properties["cn"] != null && sr.Properties["cn"].Count > 0 ? sr.Properties["cn"][0].ToString() : "");
                        }
                        else if (szObjectType.ToLower() == "contact")
                        {
                            // Contacts are reported by sAMAccountName here, whereas the local side
                            // reports them by mail.
                            liCloudAccounts.Add( sr.Properties["sAMAccountName"] != null && sr.Properties["sAMAccountName"].Count > 0 ? sr.Properties["sAMAccountName"][0].ToString() : "");
                        }
                    }
                }
                // Any exception in this method is swallowed. The list keeps whatever was added
                // before the failure, and the caller sees no error.
                src.Dispose();
                dsCloudAD.Dispose();
                src = null;
                dsCloudAD = null;
                deCloudAD.Close();
                deCloudAD.Dispose();
                deCloudAD = null;
            }
            catch
            {
            }

        }

        /// <summary>
        /// Asks ADOperations to map a local object, identified by GUID, account name and type, to
        /// the external side. It returns the resulting CloudGUID and sets szCloudUserCN to the
        /// response's UniqueIdentifier. It returns an empty string when no response comes back and
        /// null when an exception is thrown, so callers can tell the two apart.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string SetCloudGUIDAttrExternal(string szLocalObjectGUID, string szLocalObjectAccountName, string szObjectType, ref string szCloudUserCN)
        {
            ObjectResponseModel adOR = null;
            try
            {
                string szNewCloudGUIDAttrValue = string.Empty;
                // Built from the current text box values, so edits in the form take effect on the
                // next call.
                ADOperations adOp = new ADOperations("", LocalADRoot.Text, CloudADRoot.Text, instanceName, 0);
                // adOR is always null at this point, so MapExternalObject runs on every call.
                if (adOR == null)
                {
                    adOR = adOp.MapExternalObject(new MapObjectModel() { LocalGUID = szLocalObjectGUID, UniqueIdentifier = szLocalObjectAccountName, ObjectType = szObjectType });
                }
                if (adOR != null)
                {
                    szNewCloudGUIDAttrValue = adOR.CloudGUID; szCloudUserCN = adOR.UniqueIdentifier;
                }
                return szNewCloudGUIDAttrValue;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up an external object by cloud GUID and type and returns its UniqueIdentifier. The
        /// result is an empty string if there is no response and null if an exception is thrown.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetCloudObjectAccountExternal(string szUserGUID, string szObjectType)
        {
            ObjectResponseModel adOR = null;
            string szCloudAccount = string.Empty;
            try
            {
                ADOperations adOp = new ADOperations("", LocalADRoot.Text, CloudADRoot.Text, instanceName, 0);
                if (adOR == null)
                {
                    adOR = adOp.GetObjectDetails(new ObjectTemplateModel() { CloudGUID = szUserGUID, ObjectType = szObjectType });
                }
                if (adOR != null)
                {
                    szCloudAccount = adOR.UniqueIdentifier;
                }
            }
            catch
            {
                return null;
            }

            return szCloudAccount;
        }

        /// <summary>
        /// External counterpart of GetCloudAccounts. It passes the name and the lowercased type to
        /// GetObjectsList and appends each returned UniqueIdentifier, without checking for null or
        /// empty values.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void GetCloudAccountsExternal(string szObjectType, string szObjectName, ref List<string> liCloudAccounts)
        {
            try
            {
                // Lowercased once here, so the request carries the same casing the LDAP methods
                // switch on.
                szObjectType = szObjectType.ToLower();
                ADOperations adOp = new ADOperations("", LocalADRoot.Text, CloudADRoot.Text, instanceName, 0);
                ObjectListModel adOL = adOp.GetObjectsList(new ObjectTemplateModel() { UniqueIdentifier = szObjectName ,ObjectType = szObjectType });
                // A null list adds nothing, and any exception is swallowed, as in
                // GetCloudAccounts.
                if (adOL != null)
                {
                    foreach (ObjectResponseModel s in adOL.Objects)
                    {
                        liCloudAccounts.Add(s.UniqueIdentifier);
                    }
                }

            }
            catch
            {
            }
        }

    }
}
