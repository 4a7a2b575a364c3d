/*
 * Runs one pass of a directory sync job driven by values under a single HKLM registry key. DoSync
 * reads schedule and enable flags through GetSyncSchedules and loads the local/cloud root pairs
 * through GetOUsToSync. It then runs password sync and routine sync (create, attributes, delete)
 * for each pair through ADOperations. The instance keeps state across calls: the time of the last
 * routine sync, which drives the interval check, and an iteration id. The first sync step of a
 * pass logs that id as started, and DoSync logs it as ended. DoSync is meant to be called
 * repeatedly, and each call decides for itself whether anything is due.
 */
using System;
using System.Collections.Generic;
using ObviNex;
using Microsoft.Win32;

namespace HCdirSyncCmd
{
    public class SyncJob
    {

        /// <summary>
        /// Guards around each kind of sync call, cleared while the call runs and set back after it.
        /// An exception from the call is not caught here, so it leaves the guard false and that
        /// step is skipped by every later call on this instance.
        /// </summary>
        private bool bSyncCreateUsers = true;
        private bool bSyncAttributes = true;
        private bool bSyncPasswords = true;
        private bool bSyncDeleteUsers = true;

        /// <summary>
        /// Starts at construction time, so the first interval-based routine sync comes only one
        /// interval after the job object is made. PerformRoutineSync moves it forward.
        /// </summary>
        DateTime _lastRunTime = DateTime.UtcNow;
        string currentInstance = "Default";
        /// <summary>
        /// Zero means no iteration is open for the current pass.
        /// </summary>
        int iterationId = 0;

        public void DoSync()
        {

            bool isTimeForRoutineSync = false;
            bool isTimeForPasswordSync = false;
            // These defaults survive only when reading the enable flags throws. A missing registry
            // value reads as 0 and disables that feature.
            bool AttSyncEnabled = true;
            bool PasswordSyncEnabled = true;
            bool ObjSyncCreateEnabled = true;
            bool ObjSyncDeleteEnabled = false;

            Dictionary<string, string> OUsToSync = null;

            if (GetSyncSchedules(ref isTimeForRoutineSync, ref isTimeForPasswordSync, ref AttSyncEnabled, ref PasswordSyncEnabled, ref ObjSyncCreateEnabled, ref ObjSyncDeleteEnabled))
            {
                OUsToSync = GetOUsToSync();
                if (OUsToSync != null)
                {
                    // GetOUsToSync returns an empty dictionary, not null, on registry failures, so
                    // this count test is what stops a pass with nothing configured.
                    if (OUsToSync.Count > 0)
                    {

                        if (isTimeForPasswordSync && PasswordSyncEnabled)
                        {
                            PerformPasswordSync(OUsToSync);
                        }
                        // Password sync also runs on each routine tick, not only on an explicit
                        // trigger.
                        if (PasswordSyncEnabled && isTimeForRoutineSync)
                        {
                            PerformPasswordSync(OUsToSync);
                        }
                        if ((AttSyncEnabled || ObjSyncCreateEnabled || ObjSyncDeleteEnabled) && isTimeForRoutineSync)
                        {
                            PerformRoutineSync(OUsToSync, AttSyncEnabled, ObjSyncCreateEnabled, ObjSyncDeleteEnabled);
                        }

                    }
                }
            }

            // the run that synced is one iteration: its end is logged
            if (iterationId != 0)
            {
                // A failure to log the end is ignored and the id is still cleared, so the next
                // pass opens a fresh iteration.
                try
                {
                    using (SQLite db = new SQLite())
                        db.LogIterationEnd(iterationId, "", "");
                }
                catch { }
                iterationId = 0;
            }
        }

        // The iteration of this run, started by its first sync
        private int GetIterationId()
        {
            // If logging the start throws, the id stays 0 and the next sync step in the same pass
            // tries again; ADOperations is then given 0.
            if (iterationId == 0)
            {
                try
                {
                    using (SQLite db = new SQLite())
                        iterationId = db.LogIterationStart("", "", currentInstance);
                }
                catch { }
            }
            return iterationId;
        }


