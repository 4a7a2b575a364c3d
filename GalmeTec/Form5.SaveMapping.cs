/*
 * Saves the mappings chosen in three grids (users, groups, contacts). For each chosen row it finds
 * the on-premises directory object over LDAP, links it to a cloud counterpart through helper
 * calls, enables sync for the object and logs the action. It first reads a registry flag that
 * allows renaming cloud users. It then picks one of two parallel paths by comparing ServiceName
 * for the current instance with ServiceName for a fixed value, and each path walks ListUsers,
 * ListGroups and ListContacts in that order. On the first path the cloud GUID is stored in the
 * instance SQLite database; on the second it is written into a configured linking attribute on the
 * directory object. Any failure marks the save as failed, which the form reports through
 * DialogResult before closing.
 */
namespace GalmeTec
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using ObviNex;

    public partial class Form5 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Click handler for saving. The outcome is reported only through DialogResult: OK when no
        /// exception was caught anywhere, Abort otherwise. The form closes on both paths.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SaveMapping_Click(object sender, EventArgs e)
        {
            // Stays false unless the registry value read below matches. On both paths it gates the
            // RenameCloudUser call for Office365 users.
            bool bRenameCloudUsers = false;
            // Starts true and is only ever cleared. A failure inside a row's own try block turns
            // the final result into Abort, while later rows in the same grid are still tried.
            bool bSaved = true;
            RegistryKey oLocalMachine = default(RegistryKey);
            // Only this hive handle and the subkey below are used; both are closed before any
            // directory work starts.
            oLocalMachine = Registry.LocalMachine;

            RegistryKey key = null;
            // Opened writable under HKLM, with the instance name as the last path part. OpenSubKey
            // returns null when the key does not exist, and the try below absorbs that case.
            key = oLocalMachine.OpenSubKey((string)DecryptString(900) + (string)DecryptString(644) + instanceName, true);
            try
            {
                // When the value is missing, GetValue returns the default 0, so Convert.ToString
                // gives "0". The flag is true only when the text equals the decrypted comparison
                // string. A null key throws here, and the empty catch leaves the flag false.
                bRenameCloudUsers = Convert.ToString(key.GetValue((string)DecryptString(25524), 0)) == (string)DecryptString(1734);
            }
            catch
            {
            }
            // Guarded because the key is null when the subkey was missing; nothing later in the
            // handler reads the registry.
            if (key != null)
            {
                key.Close();
            }
            oLocalMachine.Close();

            // Chooses between two otherwise parallel paths. This branch uses the Ex cloud helpers
            // for Office365 and stores links in the instance database. The code after it uses the
            // plain helpers and writes the link into a directory attribute.
            if (ServiceName(instanceName) != ServiceName((string)DecryptString(0)))
            {
                try
                {
                    // A throw from the cloud account lookup below sits outside the per-row try. It
                    // therefore reaches the outer catch and skips all remaining users, groups and
                    // contacts.
                    foreach (DataGridViewRow x in ListUsers.Rows)
                    {
                        bool UPNExist = false;
                        // The cloud lookup runs for any row with a column 2 value, whether or not
                        // column 0 holds the marker. Its result only matters for marked rows.
                        if (x.Cells[2].Value != null)
                        {
                            List<string> Existingupns = new List<string>();

                            // Office365 connectors use the Ex lookup on this path, and any other
                            // connector type uses the external lookup. Both fill Existingupns by
                            // reference.
                            if (connectorType == Connector.Office365)
                            {
                                GetCloudAccountsEx((string)DecryptString(10202), x.Cells[2].Value.ToString(), ref Existingupns);
                            }
                            else
                            {
                                GetCloudAccountsExternal((string)DecryptString(10202), x.Cells[2].Value.ToString(), ref Existingupns);
                            }
                            // List.Contains uses exact, case-sensitive string equality, so a
                            // returned name that differs only in case does not set UPNExist.
                            UPNExist = Existingupns.Contains(x.Cells[2].Value.ToString());
                        }

                        // A row is processed only when column 0 equals the marker string and
                        // column 2 is filled. Column 1 is read later without a null check, so a
                        // missing value there throws inside the row's try and marks the save as
                        // failed.
                        if (x.Cells[0].Value != null &&
                            x.Cells[0].Value.ToString() == (string)DecryptString(25568) &&
                            x.Cells[2].Value != null)
                        {
                            // A row is accepted when its cloud name was in the originally loaded
                            // list or the live lookup found it. Example: if two marked rows share
                            // the column 2 value u, the first removes u from liOriginalCloudUPNs,
                            // and the second passes only if UPNExist is true.
                            if (liOriginalCloudUPNs.Contains(x.Cells[2].Value.ToString()) || UPNExist)
                            {
                                try
                                {
                                    // Remove deletes one occurrence and returns false without
                                    // throwing when the value is absent, which happens when only
                                    // UPNExist admitted the row.
                                    liOriginalCloudUPNs.Remove(x.Cells[2].Value.ToString());
                                    // Search root path, built from a decrypted prefix followed by
                                    // the local domain and AD root fields.
                                    string findDomain = (string)DecryptString(22632) + szLocalDomain + szLocalADRoot;
                                    // ServicePointManager.SecurityProtocol is process-wide, so
                                    // this setting applies to later connections the process opens.
                                    // Values of lSSL other than 1 and 2 leave it as it was.
                                    switch (lSSL)
                                    {
                                        case 1:
                                            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                                            break;
                                        case 2:
                                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                            break;
                                    }
                                    AuthenticationTypes oAuthType = default(AuthenticationTypes);
                                    // Any nonzero lSSL binds over SSL; zero asks for signing and
                                    // sealing on the connection instead.
                                    if (Convert.ToBoolean(lSSL))
                                    {
                                        oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                                    }
                                    else
                                    {
                                        oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                                    }
                                    // Uses the stored admin name and password. DirectoryEntry
                                    // binds lazily, so a bad path or bad credentials surface at
                                    // FindOne and land in this row's catch.
                                    DirectoryEntry dLookupRootDN = new DirectoryEntry(findDomain, szLocalAdmin, szLocalAdminPwd, oAuthType);
                                    DirectorySearcher oSearcher = new DirectorySearcher(dLookupRootDN);
                                    // A nonzero page size turns on paged results. FindOne still
                                    // returns only the first matching entry.
                                    oSearcher.PageSize = int.MaxValue;
                                    // Column 1 is escaped before it goes between the decrypted
                                    // filter prefix and the shared suffix, so special characters
                                    // in the name match literally instead of changing the filter.
                                    oSearcher.Filter = (string)DecryptString(24768) + EscapeLdapFilterValue(x.Cells[1].Value.ToString()) + (string)DecryptString(24898);

                                    // When nothing matches, FindOne returns null. The row is then
                                    // skipped without linking or logging, and the save is not
                                    // marked as failed, although its cloud name has already been
                                    // removed from the list.
                                    SearchResult result = oSearcher.FindOne();
                                    if (result != null)
                                    {
                                        // The object's own GUID, as a string, is passed to the
                                        // cloud helper as the local identity.
                                        DirectoryEntry user = result.GetDirectoryEntry();
                                        string strLocalGUID = user.Guid.ToString();
                                        string CloudUPNToset = "";
                                        string OnPremUPN = "";
                                        // Takes the first value of the property named by
                                        // DecryptString(25580) from the search result. It stays
                                        // empty when the property is missing, which turns off the
                                        // rename check below.
                                        if (result.Properties[(string)DecryptString(25580)] != null && result.Properties[(string)DecryptString(25580)].Count > 0)
                                        {
                                            OnPremUPN = result.Properties[(string)DecryptString(25580)][0].ToString();
                                        }
                                        string CloudGUID = string.Empty;
                                        // The helper receives the local GUID, the cloud name and a
                                        // type argument. It returns the cloud GUID used for
                                        // linking and fills CloudUPNToset by reference for the
                                        // rename comparison.
                                        if (connectorType == Connector.Office365)
                                        {
                                            CloudGUID = SetCloudGUIDAttrEx(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(10202), ref CloudUPNToset);
                                        }
                                        else
                                        {
                                            CloudGUID = SetCloudGUIDAttrExternal(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(10202), ref CloudUPNToset);
                                        }

                                        //Compare if On-Premises UPN differs from the Cloud UPN
                                        if (bRenameCloudUsers && OnPremUPN != string.Empty && OnPremUPN != CloudUPNToset && connectorType == Connector.Office365)
                                        {
                                            // Example: with the flag set, OnPremUPN a@x,
                                            // CloudUPNToset b@x and an Office365 connector,
                                            // RenameCloudUser is called with the cloud GUID, b@x
                                            // and a@x.
                                            RenameCloudUser(CloudGUID, CloudUPNToset, OnPremUPN);
                                        }

                                        // On this path the link goes into the instance database
                                        // instead of a directory attribute. A new handle is opened
                                        // and closed for each row.
                                        SQLite instanceDB = new SQLite(installPath, instanceName, false);
                                        // The key is the value of the property named by
                                        // DecryptString(23080); Convert.ToString turns a missing
                                        // value into an empty string.
                                        instanceDB.SetLinkedUserGUID(Convert.ToString(user.Properties[(string)DecryptString(23080)].Value), CloudGUID, false);
                                        instanceDB.Close();
                                        // Runs after the database handle is already closed, so a
                                        // directory error here leaves the database link in place
                                        // while the row is still reported as failed.
                                        user.CommitChanges();
                                        attObj.EnableObjectSync(Convert.ToString(user.Properties["distinguishedName"].Value), "", true);//the jobs sync the members of the sync group
                                        user.Close();
                                        user.Dispose();

                                        // A separate handle built with the push URL and security
                                        // key records the action. The message is a decrypted
                                        // prefix with column 1 and column 2 appended directly.
                                        SQLite pushDB = new SQLite(installPath, pushURL, securityKey, instanceName, true);
                                        pushDB.LogAction(sessionId, sessionName, (string)DecryptString(25588) + x.Cells[1].Value.ToString() + x.Cells[2].Value.ToString(), pushNotifications);
                                        pushDB.Close();
                                    }

                                    // The searcher and root entry are released at the end of each
                                    // row, so every row opens its own connection.
                                    oSearcher.Dispose();
                                    dLookupRootDN.Close();
                                    dLookupRootDN.Dispose();
                                }
                                catch (Exception)
                                {
                                    // Only records the failure. The loop continues with the next
                                    // user, and this row's name has already been taken out of
                                    // liOriginalCloudUPNs.
                                    bSaved = false;
                                }
                            }
                        }
                    }

                    // Groups must have their cloud name in liOriginalCloudSAMs. There is no live
                    // existence check as there is for users, so a name outside the originally
                    // loaded list is skipped without marking a failure.
                    foreach (DataGridViewRow x in ListGroups.Rows)
                    {
                        if (x.Cells[0].Value != null &&
                            x.Cells[0].Value.ToString() == (string)DecryptString(25568) &&
                            x.Cells[2].Value != null &&
                            liOriginalCloudSAMs.Contains(x.Cells[2].Value.ToString()))
                        {
                            try
                            {
                                // Because the name is removed here, a second marked row with the
                                // same column 2 value fails the Contains check above and is not
                                // linked.
                                liOriginalCloudSAMs.Remove(x.Cells[2].Value.ToString());
                                string findDomain = (string)DecryptString(22632) + szLocalDomain + szLocalADRoot;
                                switch (lSSL)
                                {
                                    case 1:
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                                        break;
                                    case 2:
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                        break;
                                }
                                AuthenticationTypes oAuthType = default(AuthenticationTypes);
                                if (Convert.ToBoolean(lSSL))
                                {
                                    oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                                }
                                else
                                {
                                    oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                                }
                                DirectoryEntry dLookupRootDN = new DirectoryEntry(findDomain, szLocalAdmin, szLocalAdminPwd, oAuthType);
                                DirectorySearcher oSearcher = new DirectorySearcher(dLookupRootDN);
                                oSearcher.PageSize = int.MaxValue;
                                // The same escaped column 1 value as for users, but with the group
                                // filter prefix; the closing suffix is shared by all three grids.
                                oSearcher.Filter = (string)DecryptString(24908) + EscapeLdapFilterValue(x.Cells[1].Value.ToString()) + (string)DecryptString(24898);

                                SearchResult result = oSearcher.FindOne();
                                if (result != null)
                                {
                                    // Despite the variable name, this holds the matched group
                                    // entry.
                                    DirectoryEntry user = result.GetDirectoryEntry();
                                    string strLocalGUID = user.Guid.ToString();
                                    string CloudUPNToset = "";
                                    string CloudGUID = string.Empty;
                                    if (connectorType == Connector.Office365)
                                    {
                                        // Called with DecryptString(21786) in place of the
                                        // argument the user loop passes. CloudUPNToset is filled
                                        // but not used for groups, and no rename happens.
                                        CloudGUID = SetCloudGUIDAttrEx(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(21786), ref CloudUPNToset);
                                    }
                                    else
                                    {
                                        CloudGUID = SetCloudGUIDAttrExternal(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(21786), ref CloudUPNToset);
                                    }

                                    // The database key comes from the property named by
                                    // DecryptString(23118), not the one read for users.
                                    SQLite instanceDB = new SQLite(installPath, instanceName, false);
                                    instanceDB.SetLinkedUserGUID(Convert.ToString(user.Properties[(string)DecryptString(23118)].Value), CloudGUID, false);
                                    instanceDB.Close();
                                    user.CommitChanges();
                                    attObj.EnableObjectSync(Convert.ToString(user.Properties["distinguishedName"].Value), "", true);//the jobs sync the members of the sync group
                                    user.Close();
                                    user.Dispose();

                                    SQLite pushDB = new SQLite(installPath, pushURL, securityKey, instanceName, true);
                                    pushDB.LogAction(sessionId, sessionName, (string)DecryptString(25650) + x.Cells[1].Value.ToString() + x.Cells[2].Value.ToString(), pushNotifications);
                                    pushDB.Close();
                                }

                                oSearcher.Dispose();
                                dLookupRootDN.Close();
                                dLookupRootDN.Dispose();
                            }
                            catch
                            {
                                // As in the user loop, a failure marks Abort and processing
                                // continues with the next group.
                                bSaved = false;
                            }
                        }
                    }

                    // Contacts follow the group pattern. They are gated by
                    // liOriginalCloudContactName and use their own filter prefix, helper argument,
                    // key property and log prefix.
                    foreach (DataGridViewRow x in ListContacts.Rows)
                    {
                        if (x.Cells[0].Value != null &&
                            x.Cells[0].Value.ToString() == (string)DecryptString(25568) &&
                            x.Cells[2].Value != null &&
                            liOriginalCloudContactName.Contains(x.Cells[2].Value.ToString()))
                        {
                            try
                            {
                                // The name is consumed before the directory work, so if this row
                                // later fails, another marked row with the same name is not tried.
                                liOriginalCloudContactName.Remove(x.Cells[2].Value.ToString());
                                string findDomain = (string)DecryptString(22632) + szLocalDomain + szLocalADRoot;
                                switch (lSSL)
                                {
                                    case 1:
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                                        break;
                                    case 2:
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                        break;
                                }
                                AuthenticationTypes oAuthType = default(AuthenticationTypes);
                                if (Convert.ToBoolean(lSSL))
                                {
                                    oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                                }
                                else
                                {
                                    oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                                }
                                DirectoryEntry dLookupRootDN = new DirectoryEntry(findDomain, szLocalAdmin, szLocalAdminPwd, oAuthType);
                                DirectorySearcher oSearcher = new DirectorySearcher(dLookupRootDN);
                                oSearcher.PageSize = int.MaxValue;
                                // Contact filter prefix from DecryptString(24994) around the
                                // escaped column 1 value.
                                oSearcher.Filter = (string)DecryptString(24994) + EscapeLdapFilterValue(x.Cells[1].Value.ToString()) + (string)DecryptString(24898);

                                SearchResult result = oSearcher.FindOne();
                                if (result != null)
                                {
                                    DirectoryEntry user = result.GetDirectoryEntry();
                                    string strLocalGUID = user.Guid.ToString();
                                    string CloudUPNToset = "";
                                    string CloudGUID = string.Empty;
                                    if (connectorType == Connector.Office365)
                                    {
                                        // The helper argument here is DecryptString(21800),
                                        // separate from the values used for users and groups.
                                        CloudGUID = SetCloudGUIDAttrEx(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(21800), ref CloudUPNToset);
                                    }
                                    else
                                    {
                                        CloudGUID = SetCloudGUIDAttrExternal(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(21800), ref CloudUPNToset);
                                    }

                                    SQLite instanceDB = new SQLite(installPath, instanceName, false);
                                    // The database key is read from the property named by
                                    // DecryptString(23150).
                                    instanceDB.SetLinkedUserGUID(Convert.ToString(user.Properties[(string)DecryptString(23150)].Value), CloudGUID, false);
                                    instanceDB.Close();
                                    user.CommitChanges();
                                    attObj.EnableObjectSync(Convert.ToString(user.Properties["distinguishedName"].Value), "", true);//the jobs sync the members of the sync group
                                    user.Close();
                                    user.Dispose();

                                    SQLite pushDB = new SQLite(installPath, pushURL, securityKey, instanceName, true);
                                    pushDB.LogAction(sessionId, sessionName, (string)DecryptString(25714) + x.Cells[1].Value.ToString() + x.Cells[2].Value.ToString(), pushNotifications);
                                    pushDB.Close();
                                }

                                oSearcher.Dispose();
                                dLookupRootDN.Close();
                                dLookupRootDN.Dispose();
                            }
                            catch
                            {
                                bSaved = false;
                            }
                        }
                    }
                }
                catch
                {
                    // Reached only for errors outside a row's try block, such as a failed cloud
                    // account lookup in the user loop. Every row not yet processed is skipped.
                    bSaved = false;
                }

                // Reports the outcome and closes. The return keeps execution out of the second
                // path below.
                this.DialogResult = bSaved ? DialogResult.OK : DialogResult.Abort;
                this.Close();
                return;
            }

            // Second path, reached when both ServiceName calls return equal values. The cloud GUID
            // from the helpers is written into the configured linking attribute on each directory
            // object instead of the database.
            try
            {
                // Uses GetCloudAccounts and SetCloudGUIDAttr for Office365, the non-Ex variants.
                // The external helpers are the same as on the first path.
                foreach (DataGridViewRow x in ListUsers.Rows)
                {
                    bool UPNExist = false;
                    // As on the first path, this lookup runs outside the per-row try, so its
                    // failure ends all processing through the outer catch.
                    if (x.Cells[2].Value != null)
                    {
                        List<string> Existingupns = new List<string>();

                        if (connectorType == Connector.Office365)
                        {
                            GetCloudAccounts((string)DecryptString(10202), x.Cells[2].Value.ToString(), ref Existingupns);
                        }
                        else
                        {
                            GetCloudAccountsExternal((string)DecryptString(10202), x.Cells[2].Value.ToString(), ref Existingupns);
                        }
                        UPNExist = Existingupns.Contains(x.Cells[2].Value.ToString());
                    }

                    if (x.Cells[0].Value != null &&
                        x.Cells[0].Value.ToString() == (string)DecryptString(25568) &&
                        x.Cells[2].Value != null)
                    {
                        // Same admission rule as the first path: the name is in the original list
                        // or the live lookup found it.
                        if (liOriginalCloudUPNs.Contains(x.Cells[2].Value.ToString()) || UPNExist)
                        {
                            try
                            {
                                liOriginalCloudUPNs.Remove(x.Cells[2].Value.ToString());
                                string findDomain = (string)DecryptString(22632) + szLocalDomain + szLocalADRoot;
                                switch (lSSL)
                                {
                                    case 1:
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                                        break;
                                    case 2:
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                        break;
                                }
                                AuthenticationTypes oAuthType = default(AuthenticationTypes);
                                if (Convert.ToBoolean(lSSL))
                                {
                                    oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                                }
                                else
                                {
                                    oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                                }
                                DirectoryEntry dLookupRootDN = new DirectoryEntry(findDomain, szLocalAdmin, szLocalAdminPwd, oAuthType);
                                DirectorySearcher oSearcher = new DirectorySearcher(dLookupRootDN);
                                oSearcher.PageSize = int.MaxValue;
                                oSearcher.Filter = (string)DecryptString(24768) + EscapeLdapFilterValue(x.Cells[1].Value.ToString()) + (string)DecryptString(24898);

                                SearchResult result = oSearcher.FindOne();
                                if (result != null)
                                {
                                    DirectoryEntry user = result.GetDirectoryEntry();
                                    string strLocalGUID = user.Guid.ToString();
                                    string CloudUPNToset = "";
                                    string OnPremUPN = "";
                                    if (result.Properties[(string)DecryptString(25580)] != null && result.Properties[(string)DecryptString(25580)].Count > 0)
                                    {
                                        OnPremUPN = result.Properties[(string)DecryptString(25580)][0].ToString();
                                    }
                                    string CloudGUID = string.Empty;
                                    if (connectorType == Connector.Office365)
                                    {
                                        // The non-Ex helper for Office365 on this path. The cloud
                                        // GUID it returns is what gets stored on the object below.
                                        CloudGUID = SetCloudGUIDAttr(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(10202), ref CloudUPNToset);
                                    }
                                    else
                                    {
                                        CloudGUID = SetCloudGUIDAttrExternal(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(10202), ref CloudUPNToset);
                                    }

                                    //Compare if On-Premises UPN differs from the Cloud UPN
                                    if (bRenameCloudUsers && OnPremUPN != string.Empty && OnPremUPN != CloudUPNToset && connectorType == Connector.Office365)
                                    {
                                        RenameCloudUser(CloudGUID, CloudUPNToset, OnPremUPN);
                                    }

                                    // Writes the cloud GUID into the attribute named by
                                    // szUserLinkingAttribute. The change reaches the directory
                                    // only at CommitChanges on the next line.
                                    user.Properties[szUserLinkingAttribute].Value = CloudGUID;
                                    user.CommitChanges();
                                    attObj.EnableObjectSync(Convert.ToString(user.Properties["distinguishedName"].Value), "", true);//the jobs sync the members of the sync group
                                    user.Close();
                                    user.Dispose();

                                    SQLite pushDB = new SQLite(installPath, pushURL, securityKey, instanceName, true);
                                    pushDB.LogAction(sessionId, sessionName, (string)DecryptString(25588) + x.Cells[1].Value.ToString() + x.Cells[2].Value.ToString(), pushNotifications);
                                    pushDB.Close();
                                }

                                oSearcher.Dispose();
                                dLookupRootDN.Close();
                                dLookupRootDN.Dispose();
                            }
                            catch (Exception)
                            {
                                // If the exception came before CommitChanges, the object's linking
                                // attribute is left as it was, and the save still ends as Abort.
                                bSaved = false;
                            }
                        }
                    }
                }

                // Group mapping writes to szGroupLinkingAttribute. As on the first path, the name
                // must be in liOriginalCloudSAMs.
                foreach (DataGridViewRow x in ListGroups.Rows)
                {
                    if (x.Cells[0].Value != null &&
                        x.Cells[0].Value.ToString() == (string)DecryptString(25568) &&
                        x.Cells[2].Value != null &&
                        liOriginalCloudSAMs.Contains(x.Cells[2].Value.ToString()))
                    {
                        try
                        {
                            liOriginalCloudSAMs.Remove(x.Cells[2].Value.ToString());
                            string findDomain = (string)DecryptString(22632) + szLocalDomain + szLocalADRoot;
                            switch (lSSL)
                            {
                                case 1:
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                                    break;
                                case 2:
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                    break;
                            }
                            AuthenticationTypes oAuthType = default(AuthenticationTypes);
                            if (Convert.ToBoolean(lSSL))
                            {
                                oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                            }
                            else
                            {
                                oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                            }
                            DirectoryEntry dLookupRootDN = new DirectoryEntry(findDomain, szLocalAdmin, szLocalAdminPwd, oAuthType);
                            DirectorySearcher oSearcher = new DirectorySearcher(dLookupRootDN);
                            oSearcher.PageSize = int.MaxValue;
                            oSearcher.Filter = (string)DecryptString(24908) + EscapeLdapFilterValue(x.Cells[1].Value.ToString()) + (string)DecryptString(24898);

                            SearchResult result = oSearcher.FindOne();
                            if (result != null)
                            {
                                DirectoryEntry user = result.GetDirectoryEntry();
                                string strLocalGUID = user.Guid.ToString();
                                string CloudUPNToset = "";
                                string CloudGUID = string.Empty;
                                if (connectorType == Connector.Office365)
                                {
                                    // Gets the same DecryptString(21786) argument as the first
                                    // path's group branch, but through the non-Ex Office365
                                    // helper.
                                    CloudGUID = SetCloudGUIDAttr(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(21786), ref CloudUPNToset);
                                }
                                else
                                {
                                    CloudGUID = SetCloudGUIDAttrExternal(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(21786), ref CloudUPNToset);
                                }

                                // Stores the cloud GUID in the group linking attribute, which is a
                                // separate field from the user one.
                                user.Properties[szGroupLinkingAttribute].Value = CloudGUID;
                                user.CommitChanges();
                                attObj.EnableObjectSync(Convert.ToString(user.Properties["distinguishedName"].Value), "", true);//the jobs sync the members of the sync group
                                user.Close();
                                user.Dispose();

                                SQLite pushDB = new SQLite(installPath, pushURL, securityKey, instanceName, true);
                                // Logged with the group prefix DecryptString(25650), and only when
                                // a directory match was found.
                                pushDB.LogAction(sessionId, sessionName, (string)DecryptString(25650) + x.Cells[1].Value.ToString() + x.Cells[2].Value.ToString(), pushNotifications);
                                pushDB.Close();
                            }

                            oSearcher.Dispose();
                            dLookupRootDN.Close();
                            dLookupRootDN.Dispose();
                        }
                        catch
                        {
                            bSaved = false;
                        }
                    }
                }

                // Contact mapping mirrors the group loop and writes to szContactLinkingAttribute.
                foreach (DataGridViewRow x in ListContacts.Rows)
                {
                    if (x.Cells[0].Value != null &&
                        x.Cells[0].Value.ToString() == (string)DecryptString(25568) &&
                        x.Cells[2].Value != null &&
                        liOriginalCloudContactName.Contains(x.Cells[2].Value.ToString()))
                    {
                        try
                        {
                            // Once removed, a later marked row with the same contact name is
                            // skipped.
                            liOriginalCloudContactName.Remove(x.Cells[2].Value.ToString());
                            string findDomain = (string)DecryptString(22632) + szLocalDomain + szLocalADRoot;
                            switch (lSSL)
                            {
                                case 1:
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                                    break;
                                case 2:
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                    break;
                            }
                            AuthenticationTypes oAuthType = default(AuthenticationTypes);
                            if (Convert.ToBoolean(lSSL))
                            {
                                oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                            }
                            else
                            {
                                oAuthType = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                            }
                            DirectoryEntry dLookupRootDN = new DirectoryEntry(findDomain, szLocalAdmin, szLocalAdminPwd, oAuthType);
                            DirectorySearcher oSearcher = new DirectorySearcher(dLookupRootDN);
                            oSearcher.PageSize = int.MaxValue;
                            oSearcher.Filter = (string)DecryptString(24994) + EscapeLdapFilterValue(x.Cells[1].Value.ToString()) + (string)DecryptString(24898);

                            SearchResult result = oSearcher.FindOne();
                            if (result != null)
                            {
                                DirectoryEntry user = result.GetDirectoryEntry();
                                string strLocalGUID = user.Guid.ToString();
                                string CloudUPNToset = "";
                                string CloudGUID = string.Empty;
                                if (connectorType == Connector.Office365)
                                {
                                    CloudGUID = SetCloudGUIDAttr(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(21800), ref CloudUPNToset);
                                }
                                else
                                {
                                    CloudGUID = SetCloudGUIDAttrExternal(strLocalGUID, x.Cells[2].Value.ToString(), (string)DecryptString(21800), ref CloudUPNToset);
                                }

                                // Contacts use szContactLinkingAttribute, which is held in a field
                                // separate from the user and group attribute names.
                                user.Properties[szContactLinkingAttribute].Value = CloudGUID;
                                user.CommitChanges();
                                attObj.EnableObjectSync(Convert.ToString(user.Properties["distinguishedName"].Value), "", true);//the jobs sync the members of the sync group
                                user.Close();
                                user.Dispose();

                                SQLite pushDB = new SQLite(installPath, pushURL, securityKey, instanceName, true);
                                pushDB.LogAction(sessionId, sessionName, (string)DecryptString(25714) + x.Cells[1].Value.ToString() + x.Cells[2].Value.ToString(), pushNotifications);
                                pushDB.Close();
                            }

                            oSearcher.Dispose();
                            dLookupRootDN.Close();
                            dLookupRootDN.Dispose();
                        }
                        catch
                        {
                            // Marks Abort; the loop moves on to the next contact.
                            bSaved = false;
                        }
                    }
                }
            }
            catch
            {
                // As on the first path, this catches errors outside the per-row try blocks, and
                // every row not yet processed is skipped.
                bSaved = false;
            }

            // OK only when bSaved was never cleared on this path; either result closes the form.
            this.DialogResult = bSaved ? DialogResult.OK : DialogResult.Abort;
            this.Close();
        }
    }
}
