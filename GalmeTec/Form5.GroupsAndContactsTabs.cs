/*
 * Fills the Groups and Contacts grids of Form5 from several sources, picking the local or the Ex
 * variant of each lookup by whether instanceName is "localhost" in any letter case. Mapped and
 * synced objects come first as checked rows whose Tag is true; these rows end read-only and
 * grayed. Local accounts are then matched by exact name against the cloud list for the current
 * connector, and matches are added as editable unchecked rows. The leftover local accounts follow
 * with an empty third cell. The cloud name fields and their original copies are set here and stay
 * on the form.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.DirectoryServices;
using ObbeLix;
using System.Drawing;
using System.ComponentModel;
using System.Collections.Generic;
namespace GalmeTec
{
    public partial class Form5 : Form
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void GroupsTabLoad(string szSearchFilter)
        {
            // Used twice: first filled with mapped objects, then reset and refilled with names
            // found both locally and in the cloud.
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                ListGroups.Rows.Clear();
                ListViewFormat.SetDoubleBuffered(ListGroups);
                String szCtrPath = "";

                // With no stored group DN, the container is built from the first RDN value of
                // szLocalADRoot. For "DC=corp,DC=local", '=' is at 2 and ',' at 7, so the length
                // is 5 and Substring(3, 4) gives "corp", making "OU=corp,DC=corp,DC=local". A root
                // without a comma gives a negative length; Substring then throws, and the catch
                // below reports it.
                if (uniqueGroupDn == "")
                {
                    int iEqIdx, iCommaIdx, iValLength;
                    String szTemp;

                    iEqIdx = szLocalADRoot.IndexOf('=');
                    iCommaIdx = szLocalADRoot.IndexOf(',');

                    iValLength = iCommaIdx - iEqIdx;
                    szTemp = szLocalADRoot.Substring(iEqIdx + 1, iValLength - 1).ToString();
                    // Backslashes, as in escaped commas, are stripped from the value before it is
                    // used as the OU name.
                    szTemp = szTemp.Replace(@"\", "");
                    szCtrPath = "OU=" + szTemp + "," + szLocalADRoot;
                }
                else
                {
                    szCtrPath = uniqueGroupDn;
                }
                if (instanceName.ToUpper() == "localhost".ToUpper())

                    GetMappedObjects("Group", szSearchFilter, ref d);
                else
                    GetMappedObjectsEx("Group", szSearchFilter, ref d);

                foreach (KeyValuePair<string, string> p in d)
                {
                    DataGridViewRow drow;

                    // Each new row is cloned from row 0, so a row must still exist at index 0
                    // after Rows.Clear, or this throws and the rest of the load is skipped.
                    drow = (DataGridViewRow)ListGroups.Rows[0].Clone();
                    drow.Cells[1].Value = p.Key;
                    drow.Cells[0].Value = true;
                    drow.Cells[2].Value = p.Value;
                    // A Tag of true marks the row as already handled; the final loop locks every
                    // such row.
                    drow.Tag = true;
                    ListGroups.Rows.Add(drow);
                }
                d.Clear();
                d = null;

                List<String> liSynced = new List<String>();
                if (instanceName.ToUpper() == "localhost".ToUpper())
                    GetSyncedObjects("Group", szSearchFilter, ref liSynced);
                else
                    GetSyncedObjectsEx("Group", szSearchFilter, ref liSynced);

                foreach (string strGrp in liSynced)
                {
                    DataGridViewRow drow;
                    drow = (DataGridViewRow)ListGroups.Rows[0].Clone();
                    drow.Cells[2].Value = "Synced";
                    drow.Cells[0].Value = true;
                    drow.Cells[1].Value = strGrp;
                    drow.Tag = true;
                    ListGroups.Rows.Add(drow);
                }
                liSynced = null;

                List<String> liLocalAccounts = new List<String>();
                // Only the group lookup gets the container path; ContactsTabLoad passes an empty
                // string instead.
                if (instanceName.ToUpper() == "localhost".ToUpper())
                    GetLocalAccounts("Group", szSearchFilter, ref liLocalAccounts, szCtrPath);
                else
                    GetLocalAccountsEx("Group", szSearchFilter, ref liLocalAccounts, szCtrPath);

                liCloudSAMs = new List<string>();
                // The cloud names come from GetCloudAccounts or its Ex variant only for Office365.
                // Every other connector uses GetCloudAccountsExternal, whatever the instance.
                if (connectorType == Connector.Office365)
                {
                    if (instanceName.ToUpper() == "localhost".ToUpper())
                        GetCloudAccounts("Group", szSearchFilter, ref liCloudSAMs);
                    else
                        GetCloudAccountsEx("Group", szSearchFilter, ref liCloudSAMs);

                }
                else
                {
                    GetCloudAccountsExternal("Group", szSearchFilter, ref liCloudSAMs);
                    
                }
                // Snapshot taken before the matching loop removes names from liCloudSAMs, so the
                // full cloud list stays available.
                liOriginalCloudSAMs = new System.Collections.ArrayList(liCloudSAMs);

                d = new Dictionary<string, string>();

                // Each name found in both lists goes into d and is removed from both lists. i is
                // stepped back so the item that shifts into the freed slot is also checked. With
                // local [A, B, C] and cloud [B], B matches at i=1, local becomes [A, C], and i
                // returns to 1 to check C. A name that occurs twice in both lists makes d.Add
                // throw on the second match.
                for (int i = 0; i < liLocalAccounts.Count; i++)
                {
                    if (liCloudSAMs.Contains(liLocalAccounts[i]))
                    {
                        d.Add(liLocalAccounts[i], liLocalAccounts[i]);
                        liCloudSAMs.Remove(liLocalAccounts[i]);
                        liLocalAccounts.Remove(liLocalAccounts[i]);
                        i--;
                    }
                }

                // Matched names get the name in both text cells. They stay editable and unchecked,
                // with Tag false.
                foreach (KeyValuePair<string, string> p in d)
                {
                    DataGridViewRow drow;

                    drow = (DataGridViewRow)ListGroups.Rows[0].Clone();
                    drow.Cells[1].Value = p.Key;
                    drow.Cells[0].Value = false;
                    drow.Cells[2].Value = p.Value;
                    drow.Tag = false;
                    ListGroups.Rows.Add(drow);
                }

                // After the loop these are local accounts with no cloud match.
                foreach (string strGrp in liLocalAccounts)
                {
                    DataGridViewRow drow;
                    drow = (DataGridViewRow)ListGroups.Rows[0].Clone();
                    drow.Cells[0].Value = false;
                    drow.Cells[1].Value = strGrp;
                    drow.Cells[2].Value = null;//the clone copies the cloud account of the first row
                    drow.Tag = false;
                    ListGroups.Rows.Add(drow);
                }

                // The null check skips rows with no Tag, such as the template row at index 0,
                // which would otherwise fail the bool cast.
                foreach (DataGridViewRow dr in ListGroups.Rows)
                {
                    if (dr.Tag != null && (bool)dr.Tag == true)
                    {
                        dr.ReadOnly = true;
                        dr.Cells[0].Style.BackColor = Color.LightGray;
                        dr.Cells[1].Style.BackColor = Color.LightGray;
                        dr.Cells[2].Style.BackColor = Color.LightGray;
                    }
                }



            }
            catch (Exception ex)
            {
                // Any failure while loading ends the load with a message box. Rows added before
                // the failure stay in the grid.
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);

            }

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ContactsTabLoad(string szSearchFilter)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
               
                // Same flow as GroupsTabLoad on ListContacts, except that no container path is
                // built and the cloud names go to liCloudContactName.
                ListContacts.Rows.Clear();
                ListViewFormat.SetDoubleBuffered(ListContacts);


                // The comparison ignores case, so any spelling of "localhost" uses the local
                // lookups.
                if (instanceName.ToUpper() == "localhost".ToUpper())

                    GetMappedObjects("Contact", szSearchFilter, ref d);
                else
                    GetMappedObjectsEx("Contact", szSearchFilter, ref d);

                foreach (KeyValuePair<string, string> p in d)
                {
                    DataGridViewRow drow;

                    drow = (DataGridViewRow)ListContacts.Rows[0].Clone();
                    drow.Cells[0].Value = true;
                    drow.Cells[1].Value = p.Key;
                    drow.Cells[2].Value = p.Value;
                    // Marks the mapped contact as already handled; the final loop makes it
                    // read-only.
                    drow.Tag = true;
                    ListContacts.Rows.Add(drow);
                }
                d.Clear();
                d = null;

                List<String> liSynced = new List<String>();
                if (instanceName.ToUpper() == "localhost".ToUpper())
                    GetSyncedObjects("Contact", szSearchFilter, ref liSynced);
                else
                    GetSyncedObjectsEx("Contact", szSearchFilter, ref liSynced);

                foreach (string strGrp in liSynced)
                {
                    DataGridViewRow drow;
                    drow = (DataGridViewRow)ListContacts.Rows[0].Clone();
                    drow.Cells[0].Value = true;
                    drow.Cells[1].Value = strGrp;
                    // The "Synced" label fills the third cell, so these rows show no mapped value.
                    drow.Cells[2].Value = "Synced";
                    drow.Tag = true;
                    ListContacts.Rows.Add(drow);
                }
                liSynced = null;

                List<String> liLocalAccounts = new List<String>();
                if (instanceName.ToUpper() == "localhost".ToUpper())
                    GetLocalAccounts("Contact", szSearchFilter, ref liLocalAccounts, "");
                else
                    GetLocalAccountsEx("Contact", szSearchFilter, ref liLocalAccounts, "");

                liCloudContactName = new List<string>();
                
                if (connectorType == Connector.Office365)
                {
                    if (instanceName.ToUpper() == "localhost".ToUpper())
                        GetCloudAccounts("Contact", szSearchFilter, ref liCloudContactName);
                    else
                        GetCloudAccountsEx("Contact", szSearchFilter, ref liCloudContactName);
                }
                else
                {
                    GetCloudAccountsExternal("Contact", szSearchFilter, ref liCloudContactName);
                }
                
                // Copy kept before matching removes entries from liCloudContactName. After the
                // loop, the live list holds only the cloud contacts that have no local match.
                liOriginalCloudContactName = new System.Collections.ArrayList(liCloudContactName);


                d = new Dictionary<string, string>();

                // Matching works as in the groups tab, stepping i back after each removal so the
                // shifted item is still checked. A name that appears twice in both lists makes
                // d.Add throw.
                for (int i = 0; i < liLocalAccounts.Count; i++)
                {
                    if (liCloudContactName.Contains(liLocalAccounts[i]))
                    {
                        d.Add(liLocalAccounts[i], liLocalAccounts[i]);

                        liCloudContactName.Remove(liLocalAccounts[i]);
                        liLocalAccounts.Remove(liLocalAccounts[i]);
                        i--;
                    }
                }

                foreach (KeyValuePair<string, string> p in d)
                {
                    DataGridViewRow drow;
                    drow = (DataGridViewRow)ListContacts.Rows[0].Clone();
                    drow.Cells[0].Value = false;
                    drow.Cells[1].Value = p.Key;
                    drow.Cells[2].Value = p.Value;
                    drow.Tag = false;
                    ListContacts.Rows.Add(drow);
                }

                // Local contacts that were not found among the cloud names.
                foreach (string strGrp in liLocalAccounts)
                {
                    DataGridViewRow drow;

                    drow = (DataGridViewRow)ListContacts.Rows[0].Clone();
                    drow.Cells[0].Value = false;
                    drow.Cells[1].Value = strGrp;
                    drow.Cells[2].Value = null;//the clone copies the cloud account of the first row
                    drow.Tag = false;
                    ListContacts.Rows.Add(drow);
                }

                foreach (DataGridViewRow dr in ListContacts.Rows)
                {

                    // Only rows tagged true are locked and grayed. Rows tagged false, and untagged
                    // rows, stay editable.
                    if (dr.Tag != null && (bool)dr.Tag == true)
                    {
                        dr.ReadOnly = true;
                        dr.Cells[0].Style.BackColor = Color.LightGray;
                        dr.Cells[1].Style.BackColor = Color.LightGray;
                        dr.Cells[2].Style.BackColor = Color.LightGray;
                    }
                   
                }


            }
            catch (Exception ex)
            {
                // Errors are shown with the form's title, and the grid keeps whatever rows were
                // added before the failure.
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);

            }

        }

    }
}