        /// <summary>
        /// Fills the caller's flags from the registry and returns true if either trigger block ran
        /// without an exception. If the key cannot be opened, subkey is null and each inner block
        /// throws and is swallowed. Close then throws into the outer catch, and false comes back
        /// with both time flags false and the enable flags untouched.
        /// </summary>
        private bool GetSyncSchedules(ref bool isTimeForRoutineSync, ref bool isTimeForPasswordSync, ref bool AttSyncEnabled, ref bool PasswordSyncEnabled, ref bool ObjSyncCreateEnabled, ref bool ObjSyncDeleteEnabled)
        {

            bool retVal = false;
            isTimeForPasswordSync = false; isTimeForRoutineSync = false;
            string szValue = "";
            int rrInterval = 5;


            try
            {

                RegistryKey key = Registry.LocalMachine;
                RegistryKey subkey = key.OpenSubKey(@"Software\BRARENEX\CloudDirSync\Main", true);


                try
                {
                    // A trigger value of 1 is a one-shot request: it is reset to 0 right after
                    // reading, so it fires for this pass only. A missing value defaults to 0.
                    szValue = subkey.GetValue("TriggerADSync", 0).ToString();
                    isTimeForRoutineSync = szValue.Equals("1");
                    subkey.SetValue("TriggerADSync", 0);
                    szValue = "";
                    if (!isTimeForRoutineSync)
                    {
                        // A missing or non-numeric SyncInterval falls back to 5 minutes.
                        szValue = Convert.ToString(subkey.GetValue("SyncInterval"));
                        if (!string.IsNullOrEmpty(szValue))
                        {
                            if (!int.TryParse(szValue, out rrInterval))
                            {
                                rrInterval = 5;
                            }
                        }

                        DateTime StartTime = _lastRunTime;
                        DateTime EndTime = DateTime.UtcNow;
                        TimeSpan span = EndTime.Subtract(StartTime);
                        // Elapsed minutes are rounded to whole minutes, halves going to the even
                        // number, before the compare. With a 5-minute interval, 4 min 31 s gives
                        // 4.52, rounds to 5 and triggers, while 4 min 30 s gives 4.5, rounds to 4
                        // and does not.
                        double TimeElapsed = Math.Round(span.TotalMinutes, 0);
                        if (TimeElapsed >= Convert.ToDouble(rrInterval))
                        {
                            isTimeForRoutineSync = true;
                        }
                    }
                    retVal = true;
                }
                catch { }

                try
                {
                    szValue = subkey.GetValue("TriggerPasswordSync", 0).ToString();
                    isTimeForPasswordSync = szValue.Equals("1");
                    subkey.SetValue("TriggerPasswordSync", 0);
                    retVal = true;
                }
                catch { }

                try
                {
                    // These four reads share one try, so an exception partway leaves the earlier
                    // flags set from the registry and the later ones at the caller's values.
                    szValue = subkey.GetValue("AttSyncEnabled", 0).ToString();
                    AttSyncEnabled = szValue.Equals("1");

                    szValue = subkey.GetValue("PasswordSyncEnabled", 0).ToString();
                    PasswordSyncEnabled = szValue.Equals("1");

                    ObjSyncCreateEnabled = subkey.GetValue("ObjSyncCreateEnabled", 0).ToString().Equals("1");
                    szValue = subkey.GetValue("ObjSyncDeleteEnabled", 0).ToString();
                    ObjSyncDeleteEnabled = szValue.Equals("1");
                }
                catch { }
                subkey.Close();
                key.Close();
            }
            catch
            {
            }

            return retVal;
        }

