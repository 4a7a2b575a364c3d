/*
 * Runs one attribute-sync pass from the local directory to the cloud side and returns whether it
 * fully succeeded. It reads a lockout flag from the service's registry key, loads the attribute
 * list from a per-instance or default XML file, and searches under the configured root for objects
 * selected by a filter built from the group DN and the last sync date. Each result is resolved to
 * a linked account through a local SQLite store, its loaded values are gathered into a name/value
 * dictionary, and the dictionary is handed to CloudADAttSync or CloudADAttSyncEx depending on the
 * connector type. When the attribute list contains the lockout-related name, the domain lockout
 * policy and the controller's clock are read once before the search, and each object's value is
 * turned into a "True"/"False" lock flag. Per-object failures are logged and the loop carries on,
 * while setup failures abort the pass. Iteration details are logged at the end whether or not the
 * pass ran.
 */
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
        /// <summary>
        /// Returns true only when initialization holds, registry settings are present, and every
        /// search result that reaches a sync call both succeeds and raises no exception, or when
        /// the search finds nothing; any other outcome returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ADAttSyncEx()
        {
            // Holds the latest per-object sync result inside the loop and is replaced by the
            // aggregate once the loop ends, so its value mid-loop says nothing about earlier
            // objects.
            bool bResult = false;
            // Cleared by a failed sync call or by any exception while handling an object; objects
            // skipped for having no linked account leave it untouched.
            bool bAllSucceeded = true; // the job succeeds only when no object failed

            // Number of search results, reported in the iteration log at the end; it includes
            // objects later skipped and stays 0 when nothing was found or setup failed before the
            // search.
            int p_count = 0;
            // The start time and memory figures are captured before any work so the iteration log
            // records the state at the start of the pass.
            string dStart = "", p_pagedMemory = "", p_npMemory = "";
            // Set only from the registry value read below and used solely to gate the rename step
            // after a successful sync.
            bool ldLockoutGPO = false;

            RegistryKey oKey = null, oSubKey = null;
            // Declared outside the loop so both catch blocks can name the object being handled
            // when an exception occurs; they are reset at the top of each iteration.
            string objectName = "", cloudUserName = "";

            // Taken before the initialization check, so an uninitialized run still logs a start
            // time.
            dStart = GetADSyncCurrentDate();
            GetServiceMemoryUsage(ref p_pagedMemory, ref p_npMemory);

            // When not initialized, the whole sync is skipped, the result stays false and only the
            // iteration log below is written.
            if (ADOperationInitialized)
            {
                oKey = Registry.LocalMachine;
                // Opened writable under the instance's service key; OpenSubKey returns null when
                // the key is missing, and the GetValue call then throws into the empty catch,
                // leaving the flag false.
                oSubKey = oKey.OpenSubKey(@"System\CurrentControlSet\Services\" + instanceName, true);
                try
                {
                    // A missing value defaults to 0; only a value whose text is exactly "1" turns
                    // the flag on, so a DWORD 1 gives true while 2 or "yes" gives false.
                    ldLockoutGPO = String.Equals(oSubKey.GetValue("lockoutDefined", 0).ToString(), "1");
                }
                catch { }
                // Null-conditional because the subkey may not exist; the root key is closed in
                // either case.
                oSubKey?.Close();
                oKey.Close();

                // Logging starts only after the registry read; most calls below check log for null
                // before using it.
                InitiateLogging((string)GetResourceText(3066));

                try
                {
                    // Without registry settings the pass fails at once and the reason is logged.
                    if (oRegVal != null)
                    {
                        string strGroupDN = "";
                        // With no universal group DN configured, the group DN is derived from the
                        // first RDN value of the root path, e.g. "OU=Sales,DC=corp,DC=local" gives
                        // "Sales", which gets resource 1000's text appended and resource 1014's
                        // text prepended, and is then followed by "," and the full root path.
                        if (String.Equals(oRegVal.UniversalGroupDN, ""))
                        {
                            //Extract text between = and ,
                            int iStart = oRegVal.LocalADRootPath.IndexOf('=');
                            // Both searches find the first occurrence: for "OU=Sales,..." iStart
                            // is 2 and iEnd is 8, so Substring(3, 5) yields "Sales"; a root path
                            // with no comma, or with its first comma before its first '=', makes
                            // Substring throw into the outer catch and the pass fails.
                            int iEnd = oRegVal.LocalADRootPath.IndexOf(',');
                            int iLength = iEnd - iStart;
                            string groupName = oRegVal.LocalADRootPath.Substring(iStart + 1, iLength - 1);
                            groupName = groupName + (string)GetResourceText(1000);
                            strGroupDN = (string)GetResourceText(1014) + groupName + "," + oRegVal.LocalADRootPath;
                        }
                        else
                        {
                            strGroupDN = oRegVal.UniversalGroupDN;
                        }

                        // Built below as a comma-joined list of attribute names, then split back
                        // into an array.
                        String attributeList = String.Empty;
                        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

                        // The instance-specific file path comes from resource 3088 formatted with
                        // the install path and instance name; when that file is absent, the shared
                        // default from resource 3166 is loaded, and a load failure of that file
                        // ends the pass through the outer catch.
                        if (File.Exists(string.Format((string)GetResourceText(3088), oRegVal.InstallationPath, instanceName)))
                        {
                            doc.Load(string.Format((string)GetResourceText(3088), oRegVal.InstallationPath, instanceName));
                        }
                        else
                        {
                            doc.Load(string.Format((string)GetResourceText(3166), oRegVal.InstallationPath));
                        }

                        // Each name element under AttributeConfig/LDAPAttribute contributes its
                        // inner text, in document order.
                        foreach (System.Xml.XmlNode node in doc.SelectNodes("AttributeConfig/LDAPAttribute/name"))
                        {
                            if (String.Equals(attributeList, string.Empty))
                            {
                                attributeList = node.InnerText;
                            }
                            else
                            {
                                attributeList += "," + node.InnerText;
                            }
                        }

                        // With no matching nodes the list is empty and Split yields a single empty
                        // entry; a name that contains a comma would be split into two entries.
                        string[] attributeNames = attributeList.Split(',');

                        string lADPath = "LDAP://" + oRegVal.LocalADDomain + "/" + oRegVal.LocalADRootPath;
                        string lockoutADPath = "";

                        //Get server time
                        DateTime dcCurrentTime = DateTime.Now;

                        //Default lockout config
                        long ldLockoutObservationWindow = 45;
                        // The 45-minute window is what the lock check below uses unless the domain
                        // lookup overwrites it through the ref parameter.
                        int ldBadPwdCount = 3;

                        //Get lockout policy - Observation Window and Bad password attempts
                        for (int i = 0; i < attributeNames.Length; i++)
                        {
                            // Case-insensitive match against resource 3246's name; lockout details
                            // are fetched only when that attribute is configured.
                            if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(3246)).ToUpper()))
                            {
                                // Keeps the root path from its first "DC=" onward
                                // (case-insensitive), so "OU=Sales,DC=corp,DC=local" becomes the
                                // domain root "DC=corp,DC=local"; a root path without "DC=" makes
                                // Substring(-1) throw into the outer catch and fails the pass.
                                lockoutADPath = "LDAP://" + oRegVal.LocalADDomain + "/" + oRegVal.LocalADRootPath.Substring(oRegVal.LocalADRootPath.IndexOf("DC=", StringComparison.OrdinalIgnoreCase));

                                //Get Domain Controller Lockout Properties, if the properties does not exist, use above default config. 
                                GetDomainContollerLockoutDetails(lockoutADPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType, ref ldLockoutObservationWindow, ref ldBadPwdCount);

                                // Wrapped on its own so a failed clock read falls back to local
                                // time and logs instead of aborting the pass.
                                try
                                {
                                    //Get Domain Controller Current Time
                                    dcCurrentTime = GetDomainContollerCurrentTime(oRegVal.LocalADDomain, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd);

                                    if (log != null) log.Log(Logging.actType.AttSyncUnknown, "", "", Logging.resType.Success, "Successfully performed lockout detection.");
                                }
                                catch (System.Exception ex)
                                {
                                    if (log != null) log.Log(Logging.actType.AttSyncUnknown, "", "", Logging.resType.Exception, "Error while performing lockout detection. " + ex.Message);

                                    // The fallback local time is passed through the same
                                    // FileTimeToDateTime conversion used for each object's lockout
                                    // value, so both sides of the lock comparison go through the
                                    // same conversion.
                                    dcCurrentTime = DateTime.Now;
                                    //if time computing fails use local time
                                    dcCurrentTime = FileTimeToDateTime(dcCurrentTime.ToFileTimeUtc());
                                }
                                // Stops at the first match, so lockout details and controller time
                                // are fetched at most once per pass.
                                break;
                            }
                        }

                        // Binds with the configured admin credentials and authentication type; the
                        // entry and searcher are disposed when the search block ends.
                        using (DirectoryEntry directoryEntry = new DirectoryEntry(lADPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                        {
                            using (DirectorySearcher search = new DirectorySearcher(directoryEntry))
                            {
                                //Set page size to max
                                search.PageSize = int.MaxValue;

                                // The filter is assembled from resource texts 4496, 3750 and 3784
                                // around the group DN and the stored last sync date, both inserted
                                // as they are.
                                search.Filter = string.Concat(new string[] { (string)GetResourceText(4496), strGroupDN, (string)GetResourceText(3750), oRegVal.LastSyncDate, (string)GetResourceText(3784) });

                                // Only loaded properties appear in each SearchResult, so every
                                // configured attribute is requested here.
                                foreach (string s in attributeNames)
                                {
                                    search.PropertiesToLoad.Add(s);
                                }

                                // The name from resource 2846 is read from results when resolving
                                // contacts, so it is added when the configured list lacks it; the
                                // list entry is lowercased but the resource text is compared as it
                                // is.
                                bool foundD = false;
                                foreach (string str in attributeNames)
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

                                // The result collection is disposed at the end of this block,
                                // after every object has been handled.
                                using (SearchResultCollection sChangedUsers = search.FindAll())
                                {
                                    // An empty result set skips the loop and counts as success.
                                    if (sChangedUsers != null && sChangedUsers.Count > 0)
                                    {
                                        p_count = sChangedUsers.Count;
                                        log.Log(Logging.actType.AttSyncUnknown, "Found " + sChangedUsers.Count.ToString(), "", Logging.resType.Information);

                                        // Each object runs in its own try, so one failing object
                                        // marks the pass as failed but does not stop the others.
                                        foreach (SearchResult src in sChangedUsers)
                                        {
                                            try
                                            {
                                                // Cleared first so an error logged for this object
                                                // never shows the previous object's names.
                                                objectName = cloudUserName = "";
                                                // The bound entry supplies the schema class and the
                                                // linking key, and is the target of the write-back
                                                // after a failed sync; it is disposed per object,
                                                // including when continue skips the object.
                                                using (DirectoryEntry de = src.GetDirectoryEntry())
                                                {
                                                    string sourceSchemaClassName = de.SchemaClassName;

                                                    // A store connection is opened for each object and
                                                    // closed before the cloud call; the boolean argument
                                                    // is passed through unchanged.
                                                    var sql = new SQLite(oRegVal.InstallationPath, instanceName, false);
                                                    string targetAcct = string.Empty;

                                                    // The uppercased schema class is compared with
                                                    // resource texts 2464, 2476 and 2446 exactly, so
                                                    // those texts match only in uppercase; each class
                                                    // looks up its linked account by a different key.
                                                    if (String.Equals(sourceSchemaClassName.ToUpper(), (string)GetResourceText(2464)))
                                                    {
                                                        targetAcct = sql.GetLinkedUserGUID(de.Properties[(string)GetResourceText(1236)][0].ToString(), false);
                                                    }
                                                    else if (String.Equals(sourceSchemaClassName.ToUpper(), (string)GetResourceText(2476)))
                                                    {
                                                        targetAcct = sql.GetLinkedUserGUID(de.Properties[(string)GetResourceText(1204)][0].ToString(), false);
                                                    }
                                                    else if (String.Equals(sourceSchemaClassName.ToUpper(), (string)GetResourceText(2446)))
                                                    {
                                                        string sourceDN = string.Empty;
                                                        // Contacts resolve by the first value of resource
                                                        // 2846's attribute, falling back to 2858's, then to
                                                        // 2416's.
                                                        if (src.Properties[(string)GetResourceText(2846)].Count > 0)
                                                        {
                                                            // If 2846's first value is empty, the first value of
                                                            // 2858 is used; should 2858 have no values, the
                                                            // index throws and the object fails through the
                                                            // per-object catch.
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
                                                            // Last resort when neither earlier attribute has
                                                            // values; if 2416 is also missing the index throws
                                                            // and the object fails.
                                                            sourceDN = !String.Equals(src.Properties[(string)GetResourceText(2416)][0].ToString(), "") ?
                                                                src.Properties[(string)GetResourceText(2416)][0].ToString() : "";
                                                        }

                                                        targetAcct = sql.GetLinkedUserGUID(sourceDN, false);
                                                    }
                                                    sql.Close();

                                                    // Objects with no linked account are skipped
                                                    // silently, with no log entry and no effect on the
                                                    // overall result.
                                                    if (String.Equals(targetAcct, string.Empty))
                                                    {
                                                        continue; //Do not process this object
                                                    }

                                                    // Non-contacts need the attribute from resource 1204
                                                    // on the result; without it nothing is synced and no
                                                    // failure is recorded.
                                                    if (src.Properties[(string)GetResourceText(1204)].Count > 0 || String.Equals(sourceSchemaClassName.ToUpper(), (string)GetResourceText(2446)))
                                                    {
                                                        string accountName = "";
                                                        string adName = "";
                                                        // Non-contacts take the optional AD name from 2416
                                                        // (left empty when absent) and their object name
                                                        // from 1204; contacts take their object name from
                                                        // 2416 and keep an empty AD name, so the rename step
                                                        // never applies to them.
                                                        if (!String.Equals(sourceSchemaClassName.ToUpper(), (string)GetResourceText(2446)))
                                                        {
                                                            try
                                                            {
                                                                adName = src.Properties[(string)GetResourceText(2416)][0].ToString();
                                                            }
                                                            catch { }
                                                            accountName = src.Properties[(string)GetResourceText(1204)][0].ToString();
                                                            objectName = accountName;
                                                        }
                                                        else
                                                        {
                                                            objectName = src.Properties[(string)GetResourceText(2416)][0].ToString();
                                                        }

                                                        // GUID values travel in their own list and the photo
                                                        // as raw bytes; every other configured attribute
                                                        // goes into the dictionary by name. Dictionary.Add
                                                        // throws on a repeated name, such as an attribute
                                                        // listed twice in the XML, which fails that object
                                                        // through the per-object catch; only the default
                                                        // branch checks ContainsKey first.
                                                        List<string> userGUIDAttributeValues = new List<string>();
                                                        Dictionary<String, String> hcAttributes = new Dictionary<String, String>();

                                                        byte[] thumbnailPhoto = null;

                                                        for (int i = 0; i < attributeNames.Length; i++)
                                                        {
                                                            // Attributes missing from the result are left out,
                                                            // and the 1204 attribute is left out because it is
                                                            // passed separately as the object name.
                                                            if (src.Properties[attributeNames[i]].Count > 0 && !String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(1204)).ToUpper()))
                                                            {
                                                                if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(3014)).ToUpper()))
                                                                {
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        // Each value of the 3014 attribute is mapped to a
                                                                        // cloud GUID; values with no GUID (an empty result)
                                                                        // are dropped rather than sent.
                                                                        string cloudGUID = GetCloudUserGUIDEx(src.Properties[attributeNames[i]][j].ToString());
                                                                        if (!String.Equals(cloudGUID, ""))
                                                                        {
                                                                            userGUIDAttributeValues.Add(cloudGUID);
                                                                        }
                                                                    }
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(3894)).ToUpper()))
                                                                {
                                                                    // Only the first value of the 3894 attribute is
                                                                    // kept, with no check for an existing key.
                                                                    hcAttributes.Add(attributeNames[i], src.Properties[attributeNames[i]][0].ToString());
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(3916)).ToUpper()))
                                                                {
                                                                    // The dictionary holds an empty placeholder while
                                                                    // the bytes go through their own parameter; the cast
                                                                    // expects a binary value.
                                                                    hcAttributes.Add(attributeNames[i], "");
                                                                    thumbnailPhoto = (byte[])src.Properties[attributeNames[i]][0];
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(3948)).ToUpper()))
                                                                {
                                                                    // The eight multi-valued attributes from 3948
                                                                    // through 4218 all join their values this way, each
                                                                    // value preceded by a comma, so values "a" and "b"
                                                                    // become ",a,b".
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[attributeNames[i]][j];
                                                                    }

                                                                    hcAttributes.Add(attributeNames[i], joinedValues);
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(3980)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[attributeNames[i]][j];
                                                                    }

                                                                    hcAttributes.Add(attributeNames[i], joinedValues);
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(4012)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[attributeNames[i]][j];
                                                                    }

                                                                    hcAttributes.Add(attributeNames[i], joinedValues);
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(4042)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[attributeNames[i]][j];
                                                                    }

                                                                    hcAttributes.Add(attributeNames[i], joinedValues);
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(4104)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[attributeNames[i]][j];
                                                                    }

                                                                    hcAttributes.Add(attributeNames[i], joinedValues);
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(4136)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[attributeNames[i]][j];
                                                                    }

                                                                    hcAttributes.Add(attributeNames[i], joinedValues);
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(4168)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[attributeNames[i]][j];
                                                                    }

                                                                    hcAttributes.Add(attributeNames[i], joinedValues);
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(4194)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[attributeNames[i]][j];
                                                                    }

                                                                    hcAttributes.Add(attributeNames[i], joinedValues);
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(4218)).ToUpper()))
                                                                {
                                                                    String joinedValues = "";
                                                                    for (int j = 0; j < src.Properties[attributeNames[i]].Count; j++)
                                                                    {
                                                                        joinedValues += "," + src.Properties[attributeNames[i]][j];
                                                                    }

                                                                    hcAttributes.Add(attributeNames[i], joinedValues);
                                                                }
                                                                else if (String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(3246)).ToUpper()))
                                                                {
                                                                    long badPasswordTime = 0;

                                                                    try
                                                                    {
                                                                        // A missing or non-numeric value becomes 0 and is
                                                                        // converted like any other value.
                                                                        badPasswordTime = Convert.ToInt64(src.Properties[attributeNames[i]][0]);
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                        badPasswordTime = 0;
                                                                    }

                                                                    DateTime dLastBadPwdAt = FileTimeToDateTime(badPasswordTime);

                                                                    bool AccountLockedResult = false;
                                                                    // Locked means the last bad password falls within
                                                                    // the observation window of the controller's time,
                                                                    // e.g. a bad attempt at 10:00 with a 45-minute
                                                                    // window gives "True" at 10:30 and "False" at 10:50,
                                                                    // and at exactly 10:45 as well.
                                                                    if (dLastBadPwdAt.AddMinutes(ldLockoutObservationWindow) <= dcCurrentTime)
                                                                    {
                                                                        AccountLockedResult = false;
                                                                    }
                                                                    else
                                                                    {
                                                                        AccountLockedResult = true;
                                                                    }

                                                                    // Stored as the bool's text, "True" or "False", not
                                                                    // as the raw time value.
                                                                    hcAttributes.Add(attributeNames[i], AccountLockedResult.ToString());
                                                                }
                                                                else if (!String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(4246)).ToUpper()) && !String.Equals(attributeNames[i].ToUpper(), ((string)GetResourceText(4264)).ToUpper()))
                                                                {
                                                                    if (!hcAttributes.ContainsKey(attributeNames[i]))
                                                                    {
                                                                        hcAttributes.Add(attributeNames[i], src.Properties[attributeNames[i]][0].ToString());
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // For 4246 and 4264, the first value is mapped to a
                                                                    // cloud GUID and then to a cloud DN; the attribute
                                                                    // is sent only if both lookups return text and the
                                                                    // cloud object exists, and is left out of the
                                                                    // dictionary otherwise.
                                                                    string pValue = src.Properties[attributeNames[i]][0].ToString();
                                                                    string hybridGUID = GetCloudUserGUIDEx(pValue);
                                                                    if (!String.Equals(hybridGUID, ""))
                                                                    {
                                                                        string cloudObjDN = GetCloudUserDN(hybridGUID);
                                                                        if (!String.Equals(cloudObjDN, "") && CheckCloudObjectExistenceEx(cloudObjDN) == true)
                                                                        {
                                                                            hcAttributes.Add(attributeNames[i], cloudObjDN);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        // The linking attribute name is chosen by class from
                                                        // the registry settings and carries the linked
                                                        // account found earlier; it is added after the loop,
                                                        // so a configured attribute with the same name makes
                                                        // Add throw.
                                                        if (String.Equals(sourceSchemaClassName.ToUpper(), (string)GetResourceText(2464)))
                                                        {
                                                            hcAttributes.Add(oRegVal.UserLinkingAttribute, targetAcct);
                                                        }
                                                        else if (String.Equals(sourceSchemaClassName.ToUpper(), (string)GetResourceText(2476)))
                                                        {
                                                            hcAttributes.Add(oRegVal.GroupLinkingAttribute, targetAcct);
                                                        }
                                                        else if (String.Equals(sourceSchemaClassName.ToUpper(), (string)GetResourceText(2446)))
                                                        {
                                                            hcAttributes.Add(oRegVal.ContactLinkingAttribute, targetAcct);
                                                        }

                                                        string cloudUserGUID = "";
                                                        string cloudUserCN = "";

                                                        // Enterprise connectors use CloudADAttSync and the
                                                        // others CloudADAttSyncEx; both get the same inputs
                                                        // and fill in the cloud name, CN and GUID through
                                                        // ref parameters.
                                                        if (oRegVal.ConnectorType == (int)General.ConnectorType.Enterprise)
                                                        {
                                                            bResult = CloudADAttSync(hcAttributes, objectName, attributeNames, userGUIDAttributeValues, thumbnailPhoto, sourceSchemaClassName, ref cloudUserName, ref cloudUserCN, ref cloudUserGUID);
                                                        }
                                                        else
                                                        {
                                                            bResult = CloudADAttSyncEx(hcAttributes, objectName, attributeNames, userGUIDAttributeValues, thumbnailPhoto, sourceSchemaClassName, ref cloudUserName, ref cloudUserCN, ref cloudUserGUID);
                                                        }
                                                        // Folds this object's result into the pass-wide
                                                        // flag, which any failure keeps false.
                                                        bAllSucceeded = bAllSucceeded && bResult;

                                                        if (!bResult)
                                                        {
                                                            // Null-safe read of the source entry's 4286
                                                            // property, treated as empty text when unset.
                                                            string currentStatus = de.Properties[(string)GetResourceText(4286)]?.Value?.ToString() ?? "";

                                                            if (String.Equals(currentStatus, ""))
                                                            {
                                                                // A failed sync triggers two committed writes that
                                                                // return the property to its prior state: an unset
                                                                // value becomes 1 and is cleared again, and a value
                                                                // such as 5 is cleared and then set back to 5.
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
                                                                // Restoring needs the stored text to parse as an
                                                                // integer; otherwise Convert.ToInt32 throws after
                                                                // the clear is committed, leaving the property
                                                                // cleared, and the object is logged through the
                                                                // per-object catch.
                                                                de.Properties[(string)GetResourceText(4286)].Value = Convert.ToInt32(currentStatus);
                                                            }
                                                            de.CommitChanges();

                                                            // The failure is logged under the object name and
                                                            // any cloud name the sync call returned.
                                                            if (log != null) log.Log(Logging.actType.AttSyncUnknown, objectName, cloudUserName, Logging.resType.Error, "Failed to process object with GUID - ");
                                                        }
                                                        else
                                                        {
                                                            //Rename the user
                                                            if (!String.Equals(cloudUserGUID, ""))
                                                            {
                                                                // Renaming needs the registry flag on, a known AD
                                                                // name (so never for contacts) and a cloud CN that
                                                                // differs from it under ordinal, case-sensitive
                                                                // comparison, plus the non-empty cloud GUID checked
                                                                // above.
                                                                if (ldLockoutGPO && !String.Equals(adName, string.Empty) && !String.Equals(adName, cloudUserCN))
                                                                {
                                                                    RenameCloudUser(cloudUserGUID, cloudUserCN, adName);
                                                                }
                                                            }
                                                        }

                                                        hcAttributes = null;
                                                    }
                                                }
                                            }
                                            catch (System.Exception ex)
                                            {
                                                // Any exception for this object marks the pass as
                                                // failed; the loop moves on to the next result.
                                                bAllSucceeded = false;
                                                // The names are whatever was set before the
                                                // exception and may still be empty if it came early.
                                                if (log != null) log.Log(Logging.actType.AttSyncUnknown, "Error while processing dn:-" + objectName, ", samAccountName:-" + cloudUserName.ToString(), Logging.resType.Exception, ex.Message);
                                            }
                                        }
                                        // Once the loop ends, the aggregate replaces the last
                                        // object's result.
                                        bResult = bAllSucceeded;
                                    }
                                    else
                                    {
                                        // Nothing selected by the filter counts as a successful
                                        // pass.
                                        bResult = true;//No Users for processing returns true
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        bResult = false;
                        if (log != null) log.Log(Logging.actType.AttSyncUnknown, "", "", Logging.resType.Error, "Registry value cannot be null");
                    }
                }
                catch (System.Exception ex)
                {
                    // Covers setup failures such as path parsing, XML loading and the search
                    // itself; objects already synced before the exception are not undone, but the
                    // pass reports false.
                    if (log != null) log.Log(Logging.actType.AttSyncUnknown, "Error while processing dn:-" + objectName, ", samAccountName:-" + cloudUserName.ToString(), Logging.resType.Exception, ex.Message);
                    bResult = false;
                }

                // The log is closed only on the initialized path, where it was started.
                if (log != null) log.Close();
            }

            // Written on every call, including uninitialized ones; the root path is passed when
            // registry settings exist and null otherwise.
            LogIterationActionDetails(iterationId, "ADAttSync", p_count, dStart, p_pagedMemory, p_npMemory, oRegVal != null ? oRegVal.LocalADRootPath : null);

            return bResult;
        }
    }
}
