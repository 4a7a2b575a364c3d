/*
 * Finds the users, groups or contacts in the local Active Directory that are members of a sync
 * group and do not carry a given linking value, and adds their identifiers to a caller-supplied
 * list. Both methods first find the group DN, then build an LDAP filter for the object type. Next
 * they set the TLS protocol and bind type from lSSL and search under the local admin credentials.
 * GetSyncedObjectsEx also checks each hit against the SQLite store and keeps only unlinked ones.
 * GetLocalAccounts drops empty names and the sync group itself, and records every kept account's
 * DN in dicLocalDNs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.DirectoryServices;

namespace GalmeTec
{
    public partial class Form5 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Appends to liSyncObjects without clearing it, so repeated calls accumulate entries.
        /// szObjectType must be "Users", "Groups" or "Contacts" (exact case, after trimming). Users
        /// are identified by their "logon" value, groups by "mail" and contacts by their objectGUID
        /// rendered as a Guid string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetSyncedObjectsEx(string szObjectType, string szObjectName, ref List<string> liSyncObjects)
        {
            // Declared outside the try so the per-result loop can reuse them for each search hit.
            string objectValue = default;
            ObviNex.SQLite database = default;
            string syncedValue = default;
            try
            {
                // Get user/group/contact list from local AD
                string objectType = szObjectType.Trim();
                // For any object type other than the three handled below, the filter stays an
                // empty string.
                string ldapFilter = "";
                string groupDn = "";
                // An explicitly configured group DN wins; only when it is empty is one derived
                // from the AD root.
                if (uniqueGroupDn == "")
                {
                    // Takes the text between the first '=' and the first ',' of the root. For
                    // "dc=corp,dc=local": equalsIndex 2, commaIndex 7, nameLength 5, Substring(3,
                    // 4) gives "corp", so groupDn becomes "ou=grp,ou=data,corp,dc=corp,dc=local".
                    // A root with no comma gives a negative length and Substring throws.
                    int equalsIndex = szLocalADRoot.IndexOf('=');
                    int commaIndex = szLocalADRoot.IndexOf(',');
                    int nameLength = commaIndex - equalsIndex;
                    string rootName = szLocalADRoot.Substring(equalsIndex + 1, nameLength - 1).ToString();
                    rootName = (rootName + ",");
                    groupDn = ("ou=grp,ou=data," + rootName + szLocalADRoot);
                }
                else
                {
                    groupDn = uniqueGroupDn;
                }
                if (objectType != null)
                {
                    // Each filter requires membership of groupDn and excludes entries whose
                    // linking attribute already equals the escaped object name. The attribute name
                    // itself comes from configuration and is inserted as is.
                    if (objectType == "Users")
                    {
                        ldapFilter = ("(&(objectCategory=person)(objectClass=user)(memberOf=" + groupDn + ")(!(" + szUserLinkingAttribute + "=" + EscapeLdapFilterValue(szObjectName) + ")))");
                    }
                    else
                    {
                        if (objectType == "Groups")
                        {
                            ldapFilter = ("(&(objectCategory=group)(objectClass=group)(memberOf=" + groupDn + ")(!(" + szGroupLinkingAttribute + "=" + EscapeLdapFilterValue(szObjectName) + ")))");
                        }
                        else
                        {
                            if (objectType == "Contacts")
                            {
                                ldapFilter = ("(&(objectCategory=person)(objectClass=contact)(memberOf=" + groupDn + ")(!(" + szContactLinkingAttribute + "=" + EscapeLdapFilterValue(szObjectName) + ")))");
                            }
                        }
                    }
                }
                // ServicePointManager.SecurityProtocol is process-wide, so this affects every
                // later .NET network call. A value of 0 leaves the current setting untouched.
                switch (lSSL)
                {
                    case 1:
                        {
                            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                            break;
                        }

                    case 2:
                        {
                            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                            break;
                        }

                    case 0:
                        {
                            break;
                        }
                }
                // Any nonzero lSSL binds over SSL. Zero binds with Kerberos/NTLM signing and
                // sealing instead.
                AuthenticationTypes authType = Convert.ToBoolean(lSSL)
                    ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer
                    : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                var ldapPath = ("LDAP://" + szLocalDomain + "/" + szLocalADRoot);
                var entry = new DirectoryEntry(ldapPath, szLocalAdmin, szLocalAdminPwd, authType);
                var searcher = new DirectorySearcher(entry);
                // A nonzero page size makes FindAll use paged searches, so results beyond the
                // server's size limit are still returned.
                searcher.PageSize = int.MaxValue;
                searcher.Filter = ldapFilter;
                // Only the attributes used to build identifiers are requested; each branch below
                // reads just the one for its type.
                searcher.PropertiesToLoad.Add("logon");
                searcher.PropertiesToLoad.Add("mail");
                searcher.PropertiesToLoad.Add("objectGUID");
                SearchResultCollection results = searcher.FindAll();
                if (results != null)
                {
                    foreach (SearchResult result in results)
                    {
                        // Reset per result so a value from the previous entry cannot leak into
                        // this one when the attribute is missing.
                        objectValue = "";
                        if (objectType == "Users")
                        {
                            string userValue = "";
                            if (result.Properties["logon"] != null && result.Properties["logon"].Count > 0)
                            {
                                userValue = result.Properties["logon"][0].ToString();
                            }
                            objectValue = userValue;
                        }
                        else if (objectType == "Groups")
                        {
                            string groupValue = "";
                            if (result.Properties["mail"] != null && result.Properties["mail"].Count > 0)
                            {
                                groupValue = result.Properties["mail"][0].ToString();
                            }
                            objectValue = groupValue;
                        }
                        else if (objectType == "Contacts")
                        {
                            string contactValue = "";
                            if (result.Properties["objectGUID"] != null && result.Properties["objectGUID"].Count > 0)
                            {
                                // objectGUID arrives as a 16-byte array; the Guid constructor
                                // turns it into the standard hyphenated string form.
                                contactValue = new Guid((byte[])result.Properties["objectGUID"][0]).ToString();
                            }
                            objectValue = contactValue;
                        }

                        // A fresh SQLite connection is opened and closed for every search result,
                        // so cost grows with the number of hits.
                        database = new ObviNex.SQLite(installPath, instanceName, false);
                        syncedValue = database.GetLinkedUserGUID(objectValue, false);
                        database.Close();
                        // A non-empty linked GUID means the object is already synchronised, so it
                        // is skipped. A null return also differs from string.Empty and is skipped
                        // too.
                        if (syncedValue != string.Empty)
                        {
                            continue;
                        }
                        // An entry lacking its identifying attribute reaches here as "", and it is
                        // added if the store reports no link for "".
                        liSyncObjects.Add(objectValue);
                    }
                }
                results.Dispose();
                searcher.Dispose();
                entry.Close();
                entry.Dispose();
            }
            catch
            {
                throw;//the tab load shows the error
            }
        }

        /// <summary>
        /// Uses the same group DN, filter, TLS and bind rules as GetSyncedObjectsEx, but does not
        /// consult the SQLite store. Groups whose DN matches szSyncGroupDN are left out. Each kept
        /// name is appended to liLocalAccounts and mapped to its DN in dicLocalDNs; both
        /// collections are only added to, never cleared.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetLocalAccounts(string szObjectType, string szObjectName, ref List<string> liLocalAccounts, string szSyncGroupDN)
        {
            // Reset for every result inside the loop so each entry starts empty.
            string accountName = default, accountDn = default;
            try
            {
                // Get user/group/contact list from local AD
                string objectType = szObjectType.Trim();
                string ldapFilter = "";
                string groupDn = "";
                if (uniqueGroupDn == "")
                {
                    int equalsIndex = szLocalADRoot.IndexOf('=');
                    int commaIndex = szLocalADRoot.IndexOf(',');
                    int nameLength = commaIndex - equalsIndex;
                    string rootName = szLocalADRoot.Substring(equalsIndex + 1, nameLength - 1).ToString();
                    rootName = (rootName + ",");
                    groupDn = ("ou=grp,ou=data," + rootName + szLocalADRoot);
                }
                else
                {
                    groupDn = uniqueGroupDn;
                }
                if (objectType != null)
                {
                    if (objectType == "Users")
                    {
                        ldapFilter = ("(&(objectCategory=person)(objectClass=user)(memberOf=" + groupDn + ")(!(" + szUserLinkingAttribute + "=" + EscapeLdapFilterValue(szObjectName) + ")))");
                    }
                    else
                    {
                        if (objectType == "Groups")
                        {
                            ldapFilter = ("(&(objectCategory=group)(objectClass=group)(memberOf=" + groupDn + ")(!(" + szGroupLinkingAttribute + "=" + EscapeLdapFilterValue(szObjectName) + ")))");
                        }
                        else
                        {
                            if (objectType == "Contacts")
                            {
                                ldapFilter = ("(&(objectCategory=person)(objectClass=contact)(memberOf=" + groupDn + ")(!(" + szContactLinkingAttribute + "=" + EscapeLdapFilterValue(szObjectName) + ")))");
                            }
                        }
                    }
                }
                switch (lSSL)
                {
                    case 1:
                        {
                            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                            break;
                        }

                    case 2:
                        {
                            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                            break;
                        }

                    case 0:
                        {
                            break;
                        }
                }
                AuthenticationTypes authType = Convert.ToBoolean(lSSL)
                    ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer
                    : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                var ldapPath = ("LDAP://" + szLocalDomain + "/" + szLocalADRoot);
                var entry = new DirectoryEntry(ldapPath, szLocalAdmin, szLocalAdminPwd, authType);
                var searcher = new DirectorySearcher(entry);
                searcher.PageSize = int.MaxValue;
                searcher.Filter = ldapFilter;
                searcher.PropertiesToLoad.Add("logon");
                searcher.PropertiesToLoad.Add("mail");
                // distinguishedName is needed here both for excluding the sync group and for
                // filling dicLocalDNs.
                searcher.PropertiesToLoad.Add("distinguishedName");
                searcher.PropertiesToLoad.Add("objectGUID");
                SearchResultCollection results = searcher.FindAll();
                if (results != null)
                {
                    if (results.Count > 0)
                    {
                        foreach (SearchResult result in results)
                        {
                            accountName = "";
                            accountDn = "";
                            // The DN is read for every object type before the type-specific name
                            // is chosen.
                            if (result.Properties["distinguishedName"] != null && result.Properties["distinguishedName"].Count > 0)
                            {
                                accountDn = result.Properties["distinguishedName"][0].ToString();
                            }

                            if (objectType == "Users")
                            {
                                string userValue = "";
                                if (result.Properties["logon"] != null && result.Properties["logon"].Count > 0)
                                {
                                    userValue = result.Properties["logon"][0].ToString();
                                }
                                accountName = userValue;
                            }
                            else if (objectType == "Groups")
                            {
                                // Compared after trimming but case-sensitively, so a DN differing
                                // only in letter case is not excluded. szSyncGroupDN is
                                // dereferenced only on this branch, so a null value throws only
                                // for groups.
                                if (accountDn.Trim() != szSyncGroupDN.Trim())
                                {
                                    string groupValue = "";
                                    if (result.Properties["mail"] != null && result.Properties["mail"].Count > 0)
                                    {
                                        groupValue = result.Properties["mail"][0].ToString();
                                    }
                                    // When the DN matches the sync group, accountName stays "" and
                                    // the entry is dropped by the empty-name check below.
                                    accountName = groupValue;
                                }
                            }
                            else if (objectType == "Contacts")
                            {
                                string contactValue = "";
                                if (result.Properties["objectGUID"] != null && result.Properties["objectGUID"].Count > 0)
                                {
                                    contactValue = new Guid((byte[])result.Properties["objectGUID"][0]).ToString();
                                }
                                accountName = contactValue;
                            }

                            // Drops both the excluded sync group and any entry missing its
                            // identifying attribute, so "" never reaches the list or dictionary.
                            if (accountName == "")
                            {
                                continue;
                            }
                            liLocalAccounts.Add(accountName);
                            // The indexer overwrites on a repeated name, keeping the last DN seen.
                            // The list, however, receives the name again.
                            dicLocalDNs[accountName] = accountDn;
                        }
                    }
                }
                results.Dispose();
                searcher.Dispose();
                entry.Close();
                entry.Dispose();
            }

            catch
            {
                throw;//the tab load shows the error
            }
        }
    }
}
