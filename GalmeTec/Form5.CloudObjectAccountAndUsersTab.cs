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
        private string GetCloudObjectAccount(string szUserGUID, string szObjectType)
        {
            string result = "";
            try
            {
                switch (this.cSSL)
                {
                    case 1:
                        ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
                        break;
                    case 2:
                        ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
                        break;
                }
                AuthenticationTypes authenticationType = (this.cSSL != 0) ? (AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer) : (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
                string path = string.Format("LDAP://{0}/<GUID={1}>", this.szCloudDomain, szUserGUID);
                DirectoryEntry directoryEntry = new DirectoryEntry(path, this.szCloudAdmin, this.szCloudAdminPwd, authenticationType);
                string objectType = szObjectType.ToLower();
                if (objectType == "u")
                {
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
                result = "";
            }
            return result;
        }

        private void UsersTabLoad(string szSearchFilter)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            try
            {
                this.ListUsers.Rows.Clear();
                this.ListUsers.Refresh();
                if (this.instanceName.ToLower().Equals(((string)HCDirSync.DecryptStringSilent("sHBKW32c2S7AUmgFY2YivIlCSj7p2bofiLlLeDdzsLxwzHb6UA53J7gLA1Qg67yT1xGCwZI=", null, null)).ToLower()))
                {
                    this.GetMappedObjects((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref dictionary);
                }
                else
                {
                    this.GetMappedObjectsEx((string)HCDirSync.DecryptStringSilent("oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", null, null), szSearchFilter, ref dictionary);
                }
                using (Dictionary<string, string>.Enumerator enumerator = dictionary.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, string> keyValuePair = enumerator.Current;
                        DataGridViewRow dataGridViewRow = (DataGridViewRow)this.ListUsers.Rows[0].Clone();
                        dataGridViewRow.Cells[0].Value = true;
                        dataGridViewRow.Cells[1].Value = keyValuePair.Key;
                        dataGridViewRow.Cells[2].Value = keyValuePair.Value;
                        dataGridViewRow.Tag = true;
                        this.ListUsers.Rows.Add(dataGridViewRow);
                    }
                }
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
                using (List<string>.Enumerator enumerator2 = liSyncedObjects.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        string current = enumerator2.Current;
                        DataGridViewRow dataGridViewRow2 = (DataGridViewRow)this.ListUsers.Rows[0].Clone();
                        dataGridViewRow2.Cells[0].Value = true;
                        dataGridViewRow2.Cells[1].Value = current;
                        dataGridViewRow2.Cells[2].Value = (string)HCDirSync.DecryptStringSilent("74fbvR5rQ7m74KEUopoJzE4H7BQekz1pzrFwSIwp8Is=", null, null);
                        dataGridViewRow2.Tag = true;
                        this.ListUsers.Rows.Add(dataGridViewRow2);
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
                this.liOriginalCloudUPNs = new ArrayList(this.liCloudUPNs);
                dictionary = new Dictionary<string, string>();
                int nCount = 0;
                Predicate<string> predicate = null;
                while (nCount < localUPNs.Count)
                {
                    if (this.liCloudUPNs.Contains(localUPNs[nCount], StringComparer.OrdinalIgnoreCase))
                    {
                        if (predicate == null)
                        {
                            predicate = upn => upn.Equals(localUPNs[nCount], StringComparison.OrdinalIgnoreCase);
                        }
                        int index = this.liCloudUPNs.FindIndex(predicate);
                        dictionary.Add(localUPNs[nCount], this.liCloudUPNs[index]);
                        this.liCloudUPNs.RemoveAt(index);
                        localUPNs.Remove(localUPNs[nCount]);
                        nCount--;
                    }
                    nCount++;
                }
                using (Dictionary<string, string>.Enumerator enumerator3 = dictionary.GetEnumerator())
                {
                    while (enumerator3.MoveNext())
                    {
                        KeyValuePair<string, string> keyValuePair2 = enumerator3.Current;
                        DataGridViewRow dataGridViewRow3 = (DataGridViewRow)this.ListUsers.Rows[0].Clone();
                        dataGridViewRow3.Cells[0].Value = false;
                        dataGridViewRow3.Cells[1].Value = keyValuePair2.Key;
                        dataGridViewRow3.Cells[2].Value = keyValuePair2.Value;
                        dataGridViewRow3.Tag = false;
                        this.ListUsers.Rows.Add(dataGridViewRow3);
                    }
                }
                for (int i = 0; i < localUPNs.Count; i++)
                {
                    DataGridViewRow dataGridViewRow4 = (DataGridViewRow)this.ListUsers.Rows[0].Clone();
                    dataGridViewRow4.Cells[0].Value = false;
                    dataGridViewRow4.Cells[1].Value = localUPNs[i];
                    dataGridViewRow4.Cells[2].Value = null;//the clone copies the cloud account of the first row
                    dataGridViewRow4.Tag = false;
                    this.ListUsers.Rows.Add(dataGridViewRow4);
                }
                foreach (DataGridViewRow dataGridViewRow5 in this.ListUsers.Rows)
                {
                    if (dataGridViewRow5.Tag != null && (bool)dataGridViewRow5.Tag)
                    {
                        dataGridViewRow5.ReadOnly = true;
                        dataGridViewRow5.Cells[0].Style.BackColor = Color.LightGreen;
                        dataGridViewRow5.Cells[1].Style.BackColor = Color.LightGreen;
                        dataGridViewRow5.Cells[2].Style.BackColor = Color.LightGreen;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