        /// <summary>
        /// Runs the create, attribute and delete steps for each local root in that order, then
        /// records the run time used by the interval check. Returns false in every case.
        /// </summary>
        private bool PerformRoutineSync(Dictionary<string, string> OUsSettings, bool AttSyncEnabled, bool ObjSyncCreateEnabled, bool ObjSyncDeleteEnabled)
        {
            bool retVal = false;
            // The previous stamp is read before the new one is written, so this pass hands
            // ADAttSync the time of the last pass. It gets the registry default when none was
            // stored, or an empty string if the key cannot be read.
            string LastSyncDate = GetLastAttributeSyncTime();
            IsValidLicense(OUsSettings);
         
            // The new stamp is the time before any per-root work starts.
            SetAttributeSyncTime();

            foreach (KeyValuePair<string, string> kvpItem in OUsSettings)
            {
                if (ObjSyncCreateEnabled && bSyncCreateUsers)
                {
                    bSyncCreateUsers = false;
                    SyncCreateUsers(kvpItem.Key, kvpItem.Value);
                    bSyncCreateUsers = true;
                }

                if (AttSyncEnabled && bSyncAttributes)
                {
                    bSyncAttributes = false;
                    SyncAttributes(LastSyncDate, kvpItem.Key, kvpItem.Value);
                    bSyncAttributes = true;
                }

                if (ObjSyncDeleteEnabled && bSyncDeleteUsers)
                {
                    bSyncDeleteUsers = false;
                    SyncDeleteUsers(kvpItem.Key, kvpItem.Value);
                    bSyncDeleteUsers = true;
                }
            }
            // Only reached if no step throws; an exception keeps the old time, so the interval
            // stays elapsed and the next call tries again.
            _lastRunTime = DateTime.UtcNow;
            return retVal;
        }

        /// <summary>
        /// Calls SyncPasswords once per configured root and returns false in every case.
        /// </summary>
        private bool PerformPasswordSync(Dictionary<string, string> OUsSettings)
        {
            bool retVal = false;

            foreach (KeyValuePair<string, string> kvpItem in OUsSettings)
            {
                if (bSyncPasswords)
                {
                    bSyncPasswords = false;
                    SyncPasswords(kvpItem.Key, kvpItem.Value);
                    bSyncPasswords = true;
                }
            }
            return retVal;
        }


        /// <summary>
        /// Adds up TotalSyncObjectsInAD over every local root key and asks a cloud-side
        /// ADOperations whether that total is allowed. Null or empty input gives false, as does an
        /// exception from AllowSync. An exception while counting is not caught and leaves this
        /// method.
        /// </summary>
        private bool IsValidLicense(Dictionary<string, string> cloudADSettings)
        {
            bool AllowSync = false;

            if (cloudADSettings != null)
            {
                if (cloudADSettings.Count > 0)
                {
                    int totalADObjects = 0;
                    foreach (KeyValuePair<string, string> kvpItem in cloudADSettings)
                    {

                        ADOperations aDOps = new ADOperations(kvpItem.Key.ToString(), currentInstance);
                        int ADObjects = aDOps.TotalSyncObjectsInAD();
                        totalADObjects = totalADObjects + ADObjects;
                        aDOps = null;
                    }
                    ADOperations aDOpsCloud = new ADOperations(currentInstance);
                    try
                    {
                        AllowSync = aDOpsCloud.AllowSync(totalADObjects);
                    }
                    catch
                    {
                    }
                }
            }
            return AllowSync;
        }


        private void SyncCreateUsers(string szLocalADRootPath, string szCloudADRootPath)
        {
            // Each step builds its own ADOperations from the root pair, the instance name and the
            // pass's iteration id, which the first such call opens. Only SyncAttributes passes a
            // last-sync time as the first argument; the create, password and delete steps pass an
            // empty string there.
            ADOperations aDOps = new ADOperations("", szLocalADRootPath, szCloudADRootPath, currentInstance, GetIterationId());
            aDOps.ADUserCreateSync();

        }


        private void SyncPasswords(string szLocalADRootPath, string szCloudADRootPath)
        {
            ADOperations aDOps = new ADOperations("", szLocalADRootPath, szCloudADRootPath, currentInstance, GetIterationId());
            aDOps.ADPwdSync();
        }

