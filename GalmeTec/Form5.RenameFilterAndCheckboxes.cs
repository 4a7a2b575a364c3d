using System;
using System.DirectoryServices;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using ObviNex;

namespace GalmeTec
{
    public partial class Form5 : Form
    {
        /// <summary>
        /// Binds to the cloud directory object by its GUID rather than by its name, so the lookup
        /// works whatever the object is currently called. It then renames the object to CN=newName
        /// and commits the change. Returns true only when every step completes, and any exception,
        /// such as a failed bind or a name clash, yields false.
        /// </summary>
        private bool RenameCloudUser(string szGUID, string oldName, string newName)
        {
            bool retVal = false;

            try
            {
                // When cSSL is 1, only TLS 1.2 is allowed, and when it is 2, TLS 1.0 through 1.2
                // are allowed. Other values leave the setting unchanged. The setting is
                // process-wide, so it also applies to later connections made elsewhere in the
                // program.
                switch (cSSL)
                {
                    // TLS 1.2
                    case 1:
                        {
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            break;
                        }
                    // TLS
                    case 2:
                        {
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                            break;
                        }
                }
                string szLDAP = "";
                AuthenticationTypes types;
                // Any nonzero cSSL binds over SSL. Zero uses a secure bind with signing and
                // sealing to protect the traffic instead.
                if (Convert.ToBoolean(cSSL))
                    types = AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer;
                else
                    types = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

                szLDAP = String.Format("LDAP://{0}/<GUID={1}>", szCloudDomain, szGUID);
                DirectoryEntry deObjectCloud = new DirectoryEntry(szLDAP, szCloudAdmin, szCloudAdminPwd, types);
                if (deObjectCloud != null)
                    deObjectCloud.Rename(String.Concat("CN=", newName));
                // Rename changes are held locally until CommitChanges writes them to the server.
                deObjectCloud.CommitChanges();
                deObjectCloud.Close();
                
                retVal = true;
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Loads the grid for the tab named in szTabToFocus, using the current search filter. Any
        /// exception is ignored.
        /// </summary>
        private void Filter_Click(object sender, EventArgs e)
        {
            try
            {
                string szSearchFilter = "";
                // A pending preset name (bLoadFilter) takes priority over the typed text and is
                // copied into the box. The flag is then cleared, so later clicks use whatever the
                // user types.
                if (bLoadFilter)
                    tbSearchFilter.Text = szSearchFilter = szObjectSearchName;
                else
                    szSearchFilter = tbSearchFilter.Text;
                bLoadFilter = false;
                // An empty filter, or a szTabToFocus other than Groups, Users or Contacts, loads
                // nothing.
                if (szSearchFilter != "")
                {
                    if (String.Compare(szTabToFocus, "Groups") == 0)
                    {
                        tabMapping.SelectTab(tabPageGroups);
                        GroupsTabLoad(szSearchFilter);
                    }
                    else if (String.Compare(szTabToFocus, "Users") == 0)
                    {
                        tabMapping.SelectTab(tabPageUsers);
                        UsersTabLoad(szSearchFilter);
                    }
                    else if (String.Compare(szTabToFocus, "Contacts") == 0)
                    {
                        tabMapping.SelectTab(tabPageContacts);
                        ContactsTabLoad(szSearchFilter);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Highlights the button on hover. If loading the system hand cursor throws, the managed
        /// Cursors.Hand is used instead.
        /// </summary>
        private void Filter_MouseHover(object sender, EventArgs e)
        {
            Filter.BackColor = Color.LightBlue;
            try
            {
                Filter.Cursor = new Cursor(LoadCursor(IntPtr.Zero, 32649)); //IDC_HAND
            }
            catch (Exception)
            {
                Filter.Cursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Restores the plain background when the pointer leaves.
        /// </summary>
        private void Filter_MouseLeave(object sender, EventArgs e)
        {
            Filter.BackColor = Color.White;
        }

        /// <summary>
        /// Hover highlight for the save button, with the same hand-cursor fallback as the filter
        /// button.
        /// </summary>
        private void SaveMapping_MouseHover(object sender, EventArgs e)
        {
            SaveMapping.BackColor = Color.FromArgb(150, 200, 200);
            try
            {
                SaveMapping.Cursor = new Cursor(LoadCursor(IntPtr.Zero, 32649)); //IDC_HAND
            }
            catch (Exception)
            {
                SaveMapping.Cursor = Cursors.Hand;
            }
        }

        private void SaveMapping_MouseLeave(object sender, EventArgs e)
        {
            SaveMapping.BackColor = Color.White;
        }

        /// <summary>
        /// A check box click on its own only marks the cell dirty, and CellValueChanged would wait
        /// until the cell loses focus. Committing here makes the change take effect at once.
        /// </summary>
        private void ListGroups_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            //This fires the moment a DataGridViewCheckBoxCell is clicked
            if (ListGroups.CurrentCell is DataGridViewCheckBoxCell)
            {
                //This fires the cell's ContentClick event
                ListGroups.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Reacts only to the Filtered column. Column 1 holds the key into dicLocalDNs, and the
        /// ContainsKey test skips rows with no known entry, including the new row, whose null value
        /// converts to an empty string. A checked box enables sync for the mapped local DN, and an
        /// unchecked box disables it.
        /// </summary>
        private void ListGroups_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (String.Compare(ListGroups.Columns[e.ColumnIndex].Name, "Filtered") == 0)
            {
                if (ListGroups.CurrentCell is DataGridViewCheckBoxCell && dicLocalDNs.ContainsKey(Convert.ToString(ListGroups.Rows[e.RowIndex].Cells[1].Value)))//not the empty new row
                {
                    // The cast expects the check box value to be a bool. Refresh then repaints the
                    // grid after the sync change.
                    bool bStatus = (bool)ListGroups[e.ColumnIndex, e.RowIndex].Value;
                    if (bStatus)
                        attObj.EnableObjectSync(dicLocalDNs[ListGroups.Rows[e.RowIndex].Cells[1].Value.ToString()], "", true);
                    else
                        attObj.DisableObjectSync(dicLocalDNs[ListGroups.Rows[e.RowIndex].Cells[1].Value.ToString()], "", true);
                    ListGroups.Refresh();
                }
            }
        }

        /// <summary>
        /// Same rule as the groups grid, applied to contacts: the Filtered check box switches sync
        /// on or off for the DN mapped from column 1.
        /// </summary>
        private void ListContacts_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (String.Compare(ListContacts.Columns[e.ColumnIndex].Name, "Filtered") == 0)
            {
                if (ListContacts.CurrentCell is DataGridViewCheckBoxCell && dicLocalDNs.ContainsKey(Convert.ToString(ListContacts.Rows[e.RowIndex].Cells[1].Value)))//not the empty new row
                {
                    bool bStatus = (bool)ListContacts[e.ColumnIndex, e.RowIndex].Value;
                    if (bStatus)
                        attObj.EnableObjectSync(dicLocalDNs[ListContacts.Rows[e.RowIndex].Cells[1].Value.ToString()], "", true);
                    else
                        attObj.DisableObjectSync(dicLocalDNs[ListContacts.Rows[e.RowIndex].Cells[1].Value.ToString()], "", true);
                    ListContacts.Refresh();
                }
            }
        }

        /// <summary>
        /// Same immediate commit as the groups grid, so a contact check box change reaches
        /// CellValueChanged at once.
        /// </summary>
        private void ListContacts_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            //This fires the moment a DataGridViewCheckBoxCell is clicked
            if (ListContacts.CurrentCell is DataGridViewCheckBoxCell)
            {
                //This fires the cell's ContentClick event
                ListContacts.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Disposes the designer-created components before the base form releases its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
