/*
 * Saves the local and cloud directory settings from the form into the shared oRegVal object and
 * into this instance's registry key under HKLM, and logs each change through the SQLite logger. It
 * also rebuilds the per-root cloud mapping subkeys and validates the sync group, using
 * GetLocalGroupDN to resolve a plain group name to its DN. When no sync group is set, it ensures a
 * default group exists in each local root. It then shows the result in ListLocalAD's third column.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        // SaveRegistry0 persists the configuration dialog values, including the optional HRMgrSyncGroup DN (UniversalGroupDN).
        private bool SaveRegistry0()
        {
            bool isOk = false;
            // Declared outside the try so the finally block can close whichever of the two was
            // opened, on every exit path including the early return.
            ObviNex.SQLite sql = null;
            Microsoft.Win32.RegistryKey rk = null;

            try
            {
                // Created when null so the comparisons below always have an object to read and
                // fill.
                if (oRegVal == null)
                {
                    oRegVal = new ObviNex.RegistryValues();
                }

                // True only for the two AD connector push types; it is passed to every LogAction
                // call below.
                bool bPush = ((oRegVal.PushType.Equals("AD Connector")) || (oRegVal.PushType.Equals("AD+GCP Connector")));
                sql = new ObviNex.SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);
                // Domain and admin names are compared case-insensitively, so changing only letter
                // case neither updates nor logs; passwords below are compared exactly and their
                // log text omits the value.
                if (oRegVal.LocalADDomain.ToString().ToLower() != LocalDomain.Text.ToString().ToLower())
                {
                    oRegVal.LocalADDomain = LocalDomain.Text.ToString();
                    sql.LogAction(sessionId, sessionName, "Local Active Directory Domain updated to '" + LocalDomain.Text.ToString() + "'.", bPush);
                }
                if (oRegVal.LocalADAdmin.ToString().ToLower() != LocalAdmin.Text.ToString().ToLower())
                {
                    oRegVal.LocalADAdmin = LocalAdmin.Text.ToString();
                    sql.LogAction(sessionId, sessionName, "Local Active Directory Admin account name updated to '" + LocalAdmin.Text.ToString() + "'.", bPush);
                }
                if (oRegVal.LocalADAdminPwd.ToString() != LocalPassword.Text.ToString())
                {
                    oRegVal.LocalADAdminPwd = LocalPassword.Text.ToString();
                    sql.LogAction(sessionId, sessionName, "Local Active Directory Admin account password updated.", bPush);
                }
                if (oRegVal.LocalSSL != LocalSSLorTLS.SelectedIndex)
                {
                    oRegVal.LocalSSL = LocalSSLorTLS.SelectedIndex;
                    sql.LogAction(sessionId, sessionName, "Local Active Directory Connection Security updated to '" + LocalSSLorTLS.SelectedItem.ToString() + "'.", bPush);
                }
                // The collection is read by the string keys "1" to Count, so with two items the
                // list is [items["1"], items["2"]].
                String[] list = new String[localListItems.Count];

                for (int i = 0; i < localListItems.Count; i++)
                {
                    list[i] = Convert.ToString(localListItems[(i + 1).ToString()]);
                }
                oRegVal.LocalADRoot = list;
                oRegVal.ConnectorType = Convert.ToInt32(ConnectorType.SelectedIndex);
                if (oRegVal.CloudADDomain.ToString().ToLower() != CloudDomain.Text.ToString().ToLower())
                {
                    oRegVal.CloudADDomain = CloudDomain.Text.ToString();
                    sql.LogAction(sessionId, sessionName, "Cloud Directory Service Admin Domain updated to '" + CloudDomain.Text.ToString() + "'.", bPush);
                }
                if (oRegVal.CloudADAdmin.ToString().ToLower() != CloudAdmin.Text.ToString().ToLower())
                {
                    oRegVal.CloudADAdmin = CloudAdmin.Text.ToString();
                    sql.LogAction(sessionId, sessionName, "Cloud Directory Service Admin account name updated to '" + CloudAdmin.Text.ToString() + "'.", bPush);
                }
                if (oRegVal.CloudADAdminPwd.ToString() != CloudPassword.Text.ToString())
                {
                    oRegVal.CloudADAdminPwd = CloudPassword.Text.ToString();
                    sql.LogAction(sessionId, sessionName, "Cloud Directory Service Admin account password updated.", bPush);
                }
                if (oRegVal.CloudSSL != CloudSSLorTLS.SelectedIndex)
                {
                    oRegVal.CloudSSL = CloudSSLorTLS.SelectedIndex;
                    sql.LogAction(sessionId, sessionName, "Cloud Directory Service Connection Security updated to '" + CloudSSLorTLS.SelectedItem.ToString() + "'.", bPush);
                }

                // One key per instance, opened writable and created when missing, so rk is not
                // null past this point.
                string szInstanceKey = @"Software\hcsync\SyncSrv\" + currentInstance;
                Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine;
                rk = baseKey.OpenSubKey(szInstanceKey, true);
                if (rk == null)
                {
                    rk = baseKey.CreateSubKey(szInstanceKey);
                }
                // A missing value makes GetValue return null, and ToString then throws, so the
                // catch creates the value as an empty string.
                try { rk.GetValue("UniversalGroupDN").ToString(); }
                catch (Exception) { rk.SetValue("UniversalGroupDN", ""); }

                // one subkey per local root with its cloud target; the sub-OUs and the default suffix are kept
                if (ListCloudAD.Items.Count > 0)
                {
                    // These dictionaries are case-insensitive to match registry subkey names,
                    // which are also case-insensitive.
                    var users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var contacts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var suffixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (rk.SubKeyCount > 0)
                    {
                        // Every existing subkey is read and then deleted. Only its user, group and
                        // contact sub-OUs and its default suffix survive, and only for roots that
                        // are still listed below.
                        foreach (string kname in rk.GetSubKeyNames())
                        {
                            Microsoft.Win32.RegistryKey subkey = rk.OpenSubKey(kname);
                            users.Add(kname, Convert.ToString(subkey.GetValue(Constants.cadOUu, "")));
                            groups.Add(kname, Convert.ToString(subkey.GetValue(Constants.cadOUg, "")));
                            contacts.Add(kname, Convert.ToString(subkey.GetValue(Constants.cadOUc, "")));
                            suffixes.Add(kname, Convert.ToString(subkey.GetValue(Constants.defaultsuffix, "")));
                            subkey.Close();
                            rk.DeleteSubKeyTree(kname);
                        }
                    }
                    for (int i = 0; i < ListCloudAD.Items.Count; i++)
                    {
                        // Column 0 holds the local root, which becomes the subkey name. Column 1
                        // holds the cloud root, which is stored as its cadOU value.
                        string localRoot = ListCloudAD.Items[i].SubItems[0].Text.ToString();
                        string cloudRoot = ListCloudAD.Items[i].SubItems[1].Text.ToString();
                        Microsoft.Win32.RegistryKey rkE = rk.CreateSubKey(localRoot);
                        rkE.SetValue(Constants.cadOU, cloudRoot);
                        rkE.SetValue(Constants.cadOUu, users.ContainsKey(localRoot) ? users[localRoot] : "");
                        rkE.SetValue(Constants.cadOUg, groups.ContainsKey(localRoot) ? groups[localRoot] : "");
                        rkE.SetValue(Constants.cadOUc, contacts.ContainsKey(localRoot) ? contacts[localRoot] : "");
                        rkE.SetValue(Constants.defaultsuffix, suffixes.ContainsKey(localRoot) ? suffixes[localRoot] : "");
                        rkE.Close();
                    }
                }
                else if (localListItems.Count == 0)
                {
                    // Reached only when no cloud mapping is listed. Subkeys are cleared only if
                    // there are no local roots either; otherwise they are left as they were.
                    if (rk.SubKeyCount > 0)
                    {
                        foreach (string kname in rk.GetSubKeyNames())
                        {
                            rk.DeleteSubKeyTree(kname);
                        }
                    }
                }

                // These five values are written before the sync group is checked, so a rejected
                // group still leaves them saved.
                rk.SetValue("LocalADVersion", oRegVal.LocalADDomain.ToString());
                rk.SetValue("CloudADVersion", oRegVal.LocalADAdmin.ToString());
                // Of these values, only the password goes through EncryptValue before it is
                // stored.
                rk.SetValue("RootDSEname", EncryptValue(oRegVal.LocalADAdminPwd.ToString()));
                rk.SetValue("ExcludeOU", oRegVal.LocalSSL);
                rk.SetValue("LocalADRoot", oRegVal.LocalADRoot, Microsoft.Win32.RegistryValueKind.MultiString);
                bool groupNotFound = false;
                bool isdn = false;
                string HRMgrADgroupName = "";
                string szSyncGroup = SyncGroup.Text.ToString();
                // Takes the text between the first "=" and the first "," of the stored DN. For
                // "CN=Sync,OU=G,DC=x", eqIndex is 2 and commaIndex is 7, so Substring(3, 4) gives
                // "Sync".
                if (oRegVal.UniversalGroupDN != "")
                {
                    isdn = true;
                    int eqIndex = oRegVal.UniversalGroupDN.IndexOf("=");
                    int commaIndex = oRegVal.UniversalGroupDN.IndexOf(",");
                    HRMgrADgroupName = "";
                    if (eqIndex != -1 && commaIndex != -1)
                    {
                        HRMgrADgroupName = oRegVal.UniversalGroupDN.Substring(eqIndex + 1, (commaIndex - (eqIndex + 1)));
                    }
                    // the box shows the CN of the stored group (LoadForm): unchanged, its DN stays
                    if (szSyncGroup.ToLower() == HRMgrADgroupName.ToLower())
                    {
                        // If the box still shows "sync", it is swapped for the stored DN, so the
                        // comparison below sees no change.
                        szSyncGroup = oRegVal.UniversalGroupDN;
                    }
                }
                // Validation and logging happen only when the value differs from the stored DN,
                // ignoring case.
                if (oRegVal.UniversalGroupDN.ToString().ToLower() != szSyncGroup.ToLower())
                {
                    if (szSyncGroup != "")
                    {
                        isdn = true;

                        // A typed DN yields its name from the first RDN value. Text without both
                        // "=" and "," is treated as a group name.
                        int eqIndex = szSyncGroup.IndexOf("=");
                        int commaIndex = szSyncGroup.IndexOf(",");
                        if (eqIndex != -1 && commaIndex != -1)
                        {
                            HRMgrADgroupName = szSyncGroup.Substring(eqIndex + 1, (commaIndex - (eqIndex + 1)));
                        }
                        else
                        {
                            // a group name: the DN of that group is stored
                            HRMgrADgroupName = szSyncGroup;
                            // Returns "" when the directory has no group with that name or the
                            // lookup fails.
                            szSyncGroup = GetLocalGroupDN(szSyncGroup);
                        }

                        ObviNex.ADOperations checkAD = new ObviNex.ADOperations(currentInstance);
                        // Either a failed existence check or an empty DN rejects the value.
                        // oRegVal and the stored UniversalGroupDN keep their old DN, and the
                        // method returns false.
                        if (!checkAD.CheckGroupExistence(HRMgrADgroupName) || szSyncGroup == "")
                        {
                            this.FocusObject(localAD, SyncGroup);
                            this.DisplayError("Group DN is not valid.\r\nHRMgrSyncGroup value not changed.");
                            rk.Close();
                            baseKey.Close();
                            sql.Close();
                            return false;
                        }
                        // oRegVal is updated only after validation succeeds.
                        oRegVal.UniversalGroupDN = szSyncGroup;
                    }
                    else
                    {
                        // An empty box clears the group. That makes the loop below create or find
                        // a default group per root.
                        isdn = false;
                        oRegVal.UniversalGroupDN = "";
                    }
                    // Logs the new value; a cleared group shows as ''.
                    sql.LogAction(sessionId, sessionName, "HRMgrSyncGroup updated to '" + szSyncGroup + "'.", bPush);
                }
                // Written on every successful pass, even when the group is unchanged.
                rk.SetValue("UniversalGroupDN", oRegVal.UniversalGroupDN.ToString());
                rk.Close();
                baseKey.Close();
                sql.Close();

                // Indexes ListLocalAD by the same i as LocalADRoot, so it needs at least as many
                // rows. A shorter list throws and ends in the catch below.
                for (int i = 0; i < oRegVal.LocalADRoot.Length; i++)
                {
                    if (!isdn)
                    {
                        string rootDN = oRegVal.LocalADRoot[i];
                        int eqIndex = rootDN.IndexOf("=");
                        int commaIndex = rootDN.IndexOf(",");
                        // Reset per root; a root without both "=" and "," passes an empty name to
                        // CreateAdGroup.
                        HRMgrADgroupName = "";
                        if (eqIndex != -1 && commaIndex != -1)
                        {
                            // The name is the root's first RDN value plus a fixed suffix. For
                            // example, "OU=Sales,DC=x" gives "Sales" followed by that suffix.
                            HRMgrADgroupName = rootDN.Substring(eqIndex + 1, (commaIndex - (eqIndex + 1))) + "UNREADABLE_SUFFIX";
                        }
                        ObviNex.ADOperations checkAD = new ObviNex.ADOperations(currentInstance);
                        // the default sync group, created when it is missing
                        if (CreateAdGroup(checkAD, HRMgrADgroupName, rootDN))
                        {
                            // With no sync group, each row shows its own default group name.
                            ListLocalAD.Items[i].SubItems[2].Text = HRMgrADgroupName;
                        }
                        else
                        {
                            groupNotFound = true;
                            ListLocalAD.Items[i].SubItems[2].Text = "ERROR:  sync group not found!";
                        }
                    }
                    else
                    {
                        // With a sync group, every row shows the same group name, taken from the
                        // stored or typed DN.
                        ListLocalAD.Items[i].SubItems[2].Text = HRMgrADgroupName;
                    }
                }
                // One failed root is enough to return false, but the registry writes above are not
                // undone.
                if (groupNotFound)
                {
                    this.DisplayError("Sync group not found!");
                }
                else
                {
                    isOk = true;
                    this.DisplaySuccess("Updated Local Collection Method info!");
                }
                return isOk;
            }
            catch (Exception)
            {
                isOk = false;
                this.DisplayError("Update Local Collection Method info FAILED!");
                return isOk;
            }
            finally
            {
                // Runs on every exit, including after the early return that already closed these
                // handles.
                if (rk != null) rk.Close();
                if (sql != null) sql.Close();
            }
        }

        // The DN of the local group of this name, "" when the local directory has none.
        private string GetLocalGroupDN(string szGroupName)
        {
            // A nonzero LocalSSL selects SSL; zero selects signing and sealing over the secure
            // bind.
            AuthenticationTypes eAuthTypes = Convert.ToBoolean(oRegVal.LocalSSL)
                ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer
                : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
            // The backslash is escaped first so that the backslashes added by the later escapes
            // are not escaped again. "HR (EU)" becomes "HR \28EU\29".
            string szFilterName = szGroupName.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");

            try
            {
                // Binds to the local domain with the stored admin name and password; both handles
                // are disposed on return or throw.
                using (DirectoryEntry oDomain = new DirectoryEntry("LDAP://" + oRegVal.LocalADDomain, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, eAuthTypes))
                using (DirectorySearcher oSearcher = new DirectorySearcher(oDomain))
                {
                    // Matches only objects of class group whose cn equals the name; FindOne
                    // returns the first match or null.
                    oSearcher.Filter = "(&(objectClass=group)(cn=" + szFilterName + "))";
                    SearchResult oGroup = oSearcher.FindOne();
                    return oGroup == null ? "" : oGroup.Properties["distinguishedName"][0].ToString();
                }
            }
            catch (Exception)
            {
                // A bind or search failure gives the same "" as a missing group, and the caller
                // rejects both alike.
                return "";
            }
        }
    }
}
