/*
 * Finds local directory objects that match a search filter built around a group DN, and hands each
 * one not yet recorded as linked in the instance's SQLite store to CreateUserEx or CreateUser,
 * depending on the connector type. Two registry flags are read first; they choose the log that is
 * opened and are passed to the create call. A returned cloud GUID is then stored as the object's
 * link. Failures on a single object are caught inside the loop, so the remaining objects are still
 * processed, but the run then returns false. Iteration details are logged on both the early-exit
 * path and the normal end.
 */
using System;
using System.DirectoryServices;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// NoInlining stops the JIT from folding this method into its callers, so it always runs as
        /// its own stack frame.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool ADUserCreateSyncEx()
        {
            // Holds the result of the most recent create call while looping, and becomes the
            // method's return value at the end.
            bool blnTransactionSuccess = false;
            bool blnAllSucceeded = true; // the job succeeds only when no object failed
            // Counts every search result, including objects later skipped as already linked. It
            // stays 0 if the method exits or fails before the search returns.
            int intObjectCount = 0;
            // Captured before any work so the iteration record written at the end reports when the
            // run began.
            string strStartDate = GetADSyncCurrentDate();
            string strPagedMemory = string.Empty;
            string strNPMemory = string.Empty;
            string strObjectName;
            string strCloudName;
            bool blnCreationEnabled;
            bool blnRenameEnabled;

            Microsoft.Win32.RegistryKey ohklmRegKey;
            Microsoft.Win32.RegistryKey ohklmInstanceKey;

            // Memory figures are taken once, at entry, and reused in both iteration records below.
            GetServiceMemoryUsage(ref strPagedMemory, ref strNPMemory);

            // When the operations were not initialized, the iteration is recorded with a count of
            // 0 and false is returned, before any log is opened.
            if (!ADOperationInitialized)
            {
                LogIterationActionDetails(iterationId, (string)GetResourceText(2616), intObjectCount, strStartDate, strPagedMemory, strNPMemory, (string)GetLocalAdRootPath(oRegVal));
                return blnTransactionSuccess;
            }

            strObjectName = "";
            strCloudName = "";
            // Defaults that stay in force when a registry value cannot be read: creation on,
            // rename off.
            blnCreationEnabled = true;
            blnRenameEnabled = false;

            ohklmRegKey = Microsoft.Win32.Registry.LocalMachine;
            // Opened writable. OpenSubKey returns null when the key does not exist, and the
            // GetValue calls below then throw into their empty catches, leaving the defaults.
            ohklmInstanceKey = ohklmRegKey.OpenSubKey(string.Format((string)GetResourceText(328), GetResourceText(216), instanceName), true);

            try
            {
                // A missing value defaults to 0, whose text "0" is compared against resource 908.
                // Only an exact string match turns creation on.
                blnCreationEnabled = string.Equals(ohklmInstanceKey.GetValue((string)GetResourceText(1934), 0).ToString(), (string)GetResourceText(908));
            }
            catch { }

            try
            {
                // Read the same way as the creation flag, so only an exact match with resource 908
                // enables rename.
                blnRenameEnabled = string.Equals(ohklmInstanceKey.GetValue((string)GetResourceText(1978), 0).ToString(), (string)GetResourceText(908));
            }
            catch { }

            // The instance key is null when OpenSubKey found nothing, so it is closed only after a
            // null check.
            if (ohklmInstanceKey != null)
            {
                ohklmInstanceKey.Close();
            }
            ohklmRegKey.Close();

            // The log is opened under one of two resource names depending on whether creation is
            // enabled. Every WriteLog below goes to this log and CloseLog ends it.
            if (blnCreationEnabled)
            {
                InitiateLogging((string)GetResourceText(2022));
            }
            else
            {
                InitiateLogging((string)GetResourceText(2044));
            }

            try
            {
                // Without registry settings there is no root path, domain or credentials, so the
                // run is logged as an error and fails.
                if (oRegVal != null)
                {
                    string strGroupDN = "";
                    string strRootPath = (string)GetLocalAdRootPath(oRegVal);

                    // With no universal group DN configured, one is derived from the first RDN of
                    // the root path. For "OU=Sales,DC=corp": the '=' is at 2 and the ',' at 8, so
                    // the length is 6 and Substring(3, 5) gives "Sales". Resource 1000 is
                    // appended, and the name is wrapped with resources 1014 and 1024 in front of
                    // the root path.
                    if ((string)GetUniversalGroupDn(oRegVal) == "")
                    {
                        int intEqualsPos = strRootPath.IndexOf('=');
                        // A root path with no comma gives -1 here, which makes the Substring
                        // length negative. The resulting exception is handled by the outer catch.
                        int intCommaPos = strRootPath.IndexOf(',');
                        int intLength = intCommaPos - intEqualsPos;
                        string strGroupName = strRootPath.Substring(intEqualsPos + 1, intLength - 1);
                        strGroupName = strGroupName + (string)GetResourceText(1000);
                        strGroupDN = (string)GetResourceText(1014) + strGroupName + (string)GetResourceText(1024) + strRootPath;
                    }
                    else
                    {
                        strGroupDN = (string)GetUniversalGroupDn(oRegVal);
                    }

                    // The LDAP path combines the configured domain with the root path, so the
                    // search is limited to that subtree.
                    string strLdapPath = string.Format((string)GetResourceText(1030), GetLocalAdDomain(oRegVal), strRootPath);

                    // Binds with the configured admin account and the lAuthType flags. Both the
                    // entry and the searcher are disposed when the block ends.
                    using (DirectoryEntry oRoot = new DirectoryEntry(strLdapPath, (string)GetLocalAdAdmin(oRegVal), (string)GetLocalAdAdminPwd(oRegVal), lAuthType))
                    using (DirectorySearcher oSearcher = new DirectorySearcher(oRoot))
                    {
                        // Any nonzero PageSize makes DirectorySearcher run a paged search, so
                        // FindAll can return more results than a single server reply allows.
                        oSearcher.PageSize = int.MaxValue;
                        // The group DN is placed three times between fixed resource fragments to
                        // form the LDAP filter.
                        oSearcher.Filter = string.Concat(new string[] { (string)GetResourceText(2072), strGroupDN, (string)GetResourceText(2646), strGroupDN, (string)GetResourceText(2716), strGroupDN, (string)GetResourceText(2836) });
                        // The password-storing attribute is loaded so it can serve as the fallback
                        // password source when the local database has none.
                        oSearcher.PropertiesToLoad.Add((string)GetPwdStoringAttribute(oRegVal));
                        oSearcher.PropertiesToLoad.Add((string)GetResourceText(2416));
                        oSearcher.PropertiesToLoad.Add((string)GetResourceText(2846));
                        oSearcher.PropertiesToLoad.Add((string)GetResourceText(2858));
                        oSearcher.PropertiesToLoad.Add((string)GetResourceText(1204));
                        oSearcher.PropertiesToLoad.Add((string)GetResourceText(1236));
                        oSearcher.PropertiesToLoad.Add((string)GetResourceText(2424));

                        // SearchResultCollection holds unmanaged search handles, so it is disposed
                        // through using.
                        using (SearchResultCollection colResults = oSearcher.FindAll())
                        {
                            // No matches count as success, handled in the else branch below.
                            if ((colResults != null) && (colResults.Count > 0))
                            {
                                intObjectCount = colResults.Count;
                                foreach (SearchResult oResult in colResults)
                                {
                                    // Declared outside the try so the catch can close a database
                                    // that was left open by an exception.
                                    SQLite oDB = null;
                                    try
                                    {
                                        // Reset per object so an exception log names only the
                                        // current object, never a name left over from the previous
                                        // one.
                                        strObjectName = strCloudName = "";

                                        using (DirectoryEntry oADEntry = oResult.GetDirectoryEntry())
                                        {
                                            string strClassName = oADEntry.SchemaClassName;
                                            // Upper-cased for comparison with the class-name
                                            // resources 2464, 2476 and 2446. The original casing
                                            // is lower-cased only for the error message below.
                                            string strUpperClass = strClassName.ToUpper();

                                            // A fresh database handle is opened for each phase and
                                            // closed straight after, so none is held across the
                                            // directory or create calls.
                                            oDB = new SQLite((string)GetInstallationPath(oRegVal), instanceName, false);
                                            string strLinkedGUID = string.Empty;

                                            if (strUpperClass == (string)GetResourceText(2464))
                                            {
                                                // Objects of class 2464 are looked up by their first
                                                // 1236 value. Reading index 0 throws when the
                                                // property is absent, and the per-object catch
                                                // handles that.
                                                strLinkedGUID = oDB.GetLinkedUserGUID(oResult.Properties[(string)GetResourceText(1236)][0].ToString(), false);
                                            }
                                            else if (strUpperClass == (string)GetResourceText(2476))
                                            {
                                                // Objects of class 2476 are looked up by their first
                                                // 1204 value.
                                                strLinkedGUID = oDB.GetLinkedUserGUID(oResult.Properties[(string)GetResourceText(1204)][0].ToString(), false);
                                            }
                                            else if (strUpperClass == (string)GetResourceText(2446))
                                            {
                                                // The key for class 2446 prefers a non-empty 2846
                                                // value. If 2846 is present but empty, the 2858
                                                // value is used. If 2846 is absent, 2858 is used
                                                // when present, and otherwise the 2416 value. For
                                                // example, with no 2846 and 2858 = "x", the key is
                                                // "x".
                                                string strLookupKey = string.Empty;
                                                if (oResult.Properties[(string)GetResourceText(2846)].Count > 0)
                                                {
                                                    if (oResult.Properties[(string)GetResourceText(2846)][0].ToString() != "")
                                                        strLookupKey = oResult.Properties[(string)GetResourceText(2846)][0].ToString();
                                                    else
                                                        strLookupKey = oResult.Properties[(string)GetResourceText(2858)][0].ToString();
                                                }
                                                else if (oResult.Properties[(string)GetResourceText(2858)].Count > 0)
                                                {
                                                    if (oResult.Properties[(string)GetResourceText(2858)][0].ToString() != "")
                                                        strLookupKey = oResult.Properties[(string)GetResourceText(2858)][0].ToString();
                                                    else
                                                        strLookupKey = "";
                                                }
                                                else
                                                {
                                                    if (oResult.Properties[(string)GetResourceText(2416)][0].ToString() != "")
                                                        strLookupKey = oResult.Properties[(string)GetResourceText(2416)][0].ToString();
                                                    else
                                                        strLookupKey = "";
                                                }
                                                // An empty key is still passed to GetLinkedUserGUID,
                                                // so an object with no usable key is judged by
                                                // whatever the store returns for "".
                                                strLinkedGUID = oDB.GetLinkedUserGUID(strLookupKey, false);
                                            }
                                            // The lookup handle is closed before the skip check,
                                            // so the continue below leaves nothing open. The using
                                            // block still disposes oADEntry on continue.
                                            CloseDatabase(oDB);

                                            /* Already linked objects are skipped */
                                            if (strLinkedGUID != string.Empty)
                                                continue;

                                            // Objects of classes other than 2446 are skipped when
                                            // they have no 1204 value, because that value serves
                                            // as their name and link key.
                                            if (oResult.Properties[(string)GetResourceText(1204)].Count <= 0 && strUpperClass != (string)GetResourceText(2446))
                                                continue;

                                            string strEncryptedPassword = "";
                                            string strPassword = "";
                                            string strGroupAttribute = "";
                                            string strName = "";
                                            string strLogonName = "";
                                            string strSourceDN = "";

                                            // The source DN is taken from 2416 when present,
                                            // otherwise it stays empty. It is passed both raw and
                                            // formatted to the create call.
                                            if (oResult.Properties[(string)GetResourceText(2416)] != null && oResult.Properties[(string)GetResourceText(2416)].Count > 0)
                                            {
                                                strSourceDN = oResult.Properties[(string)GetResourceText(2416)][0].ToString();
                                            }
                                            string strFormattedDN = FormatDistinguishedName(strSourceDN);

                                            // Classes other than 2446 are logged under their 1204
                                            // name. Class 2446 has no name here, so strName stays
                                            // empty and the formatted DN labels it in logs.
                                            if (strUpperClass != (string)GetResourceText(2446))
                                            {
                                                if (oResult.Properties[(string)GetResourceText(1204)] != null && oResult.Properties[(string)GetResourceText(1204)].Count > 0)
                                                {
                                                    strName = oResult.Properties[(string)GetResourceText(1204)][0].ToString();
                                                }
                                                strObjectName = strName;
                                            }
                                            else
                                            {
                                                strObjectName = strFormattedDN;
                                            }

                                            // The local object's GUID comes from the directory
                                            // entry, not from the search result properties.
                                            string strObjectGUID = oADEntry.Guid.ToString();

                                            // Only class 2464 gets a logon name and password. The
                                            // password is tried first from the local database,
                                            // keyed by logon name, and decrypted.
                                            if (strUpperClass == (string)GetResourceText(2464))
                                            {
                                                if (oResult.Properties[(string)GetResourceText(1236)] != null && oResult.Properties[(string)GetResourceText(1236)].Count > 0)
                                                {
                                                    strLogonName = oResult.Properties[(string)GetResourceText(1236)][0].ToString();
                                                }

                                                oDB = new SQLite((string)GetInstallationPath(oRegVal), instanceName, false);
                                                strEncryptedPassword = (string)GetEncryptedPassword(oDB, strLogonName);
                                                if (strEncryptedPassword != "")
                                                    strPassword = (string)DecryptString(strEncryptedPassword);
                                                else
                                                    strPassword = "";
                                                CloseDatabase(oDB);

                                                // When the database gives nothing, the password
                                                // attribute loaded in the search is decrypted
                                                // instead. With no value there, DecryptString
                                                // receives "".
                                                if (strPassword == string.Empty)
                                                {
                                                    string strPwdAttribute = (string)GetPwdStoringAttribute(oRegVal);
                                                    if (oResult.Properties[strPwdAttribute] != null && oResult.Properties[strPwdAttribute].Count > 0)
                                                        strEncryptedPassword = oResult.Properties[strPwdAttribute][0].ToString();
                                                    else
                                                        strEncryptedPassword = "";
                                                    strPassword = (string)DecryptString(strEncryptedPassword);
                                                }
                                            }
                                            else if (strUpperClass == (string)GetResourceText(2476))
                                            {
                                                // Only class 2476 passes a group attribute, taken
                                                // from the first 2424 value.
                                                if (oResult.Properties[(string)GetResourceText(2424)] != null && oResult.Properties[(string)GetResourceText(2424)].Count > 0)
                                                {
                                                    strGroupAttribute = oResult.Properties[(string)GetResourceText(2424)][0].ToString();
                                                }
                                            }

                                            // Outputs filled through ref by the create call: the
                                            // cloud GUID to link, the cloud name used in logs, and
                                            // a processed flag that is not read afterwards.
                                            string strCloudGUID = "";
                                            bool bProcessed = false;

                                            // Every connector type other than Enterprise uses
                                            // CreateUserEx. Both calls receive the same arguments
                                            // and both creation and rename flags.
                                            if (GetConnectorType(oRegVal) != (int)General.ConnectorType.Enterprise)
                                            {
                                                blnTransactionSuccess = CreateUserEx(strName, strPassword, strObjectGUID, strLogonName, strFormattedDN, strClassName, strGroupAttribute, ref strCloudGUID, ref strCloudName, ref bProcessed, blnCreationEnabled, blnRenameEnabled, strSourceDN);
                                            }
                                            else
                                            {
                                                blnTransactionSuccess = CreateUser(strName, strPassword, strObjectGUID, strLogonName, strFormattedDN, strClassName, strGroupAttribute, ref strCloudGUID, ref strCloudName, ref bProcessed, blnCreationEnabled, blnRenameEnabled, strSourceDN);
                                            }
                                            // The success of each object is ANDed in, so a single
                                            // false result makes the whole run return false while
                                            // the loop continues.
                                            blnAllSucceeded = blnAllSucceeded && blnTransactionSuccess;

                                            if (blnTransactionSuccess)
                                            {
                                                // On success the returned cloud GUID is stored under
                                                // the same key used by the lookup, so the next run
                                                // skips this object. For classes 2464 and 2476 the
                                                // key is first passed through ConvertStringToString.
                                                oDB = new SQLite((string)GetInstallationPath(oRegVal), instanceName, false);

                                                if (strUpperClass == (string)GetResourceText(2464))
                                                {
                                                    oDB.SetLinkedUserGUID((string)ConvertStringToString(oResult.Properties[(string)GetResourceText(1236)][0].ToString()), strCloudGUID, false);
                                                }
                                                else if (strUpperClass == (string)GetResourceText(2476))
                                                {
                                                    oDB.SetLinkedUserGUID((string)ConvertStringToString(oResult.Properties[(string)GetResourceText(1204)][0].ToString()), strCloudGUID, false);
                                                }
                                                else if (strUpperClass == (string)GetResourceText(2446))
                                                {
                                                    // Same key order as the lookup above (2846, then
                                                    // 2858, then 2416), so the stored link matches what
                                                    // the next lookup searches for.
                                                    string strLookupKey = string.Empty;
                                                    if (oResult.Properties[(string)GetResourceText(2846)].Count > 0)
                                                    {
                                                        if (oResult.Properties[(string)GetResourceText(2846)][0].ToString() != "")
                                                            strLookupKey = oResult.Properties[(string)GetResourceText(2846)][0].ToString();
                                                        else
                                                            strLookupKey = oResult.Properties[(string)GetResourceText(2858)][0].ToString();
                                                    }
                                                    else if (oResult.Properties[(string)GetResourceText(2858)].Count > 0)
                                                    {
                                                        if (oResult.Properties[(string)GetResourceText(2858)][0].ToString() != "")
                                                            strLookupKey = oResult.Properties[(string)GetResourceText(2858)][0].ToString();
                                                        else
                                                            strLookupKey = "";
                                                    }
                                                    else
                                                    {
                                                        if (oResult.Properties[(string)GetResourceText(2416)][0].ToString() != "")
                                                            strLookupKey = oResult.Properties[(string)GetResourceText(2416)][0].ToString();
                                                        else
                                                            strLookupKey = "";
                                                    }
                                                    oDB.SetLinkedUserGUID(strLookupKey, strCloudGUID, false);
                                                }

                                                CloseDatabase(oDB);
                                                // Commits any property changes held on the directory
                                                // entry back to the directory. It runs only after
                                                // the link has been stored.
                                                oADEntry.CommitChanges();
                                            }
                                            else if (blnCreationEnabled && log != null)
                                            {
                                                // A failed create is logged as an error only when
                                                // creation is enabled. With creation off, a false
                                                // result goes unlogged but still fails the run.
                                                WriteLog(log, Logging.actType.UserCreateSync, strObjectName, strCloudName, Logging.resType.Error, string.Concat((string)GetResourceText(2490), strClassName.ToLower(), (string)GetResourceText(2528)));
                                            }
                                        }
                                    }
                                    catch (System.Exception Exc)
                                    {
                                        // An exception on one object fails the run without
                                        // stopping the loop. The handle is closed if one was
                                        // opened, and the object and cloud names set so far are
                                        // logged.
                                        blnAllSucceeded = false;
                                        if (oDB != null)
                                            CloseDatabase(oDB);
                                        if (log != null)
                                        {
                                            WriteLog(log, Logging.actType.UserCreateSync, (string)GetResourceText(2552) + strObjectName, (string)GetResourceText(2584) + strCloudName, Logging.resType.Exception, Exc.Message);
                                        }
                                    }
                                }
                                // The loop's result is replaced by the combined result, so a later
                                // success cannot hide an earlier failure.
                                blnTransactionSuccess = blnAllSucceeded;
                            }
                            else
                            {
                                blnTransactionSuccess = true;
                            }
                        }
                    }
                }
                else
                {
                    blnTransactionSuccess = false;
                    if (log != null)
                    {
                        // The missing-settings case is logged under its own resource text,
                        // separate from exceptions.
                        WriteLog(log, Logging.actType.UserCreateSync, (string)GetResourceText(1780), "", Logging.resType.Error, (string)GetResourceText(1810));
                    }
                }
            }
            catch (System.Exception Exc)
            {
                // Catches failures outside the per-object loop, such as the bind, the search or
                // building the group DN, and logs them with the last object and cloud names seen.
                if (log != null)
                {
                    WriteLog(log, Logging.actType.UserCreateSync, (string)GetResourceText(2552) + strObjectName, (string)GetResourceText(2584) + strCloudName, Logging.resType.Exception, Exc.Message);
                }

                blnTransactionSuccess = false;
            }

            // Closed on every path that reaches here, including failures, so the log opened above
            // is always ended.
            if (log != null)
            {
                CloseLog(log);
            }

            // The same iteration record as the early exit, now with the real result count, the
            // start date and the entry memory figures.
            LogIterationActionDetails(iterationId, (string)GetResourceText(2616), intObjectCount, strStartDate, strPagedMemory, strNPMemory, (string)GetLocalAdRootPath(oRegVal));
            return blnTransactionSuccess;
        }
    }
}
