using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.Management;
using System.ServiceProcess;
using System.IO;
using System.Data.SQLite;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace ObviNex
{
    public partial class ADOperations
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ADAttSyncEx()
        {
            bool e = false;
            bool bAllSucceeded = true; // the job succeeds only when no object failed

            int p_count = 0;
            string dStart = "", p_processMem = "", p_overveiw = "";
            bool ldLockoutGPO = false;

            RegistryKey oKey = null, oSubKey = null;
            string hcGUID = "", samAccountName = "";

            dStart = GetADSyncCurrentDate();
            GetServiceMemoryUsage(ref p_processMem, ref p_overveiw);

            if (ADOperationInitialized)
            {
                oKey = Registry.LocalMachine;
                oSubKey = oKey.OpenSubKey(@"System\CurrentControlSet\Services\" + instanceName, true);
                try
                {
                    ldLockoutGPO = String.Equals(oSubKey.GetValue("lockoutDefined", 0).ToString(), "1");
                }
                catch { }
                oSubKey?.Close();
                oKey.Close();

                InitiateLogging((string)GetResourceText(3066));

                try
                {
                    if (oRegVal != null)
                    {
                        string strRule = "";
                        if (String.Equals(oRegVal.UniversalGroupDN, ""))
                        {
                            //Extract text between = and ,
                            int strStart = oRegVal.LocalADRootPath.IndexOf('=');
                            int strEnd = oRegVal.LocalADRootPath.IndexOf(',');
                            int strLength = strEnd - strStart;
                            string rule = oRegVal.LocalADRootPath.Substring(strStart + 1, strLength - 1);
                            rule = rule + (string)GetResourceText(1000);
                            strRule = (string)GetResourceText(1014) + rule + "," + oRegVal.LocalADRootPath;
                        }
                        else
                        {
                            strRule = oRegVal.UniversalGroupDN;
                        }

                        String ldapquery = String.Empty;
                        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

                        if (File.Exists(string.Format((string)GetResourceText(3088), oRegVal.InstallationPath, instanceName)))
                        {
                            doc.Load(string.Format((string)GetResourceText(3088), oRegVal.InstallationPath, instanceName));
                        }
                        else
                        {
                            doc.Load(string.Format((string)GetResourceText(3166), oRegVal.InstallationPath));
                        }

                        foreach (System.Xml.XmlNode node in doc.SelectNodes("AttributeConfig/LDAPAttribute/name"))
                        {
                            if (String.Equals(ldapquery, string.Empty))
                            {
                                ldapquery = node.InnerText;
                            }
                            else
                            {
                                ldapquery += "," + node.InnerText;
                            }
                        }

                        string[] commaSeparatedArray = ldapquery.Split(',');

                        string lADDCIp = "LDAP://" + oRegVal.LocalADDomain + "/" + oRegVal.LocalADRootPath;
                        string lockoutADDCIp = "";

                        //Get server time
                        DateTime dcCurrentTime = DateTime.Now;

                        //Default lockout config
                        long ldLockoutObservationWindow = 45;
                        int ldBadPwdCount = 3;

                        //Get lockout policy - Observation Window and Bad password attempts
                        for (int i = 0; i < commaSeparatedArray.Length; i++)
                        {
                            if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(3246)).ToUpper()))
                            {
                                lockoutADDCIp = "LDAP://" + oRegVal.LocalADDomain + "/" + oRegVal.LocalADRootPath.Substring(oRegVal.LocalADRootPath.IndexOf("DC=", StringComparison.OrdinalIgnoreCase));

                                //Get Domain Controller Lockout Properties, if the properties does not exist, use above default config. 
                                GetDomainContollerLockoutDetails(lockoutADDCIp, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType, ref ldLockoutObservationWindow, ref ldBadPwdCount);

                                try
                                {
                                    //Get Domain Controller Current Time
                                    dcCurrentTime = GetDomainContollerCurrentTime(oRegVal.LocalADDomain, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd);

                                    if (log != null) log.Log(Logging.actType.AttSyncUnknown, "", "", Logging.resType.Success, "Successfully performed lockout detection.");
                                }
                                catch (System.Exception ex)
                                {
                                    if (log != null) log.Log(Logging.actType.AttSyncUnknown, "", "", Logging.resType.Exception, "Error while performing lockout detection. " + ex.Message);

                                    dcCurrentTime = DateTime.Now;
                                    //if time computing fails use local time
                                    dcCurrentTime = FileTimeToDateTime(dcCurrentTime.ToFileTimeUtc());
                                }
                                break;
                            }
                        }

                        using (DirectoryEntry directoryEntry = new DirectoryEntry(lADDCIp, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                        {
                            using (DirectorySearcher search = new DirectorySearcher(directoryEntry))
                            {
                                //Set page size to max
                                search.PageSize = int.MaxValue;

                                search.Filter = string.Concat(new string[] { (string)GetResourceText(4496), strRule, (string)GetResourceText(3750), oRegVal.LastSyncDate, (string)GetResourceText(3784) });

                                foreach (string s in commaSeparatedArray)
                                {
                                    search.PropertiesToLoad.Add(s);
                                }

                                bool foundD = false;
                                foreach (string str in commaSeparatedArray)
                                {
                                    if (String.Equals(str.ToLower(), (string)GetResourceText(2846)))
                                    {
                                        foundD = true;
                                    }
                                }
                                if (!foundD)
                                {
                                    search.PropertiesToLoad.Add((string)GetResourceText(2846));
                                }

                                using (SearchResultCollection sChangedUsers = search.FindAll())
                                {
                                    if (sChangedUsers != null && sChangedUsers.Count > 0)
                                    {
                                        p_count = sChangedUsers.Count;
                                        log.Log(Logging.actType.AttSyncUnknown, "Found " + sChangedUsers.Count.ToString(), "", Logging.resType.Information);

                                        foreach (SearchResult src in sChangedUsers)
                                        {
                                            try
                                            {
                                                hcGUID = samAccountName = "";
                                                using (DirectoryEntry de = src.GetDirectoryEntry())
                                                {
                                                    string soruceSchemaClaimName = de.SchemaClassName;

                                                    var sql = new SQLite(oRegVal.InstallationPath, instanceName, false);
                                                    string targetAcct = string.Empty;

                                                    if (String.Equals(soruceSchemaClaimName.ToUpper(), (string)GetResourceText(2464)))
                                                    {
                                                        targetAcct = sql.GetLinkedUserGUID(de.Properties[(string)GetResourceText(1236)][0].ToString(), false);
                                                    }
                                                    else if (String.Equals(soruceSchemaClaimName.ToUpper(), (string)GetResourceText(2476)))
                                                    {
                                                        targetAcct = sql.GetLinkedUserGUID(de.Properties[(string)GetResourceText(1204)][0].ToString(), false);
                                                    }
                                                    else if (String.Equals(soruceSchemaClaimName.ToUpper(), (string)GetResourceText(2446)))
                                                    {
                                                        string sourceDN = string.Empty;
                                                        if (src.Properties[(string)GetResourceText(2846)].Count > 0)
                                                        {
                                                            sourceDN = !String.Equals(src.Properties[(string)GetResourceText(2846)][0].ToString(), "") ?
                                                                src.Properties[(string)GetResourceText(2846)][0].ToString() : src.Properties[(string)GetResourceText(2858)][0].ToString();
                                                        }
                                                        else if (src.Properties[(string)GetResourceText(2858)].Count > 0)
                                                        {
                                                            sourceDN = !String.Equals(src.Properties[(string)GetResourceText(2858)][0].ToString(), "") ?
                                                                src.Properties[(string)GetResourceText(2858)][0].ToString() : "";
                                                        }
                                                        else
                                                        {
                                                            sourceDN = !String.Equals(src.Properties[(string)GetResourceText(2416)][0].ToString(), "") ?
                                                                src.Properties[(string)GetResourceText(2416)][0].ToString() : "";
                                                        }

                                                        targetAcct = sql.GetLinkedUserGUID(sourceDN, false);
                                                    }
                                                    sql.Close();

                                                    if (String.Equals(targetAcct, string.Empty))
                                                    {
                                                        continue; //Do not process this object
                                                    }

                                                    if (src.Properties[(string)GetResourceText(1204)].Count > 0 || String.Equals(soruceSchemaClaimName.ToUpper(), (string)GetResourceText(2446)))
                                                    {
                                                        string displayAsUPN = "";
                                                        string upnValue = "";
                                                        if (!String.Equals(soruceSchemaClaimName.ToUpper(), (string)GetResourceText(2446)))
                                                        {
                                                            try
                                                            {
                                                                upnValue = src.Properties[(string)GetResourceText(2416)][0].ToString();
                                                            }
                                                            catch { }
                                                            displayAsUPN = src.Properties[(string)GetResourceText(1204)][0].ToString();
                                                            hcGUID = displayAsUPN;
                                                        }
                                                        else
                                                        {
                                                            hcGUID = src.Properties[(string)GetResourceText(2416)][0].ToString();
                                                        }

                                                        List<string> userGUIDAttributeValues = new List<string>();
                                                        Dictionary<String, String> hcAttributes = new Dictionary<String, String>();

                                                        byte[] aInbuf = null;

                                                        for (int i = 0; i < commaSeparatedArray.Length; i++)
                                                        {
                                                            if (src.Properties[commaSeparatedArray[i]].Count > 0 && !String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(1204)).ToUpper()))
                                                            {
                                                                if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(3014)).ToUpper()))
                                                                {
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        string cloudGUID = GetCloudUserGUIDEx(src.Properties[commaSeparatedArray[i]][j].ToString());
                                                                        if (!String.Equals(cloudGUID, ""))
                                                                        {
                                                                            userGUIDAttributeValues.Add(cloudGUID);
                                                                        }
                                                                    }
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(3894)).ToUpper()))
                                                                {
                                                                    hcAttributes.Add(commaSeparatedArray[i], src.Properties[commaSeparatedArray[i]][0].ToString());
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(3916)).ToUpper()))
                                                                {
                                                                    hcAttributes.Add(commaSeparatedArray[i], "");
                                                                    aInbuf = (byte[])src.Properties[commaSeparatedArray[i]][0];
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(3948)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[commaSeparatedArray[i]][j];
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], joinedValues);
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(3980)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[commaSeparatedArray[i]][j];
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], joinedValues);
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(4012)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[commaSeparatedArray[i]][j];
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], joinedValues);
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(4042)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[commaSeparatedArray[i]][j];
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], joinedValues);
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(4104)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[commaSeparatedArray[i]][j];
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], joinedValues);
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(4136)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[commaSeparatedArray[i]][j];
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], joinedValues);
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(4168)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[commaSeparatedArray[i]][j];
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], joinedValues);
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(4194)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[commaSeparatedArray[i]][j];
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], joinedValues);
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(4218)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[commaSeparatedArray[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[commaSeparatedArray[i]][j];
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], joinedValues);
                                                                }
                                                                else if (String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(3246)).ToUpper()))
                                                                {
                                                                    long badPasswordTime = 0;

                                                                    try
                                                                    {
                                                                        badPasswordTime = Convert.ToInt64(src.Properties[commaSeparatedArray[i]][0]);
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                        badPasswordTime = 0;
                                                                    }

                                                                    DateTime dLastBadPwdAt = FileTimeToDateTime(badPasswordTime);

                                                                    bool AccountLockedResult = false;
                                                                    if (dLastBadPwdAt.AddMinutes(ldLockoutObservationWindow) <= dcCurrentTime)
                                                                    {
                                                                        AccountLockedResult = false;
                                                                    }
                                                                    else
                                                                    {
                                                                        AccountLockedResult = true;
                                                                    }

                                                                    hcAttributes.Add(commaSeparatedArray[i], AccountLockedResult.ToString());
                                                                }
                                                                else if (!String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(4246)).ToUpper()) && !String.Equals(commaSeparatedArray[i].ToUpper(), ((string)GetResourceText(4264)).ToUpper()))
                                                                {
                                                                    if (!hcAttributes.ContainsKey(commaSeparatedArray[i]))
                                                                    {
                                                                        hcAttributes.Add(commaSeparatedArray[i], src.Properties[commaSeparatedArray[i]][0].ToString());
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    string pValue = src.Properties[commaSeparatedArray[i]][0].ToString();
                                                                    string hybridGUID = GetCloudUserGUIDEx(pValue);
                                                                    if (!String.Equals(hybridGUID, ""))
                                                                    {
                                                                        string cloudObjURL = GetCloudUserDN(hybridGUID);
                                                                        if (!String.Equals(cloudObjURL, "") && CheckCloudObjectExistenceEx(cloudObjURL) == true)
                                                                        {
                                                                            hcAttributes.Add(commaSeparatedArray[i], cloudObjURL);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        if (String.Equals(soruceSchemaClaimName.ToUpper(), (string)GetResourceText(2464)))
                                                        {
                                                            hcAttributes.Add(oRegVal.UserLinkingAttribute, targetAcct);
                                                        }
                                                        else if (String.Equals(soruceSchemaClaimName.ToUpper(), (string)GetResourceText(2476)))
                                                        {
                                                            hcAttributes.Add(oRegVal.GroupLinkingAttribute, targetAcct);
                                                        }
                                                        else if (String.Equals(soruceSchemaClaimName.ToUpper(), (string)GetResourceText(2446)))
                                                        {
                                                            hcAttributes.Add(oRegVal.ContactLinkingAttribute, targetAcct);
                                                        }

                                                        string cloudUserUPNValue = "";
                                                        string timestamp = "";

                                                        if (oRegVal.ConnectorType == (int)General.ConnectorType.Enterprise)
                                                        {
                                                            e = CloudADAttSync(hcAttributes, hcGUID, commaSeparatedArray, userGUIDAttributeValues, aInbuf, soruceSchemaClaimName, ref samAccountName, ref timestamp, ref cloudUserUPNValue);
                                                        }
                                                        else
                                                        {
                                                            e = CloudADAttSyncEx(hcAttributes, hcGUID, commaSeparatedArray, userGUIDAttributeValues, aInbuf, soruceSchemaClaimName, ref samAccountName, ref timestamp, ref cloudUserUPNValue);
                                                        }
                                                        bAllSucceeded = bAllSucceeded && e;

                                                        if (!e)
                                                        {
                                                            string currentStatus = de.Properties[(string)GetResourceText(4286)]?.Value?.ToString() ?? "";

                                                            if (String.Equals(currentStatus, ""))
                                                            {
                                                                de.Properties[(string)GetResourceText(4286)].Value = 1;
                                                            }
                                                            else
                                                            {
                                                                de.Properties[(string)GetResourceText(4286)].Value = null;
                                                            }
                                                            de.CommitChanges();

                                                            if (String.Equals(currentStatus, ""))
                                                            {
                                                                de.Properties[(string)GetResourceText(4286)].Value = null;
                                                            }
                                                            else
                                                            {
                                                                de.Properties[(string)GetResourceText(4286)].Value = Convert.ToInt32(currentStatus);
                                                            }
                                                            de.CommitChanges();

                                                            if (log != null) log.Log(Logging.actType.AttSyncUnknown, hcGUID, samAccountName, Logging.resType.Error, "Failed to process object with GUID - ");
                                                        }
                                                        else
                                                        {
                                                            //Rename the user
                                                            if (!String.Equals(cloudUserUPNValue, ""))
                                                            {
                                                                if (ldLockoutGPO && !String.Equals(upnValue, string.Empty) && !String.Equals(upnValue, timestamp))
                                                                {
                                                                    RenameCloudUser(cloudUserUPNValue, timestamp, upnValue);
                                                                }
                                                            }
                                                        }

                                                        hcAttributes = null;
                                                    }
                                                }
                                            }
                                            catch (System.Exception ex)
                                            {
                                                bAllSucceeded = false;
                                                if (log != null) log.Log(Logging.actType.AttSyncUnknown, "Error while processing dn:-" + hcGUID, ", samAccountName:-" + samAccountName.ToString(), Logging.resType.Exception, ex.Message);
                                            }
                                        }
                                        e = bAllSucceeded;
                                    }
                                    else
                                    {
                                        e = true;//No Users for processing returns true
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        e = false;
                        if (log != null) log.Log(Logging.actType.AttSyncUnknown, "", "", Logging.resType.Error, "Registry value cannot be null");
                    }
                }
                catch (System.Exception ex)
                {
                    if (log != null) log.Log(Logging.actType.AttSyncUnknown, "Error while processing dn:-" + hcGUID, ", samAccountName:-" + samAccountName.ToString(), Logging.resType.Exception, ex.Message);
                    e = false;
                }

                if (log != null) log.Close();
            }

            LogIterationActionDetails(iterationId, "ADAttSync", p_count, dStart, p_processMem, p_overveiw, oRegVal != null ? oRegVal.LocalADRootPath : null);

            return e;
        }
    }
}
