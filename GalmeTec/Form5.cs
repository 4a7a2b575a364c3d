/*
 * Shows local directory objects next to cloud accounts in grids for users, groups and contacts,
 * and turns directory sync on or off per row. The constructor unpacks two positional parameter
 * arrays into connection fields and builds an ADOperations helper. It then either marks the Users
 * tab as the focus or, in diagnose mode, stores a search name and tab and calls Filter_Click. In
 * the Users grid, the suggestion list of cloud names shrinks when a name is entered and regains it
 * when that cell is edited again. Ticking a row's checkbox calls EnableObjectSync or
 * DisableObjectSync with the DN looked up in dicLocalDNs. The Groups grid handles its cloud-name
 * suggestions in the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using ObviNex;
using System.DirectoryServices;
using System.Text.RegularExpressions;
using System.Security.AccessControl ;
using System.Security.Principal ;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GalmeTec
{
    public partial class Form5 : Form
    {

        #region Cursor
        /// <summary>
        /// Native user32 imports for loading a cursor by numeric id and making it the current
        /// cursor.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "LoadCursor", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        [DllImport("user32.dll", EntryPoint = "SetCursor", CharSet = CharSet.Auto)]
        private static extern IntPtr SetCursor(IntPtr hCursor);
        #endregion
		
        /// <summary>
        /// Cloud names currently offered as suggestions. Entries are removed when entered in a
        /// cell. They are added back only if they also appear in the matching liOriginal list, so
        /// the suggestions never grow beyond that original set.
        /// </summary>
        private List<string> liCloudUPNs;
		private System.Collections.ArrayList liOriginalCloudUPNs;
		private List<string> liCloudSAMs;
		private System.Collections.ArrayList liOriginalCloudSAMs;
		private List<string> liCloudContactName;
		private System.Collections.ArrayList liOriginalCloudContactName;
		/// <summary>
		/// Maps the display text in column 1 of a grid row to the distinguished name passed to the
		/// sync calls. Rows whose text is not a key are ignored by the checkbox handler.
		/// </summary>
		private Dictionary<string,string> dicLocalDNs = new Dictionary<string,string>();
		ADOperations attObj;
		private string szLocalDomain;
        private string szLocalADRoot;
        private string szLocalAdmin;
        private string szLocalAdminPwd;
        private string szCloudDomain;
        private string szCloudADRoot;
        private string szCloudAdmin;
        private string szCloudAdminPwd;
        private string szUserLinkingAttribute;
        private string szGroupLinkingAttribute;
        private string szContactLinkingAttribute;
        private string uniqueGroupDn;
		/// <summary>
		/// Set to "Users" or "Groups" when a tab is entered, or to szObjectsToLoad in diagnose
		/// mode.
		/// </summary>
		private string szTabToFocus = "";
		private string szObjectSearchName = "";
		string instanceName = "";
		/// <summary>
		/// SSL flags parsed from index 4 of the local and cloud parameter arrays.
		/// </summary>
		int lSSL = 0;
		int cSSL = 0;
		/// <summary>
		/// True when the form is opened as a diagnose page, which makes the constructor run
		/// Filter_Click instead of selecting the Users tab.
		/// </summary>
		Boolean bLoadFilter = false;
		int sessionId = 0;
        string sessionName = "";
        bool pushNotifications = true;
        string installPath = "";
        string pushURL = "";
        string securityKey = "";
        int connectorType = 0;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label LocalADRoot;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label CloudADRoot;
        private System.Windows.Forms.Button SaveMapping;
        private System.Windows.Forms.TabPage tabPageGroups;
        private System.Windows.Forms.TabPage tabPageUsers;
        private System.Windows.Forms.TabControl tabMapping;
        private System.Windows.Forms.DataGridView ListGroups;
        private System.Windows.Forms.DataGridView ListUsers;
        private System.Windows.Forms.TabPage tabPageContacts;
        private System.Windows.Forms.DataGridView ListContacts;
        private System.Windows.Forms.Button Filter;
        private System.Windows.Forms.TextBox tbSearchFilter;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.DataGridViewCheckBoxColumn chkGroups;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private System.Windows.Forms.DataGridViewCheckBoxColumn chkContacts;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
        private System.Windows.Forms.DataGridViewCheckBoxColumn chkUsers;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnHeader17;
        private System.Windows.Forms.DataGridViewTextBoxColumn cloudAccountName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Form5(string[] localParameters, string[] cloudParameters, string szUniGroupDN, bool bDiagnosePage, string szLocalObjectName, string szObjectsToLoad, string szInstallPath, int iSessionId, string szSessionName, bool bPushNotifications, string szPushURL, string szSecurityKey, string currentInstance,int connType = 0 )
        {
            // Runs outside the try, so the controls exist even if parameter unpacking below fails.
            InitializeComponent();
            instanceName = currentInstance;
            connectorType = connType;
            // Any failure here, such as an array that is too short or a non-numeric SSL entry, is
            // swallowed by the empty catch. The later fields keep their defaults. For example, a
            // four-entry localParameters throws at index 4, so lSSL stays 0 and attObj stays null.
            try
            {
                sessionId = iSessionId;
                sessionName = szSessionName;
                pushNotifications = bPushNotifications;
                installPath = szInstallPath;
                pushURL = szPushURL;
                securityKey = szSecurityKey;
                // Expected layout of localParameters: 0 root, 1 domain, 2 admin, 3 password, 4 SSL
                // as an integer, 5 to 7 user, group and contact linking attributes. That means at
                // least 8 entries.
                LocalADRoot.Text = localParameters[0].ToString();
                CloudADRoot.Text = cloudParameters[0].ToString();
                szLocalDomain = localParameters[1].ToString();
                szLocalADRoot = localParameters[0].ToString();
                szLocalAdmin = localParameters[2].ToString();
                szLocalAdminPwd = localParameters[3].ToString();
                lSSL = Convert.ToInt32(localParameters[4].ToString());
                szUserLinkingAttribute = localParameters[5].ToString();
                szGroupLinkingAttribute = localParameters[6].ToString();
                szContactLinkingAttribute = localParameters[7].ToString();
                szCloudDomain = cloudParameters[1].ToString();
                // The label shows the full cloud root, but only the text before the first '!' is
                // stored. For example, "ROOT!X" gives "ROOT".
                szCloudADRoot = cloudParameters[0].ToString().Split('!')[0];
                szCloudAdmin = cloudParameters[2].ToString();
                szCloudAdminPwd = cloudParameters[3].ToString();
                cSSL = Convert.ToInt32(cloudParameters[4].ToString());
                uniqueGroupDn = szUniGroupDN;
                attObj = new ADOperations(szLocalADRoot,instanceName);
                bLoadFilter = bDiagnosePage;
                // Diagnose mode preloads the filter with the given object name and tab.
                if (!bLoadFilter)
                {
                    tabPageUsers_Enter(null, null);
                }
                else
                {
                    szObjectSearchName = szLocalObjectName;
                    szTabToFocus = szObjectsToLoad;
                    Filter_Click(null, null);
                }
            }
            catch
            {}
        }

        #region Users
        //Users
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tabPageUsers_Enter(object sender, EventArgs e)
        {
            szTabToFocus = "Users";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
       
		//On cell change of the user
        private void ListUsers_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            // Rows with an empty checkbox or name cell, such as the new-row placeholder, are
            // skipped. The checkbox value is read through its string form, so "True" gives true.
            if (ListUsers.Rows[e.RowIndex].Cells[0].Value == null || ListUsers.Rows[e.RowIndex].Cells[1].Value == null) { return; }
            bool bChecked = Convert.ToBoolean(ListUsers.Rows[e.RowIndex].Cells[0].Value.ToString());
            if (e.ColumnIndex != 2) { return; }
            string szUpn = "";
            if (ListUsers.Rows[e.RowIndex].Cells[e.ColumnIndex].Value != null)
            {
                szUpn = ListUsers.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
            }
            // The name being re-edited is put back into the suggestions so it can be chosen again,
            // but only if it was an original cloud name.
            if (szUpn != "")
            {
                if (!liCloudUPNs.Contains(szUpn) && liOriginalCloudUPNs.Contains(szUpn))
                {
                    liCloudUPNs.Add(szUpn);
                }
            }
            // Editing the cloud name ticks the row. If the current cell is not a checkbox cell at
            // that moment, ListUsers_CellValueChanged returns before making any sync call.
            if (!bChecked)
            {
                ListUsers.Rows[e.RowIndex].Cells[0].Value = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
       
		//On cell checkbox value change.
        private void ListUsers_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
             // Commits a checkbox click at once, so CellValueChanged fires on the click rather
             // than when the cell loses focus.
             if (ListUsers.CurrentCell is DataGridViewCheckBoxCell)
                 ListUsers.CurrentCell.DataGridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
       
		//Value change 
        private void ListUsers_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            bool bStatus = false;
            if (ListUsers.Columns[e.ColumnIndex].Name != chkUsers.Name) { return; }
            if (!(ListUsers.CurrentCell is DataGridViewCheckBoxCell)) { return; }
            // Convert.ToString turns a null cell into "", which is not a key.
            if (!dicLocalDNs.ContainsKey(Convert.ToString(ListUsers.Rows[e.RowIndex].Cells[1].Value))) { return; }//the empty new row, or a row already mapped
            // A ticked box enables sync for the row's DN and a cleared box disables it. Both calls
            // pass an empty second argument and true.
            bStatus = (bool)ListUsers[e.ColumnIndex, e.RowIndex].Value;
            if (bStatus)
            {
                attObj.EnableObjectSync(dicLocalDNs[ListUsers.Rows[e.RowIndex].Cells[1].Value.ToString()], "", true);
            }
            else
            {
                attObj.DisableObjectSync(dicLocalDNs[ListUsers.Rows[e.RowIndex].Cells[1].Value.ToString()], "", true);
            }
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        
		// After editing, commit the change and take the entered cloud account out of the suggestion list
        private void ListUsers_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            string szUpn;
            // Commits before the column check, so edits in every column are committed.
            ListUsers.CommitEdit(DataGridViewDataErrorContexts.Commit);
            if (e.ColumnIndex != 2) { return; }
            szUpn = "";
            if (ListUsers.Rows[e.RowIndex].Cells[e.ColumnIndex].Value != null)
            {
                szUpn = ListUsers.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
            }
            if (szUpn != "")
            {
                // Removes the entered name so it is not suggested for another row. For example,
                // suggestions {a, b} with "a" entered become {b}. Re-editing that cell later adds
                // "a" back.
                if (!liCloudUPNs.Contains(szUpn)) { return; }

                liCloudUPNs.Remove(szUpn);
            }
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        
		// Attach the suggestion list of cloud accounts to the editing text box
        private void ListUsers_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            TextBox autoText;
            try
            {
                // Builds a new collection from the current list each time an editor opens, so
                // earlier removals are reflected. If liCloudUPNs is null, the exception is
                // swallowed and no suggestions appear.
                AutoCompleteStringCollection stringCollection = new AutoCompleteStringCollection();
               
                stringCollection.AddRange(liCloudUPNs.ToArray());
                // Editing controls that are not text boxes get no suggestions.
                autoText = e.Control as TextBox;
                if (autoText != null)
                {
                    autoText.AutoCompleteMode = AutoCompleteMode.Suggest;
                    autoText.AutoCompleteCustomSource = stringCollection;
                    autoText.AutoCompleteSource = AutoCompleteSource.CustomSource;
                }
            }
            catch
            {}
        }
		#endregion

        #region Group

        //Group
        [MethodImpl(MethodImplOptions.NoInlining)]
       
		//Click on group layer from users
        private void tabPageGroups_Enter(object sender, EventArgs e)
        {
            // Groups tab counterpart of tabPageUsers_Enter.
            szTabToFocus = "Groups";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
       
		//In cell beginning 
        private void ListGroups_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            // Same steps as ListUsers_CellBeginEdit, but it restores group names into liCloudSAMs,
            // checked against liOriginalCloudSAMs. It then ticks the row's checkbox.
            if (ListGroups.Rows[e.RowIndex].Cells[0].Value == null || ListGroups.Rows[e.RowIndex].Cells[1].Value == null) { return; }
            bool bChecked = Convert.ToBoolean(ListGroups.Rows[e.RowIndex].Cells[0].Value.ToString());
            if (e.ColumnIndex != 2) { return; }
            string szUpn = "";
            if (ListGroups.Rows[e.RowIndex].Cells[e.ColumnIndex].Value != null)
            {
                szUpn = ListGroups.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
            }
            if (szUpn != "")
            {
                if (!liCloudSAMs.Contains(szUpn) && liOriginalCloudSAMs.Contains(szUpn))
                {
                    liCloudSAMs.Add(szUpn);
                }
            }
            if (!bChecked)
            {
                ListGroups.Rows[e.RowIndex].Cells[0].Value = true;
            }
        }
        #endregion
    }
}
