/*
 * Fills the licensing tab. One row is added per server in ListLocalAD, and one worker thread per
 * server counts its synced objects. A one-shot timer then waits for those threads, adds counts
 * from other instances found in the registry, and writes both totals. LicensingLimitations turns
 * the flags from GetADSyncLimits into the status label, its colour and the button text. Clicking a
 * row opens Form4 for that server and, on Cancel, rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using System.DirectoryServices;
using System.ServiceProcess;
using Microsoft.Win32;
using ObviNex;



namespace GalmeTec
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Row j and thread j share index j, so a closure's adIndex points at its own row and
        /// thread slot. Rows are appended, not replaced, so callers clear ListLicensing first, as
        /// the click handler does.
        /// </summary>
        private void DisplayLicensingList()
        {
            ListViewItem oitem;
            string[] listitem;
            RegistryKey regkey, lcensegkey;

            // The shared total is zeroed before any new thread starts, so counts from an earlier
            // run are not carried over.
            totalUsersSync = 0;
            // Threads from a previous run are stopped and their slots cleared before the array is
            // replaced; any exception there is ignored so the refresh continues.
            if (localThread != null)
            {
                try
                {
                    foreach (System.Threading.Thread o in localThread)
                    {
                        o.Abort();
                    }
                    Array.Clear(localThread, 0, localThread.Length);
                }
                catch
                { }
            }
            CheckForIllegalCrossThreadCalls = false;
            // The array is sized to the server count, giving exactly one slot per ListLocalAD row.
            localThread = new System.Threading.Thread[ListLocalAD.Items.Count];

            for (int j = 0; j < ListLocalAD.Items.Count; j++)
            {
                listitem = new string[3];
                listitem[0] = ListLocalAD.Items[j].SubItems[1].Text.ToString();
                listitem[1] = "0";
                listitem[2] = "0";
                oitem = new ListViewItem(listitem);
                ListLicensing.Items.Add(oitem);
                try
                {
                    // Each thread gets its own closure holding the form, the server path from
                    // sub-item 1 and the row index, so threads do not share loop variables.
                    LocalThreadClosure closure = new LocalThreadClosure();
                    closure.owner = this;
                    closure.localADPath = ListLocalAD.Items[j].SubItems[1].Text.ToString();
                    closure.adIndex = j;
                    localThread[closure.adIndex] = new System.Threading.Thread(closure.InvokeLocalThread);
                    localThread[closure.adIndex].Start();
                }
                catch
                { }
            }

            // Both total labels read "0" until LocalTimer replaces them after the threads are
            // joined.
            TotalSyncUsers.Text = "0";
            regkey = Registry.LocalMachine;
            lcensegkey = regkey.OpenSubKey((string)ResolveObject(644));
            TotalSyncUsersEx.Text = "0";
            lcensegkey.Close();
            regkey.Close();

            try
            {
                // Ticks every 100 ms, but LocalTimer stops the timer on entry, so each refresh
                // handles one tick.
                localTimer = new System.Timers.Timer();
                localTimer.Enabled = true;
                localTimer.Interval = 100;
                localTimer.Elapsed += LocalTimer;
                localTimer.Start();
            }
            catch
            { }
        }

        /// <summary>
        /// Adds to the value passed in rather than resetting it, so the caller starts it at 0.
        /// Example: two other instances with servers returning 10 and 5, and 7, raise the total by
        /// 22.
        /// </summary>
        private void CalculateUsers4OtherInstances(string currentInstance, ref int totalSyncUsers)
        {
            ADOperations oadop;

            foreach (ComboBoxItem selectInstancesInfo in selectInstances.Items)
            {
                String selectInstancesVal;
                selectInstancesVal = (string)selectInstancesInfo.Value.ToString();
                // It doesn't compare to itself nor with the selected instance
                if (String.Compare(selectInstancesVal.ToLower(), (string)ResolveObject(978)) != 0 && String.Compare(selectInstancesVal.ToLower(), currentInstance) != 0)
                {
                    RegistryKey rk, rk2;
                    rk = Registry.LocalMachine;
                    // Each subkey name under the instance's key is taken as a server name.
                    rk2 = rk.OpenSubKey(String.Format((string)ResolveObject(900), ResolveObject(644), selectInstancesVal));
                    List<string> servers = new List<string>();
                    // Names are copied out so the registry keys can be closed before the slower
                    // directory queries run.
                    if (rk2.SubKeyCount > 0)
                    {
                        foreach (string o in rk2.GetSubKeyNames())
                        {
                            servers.Add(o.ToString());
                        }
                    }
                    rk2.Close();
                    rk.Close();
                    foreach (string selectedServer in servers)
                    {
                        // Queries use the other instance's value, not the current instance.
                        oadop = new ADOperations(selectedServer.ToString(), selectInstancesVal);
                        totalSyncUsers = totalSyncUsers + GetTotalSyncObjectsInAd(oadop);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread, not the UI thread. Example: local threads total 40 and other
        /// instances 22, giving TotalSyncUsers "40" and TotalSyncUsersEx "62".
        /// </summary>
        private void LocalTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            int otherUsers;
            RegistryKey rk, rk2;

            // Stopping first keeps another tick from entering while the one-second sleep and the
            // joins are running.
            localTimer.Stop();
            otherUsers = 0;

            // The current instance is lowercased here because CalculateUsers4OtherInstances
            // lowercases only the item values it compares.
            CalculateUsers4OtherInstances(((ComboBoxItem)selectInstances.SelectedItem).Value.ToString().ToLower(), ref otherUsers);

            System.Threading.Thread.Sleep(1000);
            try
            {
                // Join blocks until each worker ends, so totalUsersSync holds every server's count
                // before it is shown.
                foreach (var o2 in localThread)
                {
                    o2.Join();
                }
            }
            catch
            { }
            TotalSyncUsers.Text = totalUsersSync.ToString();

            rk = Registry.LocalMachine;
            rk2 = rk.OpenSubKey((string)ResolveObject(644));
            TotalSyncUsersEx.Text = (otherUsers + totalUsersSync).ToString();
            rk2.Close();
            rk.Close();
        }

        /// <summary>
        /// A synchronous variant: it counts each ListLocalAD server for currentInstance in turn and
        /// returns the sum through the ref argument, or 0 when the list is empty. It does not touch
        /// totalUsersSync or the threads.
        /// </summary>
        private void DisplayLicensingList(ref int nTotalObjects)
        {
            int nTotObj;
            int nTotal;
            int i;
            ObviNex.ADOperations oadop;
            nTotal = 0;
            for (i = 0; i < ListLocalAD.Items.Count; i++)
            {
                oadop = new ObviNex.ADOperations(ListLocalAD.Items[i].SubItems[1].Text.ToString(), currentInstance);
                nTotObj = GetTotalSyncObjectsInAd(oadop);
                nTotal = nTotal + nTotObj;
            }
            nTotalObjects = nTotal;
        }

        private void LicensingLimitations()
        {
            string ADSyncLimitations;
            bool isactivated, isTrial, hasDayLimit, hasUserLimit;
            int ComputerLimit;
            int UserLimit;
            bool IsTrial, Islimited;
            bool IsTimeLimited;
            StringBuilder EndDate;
            DateTime expiryDate;

            isactivated = true;
            isTrial = true;
            hasDayLimit = false;
            hasUserLimit = false;
            UserLimit = 0;
            ComputerLimit = 0;
            IsTrial = false;
            Islimited = false;
            IsTimeLimited = false;
            EndDate = new StringBuilder(256);
            // These defaults stay in place for every branch that returns early: an editable
            // textbox and the "Extend Trial Period" button.
            textBox3.ReadOnly = false;
            btnActivate.Text = "Extend Trial Period";
            btnActivate.Image = (Image)GetActivateImage();

            ADSyncLimitations = GetADSyncLimits(
                ref isactivated,
                ref isTrial,
                ref hasDayLimit,
                ref hasUserLimit,
                ref UserLimit,
                ref ComputerLimit,
                ref IsTrial,
                ref Islimited,
                ref IsTimeLimited,
                ref EndDate
                );

            // When isactivated comes back set, isTrial decides between the red expired text and a
            // green line built from UserLimit.
            if (isactivated)
            {
                textBox3.Text = (string)ResolveObject(8902);
                if (isTrial)
                {
                    SerialLimits.Text = (string)ResolveObject(978);
                    lblLicStatus.Text = "License is Expired";
                    lblLicStatus.ForeColor = Color.Red;
                    return;
                }
                SerialLimits.Text = ComputerLimit.ToString();
                lblLicStatus.Text = (string)ResolveObject(8946) + UserLimit.ToString() + (string)ResolveObject(8962);
                lblLicStatus.ForeColor = Color.Green;
                return;
            }

            textBox3.Text = ADSyncLimitations;
            // A ComputerLimit of -1 is shown as "UNLIMITED".
            SerialLimits.Text = ComputerLimit == -1 ? "UNLIMITED" : ComputerLimit.ToString();

            // Without a day limit, the label is red, the textbox stays editable and the button
            // keeps its trial text.
            if (!hasDayLimit)
            {
                lblLicStatus.Text = IsTrial ? "Trial" : (string)ResolveObject(8872);
                lblLicStatus.ForeColor = Color.Red;
                return;
            }

            btnActivate.Text = "Upgrade REgistration";
            btnActivate.Image = (Image)GetRefreshImage();
            lblLicStatus.Text = IsTrial ? "Trial" : "Activated";

            if (!Islimited)
            {
                try
                {
                    // EndDate is parsed with the current culture. If parsing fails, the exception
                    // is swallowed and the plain "Trial" or "Activated" text stays.
                    expiryDate = Convert.ToDateTime(EndDate.ToString());
                    lblLicStatus.Text = String.Format("Licensed ({0}) until {1}", IsTrial ? "Trial" : "Activated", expiryDate.ToString("dd-MMM-yyyy"));
                    label31.Text = IsTimeLimited ? (string)ResolveObject(8796) : (string)ResolveObject(8724);
                }
                catch
                { }
            }

            // Parsed again here outside any try, but only when IsTimeLimited is set, because &&
            // short-circuits. A past end date turns the label red; otherwise trials are red and
            // everything else green.
            if (IsTimeLimited && Convert.ToDateTime(EndDate.ToString()) < DateTime.Now)
            {
                lblLicStatus.ForeColor = Color.Red;
            }
            else
            {
                lblLicStatus.ForeColor = IsTrial ? Color.Red : Color.Green;
            }
            textBox3.ReadOnly = true;
        }

        private void ListLicensing_Click(object sender, EventArgs e)
        {
            Point MousePoint;
            ListViewHitTestInfo itemhit;
            int nSelectedItem = 0;
            ListViewItem item;
            Form4 frm2;
            string[] sitem;

            // validation for selected row
            if (ListLicensing.SelectedItems.Count <= 0)
            {
                return;
            }

            // get mouse click point
            MousePoint = ListLicensing.PointToClient(Cursor.Position);

            // detect if user clicked on Row or tab 
            itemhit = ListLicensing.HitTest(MousePoint);

            // IndexOf gives -1 when the click misses a sub-item; only columns 0 to 2 go on to open
            // the dialog.
            nSelectedItem = itemhit.Item.SubItems.IndexOf(itemhit.SubItem);
            item = ListLicensing.SelectedItems[0];

            if (nSelectedItem != 0 && nSelectedItem != 1 && nSelectedItem != 2)
            {
                return;
            }

            // The dialog gets the row's server path plus the domain, admin name and password read
            // through oRegVal.
            sitem = new string[4];
            sitem[0] = item.Text;
            sitem[1] = (string)GetLocalAdDomain(oRegVal);
            sitem[2] = (string)GetLocalAdAdmin(oRegVal);
            sitem[3] = (string)GetLocalAdAdminPassword(oRegVal);

            frm2 = new Form4(sitem, currentInstance);
            frm2.MaximizeBox = false;
            frm2.StartPosition = FormStartPosition.CenterParent;
            // Only a Cancel result triggers the refresh; the list is cleared first because
            // DisplayLicensingList appends rows and restarts the threads and timer.
            if (frm2.ShowDialog() == DialogResult.Cancel)
            {
                ListLicensing.Items.Clear();
                DisplayLicensingList();
            }
        }
    }
}
