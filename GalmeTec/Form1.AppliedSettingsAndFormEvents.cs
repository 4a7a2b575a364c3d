using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using ObviNex;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        #region Form Controls

        // Clicking on log type ComboBox.
        private void LogType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // If user changed log type.
            if (oRegVal != null && int.Parse(oRegVal.LogType) != LogType.SelectedIndex)
            {
                string szOldLogType = oRegVal.LogType;
                oRegVal.LogType = LogType.SelectedIndex.ToString();

                try
                {
                    RegistryKey lMachine = Registry.LocalMachine;
                    RegistryKey rkey = lMachine.OpenSubKey("SOFTWARE\\" + ValueNames.RootRegistryEntry + "\\" + ValueNames.TaskRegistryEntryVal + "\\" + currentInstance, true);
                    rkey.SetValue("LogType", int.Parse(oRegVal.LogType.ToString()));

                    // Closing registry handle.
                    rkey.Close();
                    lMachine.Close();

                    // Sqlite instantiation.
                    ObviNex.SQLite LogSqlite = new ObviNex.SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);

                    // Log insert.
                    LogSqlite.LogAction(sessionId, sessionName, string.Format("InterfaceLogType: {0}", LogType.SelectedItem.ToString()), oRegVal.PushType == "PushTypeA" || oRegVal.PushType == "PushTypeB");

                    // Closing Sqlite connection.
                    LogSqlite.Close();

                    // Show success.
                    DisplaySuccess("Log Type successfully applied.");
                }
                catch (Exception)
                {
                    oRegVal.LogType = szOldLogType;    // not applied: choosing it again retries
                    DisplayError("It was not possible to apply Log Type value, please make sure you have administrator rights and all fields are set properly.");
                }
            }
        }

        // Clicking on browse button.
        private void LogFolderBrowse_Click(object sender, EventArgs e)
        {
            // New dialog object instantiation.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();

            // This mark Path field as default selection.
            folderBrowserDialog1.SelectedPath = LogFolder.Text.ToString();

            // Opening browse dialog.
            if (folderBrowserDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                LogFolder.Text = folderBrowserDialog1.SelectedPath.ToString();

                // If selected path is different than current one.
                if (oRegVal != null && oRegVal.LogPath.ToLower() != LogFolder.Text.ToLower())
                {
                    string szOldLogPath = oRegVal.LogPath;
                    oRegVal.LogPath = LogFolder.Text.ToString();

                    try
                    {
                        RegistryKey lMachine = Registry.LocalMachine;
                        RegistryKey rkey = lMachine.OpenSubKey("SOFTWARE\\" + ValueNames.RootRegistryEntry + "\\" + ValueNames.TaskRegistryEntryVal + "\\" + currentInstance, true);
                        rkey.SetValue("LogFolder", oRegVal.LogPath.ToString());

                        // Closing registry handle.
                        rkey.Close();
                        lMachine.Close();

                        // Sqlite instantiation.
                        ObviNex.SQLite LogSqlite = new ObviNex.SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);

                        // Log insert.
                        LogSqlite.LogAction(sessionId, sessionName, string.Format("InterfaceLocalLogFolder: {0}", LogFolder.Text), oRegVal.PushType == "PushTypeA" || oRegVal.PushType == "PushTypeB");

                        // Closing Sqlite connection.
                        LogSqlite.Close();

                        // Show success.
                        DisplaySuccess("Local Logs Directory successfully applied.");

                        // The files of the new folder.
                        ListLogs.Items.Clear();
                        DisplayLogsList();
                    }
                    catch (Exception)
                    {
                        oRegVal.LogPath = szOldLogPath;    // not applied: choosing it again retries
                        DisplayError("It was not possible to apply Local Logs Directory value, please make sure you have administrator rights and all fields are set properly.");
                    }
                }
            }

        }

        // Clicking on dropdown.
        private void StartupType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // If changed.
            if (iServiceStartupIndex != StartupType.SelectedIndex)
            {
                try
                {
                    RegistryKey lMachine = Registry.LocalMachine;
                    RegistryKey rkey = lMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + ValueNames.RootRegistryEntry, true);

                    // Defining the service startup type.
                    // If interface selected option is "Automatic".
                    if (StartupType.SelectedIndex == 0)
                    {
                        // Set Window startup to (2: Automatic)
                        rkey.SetValue("Start", 2);
                    }
                        // "Manual".
                        else if (StartupType.SelectedIndex == 1)
                    {
                        // Set Window startup to (3: Manual)
                        rkey.SetValue("Start", 3);
                    }
                        // "Disabled".
                        else if (StartupType.SelectedIndex == 2)
                    {
                        // Set Window startup to (4: Disabled)
                        rkey.SetValue("Start", 4);
                    }

                    // Closing registry handle.
                    rkey.Close();
                    lMachine.Close();

                    // Set service startup type index.
                    iServiceStartupIndex = StartupType.SelectedIndex;

                    // Sqlite instantiation.
                    ObviNex.SQLite instSqlite = new ObviNex.SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);

                    // Log insert.
                    instSqlite.LogAction(sessionId, sessionName, string.Format("InterfaceStartupType: {0}", StartupType.SelectedItem.ToString()), oRegVal.PushType == "PushTypeA" || oRegVal.PushType == "PushTypeB");

                    // Closing instance database.
                    instSqlite.Close();

                    // Show success.
                    DisplaySuccess("Service Startup Type successfully applied.");

                }
                catch (Exception)
                {
                    DisplayError("It was not possible to apply Service Startup Type value, please make sure you have administrator rights and all fields are set properly.");
                }
            }
        }

        // Clicking on dropdown.
        private void SyncInterval_SelectedIndexChanged(object sender, EventArgs e)
        {

            // If changed.
            if (iSyncIntervalIndex != SyncInterval.SelectedIndex)
            {
                try
                {
                    RegistryKey lMachine = Registry.LocalMachine;
                    RegistryKey rkey = lMachine.OpenSubKey("SOFTWARE\\" + ValueNames.RootRegistryEntry + "\\" + ValueNames.TaskRegistryEntryVal + "\\" + currentInstance, true);

                    switch (SyncInterval.SelectedIndex)
                    {
                        // Every 5 minutes
                        case 0:
                            iSyncInterval = 5;
                            break;
                        // Every 30 minutes
                        case 1:
                            iSyncInterval = 30;
                            break;
                        // Every Hour
                        case 2:
                            iSyncInterval = 60;
                            break;
                        // Every 2 hours
                        case 3:
                            iSyncInterval = 120;
                            break;
                        // Every 6 hours
                        case 4:
                            iSyncInterval = 360;
                            break;
                        // Every 12 hours
                        case 5:
                            iSyncInterval = 720;
                            break;
                        // Every 5 minutes
                        default:
                            iSyncInterval = 5;
                            break;
                    }

                    // Set new attribute registry value
                    rkey.SetValue("SyncInterval", iSyncInterval);

                    // Closing registry handle.
                    rkey.Close();
                    lMachine.Close();

                    // Set Sync interval.
                    iSyncIntervalIndex = SyncInterval.SelectedIndex;

                    // Sqlite instantiation.
                    ObviNex.SQLite syncSqlite = new ObviNex.SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);

                    // Log insert.
                    syncSqlite.LogAction(sessionId, sessionName, string.Format("InterfaceSyncInterval: {0}", SyncInterval.SelectedItem.ToString()), oRegVal.PushType == "PushTypeA" || oRegVal.PushType == "PushTypeB");

                    syncSqlite.Close();

                    // Show success.
                    DisplaySuccess("Synchronization Interval successfully applied.");
                }
                catch (Exception)
                {
                    DisplayError("It was not possible to apply Synchronization Interval value, please make sure you have administrator rights and all fields are set properly.");
                }
            }
        }

        #endregion

        #region  Diagnose tab
        private void ListLicensing_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            StringAlignment stringAlignment = (e.ColumnIndex == 1 || e.ColumnIndex == 2) ? StringAlignment.Far : StringAlignment.Near;
            DrawSubItem(e, stringAlignment);
        }

        private void lvDiagnose_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            DrawColumnHeader(e, StringAlignment.Near);
        }

        private void lvDiagnose_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            DrawItem(e, StringAlignment.Near);
        }

        private void lvDiagnose_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            DrawSubItem(e, StringAlignment.Near);
        }

        #endregion

        #region ToolTips

        private Point LocationOnClient(Control c)
        {
            Point p = new Point(0, 0);

            while (c.Parent != null)
            {
                p.Offset(c.Location);
                c = c.Parent;
            }
            return p;
        }

        // Clicking on question mark image.
        private void pictureBox2_Click(object sender, EventArgs e)
        {
            // Closing last tooltip.
            if (!string.IsNullOrEmpty(toolTip.GetToolTip(pictureBox2)))
            {
                toolTip.Hide(pictureBox2);
                return;
            }

            // Changing tooltip options.
            toolTip.UseFading = true;
            toolTip.UseAnimation = true;
            toolTip.AutoPopDelay = 5000;
            toolTip.InitialDelay = 500;
            toolTip.ReshowDelay = 500;
            toolTip.IsBalloon = true;
            toolTip.Show("This is the directory where the path of the logs file will be specified. By default is created on ObbeLix installation.", pictureBox2, -170, -85, 5000);
        }

        #endregion

        private void Form1_Shown(object sender, EventArgs e)
        {
            // Showing 'Successfully Updated'
            if (configurationsLoaded == true)
            {

                DisplaySuccess("Configuration Loaded!");
                return;
            }

            DisplayError("No registry entry for given instance, please verify your registry and try again.");
        }
        private void Form1_Move(object sender, EventArgs e)
        {
            toolTip.Hide(pictureBox2);

            toolTip1.Hide(Success);

            toolTip2.Hide(pictureBox3);

            toolTip6.Hide(pictureBox7);
        }
        private void pictureBox3_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(toolTip1.GetToolTip(Success));
        }

        private void AttSyncEnabled_CheckedChanged(object sender, EventArgs e)
        {
            if (AttSyncEnabled.Checked == false)
            {
                SyncingAttributes.Enabled = false;
            }
            else
            {
                SyncingAttributes.Enabled = true;
            }
        }

        private void ObjSyncCreateEnabled_CheckedChanged(object sender, EventArgs e)
        {
            if (ObjSyncCreateEnabled.Checked == false)
            {
                ObjSyncCreateRegex.Enabled = false;
                return;
            }
            ObjSyncCreateRegex.Enabled = true;
        }

        // Closing form.
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // No configuration, no session.
            if (oRegVal == null || sessionId <= 0)
            {
                return;
            }

            // Sqlite instantiation.
            ObviNex.SQLite LogSqlite = new ObviNex.SQLite(oRegVal.InstallationPath, currentInstance, true);

            // Log insert.
            LogSqlite.SessionEnd(sessionId);

            // Closing Sqlite connection.
            LogSqlite.Close();
        }



    }

}
