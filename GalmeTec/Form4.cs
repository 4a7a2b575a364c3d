/*
 * A Windows Forms dialog that shows users, groups and contacts in three checkbox list views, where
 * checking or unchecking an item turns syncing on or off for that object through an ADOperations
 * instance. The constructor clears the lists and builds that instance from the first connection
 * string and the instance name. The Filter button fills the list on the selected tab from the
 * search text. The formShown flag stops the ItemChecked handlers from acting before the form is
 * shown and while a list is being filled, so check states set by code cause no enable or disable
 * calls. Column headers are painted by hand; items and subitems use default drawing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ObviNex;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace GalmeTec
{
    public partial class Form4 : System.Windows.Forms.Form
    {
        /// <summary>
        /// The three ItemChecked handlers act only while this is true; Form4_Shown sets it, and
        /// Filter_Click clears it around list loading.
        /// </summary>
        private bool formShown = false;
        /// <summary>
        /// Upper-cased name of the tab chosen by Filter_Click. If the selected tab's name matches
        /// none of the three cases, the previous value stays and that earlier tab's list is loaded;
        /// if it is still empty, nothing is loaded.
        /// </summary>
        private string szTabToFocus = "";
        /// <summary>
        /// Created once in Connect; every sync change and list load goes through it.
        /// </summary>
        ADOperations attObj;
        string instanceName;

        #region Form Designer created code
        /// <summary>
        /// Only connection[0] is read, so the array needs at least one element or Connect throws.
        /// Check boxes are enabled on the empty lists before any item is added.
        /// </summary>
        public Form4(string[] connection, string currentInstance)
        {
            InitializeComponent();
            instanceName = currentInstance;
            ListUsers.CheckBoxes = true;
            ListUsers.Items.Clear();
            ListGroups.CheckBoxes = true;
            ListGroups.Items.Clear();
            ListContacts.CheckBoxes = true;
            ListContacts.Items.Clear();
            // Runs after InitializeComponent because it writes to the LocalADRoot control.
            Connect(connection);
        }

        void Connect(string[] connection)
        {
            LocalADRoot.Text = connection[0].ToString();
            attObj = new ADOperations(connection[0].ToString(), instanceName);
        }
        #endregion

        #region Event Handling
        private void Form4_Shown(object sender, System.EventArgs e)
        {
            formShown = true;
        }
        /// <summary>
        /// Fires on every change of check state, including changes made by code, which is why it
        /// first tests formShown. The item's Text is passed as the object to change, with the type
        /// "USER", and the third column (SubItems[2]) is set to Yes or No to match. Items need at
        /// least three subitems or the index throws.
        /// </summary>
        private void ListUsers_ItemChecked(object sender, System.Windows.Forms.ItemCheckedEventArgs e)
        {
            ListViewItem currentUser;
            if (!formShown)
                return;
            currentUser = e.Item;
            switch (currentUser.Checked)
            {
                case true:
                    attObj.EnableObjectSync(currentUser.Text.ToString(), "USER", false);
                    currentUser.SubItems[2].Text = "Yes";
                    break;
                case false:
                    attObj.DisableObjectSync(currentUser.Text.ToString(), "USER", false);
                    currentUser.SubItems[2].Text = "No";
                    break;
            }
        }
        /// <summary>
        /// Same steps as the users handler, with the type "GROUP".
        /// </summary>
        private void ListGroups_ItemChecked(object sender, System.Windows.Forms.ItemCheckedEventArgs e)
        {
            ListViewItem currentUser;
            if (!formShown)
                return;
            currentUser = e.Item;
            switch (currentUser.Checked)
            {
                case true:
                    attObj.EnableObjectSync(currentUser.Text.ToString(), "GROUP", false);
                    currentUser.SubItems[2].Text = "Yes";
                    break;
                case false:
                    attObj.DisableObjectSync(currentUser.Text.ToString(), "GROUP", false);
                    currentUser.SubItems[2].Text = "No";
                    break;
            }
        }
        /// <summary>
        /// Same steps as the users handler, with the type "CONTACT"; the formShown test comes
        /// before the local is declared, which changes nothing.
        /// </summary>
        private void ListContacts_ItemChecked(object sender, System.Windows.Forms.ItemCheckedEventArgs e)
        {
            if (!formShown)
                return;
            ListViewItem currentUser;
            currentUser = e.Item;
            switch (currentUser.Checked)
            {
                case true:
                    attObj.EnableObjectSync(currentUser.Text.ToString(), "CONTACT", false);
                    currentUser.SubItems[2].Text = "Yes";
                    break;
                case false:
                    attObj.DisableObjectSync(currentUser.Text.ToString(), "CONTACT", false);
                    currentUser.SubItems[2].Text = "No";
                    break;
            }
        }

        /// <summary>
        /// The whole body sits in an empty catch, so any exception from a null SelectedTab or from
        /// the loader is swallowed without a message.
        /// </summary>
        private void Filter_Click(object sender, EventArgs e)
        {
            string filter;
            try
            {
                string currentTab = tabObjects.SelectedTab.Name;
                switch (currentTab.ToUpper())
                {
                    case "TABPAGEUSERS":
                        szTabToFocus = "TABPAGEUSERS";
                        break;
                    case "TABPAGEGROUPS":
                        szTabToFocus = "TABPAGEGROUPS";
                        break;
                    case "TABPAGECONTACTS":
                        szTabToFocus = "TABPAGECONTACTS";
                        break;
                }
                filter = tbSearchFilter.Text;
                // Empty search text reloads nothing and leaves the current list as it is.
                if(filter != "")
                {
                    // the loader checks the synced items itself: no ItemChecked action while it fills the list
                    formShown = false;
                    switch (szTabToFocus.ToUpper())
                    {
                        case "TABPAGEUSERS":
                            attObj.TotalObjectsInADEx(ListUsers, filter, "USER");
                            break;
                        case "TABPAGEGROUPS":
                            attObj.TotalObjectsInADEx(ListGroups, filter, "GROUP");
                            break;
                        case "TABPAGECONTACTS":
                            attObj.TotalObjectsInADEx(ListContacts, filter, "CONTACT");
                            break;
                    }
                    // Reached only if the loader returns normally.
                    formShown = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the header bounds with WhiteSmoke and draws the header text in bold over it; the
        /// alignment defaults to Near. The StringFormat and Font are created and disposed on each
        /// paint.
        /// </summary>
        private void DrawColumnHeader(DrawListViewColumnHeaderEventArgs e, StringAlignment align = StringAlignment.Near)
        {
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = align;
                using (Font headerFont = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold))
                {
                    e.Graphics.FillRectangle(Brushes.WhiteSmoke, e.Bounds);
                    e.Graphics.DrawString(e.Header.Text, headerFont, Brushes.Black, e.Bounds, format);
                }
            }
        }

        private void ListContacts_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            DrawColumnHeader(e);
        }

        /// <summary>
        /// Items and subitems use default drawing; only the column headers are painted by hand, and
        /// the same holds for all three lists.
        /// </summary>
        private void ListContacts_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void ListContacts_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void ListGroups_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            DrawColumnHeader(e);
        }

        private void ListGroups_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void ListGroups_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void ListUsers_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            DrawColumnHeader(e);
        }

        private void ListUsers_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void ListUsers_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Hover swaps in the Refresh2 image, and MouseLeave puts Refresh back. The cursor is
        /// loaded by numeric id from the system cursors; if building it throws, Cursors.Hand is
        /// used instead.
        /// </summary>
        private void Filter_MouseHover(object sender, EventArgs e)
        {
            Filter.Image = Properties.Resources.Refresh2;
            try { Filter.Cursor = new Cursor(LoadCursor(IntPtr.Zero, 32649)); }
            catch (Exception) { Filter.Cursor = Cursors.Hand; }
        }

        private void Filter_MouseLeave(object sender, EventArgs e)
        {
            Filter.Image = Properties.Resources.Refresh;
        }
        #endregion

        #region Misc
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
  /// <summary>
  /// With a zero hInstance, LoadCursor looks up a predefined system cursor by its integer id rather
  /// than a resource in a module.
  /// </summary>
  [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private extern static IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private extern static IntPtr SetCursor(IntPtr hCursor);
        #endregion
    }
}
