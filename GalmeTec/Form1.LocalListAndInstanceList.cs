/*
 * Fills and checks the local directory list, and fills the instance picker. LoadLocalList copies
 * the configured local roots into localListItems under one-based string keys, and DisplayLocalList
 * must run after it: it builds one list row per entry, then starts one LocalThreadEx thread per
 * row. Each thread checks a group in the directory and writes the result back into its row on the
 * UI thread. LoadInstances reads instance names from registry subkeys and fills the selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using ObviNex;
using GalmeTec.Properties;
using System.Threading;
using System.DirectoryServices;
using System.Runtime.CompilerServices;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns false if copying fails; the list is cleared first, so a failure can leave it
        /// partly filled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Boolean LoadLocalList()
        {
            Boolean loadLocalList;

            Int32 ix;

            try
            {
                localListItems.Clear();
                // Keys run "1", "2", … so that DisplayLocalList can look each root up by the row
                // number it shows in column 0.
                for (ix = 0; ix < oRegVal.LocalADRoot.Length; ix++) { localListItems.Add((ix + 1).ToString(), oRegVal.LocalADRoot[ix]); }
                loadLocalList = true;
            }
            catch (Exception eX)
            {
                loadLocalList = false;
            }
            return loadLocalList;
        }

        /// <summary>
        /// Rows are built from localListItems, but threads are indexed by LocalADRoot, so both must
        /// hold the same number of entries or ListLocalAD.Items[ix] fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DisplayLocalList()
        {
            Int32 ix;
            Int32 st;
            Int32 ed;

            ListViewItem oLocalADListItem;
            String[] localADListItems;

            String currLocalListItem;

            ListLocalAD.Items.Clear();

            for (ix = 1; ix <= localListItems.Count; ix++)
            {
                // Column 2 holds the group result and column 4 starts as "Waiting..."; nothing in
                // this file changes columns 3 or 4.
                localADListItems = new String[5];

                localADListItems[0] = ix.ToString();
                localADListItems[1] = localListItems[ix.ToString()];
                localADListItems[2] = "";
                localADListItems[3] = "";
                localADListItems[4] = "Waiting...";

                oLocalADListItem = new ListViewItem(localADListItems);
                ListLocalAD.Items.Add(oLocalADListItem);
            }

            if (localThreadEx != null)
            {
                try
                {
                    // Threads from an earlier display are aborted before the thread array is
                    // replaced.
                    foreach (Thread threadEx in localThreadEx) { threadEx.Abort(); }
                    Array.Clear(localThreadEx, 0, localThreadEx.Length);
                }
                catch (Exception eX)
                {
                }
            }

            Control.CheckForIllegalCrossThreadCalls = false;

            localThreadEx = new Thread[ListLocalAD.Items.Count];

            for (ix = 0; ix < oRegVal.LocalADRoot.Length; ix++)
            {
                String groupName = "";

                currLocalListItem = oRegVal.LocalADRoot[ix];

                // When a universal group DN is set, every row checks that one group, and the name
                // is the text between the first '=' and the first ','. For example,
                // "CN=Sales,OU=X" gives st=2 and ed=8, so Substring(3, 5) = "Sales".
                if (!oRegVal.UniversalGroupDN.Equals(""))
                {
                    st = oRegVal.UniversalGroupDN.IndexOf('=');
                    ed = oRegVal.UniversalGroupDN.IndexOf(',');
                    if (ed != -1 && st != -1)
                    {
                        groupName = oRegVal.UniversalGroupDN.Substring(st + 1, ed - (st + 1));
                    }
                }
                else
                {
                    // With no universal group, each root gives its own name plus "GROUP_SUFFIX".
                    // For example, "OU=Paris,DC=x" gives "ParisGROUP_SUFFIX". If either character
                    // is missing, groupName stays empty.
                    st = currLocalListItem.IndexOf('=');
                    ed = currLocalListItem.IndexOf(',');
                    if (ed != -1 && st != -1)
                    {
                        groupName = currLocalListItem.Substring(st + 1, ed - (st + 1)) + "GROUP_SUFFIX";
                    }
                }

                ListLocalAD.Items[ix].SubItems[2].Text = "Checking...";

                try
                {
                    // ix is declared outside the loop, so the lambda gets this per-iteration copy;
                    // otherwise each thread would see whatever ix held at run time.
                    Int32 adIndex = ix;

                    localThreadEx[adIndex] = new Thread(() => { LocalThreadEx(ListLocalAD, adIndex, currentInstance, groupName); });
                    localThreadEx[adIndex].Start();
                }
                catch (Exception eX) { }
            }

            try
            {
                // The timer fires once after 100 ms, because its handler stops it straight away.
                localTimerEx = new System.Timers.Timer();
                localTimerEx.Enabled = true;
                localTimerEx.Interval = 100;
                localTimerEx.Elapsed += LocalTimerEx;
                localTimerEx.Start();
            }
            catch (Exception eX) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LocalTimerEx(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping first prevents more ticks; the handler then joins each check thread in
            // array order, blocking its own thread until they finish.
            localTimerEx.Stop();

            Int32 i;

            try
            {
                Thread[] locThread = localThreadEx;

                for (i = 0; i < locThread.Length; i++)
                {
                    Thread threadEx = locThread[i];
                    threadEx.Join();
                }
            }
            catch (Exception eX)
            {
            }
        }

        /// <summary>
        /// Waits 100 ms, then checks the group with an ADOperations built for the given instance.
        /// Invoke marshals the row update onto the UI thread. True writes the group name into
        /// column 2 and false blanks it. On an exception the row keeps "Checking...".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LocalThreadEx(ListView localList, Int32 itemIndex, String currentInstance, String groupName)
        {
            Thread.Sleep(100);

            try
            {
                ADOperations localAdOps = new ADOperations(currentInstance);
                switch (localAdOps.CheckGroupExistence(groupName))
                {
                    case true:
                        ListLocalAD.Invoke((MethodInvoker)delegate { ListLocalAD.Items[itemIndex].SubItems[2].Text = groupName; });
                        break;
                    case false:
                        ListLocalAD.Invoke((MethodInvoker)delegate { ListLocalAD.Items[itemIndex].SubItems[2].Text = ""; });
                        break;
                }
            }
            catch (Exception eX)
            {
            }
        }

        /// <summary>
        /// Each subkey name under the registry key counts as one instance. If the key is absent,
        /// only the trailing "New Instance +" entry is added.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadInstances()
        {
            RegistryKey oBaseKey;
            String[] instancesName;
            Int32 ix;
            RegistryKey oInstancesKey;

            List<String> allInstances;

            oBaseKey = Registry.LocalMachine;
            oInstancesKey = oBaseKey.OpenSubKey(@"SOFTWARE\\GarveVia\\AttSync");

            allInstances = new List<String>();

            if (oInstancesKey != null)
            {
                if (oInstancesKey.SubKeyCount > 0)
                {
                    instancesName = oInstancesKey.GetSubKeyNames();
                    for (ix = 0; ix < instancesName.Length; ix++) { allInstances.Add(instancesName[ix].ToString()); }
                }

                oInstancesKey.Close();
            }
            oBaseKey.Close();

            // The two picture boxes are shown only when more than one instance exists.
            if (allInstances.Count > 1)
            {
                pictureBox4.Visible = true;
                pictureBox5.Visible = true;
            }
            else
            {
                pictureBox4.Visible = false;
                pictureBox5.Visible = false;
            }

            selectInstances.Items.Clear();

            foreach (String currInstance in allInstances)
            {
                ComboBoxItem instanceItem = new ComboBoxItem();
                instanceItem.Text = currInstance;
                instanceItem.Value = currInstance;

                selectInstances.Items.Add(instanceItem);

                // The current instance is matched case-insensitively; if none matches, the
                // selection stays as Clear left it.
                if (currInstance.ToLower().Equals(currentInstance.ToLower()))
                {
                    selectInstances.SelectedIndex = selectInstances.Items.Count - 1;
                }
            }

            // This entry is always appended last, with Value "0".
            ComboBoxItem newInstanceItem = new ComboBoxItem();
            newInstanceItem.Text = "New Instance +";
            newInstanceItem.Value = 0.ToString();
            selectInstances.Items.Add(newInstanceItem);
        }
    }
}
