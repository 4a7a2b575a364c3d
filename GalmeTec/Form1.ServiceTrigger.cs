// Click handler of the service tab's ServiceTrigger button ("Sync now"): sets TriggerADSync = 1 in the key that the
// service reads; the HCdirSync service syncs on its next pass and resets the flag.
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        #region Service tab

        // Clicking on "Sync now".
        private void ServiceTrigger_Click(object sender, EventArgs e)
        {
            RegistryKey rkBase = null;
            ObviNex.SQLite triggerSqlite = null;

            try
            {
                // the key that the service's SyncJob reads
                RegistryKey lMachine = Registry.LocalMachine;
                rkBase = lMachine.OpenSubKey(@"Software\BRARENEX\CloudDirSync\Main", true);
                rkBase.SetValue("TriggerADSync", 1);

                // Closing registry handle.
                rkBase.Close();
                lMachine.Close();

                // Sqlite instantiation.
                triggerSqlite = new ObviNex.SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true);

                // Log insert.
                triggerSqlite.LogAction(sessionId, sessionName, string.Format("InterfaceTriggerSync: {0}", ServiceTrigger.Text), oRegVal.PushType == Constants.pushTypeFirst || oRegVal.PushType == Constants.pushTypeSecond);

                triggerSqlite.Close();

                // Show success.
                DisplaySuccess("Synchronization triggered, the service runs it on its next pass.");
            }
            catch (Exception)
            {
                DisplayError("It was not possible to trigger the synchronization, please make sure you have administrator rights and all fields are set properly.");
            }
            finally
            {
                if (rkBase != null) rkBase.Close();
                if (triggerSqlite != null) triggerSqlite.Close();
            }
        }

        #endregion
    }
}
