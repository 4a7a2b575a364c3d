/*
 * Handles part of the settings form: saving the third settings page, enabling or disabling the
 * push inputs, hover effects on the three save buttons, and switching or creating sync instances
 * from the instance dropdown. Picking an existing instance sets currentInstance, reloads the
 * configuration and the form, restarts a session record in that instance's SQLite database,
 * rebuilds the cloud list and refreshes whichever results tab is open. Picking the new-instance
 * entry opens a dialog for a name. CreateNewInstance then writes a registry key for that name from
 * the default instance's values, the database tables are created and the instance list is
 * reloaded. The handlers share currentInstance, sessionId, configurationsLoaded and oRegVal.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;
using ObviNex;
using Microsoft.Win32;
namespace GalmeTec
{
    public partial class Form1 : Form
    {
        #region Button Actions
        private void SaveSettings3_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            // The registry is written only when validation of the page passes; the wait cursor is
            // reset in both cases.
            if (VerifyFormValues3())
            {
                SaveRegistry3();
            }
            Cursor.Current = Cursors.Default;
        }
        #endregion
        #region Password Push Settings
        private void PushType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 disables both PushURL and SecurityKey; any other push type enables both.
            switch (PushType.SelectedIndex)
            {
                case 0:
                    {
                        SetControlEnabled(PushURL, false);
                        SetControlEnabled(SecurityKey, false);
                        break;
                    }
                default:
                    {
                        SetControlEnabled(PushURL, true);
                        SetControlEnabled(SecurityKey, true);
                        break;
                    }
            }
        }
        private void SaveSettings1_MouseHover(object sender, EventArgs e)
        {
            // Shows the alternate save image while the pointer is over the button; the MouseLeave
            // handler restores the normal one.
            SetButtonImage(SaveSettings1, GetSaveImage2());
            try
            {
                // Loads a system cursor by numeric ID through LoadCursor; if building the Cursor
                // throws, the managed Hand cursor is used instead.
                SetControlCursor(SaveSettings1, new Cursor(Form1.LoadCursor(IntPtr.Zero, 32649)));
            }
            catch (Exception)
            {
                SetControlCursor(SaveSettings1, Cursors.Hand);
            }
        }
        private void SaveSettings1_MouseLeave(object sender, EventArgs e)
        {
            SetButtonImage(SaveSettings1, GetSaveImage());
        }
        private void SaveSettings2_MouseHover(object sender, EventArgs e)
        {
            SetButtonImage(SaveSettings2, GetSaveImage2());
            try
            {
                SetControlCursor(SaveSettings2, new Cursor(Form1.LoadCursor(IntPtr.Zero, 32649)));
            }
            catch (Exception)
            {
                SetControlCursor(SaveSettings2, Cursors.Hand);
            }
        }
        private void SaveSettings2_MouseLeave(object sender, EventArgs e)
        {
            SetButtonImage(SaveSettings2, GetSaveImage());
        }
        private void SaveSettings3_MouseHover(object sender, EventArgs e)
        {
            SetButtonImage(SaveSettings3, GetSaveImage2());
            try
            {
                SetControlCursor(SaveSettings3, new Cursor(Form1.LoadCursor(IntPtr.Zero, 32649)));
            }
            catch (Exception)
            {
                SetControlCursor(SaveSettings3, Cursors.Hand);
            }
        }
        private void SaveSettings3_MouseLeave(object sender, EventArgs e)
        {
            SetButtonImage(SaveSettings3, GetSaveImage());
        }
        #endregion
        private void selectInstances_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Local Variables
            string szSelectedInstance = "";    // sync Instance to be loaded
            string szMsg = "";
            string szNewInstance = "";
            Form3 frmNew;
            Point p;
            RegistryNode regValues;
            ObviNex.SQLite syncStats;

            // the constructor selects the instance it has already loaded; a cleared list has no selection
            if (bLoadingInstances || selectInstances.SelectedItem == null)
            {
                return;
            }

            // get selected item/instance to load
            szSelectedInstance = GetComboItemValue(selectInstances.SelectedItem).ToString();
            // Any entry other than the new-instance label is treated as the name of an existing
            // instance.
            if (szSelectedInstance != GlobalLabelsText.GetNewInstanceText())
            {
                Cursor.Current = Cursors.WaitCursor;
                // The form is dimmed while loading, and opacity is restored at the end for both
                // branches.
                this.Opacity = 0.9;
                currentInstance = szSelectedInstance;
                // LoadForm runs even when loading failed; the stored result decides whether a
                // session is started and which message is shown at the end.
                configurationsLoaded = LoadConfigurations();
                LoadForm();
                if (configurationsLoaded)
                {
                    // The database is opened with true here, but with false when tables are
                    // created for a new instance; it is closed straight after the session work.
                    syncStats = new ObviNex.SQLite(oRegVal.InstallationPath, currentInstance, true);
                    sessionName = WindowsIdentity.GetCurrent().Name;
                    // A positive sessionId marks an earlier session, which is ended before a new
                    // one is started and its ID kept for the next switch.
                    if (sessionId > 0)
                        EndSession(syncStats, sessionId);
                    sessionId = StartSession(syncStats, sessionName);
                    CloseDatabase(syncStats);
                }
                // Both the list view and its backing collection are emptied before reloading, so
                // entries from the previous instance do not remain.
                ListCloudAD.Items.Clear();
                cloudListItems.Clear();
                LoadCloudList();
                DisplayCloudList();
                /* ***************************************************************************************
                 * Update Feedback and Results Tabs
                 * ***************************************************************************************/
                if (tabControl1.SelectedIndex == 6)
                {
                    // LICENSING
                    ListLicensing.Items.Clear();
                    // Only the licensing, logs and audit tabs (indexes 6, 3 and 4) are refreshed
                    // here; other tabs keep their current content.
                    DisplayLicensingList();
                    LicensingLimitations();
                }
                else if (tabControl1.SelectedIndex == 3)
                {
                    // LOGS
                    ListLogs.Items.Clear();
                    DisplayLogsList();
                }
                else if (tabControl1.SelectedIndex == 4)
                {
                    // AUDIT
                    string sqlDate = dateTimePicker1.Value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    AuditLogs.Items.Clear();
                    // The picked day is formatted with the invariant culture, so the query covers
                    // that whole day, from 00:00:00 to 23:59:59.
                    DisplayAuditLogs(sqlDate + " 00:00:00", sqlDate + " 23:59:59");
                }
                if (configurationsLoaded)
                {
                    DisplaySuccess(GlobalInformationMessages.GetConfigurationMessage());
                }
                else
                {
                    DisplayError(GlobalErrorMessages.GetLoadConfigErrorMessage());
                }
            }
            else
            {
                // We've picked the new configuration dropdown
                szMsg = string.Format(GlobalInformationMessages.GetNewInstancePromptMessage(), selectInstances.Items.Count);
                // Load the new instance dialog
                frmNew = new Form3(szMsg, szMsg, "", true, "", 0, "");
                SetMaximizeBox(frmNew, false);
                frmNew.StartPosition = FormStartPosition.Manual;
                p = selectInstances.PointToScreen(Point.Empty);
                // The dialog is placed 16 pixels left of and 64 pixels below the dropdown's
                // top-left corner on screen.
                frmNew.Location = new Point(p.X - 16, p.Y + 64);
                frmNew.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                if (frmNew.ShowDialog() != DialogResult.OK)
                {
                    // Cancelling puts the selection back on the first entry; when the index
                    // actually changes, this handler runs again and loads that entry.
                    selectInstances.SelectedIndex = 0;
                }
                else
                {
                    // The name typed in the dialog becomes the registry subkey, log folder name
                    // and database instance name.
                    szNewInstance = frmNew.rootPath;
                    // The default instance's stored values serve as the template for the new
                    // instance.
                    regValues = LoadInstance(Constants.DefaultInstanceName);
                    // initialise the registry for this instance
                    if (CreateNewInstance(regValues, szNewInstance))
                    {
                        // Create the database tables
                        syncStats = new ObviNex.SQLite(oRegVal.InstallationPath, szNewInstance, false);
                        CreateDatabaseInstance(syncStats);
                        CloseDatabase(syncStats);
                        // The new instance becomes current before the dropdown is rebuilt.
                        currentInstance = szNewInstance;
                        LoadInstances();
                    }
                    else
                    {
                        selectInstances.SelectedIndex = 0;
                    }
                }
            }
            this.Opacity = 1;
            Cursor.Current = Cursors.Default;
        }
        /// <summary>
        /// Create a new configuration instance
        /// </summary>
        /// <param name="regValues">Registry values of the configuration</param>
        /// <param name="szCopyTo">Full path for the registry</param>
        public bool CreateNewInstance(GalmeTec.RegistryNode regValues, string szCopyTo)
        {
            string sREG_KEY_BASE = "";
            RegistryKey regHKLM;
            RegistryKey regKey;
            string szLogFolder;

            // An empty name writes straight into the base key; otherwise a child key is used, so a
            // name "Branch" gives REG_KEY_BASE\Branch.
            if (szCopyTo == String.Empty)
                sREG_KEY_BASE = Constants.REG_KEY_BASE;
            else
                sREG_KEY_BASE = Constants.REG_KEY_BASE + @"\" + szCopyTo;

            // The 64-bit registry view is requested explicitly, so a 32-bit process still writes
            // to the same keys as a 64-bit one.
            regHKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            // The key is opened writable and created if it does not yet exist, so running this for
            // an existing name overwrites its values.
            regKey = regHKLM.OpenSubKey(sREG_KEY_BASE, true);
            if (regKey == null)
            {
                regKey = regHKLM.CreateSubKey(sREG_KEY_BASE);
            }
            regKey.SetValue("SecurityKey", regValues.SecurityKey);
            regKey.SetValue("PushURL", regValues.PushURL);
            regKey.SetValue("PushType", regValues.PushType);
            regKey.SetValue("CloudSSL", regValues.CloudSSL);
            // LocalSSL and ConnectorType come from oRegVal, the currently loaded configuration,
            // not from the template values.
            regKey.SetValue("LocalSSL", GetLocalSsl(oRegVal));
            regKey.SetValue("ConnectorType", GetConnectorType(oRegVal));
            // Boolean settings are stored as the integers 1 and 0.
            regKey.SetValue("PasswordSyncEnabled", regValues.PasswordSyncEnabled ? 1 : 0);
            regKey.SetValue("AttSyncEnabled", regValues.AttSyncEnabled ? 1 : 0);
            regKey.SetValue("ObjSyncCreateEnabled", regValues.ObjSyncCreateEnabled ? 1 : 0);
            regKey.SetValue("AttSyncDate", regValues.AttSyncDate);
            regKey.SetValue("TriggerADSync", regValues.TriggerADSync ? 1 : 0);
            regKey.SetValue("TriggerPasswordSync", regValues.TriggerPasswordSync ? 1 : 0);
            regKey.SetValue("LocalAdmin", regValues.LocalAdmin);
            regKey.SetValue("LocalPassword", regValues.LocalPassword);
            regKey.SetValue("LocalDomain", regValues.LocalDomain);
            regKey.SetValue("CloudAdmin", regValues.CloudAdmin);
            regKey.SetValue("CloudPassword", regValues.CloudPassword);
            try
            {
                // If writing the template's value throws, LocalADRoot is stored as an empty
                // multi-string value instead.
                regKey.SetValue("LocalADRoot", regValues.LocalADRoot);
            }
            catch (Exception)
            {
                regKey.SetValue("LocalADRoot", new string[0], RegistryValueKind.MultiString);
            }
            regKey.SetValue("CloudDomain", regValues.CloudDomain);
            // source attribute for comparing users - typically userPrincipalName
            regKey.SetValue("UserLinkingAttribute", regValues.UserLinkingAttribute);
            regKey.SetValue("ContactLinkingAttribute", regValues.ContactLinkingAttribute);
            regKey.SetValue("GroupLinkingAttribute", regValues.GroupLinkingAttribute);
            // the local DN for the universal group that defines the synchronisation scope
            regKey.SetValue("UniversalGroupDN", regValues.UniversalGroupDN);
            regKey.SetValue("ObjSyncCreateRegex", regValues.ObjSyncCreateRegex);
            // Both reserved values are reset to 0 rather than copied from the template.
            regKey.SetValue("ReservedValue1", 0);
            regKey.SetValue("ReservedValue2", 0);
            // Log type is WARN, ERROR or INFO
            regKey.SetValue("LogType", Constants.GetLogType(regValues.LogType));
            // Folder where log files are generated: next to the template instance's folder
            szLogFolder = Path.Combine(Path.GetDirectoryName(regValues.LogFolder), szCopyTo);
            regKey.SetValue("LogFolder", szLogFolder);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(szLogFolder);
            // synchronisation interval
            regKey.SetValue("SyncInterval", regValues.SyncInterval);
            // Each cloud root entry gets its own subkey under the instance key, named by its Name,
            // holding the OU paths and default suffix.
            foreach (RegistrySubNodes vl in regValues.CloudADRoot)
            {
                RegistryKey subReg = regHKLM.CreateSubKey(sREG_KEY_BASE + @"\" + vl.Name);
                subReg.SetValue(Constants.cadOU, vl.CloudADRoot);
                subReg.SetValue(Constants.cadOUc, vl.CloudOUContacts);
                subReg.SetValue(Constants.cadOUg, vl.CloudOUGroups);
                subReg.SetValue(Constants.cadOUu, vl.CloudOUUsers);
                subReg.SetValue(Constants.defaultsuffix, vl.DefaultSuffix);
                // Each subkey is closed inside the loop; the instance key and hive key are closed
                // after all values are written.
                subReg.Close();
            }
            regKey.Close();
            regHKLM.Close();
            // The shown code has no false path: every completed run returns true, and an exception
            // from the registry or file calls reaches the caller.
            return true;
        }
    }
}
