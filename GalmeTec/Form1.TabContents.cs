/*
 * Fills and refreshes the form's tab pages. When the selected tab changes, the handler hides
 * tooltips that belong to other tabs and rebuilds the tab now shown. The cloud list comes from
 * registry values keyed by the local AD list's second column, audit entries come from a SQLite
 * store for the picked day, log rows come from the log folder, and the OU combo box comes from
 * localListItems. The mouse-move handlers change the cursor over clickable columns. LocalThread
 * runs on a worker thread, fills count cells in the licensing list through Invoke and adds to a
 * shared total under localMutex.
 */
using ObviNex;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        #region Populating ListView
        private void ListLocalAD_MouseMove(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo info = ListLocalAD.HitTest(e.X, e.Y);

            // The subitem is matched by reference against the fifth column, so the pointer cursor
            // appears only over that column. The null check keeps empty space and the area past
            // the last column out.
            if (info.SubItem != null && info.Item.SubItems[4] == info.SubItem)
            {
                try
                {
                    // Loads a system cursor by id with a null module handle. If building the
                    // Cursor throws, the built-in hand cursor is used instead.
                    ListLocalAD.Cursor = new Cursor(LoadCursor(IntPtr.Zero, 32649));
                }
                catch (Exception)
                {

                    ListLocalAD.Cursor = Cursors.Hand;
                }
            }
            else
            {
                ListLocalAD.Cursor = Cursors.Default;
            }
        }

        private void ListCloudAD_MouseMove(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo info = ListCloudAD.HitTest(e.X, e.Y);

            // In the cloud list, both the second and the fourth column are treated as clickable.
            if (info.SubItem != null && (info.Item.SubItems[3] == info.SubItem || info.Item.SubItems[1] == info.SubItem))
            {
                try
                {
                    ListCloudAD.Cursor = new Cursor(LoadCursor(IntPtr.Zero, 32649));
                }
                catch (Exception)
                {

                    ListCloudAD.Cursor = Cursors.Hand;
                }
            }
            else
            {
                ListCloudAD.Cursor = Cursors.Default;
            }
        }

        private void LoadCloudList()
        {
            RegistryKey RegKey = Registry.LocalMachine;
            // Cleared first so each call rebuilds one entry per row of the local AD list, keyed by
            // that row's second-column text.
            cloudListItems.Clear();
            for (int i = 0; i < ListLocalAD.Items.Count; i++)
            {
                // Each user has its own subkey under the current instance. A missing subkey means
                // that user has no cloud mapping, which is stored as an empty string.
                RegistryKey syncedUsers = RegKey.OpenSubKey(@"SOFTWARE\ElneNo Ltd\HCCloudSync\" + currentInstance + @"\ConfiguredUsers\" + ListLocalAD.Items[i].SubItems[1].Text);
                if (syncedUsers == null)
                {
                    cloudListItems.Add(ListLocalAD.Items[i].SubItems[1].Text, "");
                }
                else
                {
                    try
                    {
                        // If the value is absent, GetValue returns null and ToString throws. The
                        // catch then stores an empty name.
                        cloudListItems.Add(ListLocalAD.Items[i].SubItems[1].Text, syncedUsers.GetValue("CloudUserName").ToString());
                    }
                    catch (Exception)
                    {
                        cloudListItems.Add(ListLocalAD.Items[i].SubItems[1].Text, "");
                    }
                    syncedUsers.Close();
                }
            }
            RegKey.Close();
        }

        private void DisplayCloudList()
        {
            string[] arr;
            for (int i = 0; i < ListLocalAD.Items.Count; i++)
            {
                arr = new string[4];
                arr[0] = ListLocalAD.Items[i].SubItems[1].Text;
                // This relies on LoadCloudList having added a key for every row. The tab handler
                // always calls the two methods in that order.
                arr[1] = cloudListItems[ListLocalAD.Items[i].SubItems[1].Text];
                // The last two columns start blank.
                arr[2] = "";
                arr[3] = "";
                var lvi = new ListViewItem(arr);
                ListCloudAD.Items.Add(lvi);
            }
        }
        #endregion

        #region Events
        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each tooltip is hidden whenever its own tab is not the one now selected, so it does
            // not stay on screen over another page.
            if (tabControl1.SelectedIndex != 0)
            {
                toolTip.Hide(pictureBox2);
            }

            if (tabControl1.SelectedIndex != 1)
            {
                toolTip2.Hide(pictureBox3);
                toolTip3.Hide(pictureBox4);
                toolTip6.Hide(pictureBox7);
            }

            if (tabControl1.SelectedIndex != 2)
            {
                toolTip4.Hide(pictureBox5);
            }

            if (tabControl1.SelectedIndex != 5)
            {
                toolTip5.Hide(pictureBox6);
            }

            if (tabControl1.SelectedIndex == 1)
            {
                // Both the rows and the lookup are cleared before reloading, so returning to the
                // tab does not duplicate rows.
                ListCloudAD.Items.Clear();
                cloudListItems.Clear();
                LoadCloudList();
                DisplayCloudList();
            }
            else if (tabControl1.SelectedIndex == 6)
            {
                ListLicensing.Items.Clear();
                DisplayLicensingList();
                LicensingLimitations();
            }
            else if (tabControl1.SelectedIndex == 3)
            {
                ListLogs.Items.Clear();
                DisplayLogsList();
            }
            else if (tabControl1.SelectedIndex == 4)
            {
                string startTime;
                string endTime;
                // Invariant culture keeps the date text fixed whatever the user's locale. A picked
                // day D yields the range "D 00:00:00" to "D 23:59:59", which covers that whole
                // day.
                startTime = dateTimePicker1.Value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " 00:00:00";
                endTime = dateTimePicker1.Value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " 23:59:59";
                AuditLogs.Items.Clear();
                DisplayAuditLogs(startTime, endTime);
            }
            else if (tabControl1.SelectedIndex == 7)
            {
                selectOU.Items.Clear();
                // localListItems is read with keys "1" up to Count, while each combo value is the
                // zero-based index i-1. The "All Users" entry takes Count+1 and is selected by
                // default as the last item.
                for (int i = 1; i <= localListItems.Count; i++)
                {
                    var item = new ComboBoxItem { Text = localListItems[i.ToString()], Value = (i - 1).ToString() };
                    selectOU.Items.Add(item);
                }
                var allUsersItem = new ComboBoxItem { Text = " - All Users", Value = (localListItems.Count + 1).ToString() };
                selectOU.Items.Add(allUsersItem);
                selectOU.SelectedIndex = selectOU.Items.Count - 1;
            }
        }
        #endregion

        private void DisplayAuditLogs(string startTime, string endTime)
        {
            try
            {
                // The store is closed before the rows are built. Any failure is swallowed, which
                // leaves the already-cleared list empty.
                SQLite sql = new SQLite(oRegVal.InstallationPath, currentInstance, true);
                List<AuditLogItem> logs = sql.GetAuditLogs(startTime, endTime);
                sql.Close();
                foreach (AuditLogItem log in logs)
                {
                    string[] arr = new string[4];
                    arr[0] = log.Details.ToString();
                    arr[1] = log.ActionTime.ToString();
                    arr[2] = log.LoginTime.ToString();
                    arr[3] = log.Username.ToString();

                    ListViewItem itm;
                    itm = new ListViewItem(arr);
                    AuditLogs.Items.Add(itm);
                    // Lets each cell keep its own style rather than inheriting the row's.
                    AuditLogs.Items[AuditLogs.Items.Count - 1].UseItemStyleForSubItems = false;
                }
            }
            catch (Exception)
            {
            }
        }

        private void DisplayLogsList()
        {
            try
            {
                string fileFilter = "*.*";

                // A null selection throws here and is caught, so no files are listed. Text
                // containing "Only" has that word replaced by "*.log"; any other non-empty text is
                // used as the search pattern as it stands.
                if (FilterFiles.SelectedItem.ToString() != "")
                {
                    fileFilter = FilterFiles.SelectedItem.ToString().Replace("Only", "*.log");
                }
                DirectoryInfo d = new DirectoryInfo(oRegVal.LogPath);
                // Newest files come first.
                var Files = d.GetFiles(fileFilter, SearchOption.TopDirectoryOnly).OrderByDescending(f => f.LastWriteTime).ToArray();

                string[] arr;
                ListViewItem itm;
                decimal fileSize;
                string unit;

                for (int i = 0; i < Files.Length; i++)
                {
                    FileInfo file = Files[i];

                    // Sizes are rounded up through KB, MB and GB. For example, 1500 bytes gives
                    // ceil(1.46) = 2 KB. For 2,000,000 bytes the first step gives 1954 KB, which
                    // is over 1024, so it becomes ceil(1.91) = 2 MB. An empty file shows 0 KB.
                    fileSize = Math.Ceiling((decimal)file.Length / 1024);
                    unit = " KB";
                    if (fileSize > 1024)
                    {
                        fileSize = Math.Ceiling((decimal)file.Length / 1048576);
                        unit = " MB";
                    }
                    if (fileSize > 1024)
                    {
                        fileSize = Math.Ceiling((decimal)file.Length / 1073741824);
                        unit = " GB";
                    }
                    arr = new string[5];

                    arr[0] = file.Name.ToString();
                    arr[1] = file.LastWriteTime.ToString();
                    arr[2] = fileSize.ToString() + unit;
                    // These two text cells act as the clickable actions for the row.
                    arr[3] = "Open";
                    arr[4] = "Delete File";

                    itm = new ListViewItem(arr);
                    itm.UseItemStyleForSubItems = false;
                    ListLogs.Items.Add(itm);
                }
            }
            catch (Exception)
            {
            }
        }

        #region Threading
        public void LocalThread(ListView ListLicensing, int subItem, string localADRootPath, ref int syncUsers)
        {
            Thread.Sleep(100);
            try
            {
                var ad = new ADOperations(localADRootPath.ToString(), currentInstance);
                int totalObjects = ad.TotalObjectsInAD();
                int syncObjects = ad.TotalSyncObjectsInAD();

                // Invoke runs the update on the UI thread that owns the list; subItem is the row
                // index. The counts are computed before this point, off the UI thread.
                ListLicensing.Invoke((MethodInvoker)delegate { ListLicensing.Items[subItem].SubItems[1].Text = totalObjects.ToString(); });
                ListLicensing.Invoke((MethodInvoker)delegate { ListLicensing.Items[subItem].SubItems[2].Text = syncObjects.ToString(); });

                // Several workers can share the same syncUsers variable by ref, so the
                // read-add-write is serialized. If an exception occurs earlier, the row is left
                // unchanged and nothing is added.
                localMutex.WaitOne();
                syncUsers = syncUsers + syncObjects;
                localMutex.ReleaseMutex();
            }
            catch
            {

            }
        }
        #endregion
    }
}
