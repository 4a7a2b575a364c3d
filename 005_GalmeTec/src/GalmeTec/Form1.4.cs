using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        // SaveRegistry0 persists the configuration dialog values, including the optional HRMgrSyncGroup DN.
        private bool SaveRegistry0()
        {
            bool isOk = false;

            try
            {
                if (oRegVal == null)
                {
                    oRegVal = new ObviNex.RegistryValues();
                }

                if (oRegVal.LocalDCname.ToString() != LocalAdmin.Text.ToString() || oRegVal.LocalAdminPwd.ToString() != LocalPassword.Text.ToString() || oRegVal.LocalSADomname.ToString() != LocalDomain.Text.ToString())
                {
                    Microsoft.Win32.RegistryKey baseKeyL = Microsoft.Win32.Registry.LocalMachine;
                    Microsoft.Win32.RegistryKey rkL = (Microsoft.Win32.RegistryKey)baseKeyL.OpenSubKey(@"Software\hcsync", true);

                    if (rkL == null)
                    {
                        rkL = (Microsoft.Win32.RegistryKey)baseKeyL.CreateSubKey(@"Software\hcsync");
                    }
                    rkL.SetValue("useDownLvlLogon", 1);
                    rkL.Close();
                    baseKeyL.Close();
                }

                ObviNex.SQLite sql = new ObviNex.SQLite(oRegVal.SyncSrvDataDir, oRegVal.SyncSrvGUID, oRegVal.SyncSrvName, currentInstance, true);
                if (oRegVal.LocalSADomname.ToString().ToLower() != LocalDomain.Text.ToString().ToLower())
                {
                    oRegVal.LocalSADomname = LocalDomain.Text.ToString();
                    sql.LogSyncSrv(sessionId, sessionName, "Local Active Directory Domain updated to '" + LocalDomain.Text.ToString() + "'.", ((oRegVal.InstallType.Equals("AD Connector")) || (oRegVal.InstallType.Equals("AD+GCP Connector"))));
                }
                if (oRegVal.LocalDCname.ToString().ToLower() != LocalAdmin.Text.ToString().ToLower())
                {
                    oRegVal.LocalDCname = LocalAdmin.Text.ToString();
                    sql.LogSyncSrv(sessionId, sessionName, "Local Active Directory Admin account name updated to '" + LocalAdmin.Text.ToString() + "'.", ((oRegVal.InstallType.Equals("AD Connector")) || (oRegVal.InstallType.Equals("AD+GCP Connector"))));
                }
                if (oRegVal.LocalAdminPwd.ToString() != LocalPassword.Text.ToString())
                {
                    oRegVal.LocalAdminPwd = LocalPassword.Text.ToString();
                    sql.LogSyncSrv(sessionId, sessionName, "Local Active Directory Admin account password updated.", ((oRegVal.InstallType.Equals("AD Connector")) || (oRegVal.InstallType.Equals("AD+GCP Connector"))));
                }
                if (oRegVal.LocalSSLorTLS != LocalSSLorTLS.SelectedIndex)
                {
                    oRegVal.LocalSSLorTLS = LocalSSLorTLS.SelectedIndex;
                    sql.LogSyncSrv(sessionId, sessionName, "Local Active Directory Connection Security updated to '" + LocalSSLorTLS.SelectedItem.ToString() + "'.", ((oRegVal.InstallType.Equals("AD Connector")) || (oRegVal.InstallType.Equals("AD+GCP Connector"))));
                }
                String[] list = new String[localListItems.Count];

                for (int i = 0; i < localListItems.Count; i++)
                {
                    list[i] = Convert.ToString(localListItems[(i + 1).ToString()]);
                }
                oRegVal.Kerbs = list;
                oRegVal.AttCollectMethod = Convert.ToInt32(ConnectorType.SelectedIndex);
                if (oRegVal.CloudSADomname.ToString().ToLower() != CloudDomain.Text.ToString().ToLower())
                {
                    oRegVal.CloudSADomname = CloudDomain.Text.ToString();
                    sql.LogSyncSrv(sessionId, sessionName, "Cloud Directory Service Admin Domain updated to '" + CloudDomain.Text.ToString() + "'.", ((oRegVal.InstallType.Equals("AD Connector")) || (oRegVal.InstallType.Equals("AD+GCP Connector"))));
                }
                if (oRegVal.CloudDCname.ToString().ToLower() != CloudAdmin.Text.ToString().ToLower())
                {
                    oRegVal.CloudDCname = CloudAdmin.Text.ToString();
                    sql.LogSyncSrv(sessionId, sessionName, "Cloud Directory Service Admin account name updated to '" + CloudAdmin.Text.ToString() + "'.", ((oRegVal.InstallType.Equals("AD Connector")) || (oRegVal.InstallType.Equals("AD+GCP Connector"))));
                }
                if (oRegVal.CloudAdminPwd.ToString() != CloudPassword.Text.ToString())
                {
                    oRegVal.CloudAdminPwd = CloudPassword.Text.ToString();
                    sql.LogSyncSrv(sessionId, sessionName, "Cloud Directory Service Admin account password updated.", ((oRegVal.InstallType.Equals("AD Connector")) || (oRegVal.InstallType.Equals("AD+GCP Connector"))));
                }
                if (oRegVal.CloudSSLorTLS != CloudSSLorTLS.SelectedIndex)
                {
                    oRegVal.CloudSSLorTLS = CloudSSLorTLS.SelectedIndex;
                    sql.LogSyncSrv(sessionId, sessionName, "Cloud Directory Service Connection Security updated to '" + CloudSSLorTLS.SelectedItem.ToString() + "'.", ((oRegVal.InstallType.Equals("AD Connector")) || (oRegVal.InstallType.Equals("AD+GCP Connector"))));
                }
                Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey rk = (Microsoft.Win32.RegistryKey)baseKey.OpenSubKey(@"Software\hcsync", true);
                if (rk == null)
                {
                    rk = (Microsoft.Win32.RegistryKey)baseKey.CreateSubKey(@"Software\hcsync");
                }
                try { rk.GetValue("customerServiceURL").ToString(); }
                catch (Exception) { rk.SetValue("customerServiceURL", ""); }
                rk.Close();

                rk = (Microsoft.Win32.RegistryKey)baseKey.OpenSubKey(@"Software\hcsync\SyncSrv\" + currentInstance, true);
                if (rk == null)
                {
                    rk = (Microsoft.Win32.RegistryKey)baseKey.CreateSubKey(@"Software\hcsync\SyncSrv\" + currentInstance);
                }
                try { rk.GetValue("HRMgrSyncGroup").ToString(); }
                catch (Exception) { rk.SetValue("HRMgrSyncGroup", ""); }

                if (ListCloudAD.Items.Count > 0)
                {
                    Microsoft.Win32.RegistryKey baseKeyE = Microsoft.Win32.Registry.LocalMachine;
                    Microsoft.Win32.RegistryKey rkE = (Microsoft.Win32.RegistryKey)baseKeyE.OpenSubKey(@"Software\hcsync\SyncSrv\" + currentInstance, true);
                    var cache = new Dictionary<string, string>();
                    var xpath = new Dictionary<string, string>();
                    var pxml = new Dictionary<string, string>();
                    var xmlcache = new Dictionary<string, string>();
                    if (rkE.SubKeyCount > 0)
                    {
                        foreach (string kname in (string[])rkE.GetSubKeyNames())
                        {
                            Microsoft.Win32.RegistryKey subkey = (Microsoft.Win32.RegistryKey)rkE.OpenSubKey(kname);
                            string o1;
                            string o2;
                            string o3;
                            string o4;
                            try
                            {
                                o1 = subkey.GetValue("AttacheIDcache").ToString();
                            }
                            catch (Exception)
                            {
                                o1 = "";
                            }
                            try
                            {
                                o2 = subkey.GetValue("AttacheIDXPath").ToString();
                            }
                            catch (Exception)
                            {
                                o2 = "";
                            }
                            try
                            {
                                o3 = subkey.GetValue("AttacheIDPath").ToString();
                            }
                            catch (Exception)
                            {
                                o3 = "";
                            }
                            try
                            {
                                o4 = subkey.GetValue("AttacheIDXMLcache").ToString();
                            }
                            catch (Exception)
                            {
                                o4 = "";
                            }
                            subkey.Close();

                            cache.Add(kname, o1);
                            xpath.Add(kname, o2);
                            pxml.Add(kname, o3);
                            xmlcache.Add(kname, o4);
                            rkE.DeleteSubKeyTree(kname);
                        }
                    }
                    for (int i = 0; i < ListCloudAD.Items.Count; i++)
                    {
                        string cloudObjectGuid = ListCloudAD.Items[i].SubItems[0].Text.ToString();
                        string cloudDescription = ListCloudAD.Items[i].SubItems[1].Text.ToString();
                        rkE = (Microsoft.Win32.RegistryKey)baseKeyE.CreateSubKey(@"Software\hcsync\SyncSrv\" + currentInstance + @"\IPD-Attribute-Collection-Engine\Attache-ID-Cache\" + cloudObjectGuid);
                        rkE.SetValue("PathName", cloudDescription.ToString());
                        rkE.SetValue("AttacheIDcache", cache.ContainsKey(cloudObjectGuid) ? cache[cloudObjectGuid] : "");
                        rkE.SetValue("AttacheIDXPath", xpath.ContainsKey(cloudObjectGuid) ? xpath[cloudObjectGuid] : "");
                        rkE.SetValue("AttacheIDPath", pxml.ContainsKey(cloudObjectGuid) ? pxml[cloudObjectGuid] : "");
                        rkE.SetValue("AttacheIDXMLcache", xmlcache.ContainsKey(cloudObjectGuid) ? xmlcache[cloudObjectGuid] : "");
                    }
                    cache = null;
                    xpath = null;
                    pxml = null;
                    xmlcache = null;
                    rkE.Close();
                    baseKeyE.Close();
                }
                else if (localListItems.Count == 0)
                {
                    Microsoft.Win32.RegistryKey baseKeyE = Microsoft.Win32.Registry.LocalMachine;
                    Microsoft.Win32.RegistryKey rkE = (Microsoft.Win32.RegistryKey)baseKeyE.OpenSubKey(@"Software\hcsync\SyncSrv\" + currentInstance, true);
                    if (rkE.SubKeyCount > 0)
                    {
                        foreach (string kname in (string[])rkE.GetSubKeyNames())
                        {
                            rkE.DeleteSubKeyTree(kname);
                        }
                    }
                    rkE.Close();
                    baseKeyE.Close();
                }

                rk.SetValue("LocalADVersion", oRegVal.LocalSADomname.ToString());
                rk.SetValue("CloudADVersion", oRegVal.LocalDCname.ToString());
                rk.SetValue("RootDSEname", EncryptValue(oRegVal.LocalAdminPwd.ToString()));
                rk.SetValue("ExcludeOU", oRegVal.LocalSSLorTLS);
                rk.SetValue("HRMgrSyncGroup", oRegVal.AttacheIDcache);
                bool gcpppflag = false;
                bool isdn = false;
                string HRMgrADgroupName = "";
                if (oRegVal.HRMgrSyncGroup != "")
                {
                    isdn = true;
                    int data1 = oRegVal.HRMgrSyncGroup.IndexOf("=");
                    int data2 = oRegVal.HRMgrSyncGroup.IndexOf(",");
                    HRMgrADgroupName = "";
                    if (data1 != -1 && data2 != -1)
                    {
                        HRMgrADgroupName = oRegVal.HRMgrSyncGroup.Substring(data1 + 1, (data2 - (data1 + 1)));
                    }
                }
                if (oRegVal.HRMgrSyncGroup.ToString().ToLower() != SyncGroup.Text.ToString().ToLower())
                {
                    if (SyncGroup.Text.ToString() != "")
                    {
                        isdn = true;

                        int data1 = SyncGroup.Text.ToString().IndexOf("=");
                        int data2 = SyncGroup.Text.ToString().IndexOf(",");
                        if (data1 != -1 && data2 != -1)
                        {
                            HRMgrADgroupName = SyncGroup.Text.ToString().Substring(data1 + 1, (data2 - (data1 + 1)));
                        }

                        ObviNex.ADOperations checkAD = new ObviNex.ADOperations(currentInstance);
                        if (!checkAD.GetCloudUserExists(HRMgrADgroupName))
                        {
                            this.FocusObject(localAD, SyncGroup);
                            this.DisplayError("Group DN is not valid.\r\nHRMgrSyncGroup value not changed.");
                            rk.Close();
                            baseKey.Close();
                            sql.Disconnect();
                            return false;
                        }
                        oRegVal.HRMgrSyncGroup = SyncGroup.Text.ToString();
                    }
                    else
                    {
                        oRegVal.HRMgrSyncGroup = "";
                    }
                    sql.LogSyncSrv(sessionId, sessionName, "HRMgrSyncGroup updated to '" + SyncGroup.Text.ToString() + "'.", ((oRegVal.InstallType.Equals("AD Connector")) || (oRegVal.InstallType.Equals("AD+GCP Connector"))));
                }
                rk.SetValue("InstallType", oRegVal.HRMgrSyncGroup.ToString());
                rk.Close();
                baseKey.Close();
                sql.Disconnect();

                for (int i = 0; i < oRegVal.AttacheIDcache.Length; i++)
                {
                    if (!isdn)
                    {
                        string attacheItem = (string)oRegVal.AttacheIDcache[i];
                        int data1 = attacheItem.IndexOf("=");
                        int data2 = attacheItem.IndexOf(",");
                        HRMgrADgroupName = "";
                        if (data1 != -1 && data2 != -1)
                        {
                            HRMgrADgroupName = attacheItem.Substring(data1 + 1, (data2 - (data1 + 1))) + "UNREADABLE_SUFFIX";
                        }
                        ObviNex.ADOperations checkAD = new ObviNex.ADOperations(currentInstance);
                        if (checkAD.GetLocalUserExists(HRMgrADgroupName, attacheItem))
                        {
                            ListLocalAD.Items[i].SubItems[2].Text = HRMgrADgroupName;
                        }
                        else
                        {
                            gcpppflag = true;
                            ListLocalAD.Items[i].SubItems[2].Text = "ERROR:  AttacheID invalid!";
                        }
                    }
                    else
                    {
                        ListLocalAD.Items[i].SubItems[2].Text = HRMgrADgroupName;
                    }
                }
                if (gcpppflag)
                {
                    this.DisplayError("AttacheID not changed!");
                }
                else
                {
                    isOk = true;
                    this.DisplaySuccess("Updated Local Collection Method info!");
                }
                return isOk;
            }
            catch (Exception)
            {
                isOk = false;
                this.DisplayError("Update Local Collection Method info FAILED!");
                return isOk;
            }
        }
    }
}
