/*
 * Copies the cloud connection settings from the form controls into the shared oRegVal object and
 * writes them under the current instance's key in HKEY_LOCAL_MACHINE. Each changed value is logged
 * through an ObviNex.SQLite object before any registry value is touched. The per-root subkeys are
 * rebuilt from the ListCloudAD rows, and the per-root OU and suffix values already stored are
 * carried over. The method returns true and shows a success message only if every step completes;
 * any exception shows an error and returns false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;


namespace GalmeTec
{
    public partial class Form1 : System.Windows.Forms.Form
    {

        //**********************************************************
        // Enter Connection details in registry
        //
        // This method is not inlined, whereby avoiding optimizer auto-inclusion of dependencies, (dependencies vary by deployment scenario)
        //
        //**********************************************************

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool SaveRegistry1(bool isExternalConnector = false)
        {
            // Stays false unless the last statement of the try block is reached, so any throw
            // before that leads to a false return.
            bool retVal = false;
            // Declared outside the try so the finally block can close the key whichever way the
            // try exits.
            Microsoft.Win32.RegistryKey regInstanceKey = null;

            //registry Values Save Change

            try
            {

                // oRegVal is a form field shared with other methods; it must exist before the
                // SQLite object below is built from its path, URL and key.
                if ((oRegVal == null)) { oRegVal = new ObviNex.RegistryValues(); }


                //set up the SQL changes Object

                var oSql = new ObviNex.SQLite(oRegVal.InstallationPath, oRegVal.PushURL, oRegVal.SecurityKey, currentInstance, true); // create db if not present

                //record ConnectorType

                oRegVal.ConnectorType = ConnectorType.SelectedIndex;

                //Only process below registries if they have changed

                //Cloud Domain

                if ((oRegVal.CloudADDomain != CloudDomain.Text.Trim()))
                {
                    // The field is compared and stored trimmed, so a change that only adds
                    // surrounding spaces is neither saved nor logged. The last LogAction argument
                    // is true when the parsed push type is OriginalO365 or DefaultO365;
                    // GetPushType gets oRegVal after ConnectorType has already been overwritten.
                    oRegVal.CloudADDomain = CloudDomain.Text.Trim();
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "CloudDomain changed to " + CloudDomain.Text.Trim(), (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Cloud Admin

                if ((oRegVal.CloudADAdmin != CloudAdmin.Text.Trim()))
                {
                    // Same trimmed compare-then-log pattern as the domain, and the log text
                    // includes the new admin name.
                    oRegVal.CloudADAdmin = CloudAdmin.Text.Trim();
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "CloudAdmin changed to " + CloudAdmin.Text.Trim(), (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Cloud Password

                if ((oRegVal.CloudADAdminPwd != CloudPassword.Text))
                {
                    // The password is compared and stored untrimmed, and its text is left out of
                    // the log message.
                    oRegVal.CloudADAdminPwd = CloudPassword.Text;
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "Cloud Password Changed", (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Primary Server SSL or TLS

                if ((oRegVal.CloudSSL != CloudSSLorTLS.SelectedIndex))
                {
                    // Stores the selected position, not the displayed text, so it is -1 if nothing
                    // is selected.
                    oRegVal.CloudSSL = CloudSSLorTLS.SelectedIndex;
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "Cloud SSl or TLS Changed to " + CloudSSLorTLS.SelectedIndex.ToString(), (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                // Attribute & Password Sync

                if ((oRegVal.AttSyncEnabled != AttSyncEnabled.Checked))
                {
                    // The log message turns the checkbox state into Enabled or Disabled, so a log
                    // entry reads for example "Attribute Synchronisation Changed to Enabled".
                    oRegVal.AttSyncEnabled = AttSyncEnabled.Checked;
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "Attribute Synchronisation Changed to " + (AttSyncEnabled.Checked ? "Enabled" : "Disabled"), (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                if ((oRegVal.PasswordSyncEnabled != PasswordSyncEnabled.Checked))
                {
                    // Each sync flag is handled separately, so toggling only password sync writes
                    // one log entry.
                    oRegVal.PasswordSyncEnabled = PasswordSyncEnabled.Checked;
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "Password Synchronisation Changed to " + (PasswordSyncEnabled.Checked ? "Enabled" : "Disabled"), (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Object Synchronisation

                if ((oRegVal.ObjSyncCreateEnabled != ObjSyncCreateEnabled.Checked))
                {
                    // Creation and deletion sync are independent flags, each with its own log
                    // entry.
                    oRegVal.ObjSyncCreateEnabled = ObjSyncCreateEnabled.Checked;
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "Object Creation Synchronisation Changed to " + (ObjSyncCreateEnabled.Checked ? "Enabled" : "Disabled"), (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                if ((oRegVal.ObjSyncDeleteEnabled != ObjSyncDeleteEnabled.Checked))
                {
                    oRegVal.ObjSyncDeleteEnabled = ObjSyncDeleteEnabled.Checked;
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "Object Deletion Synchronisation Changed to " + (ObjSyncDeleteEnabled.Checked ? "Enabled" : "Disabled"), (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Object Sync Regex

                if ((oRegVal.ObjSyncCreateRegex != ObjSyncCreateRegex.Text.Trim()))
                {
                    // The new pattern text is not written to the log; only the fact that it
                    // changed.
                    oRegVal.ObjSyncCreateRegex = ObjSyncCreateRegex.Text.Trim();
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "Object Creation Regex Changed", (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                // Global Sync

                if ((oRegVal.GlobalSyncAtt != GlobalSyncAtt.Checked))
                {
                    // GlobalSyncAtt is the last control checked before the logger is closed.
                    oRegVal.GlobalSyncAtt = GlobalSyncAtt.Checked;
                    //write sql change
                    oSql.LogAction(sessionId, sessionName, "Global Synchronisation Changed to " + (GlobalSyncAtt.Checked ? "Enabled" : "Disabled"), (((ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.OriginalO365) | (ParseInt(GetPushType(oRegVal)) == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                // The logger is closed before the registry work starts. A later registry failure
                // does not remove the log entries already written.
                oSql.Close();
                oSql = null;

                //Save Domains and Attributes

                //the instance key of the configuration; one subkey per local root with its cloud target
                string szInstanceKey = Constants.REG_KEY_BASE + @"\" + currentInstance;
                // Writing under LocalMachine needs rights the process may lack; a failure here
                // throws into the catch.
                Microsoft.Win32.RegistryKey regHKLM = Microsoft.Win32.Registry.LocalMachine;
                // OpenSubKey with true asks for a writable key and returns null when the key is
                // missing, which triggers the creation below.
                regInstanceKey = regHKLM.OpenSubKey(szInstanceKey, true);
                if ((regInstanceKey == null)) {
                    regInstanceKey = regHKLM.CreateSubKey(szInstanceKey);
                }

                // Subkeys are only rebuilt when the list has rows. They are cleared only when both
                // lists are empty; otherwise they are left as they are.
                if ((ListCloudAD.Items.Count > 0)) {
                    //get existing subkey values
                    var cloudOUUsers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // All four maps ignore case, matching registry key names, so a row "OU=Sales"
                    // finds values saved under "ou=sales".
                    var cloudOUGroups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var cloudOUContacts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var defaultSuffix = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    //Add existing values to dictionaries before deleting
                    if ((regInstanceKey.SubKeyCount > 0)) {
                        // Snapshot pass: each subkey's values are read into the maps and then the
                        // subkey is deleted.
                        string[] adnames = regInstanceKey.GetSubKeyNames();
                        int i = 0;
                        for (i = 0; (i <= (adnames.Length - 1)); i++) {
                            Microsoft.Win32.RegistryKey adKey = regInstanceKey.OpenSubKey(adnames[i]);
                            // A missing value comes back as null, and Convert.ToString turns it
                            // into an empty string.
                            cloudOUUsers.Add(adnames[i], Convert.ToString(adKey.GetValue(Constants.cadOUu)));
                            cloudOUGroups.Add(adnames[i], Convert.ToString(adKey.GetValue(Constants.cadOUg)));
                            cloudOUContacts.Add(adnames[i], Convert.ToString(adKey.GetValue(Constants.cadOUc)));
                            defaultSuffix.Add(adnames[i], Convert.ToString(adKey.GetValue(Constants.defaultsuffix)));
                            adKey.Close();
                            // DeleteSubKey, unlike DeleteSubKeyTree further down, throws if the
                            // subkey has its own subkeys, and that sends control to the catch.
                            regInstanceKey.DeleteSubKey(adnames[i]);
                        }
                    }

                    //Save new values to registry
                    int itemIndex = 0;
                    // Each row gives the local root in column 0 and the cloud target in column 1,
                    // and becomes one subkey named after the local root.
                    for (itemIndex = 0; (itemIndex <= (ListCloudAD.Items.Count - 1)); itemIndex++) {
                        string localRoot = ListCloudAD.Items[itemIndex].SubItems[0].Text.ToString();
                        string cloudRoot = ListCloudAD.Items[itemIndex].SubItems[1].Text.ToString();
                        // If two rows share a local root, CreateSubKey opens the same subkey again
                        // and the later row's values replace the earlier ones.
                        Microsoft.Win32.RegistryKey regParentKey = regInstanceKey.CreateSubKey(localRoot);
                        // The cloud target always comes from the list row. Only the users, groups,
                        // contacts and suffix values are carried over from the snapshot.
                        regParentKey.SetValue(Constants.cadOU, cloudRoot);
                        // Example: a root whose users OU was "OU=Staff" before deletion gets
                        // "OU=Staff" again, and a root that is new in the list gets "".
                        regParentKey.SetValue(Constants.cadOUu, (cloudOUUsers.ContainsKey(localRoot) ? cloudOUUsers[localRoot] : ""));
                        regParentKey.SetValue(Constants.cadOUg, (cloudOUGroups.ContainsKey(localRoot) ? cloudOUGroups[localRoot] : ""));
                        regParentKey.SetValue(Constants.cadOUc, (cloudOUContacts.ContainsKey(localRoot) ? cloudOUContacts[localRoot] : ""));
                        regParentKey.SetValue(Constants.defaultsuffix, (defaultSuffix.ContainsKey(localRoot) ? defaultSuffix[localRoot] : ""));
                        regParentKey.Close();
                    }
                }
                else if ((localListItems.Count == 0)) {
                    // Reached only when both the cloud list and localListItems are empty; every
                    // subkey and its children are then removed.
                    if ((regInstanceKey.SubKeyCount > 0)) {
                        string[] adnames = regInstanceKey.GetSubKeyNames();

                        int i = 0;
                        for (i = 0; (i <= (adnames.Length - 1)); i++) {
                            // DeleteSubKeyTree removes nested subkeys as well, so this path does
                            // not fail on keys with children.
                            regInstanceKey.DeleteSubKeyTree(adnames[i]);
                        }
                    }
                }

                //set post cleared registry values

                regInstanceKey.SetValue("CloudType", oRegVal.ConnectorType);
                // These top-level values are written on every save, whether or not the subkey
                // section above ran.
                regInstanceKey.SetValue("CloudDomain", oRegVal.CloudADDomain.ToString());
                regInstanceKey.SetValue("CloudAdmin", oRegVal.CloudADAdmin.ToString());
                // The password is passed through EncryptValue before storage, so it is never
                // stored in the form it was typed.
                regInstanceKey.SetValue("CloudPassword", (string)EncryptValue(oRegVal.CloudADAdminPwd.ToString()));
                // An int argument is stored as a DWORD, including -1 when nothing was selected.
                regInstanceKey.SetValue("CloudSSLorTLS", oRegVal.CloudSSL);
                // Booleans are stored as the integers 1 or 0 rather than as text.
                regInstanceKey.SetValue("AttSyncEnabled", Convert.ToInt32(oRegVal.AttSyncEnabled));
                regInstanceKey.SetValue("PasswordSyncEnabled", Convert.ToInt32(oRegVal.PasswordSyncEnabled));
                regInstanceKey.SetValue("ObjSyncCreateEnabled", Convert.ToInt32(oRegVal.ObjSyncCreateEnabled));
                regInstanceKey.SetValue("ObjSyncDeleteEnabled", Convert.ToInt32(oRegVal.ObjSyncDeleteEnabled));
                regInstanceKey.SetValue("ObjSyncCreateRegex", oRegVal.ObjSyncCreateRegex.ToString());
                regInstanceKey.SetValue("GlobalSyncAtt", Convert.ToInt32(oRegVal.GlobalSyncAtt));

                // forget the last attribute sync date so the next sync applies the new attribute settings to every object
                regInstanceKey.DeleteValue("AttSyncDate", false);

                // Closed here on success; the finally block calls Close again, which has no
                // further effect on a key already closed.
                regInstanceKey.Close();
                // This closes the HKEY_LOCAL_MACHINE root object the code obtained from
                // Registry.LocalMachine.
                regHKLM.Close();

                // Set only after every registry write has succeeded.
                retVal = true;
                // Success is reported to the user only on this path.
                DisplaySuccess("All connection details were saved succesfully in Registry.");
            }
            catch (Exception ex) //Handle Exception
            {
                //Set Failed flag
                retVal = false;

                // The exception text is not shown; the user sees only this general failure
                // message.
                DisplayError("Registry values failed to save successfully in Registry.");

            }
            finally
            {
                // Runs on both paths; after an exception it releases a key that may still be open.
                if (regInstanceKey != null) regInstanceKey.Close();
            } // End Try

            // Callers can use the result to tell whether the registry now matches the form.
            return retVal;


        }







    }

}
