/*
 * Fills the users grid on a directory-sync form and reads account attributes of single cloud
 * objects. UsersTabLoad gathers four sets through helper methods: mapped pairs, synced objects,
 * local accounts and cloud accounts. It picks the plain or the Ex variant of each helper by
 * comparing instanceName with a decrypted string. It then pairs local names with cloud names
 * case-insensitively and builds every row by cloning Rows[0], so that row must exist after the
 * clear. Mapped and synced rows are locked and shaded green, and cloud names left unmatched stay
 * in liCloudUPNs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace GalmeTec
{
    public partial class Form5 : Form
    {
        /// <summary>
        /// Binds to the cloud object by GUID using the stored admin credentials. It returns the
        /// attribute chosen by the type letter, or an empty string when the letter is unknown, the
        /// attribute is empty, or any step throws.
        /// </summary>
        private string GetCloudObjectAccount(string szUserGUID, string szObjectType)
        {
            string result = "";
            try
            {
                // Only cSSL values 1 and 2 change the protocol, and both allow TLS 1.0 to 1.2;
                // ServicePointManager is process-wide, so this also affects later connections. Any
                // other value leaves the current setting.
                switch (this.cSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
                        break;
                    case 2:
                        ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
                        break;
                }
                // A nonzero cSSL binds over SSL; zero relies on Kerberos/NTLM signing and sealing
                // to protect the channel instead.
                AuthenticationTypes authenticationType = (this.cSSL != 0) ? (AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer) : (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
                string path = string.Format("LDAP://{0}/<GUID={1}>", this.szCloudDomain, szUserGUID);
                DirectoryEntry directoryEntry = new DirectoryEntry(path, this.szCloudAdmin, this.szCloudAdminPwd, authenticationType);
                // The letter is case-insensitive: "U" and "u" both select userPrincipalName, "m"
                // selects mailNickname and "p" selects sAMAccountName.
                string objectType = szObjectType.ToLower();
                if (objectType == "u")
                {
                    // If the attribute has no value, Value is null and ToString throws into the
                    // catch, so the method returns an empty string.
                    if (directoryEntry.Properties["userPrincipalName"] != null && directoryEntry.Properties["userPrincipalName"].Value.ToString() != "")
                    {
                        result = directoryEntry.Properties["userPrincipalName"].Value.ToString();
                    }
                }
                else if (objectType == "m")
                {
                    if (directoryEntry.Properties["mailNickname"] != null && directoryEntry.Properties["mailNickname"].Value.ToString() != "")
                    {
                        result = directoryEntry.Properties["mailNickname"].Value.ToString();
                    }
                }
                else if (objectType == "p")
                {
                    // For "p", sAMAccountName is preferred; userPrincipalName is the fallback when
                    // sAMAccountName is empty or has no value.
                    if (directoryEntry.Properties["sAMAccountName"] != null && directoryEntry.Properties["sAMAccountName"].Value != null)
                    {
                        if (directoryEntry.Properties["sAMAccountName"].Value.ToString() != "")
                        {
                            result = directoryEntry.Properties["sAMAccountName"].Value.ToString();
                        }
                        else
                        {
                            result = directoryEntry.Properties["userPrincipalName"].Value.ToString();
                        }
                    }
                    else if (directoryEntry.Properties["userPrincipalName"].Value.ToString() != "")
                    {
                        result = directoryEntry.Properties["userPrincipalName"].Value.ToString();
                    }
                }
                directoryEntry.Close();
                directoryEntry.Dispose();
            }
            catch (Exception)
            {
                // Bind failures, bad credentials and missing attributes all collapse to the same
                // empty result, so callers cannot tell them apart.
                result = "";
            }
            return result;
        }

        /// <summary>
        /// szSearchFilter is passed unchanged to every helper that gathers mapped, synced, local
        /// and cloud objects.
        /// </summary>
        private void UsersTabLoad(string szSearchFilter)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            try
            {
                // Clears the grid so each load starts from scratch; rows added later come from
                // clones of whatever row sits at index 0 afterwards.
                this.ListUsers.Rows.Clear();
                this.ListUsers.Refresh();
                // The same instanceName comparison is repeated before each of the four fetches to
                // choose between the plain and Ex helper variants.
                if (this.instanceName.ToLower().Equals(((string)HCDirSync.DecryptStringSilent("sHBKW32c2S7AUmgFY2YivIlCSj7p2bofiLlLeDdzsLxwzHb6UA53J7gLA1Qg67yT1xGCwZI=", null, null)).ToLower()))
                {
                    this.GetMappedObjects((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref dictionary);
                }
                else
                {
                    this.GetMappedObjectsEx((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref dictionary);
                }
                using (Dictionary<string, string>.Enumerator mappedEnumerator = dictionary.GetEnumerator())
                {
                    while (mappedEnumerator.MoveNext())
                    {
                        KeyValuePair<string, string> mapped = mappedEnumerator.Current;
                        DataGridViewRow mappedRow = (DataGridViewRow)this.ListUsers.Rows[0].Clone();
                        mappedRow.Cells[0].Value = true;
                        mappedRow.Cells[1].Value = mapped.Key;
                        mappedRow.Cells[2].Value = mapped.Value;
                        // Tag true marks the row as already linked, which the styling pass at the
                        // end uses to lock and colour it.
                        mappedRow.Tag = true;
                        this.ListUsers.Rows.Add(mappedRow);
                    }
                }
                // The dictionary is released here and rebuilt later to hold the local-to-cloud
                // matches.
                dictionary.Clear();
                dictionary = null;
                List<string> liSyncedObjects = new List<string>();
                if (this.instanceName.ToLower().Equals(((string)HCDirSync.DecryptStringSilent("sHBKW32c2S7AUmgFY2YivIlCSj7p2bofiLlLeDdzsLxwzHb6UA53J7gLA1Qg67yT1xGCwZI=", null, null)).ToLower()))
                {
                    this.GetSyncedObjects((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref liSyncedObjects);
                }
                else
                {
                    this.GetSyncedObjectsEx((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref liSyncedObjects);
                }
                using (List<string>.Enumerator syncedEnumerator = liSyncedObjects.GetEnumerator())
                {
                    while (syncedEnumerator.MoveNext())
                    {
                        string syncedObject = syncedEnumerator.Current;
                        DataGridViewRow syncedRow = (DataGridViewRow)this.ListUsers.Rows[0].Clone();
                        syncedRow.Cells[0].Value = true;
                        syncedRow.Cells[1].Value = syncedObject;
                        // Synced objects have no cloud partner in this list, so their third column
                        // gets a fixed decrypted text instead of a cloud name.
                        syncedRow.Cells[2].Value = (string)HCDirSync.DecryptStringSilent("74fbvR5rQ7m74KEUopoJzE4H7BQekz1pzrFwSIwp8Is=", null, null);
                        syncedRow.Tag = true;
                        this.ListUsers.Rows.Add(syncedRow);
                    }
                }
                liSyncedObjects = null;
                List<string> localUPNs = new List<string>();
                if (this.instanceName.ToLower().Equals(((string)HCDirSync.DecryptStringSilent("sHBKW32c2S7AUmgFY2YivIlCSj7p2bofiLlLeDdzsLxwzHb6UA53J7gLA1Qg67yT1xGCwZI=", null, null)).ToLower()))
                {
                    this.GetLocalAccounts((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref localUPNs, "");
                }
                else
                {
                    this.GetLocalAccountsEx((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref localUPNs, "");
                }
                // liCloudUPNs is a field recreated on every load; the fetch fills it by reference,
                // and the matching loop below removes matched names from it.
                this.liCloudUPNs = new List<string>();
                if (this.connectorType == Connector.Office365)
                {
                    if (this.instanceName.ToLower().Equals(((string)HCDirSync.DecryptStringSilent("sHBKW32c2S7AUmgFY2YivIlCSj7p2bofiLlLeDdzsLxwzHb6UA53J7gLA1Qg67yT1xGCwZI=", null, null)).ToLower()))
                    {
                        this.GetCloudAccounts((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref this.liCloudUPNs);
                    }
                    else
                    {
                        this.GetCloudAccountsEx((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref this.liCloudUPNs);
                    }
                }
                else
                {
                    this.GetCloudAccountsExternal((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref this.liCloudUPNs);
                }
                // Snapshot taken before matching, so liOriginalCloudUPNs keeps every cloud name
                // while liCloudUPNs ends up holding only the unmatched ones.
                this.liOriginalCloudUPNs = new ArrayList(this.liCloudUPNs);
                dictionary = new Dictionary<string, string>();
                int nCount = 0;
                Predicate<string> predicate = null;
                // Example: local [a, B, c], cloud [b, d]. "a" has no match. "B" matches "b",
                // giving the pair B→b; cloud becomes [d] and local becomes [a, c]. "c" has no
                // match. The result is matches {B:b}, leftover locals [a, c] and leftover cloud
                // [d].
                while (nCount < localUPNs.Count)
                {
                    if (this.liCloudUPNs.Contains(localUPNs[nCount], StringComparer.OrdinalIgnoreCase))
                    {
                        if (predicate == null)
                        {
                            // The lambda captures the variable nCount, not its value, so although
                            // it is created once it always tests the current localUPNs[nCount].
                            predicate = upn => upn.Equals(localUPNs[nCount], StringComparison.OrdinalIgnoreCase);
                        }
                        int index = this.liCloudUPNs.FindIndex(predicate);
                        // The key is the local spelling and the value is the cloud spelling, so
                        // names differing only in case are kept as stored on each side.
                        dictionary.Add(localUPNs[nCount], this.liCloudUPNs[index]);
                        this.liCloudUPNs.RemoveAt(index);
                        localUPNs.Remove(localUPNs[nCount]);
                        // The removal shifts later elements down one place, so the index is
                        // stepped back to check the element that moved into this slot.
                        nCount--;
                    }
                    nCount++;
                }
                using (Dictionary<string, string>.Enumerator matchedEnumerator = dictionary.GetEnumerator())
                {
                    while (matchedEnumerator.MoveNext())
                    {
                        KeyValuePair<string, string> matched = matchedEnumerator.Current;
                        DataGridViewRow matchedRow = (DataGridViewRow)this.ListUsers.Rows[0].Clone();
                        // Matched rows start unticked and editable, with Tag false, so the user
                        // decides whether to link them.
                        matchedRow.Cells[0].Value = false;
                        matchedRow.Cells[1].Value = matched.Key;
                        matchedRow.Cells[2].Value = matched.Value;
                        matchedRow.Tag = false;
                        this.ListUsers.Rows.Add(matchedRow);
                    }
                }
                // Local accounts with no cloud counterpart get their own rows with an empty cloud
                // column.
                for (int i = 0; i < localUPNs.Count; i++)
                {
                    DataGridViewRow localRow = (DataGridViewRow)this.ListUsers.Rows[0].Clone();
                    localRow.Cells[0].Value = false;
                    localRow.Cells[1].Value = localUPNs[i];
                    localRow.Cells[2].Value = null;//the clone copies the cloud account of the first row
                    localRow.Tag = false;
                    this.ListUsers.Rows.Add(localRow);
                }
                // Rows with a null Tag are skipped by this check and keep their default look.
                foreach (DataGridViewRow row in this.ListUsers.Rows)
                {
                    if (row.Tag != null && (bool)row.Tag)
                    {
                        row.ReadOnly = true;
                        row.Cells[0].Style.BackColor = Color.LightGreen;
                        row.Cells[1].Style.BackColor = Color.LightGreen;
                        row.Cells[2].Style.BackColor = Color.LightGreen;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is shown with the form's title, and the grid keeps whatever rows
                // were added before the exception.
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
