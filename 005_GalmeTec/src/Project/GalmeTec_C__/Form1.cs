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
            bool retVal = false;

            //registry Values Save Change

            try
            {

                if ((oRegVal == null)) { oRegVal = new ObviNex.RegistryValues(); }


                //set up the SQL changes Object

                var oSql = new ObviNex.SQLite(oRegVal.ServiceName, oRegVal.RegDisModuleName, oRegVal.RegDisplayName, currentInstance, true); // create db if not present

                //record CloudType

                oRegVal.CloudType = (int)ConnectorType.SelectedIndex;

                //Only process below registries if they have changed

                //Cloud Domain

                if ((oRegVal.CloudDomain != CloudDomain.Text.Trim()))
                {
                    oRegVal.CloudDomain = CloudDomain.Text.Trim();
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "CloudDomain changed to " + CloudDomain.Text.Trim(), (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Cloud Admin

                if ((oRegVal.CloudAdmin != CloudAdmin.Text.Trim()))
                {
                    oRegVal.CloudAdmin = CloudAdmin.Text.Trim();
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "CloudAdmin changed to " + CloudAdmin.Text.Trim(), (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Cloud Password

                if ((oRegVal.CloudPassword != CloudPassword.Text.Trim()))
                {
                    oRegVal.CloudPassword = CloudPassword.Text.Trim();
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "Cloud Password Changed", (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Primary Server SSL or TLS

                if ((oRegVal.CloudSSLorTLS != CloudSSLorTLS.SelectedIndex))
                {
                    oRegVal.CloudSSLorTLS = CloudSSLorTLS.SelectedIndex;
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "Cloud SSl or TLS Changed to " + CloudSSLorTLS.SelectedIndex.ToString(), (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                // Attribute & Password Sync

                if ((oRegVal.AttSyncEnabled != AttSyncEnabled.Checked))
                {
                    oRegVal.AttSyncEnabled = AttSyncEnabled.Checked;
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "Attribute Synchronisation Changed to " + (AttSyncEnabled.Checked ? "Enabled" : "Disabled"), (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                if ((oRegVal.PasswordSyncEnabled != PasswordSyncEnabled.Checked))
                {
                    oRegVal.PasswordSyncEnabled = PasswordSyncEnabled.Checked;
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "Password Synchronisation Changed to " + (PasswordSyncEnabled.Checked ? "Enabled" : "Disabled"), (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Object Synchronisation

                if ((oRegVal.ObjSyncCreateEnabled != ObjSyncCreateEnabled.Checked))
                {
                    oRegVal.ObjSyncCreateEnabled = ObjSyncCreateEnabled.Checked;
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "Object Creation Synchronisation Changed to " + (ObjSyncCreateEnabled.Checked ? "Enabled" : "Disabled"), (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                if ((oRegVal.ObjSyncDeleteEnabled != ObjSyncDeleteEnabled.Checked))
                {
                    oRegVal.ObjSyncDeleteEnabled = ObjSyncDeleteEnabled.Checked;
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "Object Deletion Synchronisation Changed to " + (ObjSyncDeleteEnabled.Checked ? "Enabled" : "Disabled"), (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                //Object Sync Regex

                if ((oRegVal.ObjSyncCreateRegex != ObjSyncCreateRegex.Text.Trim()))
                {
                    oRegVal.ObjSyncCreateRegex = ObjSyncCreateRegex.Text.Trim();
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "Object Creation Regex Changed", (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                // Global Sync

                if ((oRegVal.GlobalSyncAtt != GlobalSyncAtt.Checked))
                {
                    oRegVal.GlobalSyncAtt = GlobalSyncAtt.Checked;
                    //write sql change
                    oSql.logChange(sessionId, sessionName, "Global Synchronisation Changed to " + (GlobalSyncAtt.Checked ? "Enabled" : "Disabled"), (((oRegVal.CloudType == (int)enumCloudType.OriginalO365) | (oRegVal.CloudType == (int)enumCloudType.DefaultO365)) ? true : false));
                }

                oSql = null;

                //Save Domains and Attributes

                //remove 1st instance registry if we are saving new domain and attribute set
                Microsoft.Win32.RegistryKey regSoftwareMicrosoft = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey regOriginalKey = (Microsoft.Win32.RegistryKey)regSoftwareMicrosoft.OpenSubKey((oRegVal.serviceName + oRegVal.RegMgtAgent + currentInstance), true);  // save 1st insance with no numeral to substitute for first run
                if ((regOriginalKey == null)) {
                    regOriginalKey = (Microsoft.Win32.RegistryKey)Microsoft.Win32.Registry.LocalMachine.CreateSubKey(oRegVal.RegMgtAgent);
                }

                if ((ListCloudAD.Items.Count > 0)) {
                    var regSoftwareMicrosoft1 = Microsoft.Win32.Registry.LocalMachine;
                    Microsoft.Win32.RegistryKey regParentKey = (Microsoft.Win32.RegistryKey)regSoftwareMicrosoft1.OpenSubKey((oRegVal.serviceName + oRegVal.RegMgtAgent + currentInstance), true);
                    //get existing subkey attributes
                    var orgDomain = new Dictionary<string, string>();
                    var orgLearnDomain = new Dictionary<string, string>();
                    var destCA = new Dictionary<string, string>();
                    var TargetOU = new Dictionary<string, string>();
                    //Add existing values to dictionaries before deleting
                    if ((regParentKey.SubKeyCount > 0)) {
                        string[] adnames = regParentKey.GetSubKeyNames();
                        int i = 0;
                        for (i = 0; (i <= (adnames.Length - 1)); i++) {
                            string dom;
                            string learn;
                            string targOU;
                            string ad;
                            Microsoft.Win32.RegistryKey adKey = (Microsoft.Win32.RegistryKey)regParentKey.OpenSubKey(adnames[i]);
                            try {
                                dom = Convert.ToString(adKey.GetValue("OriginalDomain"));
                            }
                            catch {
                                dom = "";
                            }
                            try {
                                learn = Convert.ToString(adKey.GetValue("LearningDomain"));
                            }
                            catch {
                                learn = "";
                            }
                            try {
                                targOU = Convert.ToString(adKey.GetValue("TargetOU"));
                            }
                            catch {
                                targOU = "";
                            }
                            try {
                                ad = Convert.ToString(adKey.GetValue("ConfigurationScript"));
                            }
                            catch {
                                ad = "";
                            }
                            adKey.Close();
                            orgDomain.Add(adnames[i], dom);
                            orgLearnDomain.Add(adnames[i], learn);
                            TargetOU.Add(adnames[i], targOU);
                            destCA.Add(adnames[i], ad);
                            regParentKey.DeleteSubKey(adnames[i]);
                        }
                    }

                    //Save new values to registry
                    int i2 = 0;
                    for (i2 = 0; (i2 <= (ListCloudAD.Items.Count - 1)); i2++) {
                        string serverName = ListCloudAD.Items[i2].SubItems[0].Text.ToString();
                        string mgtDomain = ListCloudAD.Items[i2].SubItems[1].Text.ToString();
                        regParentKey = (Microsoft.Win32.RegistryKey)regSoftwareMicrosoft1.CreateSubKey(((oRegVal.serviceName + oRegVal.RegMgtAgent + currentInstance) + (@"\" + serverName)));
                        regParentKey.SetValue("AdDomainName", mgtDomain);
                        regParentKey.SetValue("OriginalDomain", (orgDomain.ContainsKey(serverName) ? orgDomain[serverName] : ""));
                        regParentKey.SetValue("LearningDomain", (orgLearnDomain.ContainsKey(serverName) ? orgLearnDomain[serverName] : ""));
                        regParentKey.SetValue("TargetOU", (TargetOU.ContainsKey(serverName) ? TargetOU[serverName] : ""));
                        regParentKey.SetValue("ConfigurationScript", (destCA.ContainsKey(serverName) ? destCA[serverName] : ""));
                    }
                    //clear dictionaries
                    orgDomain = null;
                    orgLearnDomain = null;
                    destCA = null;
                    TargetOU = null;
                    regParentKey.Close();
                    regSoftwareMicrosoft1.Close();
                }
                else if ((localListItems.Count == 0)) {
                    var regSoftwareMicrosoft2 = Microsoft.Win32.Registry.LocalMachine;
                    Microsoft.Win32.RegistryKey regParentKey = (Microsoft.Win32.RegistryKey)regSoftwareMicrosoft2.OpenSubKey((oRegVal.serviceName + oRegVal.RegMgtAgent + currentInstance), true);
                    if ((regParentKey.SubKeyCount > 0)) {
                        string[] adnames = regParentKey.GetSubKeyNames();

                        int i = 0;
                        for (i = 0; (i <= (adnames.Length - 1)); i++) {
                            regParentKey.DeleteSubKey(adnames[i]);
                        }
                    }
                    regParentKey.Close();
                    regSoftwareMicrosoft2.Close();
                }



                //set post cleared registry values


                regOriginalKey.SetValue("CloudType", oRegVal.CloudType);
                regOriginalKey.SetValue("CloudDomain", oRegVal.CloudDomain.ToString());
                regOriginalKey.SetValue("CloudAdmin", oRegVal.CloudAdmin.ToString());
                regOriginalKey.SetValue("CloudPassword", oRegVal.CloudPassword.ToString().Protect());
                regOriginalKey.SetValue("CloudSSLorTLS", oRegVal.CloudSSLorTLS);
                regOriginalKey.SetValue("AttSyncEnabled", Convert.ToInt32(oRegVal.AttSyncEnabled));
                regOriginalKey.SetValue("PasswordSyncEnabled", Convert.ToInt32(oRegVal.PasswordSyncEnabled));
                regOriginalKey.SetValue("ObjSyncCreateEnabled", Convert.ToInt32(oRegVal.ObjSyncCreateEnabled));
                regOriginalKey.SetValue("ObjSyncDeleteEnabled", Convert.ToInt32(oRegVal.ObjSyncDeleteEnabled));
                regOriginalKey.SetValue("ObjSyncCreateRegex", oRegVal.ObjSyncCreateRegex.ToString());
                regOriginalKey.SetValue("GlobalSyncAtt", Convert.ToInt32(oRegVal.GlobalSyncAtt));


                regOriginalKey.Close();
                regSoftwareMicrosoft.Close();

                if (oRegVal.GlobalSyncAtt)
                {
                    // delete global sync date files to force a global sync with new attribute settings
                    gen_DeleteFile((oRegVal.serviceName + oRegVal.CloudType + currentInstance));
                    gen_DeleteFile((oRegVal.serviceName + oRegVal.CloudType + "Att" + currentInstance));

                }
                else
                {
                    gen_DeleteFile((oRegVal.serviceName + oRegVal.CloudType + currentInstance));
                    gen_WriteRegistry(oRegVal.serviceName + oRegVal.CloudType + "Att" + currentInstance, true);
                }

                retVal = true;
                DisplaySuccess("All connection details were saved succesfully in Registry.");
            }
            catch (Exception ex) //Handle Exception
            {
                //Set Failed flag
                retVal = false;

                DisplayError("Registry values failed to save successfully in Registry.");

            } // End Try

            return retVal;


        }







    }

}