        private void SyncAttributes(string szLastSyncDate, string szLocalADRootPath, string szCloudADRootPath)
        {
            ADOperations aDOps = new ADOperations(szLastSyncDate, szLocalADRootPath, szCloudADRootPath, currentInstance, GetIterationId());
            aDOps.ADAttSync();
        }


        private void SyncDeleteUsers(string szLocalADRootPath, string szCloudADRootPath)
        {
            ADOperations aDOps = new ADOperations("", szLocalADRootPath, szCloudADRootPath, currentInstance, GetIterationId());
            aDOps.ADUserDeleteSync();

        }

        /// <summary>
        /// Builds one entry per name in the LocalADRoot multi-string value, each name also being a
        /// subkey that holds that root's cloud settings.
        /// </summary>
        private Dictionary<string, string> GetOUsToSync()
        {
            Dictionary<string, string> dRetVal = new Dictionary<string, string>();

            try
            {
                RegistryKey key = Registry.LocalMachine;
                RegistryKey subkey = key.OpenSubKey(@"Software\BRARENEX\CloudDirSync\Main");
                // If LocalADRoot is absent the cast yields null, the loop throws, and the outer
                // catch returns the still-empty dictionary.
                string[] siteSubKeyList = (string[])subkey.GetValue("LocalADRoot");
                foreach (var siteKeyItem in siteSubKeyList)
                {

                    try
                    {
                        RegistryKey subSubKey = subkey.OpenSubKey(siteKeyItem);

                        string cloudADRootPath = Convert.ToString(subSubKey.GetValue("CloudADRoot"));
                        string cloudUsersOU = Convert.ToString(subSubKey.GetValue("CloudOUUsers"));
                        string cloudGroupsOU = Convert.ToString(subSubKey.GetValue("CloudOUGroups"));
                        string cloudContactsOU = Convert.ToString(subSubKey.GetValue("CloudOUContacts"));
                        string targetDomain = Convert.ToString(subSubKey.GetValue("DefaultSuffix"));
                        subSubKey.Close();

                        // The five settings are joined with '!': root R, users U, groups G,
                        // contacts C and suffix S give "R!U!G!C!S". A missing value reads as an
                        // empty string, leaving adjacent separators.
                        String strCloudParameters = cloudADRootPath + "!" + cloudUsersOU + "!" + cloudGroupsOU + "!" + cloudContactsOU + "!" + targetDomain;

                        // A name listed twice makes Add throw on the second, which the catch
                        // swallows, so the first entry wins. A missing subkey skips that name the
                        // same way.
                        dRetVal.Add(siteKeyItem, strCloudParameters);
                    }
                    catch
                    {
                    }
                }

                subkey.Close();
                key.Close();

            }
            catch
            { }
            return dRetVal;
        }

        private string GetLastAttributeSyncTime()
        {
            string szRetVal = "";
            try
            {
                RegistryKey key = Registry.LocalMachine;
                RegistryKey subkey = key.OpenSubKey(@"Software\BRARENEX\CloudDirSync\Main");
                // Returns the stored 14-digit stamp, the built-in default when none was written,
                // or an empty string if the key cannot be opened.
                szRetVal = Convert.ToString(subkey.GetValue("AttSyncDate", "19700101000000"));

                subkey.Close();
                key.Close();
            }
            catch
            {
            }

            return szRetVal;
        }

        private bool SetAttributeSyncTime()
        {
            bool retVal = false;
            try
            {
                RegistryKey key = Registry.LocalMachine;
                RegistryKey subkey = key.OpenSubKey(@"Software\BRARENEX\CloudDirSync\Main", true);
                // UTC, in the same 14-digit layout that GetLastAttributeSyncTime returns and its
                // default uses.
                String dFormat = "yyyyMMddHHmmss";
                String szCurruntTime = DateTime.UtcNow.ToString(dFormat);

                subkey.SetValue("AttSyncDate", szCurruntTime, RegistryValueKind.String);

                subkey.Close();
                key.Close();
                retVal = true;

            }
            catch
            {
            }

            return retVal;
        }
    }
}
