/*
 * Reads the directory objects picked out for synchronization and creates or links each one through
 * CreateUserEx or CreateUser. It then writes the returned link value back onto the directory
 * object. Two registry flags under the instance's service key decide whether creation and renaming
 * are allowed, and both flags are passed into either creation path. The search filter, loaded
 * attributes and class names all come from resource text and the oRegVal settings. Per-object
 * failures are logged and folded into one overall result, and iteration details are logged with
 * the object count whether the method returns early or at the end.
 */
using System;
using System.DirectoryServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// The method is never inlined, so it keeps its own frame in stack traces.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ADUserCreateSync()
        {
            #region Variables Declaration
            // During the loop returnResult holds only the latest object's outcome. objectCount
            // stays 0 unless the search returns objects, and it is the count the iteration log
            // reports.
            bool returnResult = false; int objectCount = 0; string adSyncStartDate = ""; string pagedMemory = ""; string npMemory = "";
            bool allSucceeded = true; // the job succeeds only when no object failed
            string objectName = ""; string cloudUserName = "";
            // These are the values kept when a registry read fails: creation on, renaming off.
            bool creationEnabled = true; bool renameEnabled = false;
            string password, groupType, accountName, userPrincipalName, distinguishedName, formattedDistinguishedName, objectGuid, linkValue;
            bool isMapped;
            RegistryKey localMachineRegistry, serviceKey;
            #endregion

            // The start date and memory figures are taken before the initialization check, so the
            // early-exit log below still has them.
            adSyncStartDate = GetADSyncCurrentDate();
            pagedMemory = string.Empty;
            npMemory = string.Empty;
            GetServiceMemoryUsage(ref pagedMemory, ref npMemory);

            // Without initialization no directory search is made; the iteration is logged with a
            // count of 0 and the method returns false.
            if (ADOperationInitialized == false)
            {
                LogIterationActionDetails(iterationId, (string)GetResourceText(2616), objectCount, adSyncStartDate, pagedMemory, npMemory, (string)GetLocalAdRootPath(oRegVal));
                return returnResult;
            }

            objectName = "";
            cloudUserName = "";
            creationEnabled = true;
            renameEnabled = false;

            localMachineRegistry = Registry.LocalMachine;
            // The key is opened writable. OpenSubKey returns null when the key is missing;
            // GetValue then throws inside the try blocks below and the defaults stay.
            serviceKey = localMachineRegistry.OpenSubKey(string.Format((string)GetResourceText(328), GetResourceText(216), instanceName), true);
            try
            {
                // A missing value falls back to 0, which becomes "0". The flag is true only when
                // the stored text equals resource 908 exactly.
                creationEnabled = serviceKey.GetValue((string)GetResourceText(1934), 0).ToString().Equals(GetResourceText(908));
            }
            catch { }

            try
            {
                renameEnabled = serviceKey.GetValue((string)GetResourceText(1978), 0).ToString().Equals(GetResourceText(908));
            }
            catch { }

            // The null-conditional is needed because the service key may not exist.
            serviceKey?.Close();
            localMachineRegistry.Close();

            // The log is opened with a header chosen by the creation flag and is closed near the
            // end of the method.
            if (creationEnabled)
                InitiateLogging((string)GetResourceText(2022));
            else
                InitiateLogging((string)GetResourceText(2044));

            try
            {
                // With no settings object, nothing is searched; the else branch logs an error and
                // the result is false.
                if (oRegVal != null)
                {
                    string syncGroupDN = "";
                    // With no universal group DN configured, a group name is taken from the first
                    // RDN of the root path. For example, "OU=Sales,DC=corp,DC=local" gives
                    // start=2, end=8, length=6, so Substring(3,5) yields "Sales", and the suffix
                    // from resource 1000 is then appended.
                    if ((string)GetUniversalGroupDn(oRegVal) == "")
                    {
                        int start = ((string)GetLocalAdRootPath(oRegVal)).IndexOf('=');
                        int end = ((string)GetLocalAdRootPath(oRegVal)).IndexOf(',');
                        int length = end - start;
                        string groupName = ((string)GetLocalAdRootPath(oRegVal)).Substring(start + 1, length - 1);
                        groupName = groupName + GetResourceText(1000);
                        syncGroupDN = string.Concat(GetResourceText(1014), groupName, GetResourceText(1024), GetLocalAdRootPath(oRegVal));
                    }
                    else
                    {
                        syncGroupDN = (string)GetUniversalGroupDn(oRegVal);
                    }

                    // Active Directory LDAP ADsPath
                    string adSyncPath = string.Format((string)GetResourceText(1030), GetLocalAdDomain(oRegVal), GetLocalAdRootPath(oRegVal));

                    // Create an active directory object to connect it to server as an object
                    DirectoryEntry oADEntry = new DirectoryEntry(adSyncPath, (string)GetLocalAdAdmin(oRegVal), (string)GetLocalAdAdminPwd(oRegVal), lAuthType);
                    try
                    {
                        // Create an AD search engine to query an active directory
                        DirectorySearcher ADSearch = new DirectorySearcher(oADEntry);
                        try
                        {
                            // Set search engine to fetch maximum records per page
                            ADSearch.PageSize = int.MaxValue;

                            // The filter joins three segments. Each pairs the sync group DN with
                            // one of the user, group and contact linking attribute names, with
                            // resource strings as the joining text.
                            ADSearch.Filter = string.Concat(new string[] {
                                (string)GetResourceText(2072), syncGroupDN, (string)GetResourceText(2186), (string)GetUserLinkingAttribute(oRegVal),
                                (string)GetResourceText(2198), syncGroupDN, (string)GetResourceText(2186), (string)GetGroupLinkingAttribute(oRegVal),
                                (string)GetResourceText(2274), syncGroupDN, (string)GetResourceText(2186), (string)GetContactLinkingAttribute(oRegVal),
                                (string)GetResourceText(2400) });

                            // Request active directory to return only specified fields
                            ADSearch.PropertiesToLoad.Add((string)GetPwdStoringAttribute(oRegVal));
                            // By how they are read later, these are the DN (2416), account name
                            // (1204), principal name (1236) and group type (2424) attributes.
                            ADSearch.PropertiesToLoad.Add((string)GetResourceText(2416));
                            ADSearch.PropertiesToLoad.Add((string)GetResourceText(1204));
                            ADSearch.PropertiesToLoad.Add((string)GetResourceText(1236));
                            ADSearch.PropertiesToLoad.Add((string)GetResourceText(2424));

                            // Fetch list of objects from AD and fill into Search Result Collection
                            SearchResultCollection searchResultCollection = ADSearch.FindAll();
                            try
                            {
                                // A null or empty result counts as success, because there is
                                // nothing to sync.
                                if (searchResultCollection != null && searchResultCollection.Count > 0)
                                {
                                    // Update objectCount object with number of objects found
                                    objectCount = searchResultCollection.Count;

                                    // Each object gets its own try, so one failure is logged and
                                    // the loop moves on to the next object.
                                    foreach (SearchResult ADSearchResult in searchResultCollection)
                                    {
                                        try
                                        {
                                            // Reset so that log entries for this object never show
                                            // the previous object's names.
                                            objectName = cloudUserName = "";
                                            // The entry is disposed after its link value is
                                            // committed.
                                            using (DirectoryEntry ADEntry = ADSearchResult.GetDirectoryEntry())
                                            {
                                                string obClass = ADEntry.SchemaClassName;
                                                // Only objects with an account name value, or whose
                                                // class matches resource 2446, are handled. Others
                                                // are skipped without counting as failures, although
                                                // they are still included in objectCount.
                                                if (ADSearchResult.Properties[(string)GetResourceText(1204)].Count > 0 || obClass.ToUpper() == (string)GetResourceText(2446))
                                                {
                                                    string storedPassword = "";
                                                    password = "";
                                                    groupType = "";
                                                    accountName = "";
                                                    userPrincipalName = "";

                                                    // Each attribute read uses the first value when
                                                    // present and an empty string otherwise.
                                                    distinguishedName = (ADSearchResult.Properties[(string)GetResourceText(2416)] != null && ADSearchResult.Properties[(string)GetResourceText(2416)].Count > 0)
                                                        ? ADSearchResult.Properties[(string)GetResourceText(2416)][0].ToString() : "";
                                                    formattedDistinguishedName = FormatDistinguishedName(distinguishedName);

                                                    // Objects of class 2446 are logged under their
                                                    // formatted DN; all others use their account name.
                                                    if (obClass.ToUpper() != (string)GetResourceText(2446))
                                                    {
                                                        accountName = (ADSearchResult.Properties[(string)GetResourceText(1204)] != null && ADSearchResult.Properties[(string)GetResourceText(1204)].Count > 0)
                                                            ? ADSearchResult.Properties[(string)GetResourceText(1204)][0].ToString() : "";
                                                        objectName = accountName;
                                                    }
                                                    else
                                                    {
                                                        objectName = formattedDistinguishedName;
                                                    }

                                                    // The object GUID is passed to the creation call as
                                                    // the object's identifier.
                                                    objectGuid = ADEntry.Guid.ToString();

                                                    // A password is read only for class 2464. The stored
                                                    // attribute is decrypted, and an empty stored value
                                                    // is still passed to DecryptString.
                                                    if (obClass.ToUpper() == (string)GetResourceText(2464))
                                                    {
                                                        storedPassword = (ADSearchResult.Properties[(string)GetPwdStoringAttribute(oRegVal)] != null && ADSearchResult.Properties[(string)GetPwdStoringAttribute(oRegVal)].Count > 0)
                                                            ? ADSearchResult.Properties[(string)GetPwdStoringAttribute(oRegVal)][0].ToString() : "";
                                                        password = (string)DecryptString(storedPassword);
                                                        userPrincipalName = (ADSearchResult.Properties[(string)GetResourceText(1236)] != null && ADSearchResult.Properties[(string)GetResourceText(1236)].Count > 0)
                                                            ? ADSearchResult.Properties[(string)GetResourceText(1236)][0].ToString() : "";
                                                    }
                                                    else if (obClass.ToUpper() == (string)GetResourceText(2476))
                                                    {
                                                        // The group type is read only for class 2476; other
                                                        // classes pass an empty string.
                                                        groupType = (ADSearchResult.Properties[(string)GetResourceText(2424)] != null && ADSearchResult.Properties[(string)GetResourceText(2424)].Count > 0)
                                                            ? ADSearchResult.Properties[(string)GetResourceText(2424)][0].ToString() : "";
                                                    }

                                                    linkValue = "";
                                                    isMapped = false;
                                                    // Non-Enterprise connectors go through CreateUserEx
                                                    // and Enterprise connectors through CreateUser, with
                                                    // identical arguments. Both return linkValue,
                                                    // cloudUserName and isMapped by reference.
                                                    if (GetConnectorType(oRegVal) != (int)General.ConnectorType.Enterprise)
                                                    {
                                                        returnResult = CreateUserEx(accountName, password, objectGuid, userPrincipalName, formattedDistinguishedName, obClass, groupType, ref linkValue, ref cloudUserName, ref isMapped, creationEnabled, renameEnabled, distinguishedName);
                                                    }
                                                    else
                                                    {
                                                        returnResult = CreateUser(accountName, password, objectGuid, userPrincipalName, formattedDistinguishedName, obClass, groupType, ref linkValue, ref cloudUserName, ref isMapped, creationEnabled, renameEnabled, distinguishedName);
                                                    }
                                                    // Once any object fails, allSucceeded stays false
                                                    // for the rest of the loop.
                                                    allSucceeded = allSucceeded && returnResult;

                                                    // On success the link value goes into the linking
                                                    // attribute that matches the object's class.
                                                    // CommitChanges runs even when no class matched.
                                                    if (returnResult)
                                                    {
                                                        // Write the link value back to the directory object
                                                        if (obClass.ToUpper() == (string)GetResourceText(2464))
                                                            ADEntry.Properties[(string)GetUserLinkingAttribute(oRegVal)].Value = linkValue;
                                                        else if (obClass.ToUpper() == (string)GetResourceText(2476))
                                                            ADEntry.Properties[(string)GetGroupLinkingAttribute(oRegVal)].Value = linkValue;
                                                        else if (obClass.ToUpper() == (string)GetResourceText(2446))
                                                            ADEntry.Properties[(string)GetContactLinkingAttribute(oRegVal)].Value = linkValue;
                                                        ADEntry.CommitChanges();
                                                    }
                                                    else if (creationEnabled && log != null)
                                                    {
                                                        // A failed object is logged here only when creation
                                                        // is enabled, so a disabled-creation run records no
                                                        // per-object error.
                                                        WriteLog(log, Logging.actType.UserCreateSync, objectName, cloudUserName, Logging.resType.Error, string.Concat(GetResourceText(2490), obClass.ToLower(), GetResourceText(2528)));
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // An exception marks the whole job as failed and logs
                                            // the object and cloud names captured so far.
                                            allSucceeded = false;
                                            if (log != null) WriteLog(log, Logging.actType.UserCreateSync, GetResourceText(2552) + objectName, GetResourceText(2584) + cloudUserName, Logging.resType.Exception, ex.Message);
                                        }
                                    }
                                    // The accumulated flag replaces the last object's result, so
                                    // the method reports success only when every handled object
                                    // succeeded.
                                    returnResult = allSucceeded;
                                }
                                else
                                {
                                    returnResult = true;
                                }
                            }
                            finally
                            {
                                // The nested finally blocks dispose the results, the searcher and
                                // the root entry, innermost first, even when an exception escapes.
                                if (searchResultCollection != null) searchResultCollection.Dispose();
                            }
                        }
                        finally
                        {
                            if (ADSearch != null) ADSearch.Dispose();
                        }
                    }
                    finally
                    {
                        if (oADEntry != null) oADEntry.Dispose();
                    }
                }
                else
                {
                    returnResult = false;
                    // Logged as an error because the connection settings needed for the search are
                    // absent.
                    if (log != null) WriteLog(log, Logging.actType.UserCreateSync, GetResourceText(1780), "", Logging.resType.Error, GetResourceText(1810));
                }
            }
            catch (Exception e) { if (log != null) WriteLog(log, Logging.actType.UserCreateSync, GetResourceText(2552) + objectName, GetResourceText(2584) + cloudUserName, Logging.resType.Exception, e.Message); returnResult = false; }

            // The log is closed before the iteration summary. Both steps run after the outer
            // catch, so they happen on success and on failure alike.
            if (log != null) CloseLog(log);
            LogIterationActionDetails(iterationId, (string)GetResourceText(2616), objectCount, adSyncStartDate, pagedMemory, npMemory, (string)GetLocalAdRootPath(oRegVal));
            return returnResult;
        }
    }
}
