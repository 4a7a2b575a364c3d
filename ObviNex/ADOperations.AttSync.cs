/*
 * Synchronizes attributes of directory objects to a cloud service in one pass. ADAttSync reads a
 * rename flag from the registry and builds the attribute list from three linking attributes plus
 * names taken from an XML configuration file. When the lockout attribute is in that list, it also
 * fetches lockout settings and the domain controller's time. It then searches the directory with a
 * filter built from those attributes, a group DN and GetLastSyncDate, and collects each result's
 * values into a dictionary for one of two cloud sync methods, chosen by connector type. Objects
 * whose update fails are touched and logged, and iteration details are recorded at the end whether
 * or not the instance was initialized.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using Microsoft.Win32;

namespace ObviNex
{
    public partial class ADOperations
    {
        #region AD Attribute Sync

        // Method to execute sync of AD attributes
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ADAttSync()
        {
            // Local helper that upper-cases a resource text, so attribute names can be compared
            // case-insensitively against the upper-cased names in the loop below.
            string UpperText(int id) => ((string)GetResourceText(id)).ToUpper();

            // Initialize variables
            var vRes = false;
            var vAllSucceeded = true; // the job succeeds only when no object failed
            var intUsersProcessed = 0;
            // Process time and memory usage are captured before any work and passed to
            // LogIterationActionDetails at the end.
            var strProcessTime = GetADSyncCurrentDate();
            var strPagedMemory = string.Empty;
            var strNPMemory = string.Empty;
            // Both memory strings are filled by reference and stay empty if the call leaves them
            // unchanged.
            GetServiceMemoryUsage(ref strPagedMemory, ref strNPMemory);

            // When the instance is not initialized, the whole sync is skipped: vRes stays false,
            // intUsersProcessed stays 0, and only the iteration details are logged.
            if (ADOperationInitialized)
            {
                var boolRenameEnabled = false;
                RegistryKey ourRegKey = Registry.LocalMachine;
                // The key is opened writable under HKLM, with a path formatted from resource texts
                // and the instance name; it can be null if the key does not exist.
                RegistryKey oKey = ourRegKey.OpenSubKey(string.Format((string)GetResourceText(328), GetResourceText(216), instanceName), true);
                try
                {
                    // Renaming is enabled only when the stored value's text equals resource text
                    // 908; a missing value defaults to 0, and a null key throws into the empty
                    // catch, so both cases leave the flag false.
                    boolRenameEnabled = string.Equals(oKey.GetValue((string)GetResourceText(1978), 0).ToString(), (string)GetResourceText(908));
                }
                catch
                {
                    // ignored
                }

                // The null-conditional close covers the case where OpenSubKey found no key.
                oKey?.Close();
                ourRegKey.Close();

                // These are declared outside the try so both catch blocks can name the object that
                // was being processed when an exception occurred.
                var strObjectName = "";
                var strCloudUserName = "";

                // Logging is started before the search; the log is closed once, after the try
                // block, so every WriteLog below writes into this run's log.
                InitiateLogging((string)GetResourceText(3066));

                try
                {
                    // Without registry values nothing can be located, so the else branch logs an
                    // error and returns false.
                    if (oRegVal != null)
                    {
                        var strRootPath = (string)GetLocalAdRootPath(oRegVal);
                        var strDomain = (string)GetLocalAdDomain(oRegVal);
                        var strAdmin = (string)GetLocalAdAdmin(oRegVal);
                        var strAdminPwd = (string)GetLocalAdAdminPwd(oRegVal);
                        var strSeparator = (string)GetResourceText(1024);

                        // Group restricting the synchronized objects
                        var strGroupDn = "";
                        // When no universal group DN is configured, one is derived from the first
                        // RDN value of the root path; otherwise the configured DN is used as is.
                        if ((string)GetUniversalGroupDn(oRegVal) == "")
                        {
                            // Example: root path "DC=corp,DC=example" gives eqPos 2, commaPos 7
                            // and lenDN 5, so Substring(3, 4) yields "corp", which then gets
                            // resource text 1000 appended and is prefixed and joined to the root
                            // path.
                            var eqPos = strRootPath.IndexOf('=');
                            var commaPos = strRootPath.IndexOf(',');
                            var lenDN = commaPos - eqPos;
                            var strBase = strRootPath.Substring(eqPos + 1, lenDN - 1);
                            strBase = strBase + GetResourceText(1000);
                            strGroupDn = string.Concat(GetResourceText(1014), strBase, strSeparator, strRootPath);
                        }
                        else
                        {
                            strGroupDn = (string)GetUniversalGroupDn(oRegVal);
                        }

                        // Linking attributes followed by the custom attributes
                        var userAttribute = (string)GetUserLinkingAttribute(oRegVal);
                        var groupAttribute = (string)GetGroupLinkingAttribute(oRegVal);
                        var contactAttribute = (string)GetContactLinkingAttribute(oRegVal);
                        // The three linking attributes always come first, ahead of any names added
                        // from the configuration file.
                        var strAttributes = userAttribute + strSeparator + groupAttribute + strSeparator + contactAttribute;

                        var attributeConfig = new XmlDocument();
                        var strInstallPath = GetInstallationPath(oRegVal);
                        // An instance-specific configuration file is used when it exists;
                        // otherwise a default file under the installation path is loaded.
                        var strInstanceFile = string.Format((string)GetResourceText(3088), strInstallPath, instanceName);
                        if (File.Exists(strInstanceFile))
                            attributeConfig.Load(strInstanceFile);
                        else
                            attributeConfig.Load(string.Format((string)GetResourceText(3166), strInstallPath));

                        // The inner text of each node matching the XPath in resource text 3220 is
                        // appended as another attribute name.
                        foreach (XmlNode nodeGlobal in attributeConfig.SelectNodes((string)GetResourceText(3220)))
                            strAttributes = strAttributes + strSeparator + nodeGlobal.InnerText;

                        // The list is split at commas, so each configured name becomes one entry;
                        // a name listed twice appears twice.
                        var attributeNames = strAttributes.Split(',');
                        var strLdapPath = string.Format((string)GetResourceText(1030), strDomain, strRootPath);

                        // Lockout details and current time of the domain controller
                        var dcCurrentTime = DateTime.Now;
                        long intLockoutDuration = 45;
                        var intLockoutFlags = 3;
                        var lockoutName = UpperText(3246);

                        // Lockout details are fetched only if one of the attribute names matches
                        // the lockout name, and the break stops after the first match, so the
                        // lookups run at most once.
                        for (var i = 0; i < attributeNames.Length; i++)
                        {
                            if (attributeNames[i].ToUpper() != lockoutName)
                                continue;

                            // The check DN starts at the first occurrence of resource text 3272 in
                            // the root path; if that text is absent, Substring(-1) throws and the
                            // outer catch ends the run with false.
                            var checkLdapDn = string.Format((string)GetResourceText(1030), strDomain, strRootPath.Substring(strRootPath.IndexOf((string)GetResourceText(3272))));
                            // Duration and flags are passed by reference so this call can replace
                            // the defaults of 45 and 3.
                            GetDomainContollerLockoutDetails(checkLdapDn, strAdmin, strAdminPwd, lAuthType, ref intLockoutDuration, ref intLockoutFlags);

                            try
                            {
                                dcCurrentTime = GetDomainContollerCurrentTime(strDomain, strAdmin, strAdminPwd);
                                if (log != null)
                                    WriteLog(log, Logging.actType.AttSyncUnknown, GetResourceText(3280), "", Logging.resType.Success, GetResourceText(3314));
                            }
                            catch (Exception ex)
                            {
                                if (log != null)
                                    WriteLog(log, Logging.actType.AttSyncUnknown, GetResourceText(3280), "", Logging.resType.Exception, GetResourceText(3386) + ex.Message);
                                // If the domain controller's time cannot be read, local time is
                                // passed through a UTC file-time round trip so it is on the same
                                // basis as the lockout timestamps converted later.
                                dcCurrentTime = DateTime.Now;
                                dcCurrentTime = FileTimeToDateTime(dcCurrentTime.ToFileTimeUtc());
                            }

                            break;
                        }

                        using (var docEntry = new DirectoryEntry(strLdapPath, strAdmin, strAdminPwd, lAuthType))
                        using (var deSearch = new DirectorySearcher(docEntry))
                        {
                            // A nonzero PageSize makes the searcher use paged results, so result
                            // sets larger than the server's per-query limit are still returned in
                            // full.
                            deSearch.PageSize = int.MaxValue;
                            // The filter is built from resource fragments interleaved with the
                            // three linking attributes, the group DN and the last sync date, so
                            // the search depends on both the group and the stored sync date.
                            deSearch.Filter = string.Concat(new[]
                            {
                                (string)GetResourceText(3454), userAttribute,
                                (string)GetResourceText(3554), contactAttribute,
                                (string)GetResourceText(3660), groupAttribute,
                                (string)GetResourceText(3716), strGroupDn,
                                (string)GetResourceText(3750), (string)GetLastSyncDate(oRegVal),
                                (string)GetResourceText(3784)
                            });
                            // Every attribute name is loaded so the collection loop can read it
                            // from the search result without fetching the entry again.
                            for (var i = 0; i < attributeNames.Length; i++)
                                deSearch.PropertiesToLoad.Add(attributeNames[i]);

                            var strGroupKeyProperty = (string)GetResourceText(3798);
                            // The group key property is loaded separately because the group-member
                            // branch reads it even when it is not a configured attribute.
                            deSearch.PropertiesToLoad.Add(strGroupKeyProperty);

                            using (var mySearchResultColl = deSearch.FindAll())
                            {
                                if (mySearchResultColl != null && mySearchResultColl.Count > 0)
                                {
                                    // Update User Count
                                    intUsersProcessed = mySearchResultColl.Count;
                                    WriteLog(log, Logging.actType.AttSyncUnknown, GetResourceText(3836) + mySearchResultColl.Count.ToString(), "", Logging.resType.Information);

                                    var strKeyProperty = (string)GetResourceText(1204);
                                    var strNameProperty = (string)GetResourceText(2416);
                                    var strSpecialClass = (string)GetResourceText(2446);
                                    var strMultiValueSeparator = (string)GetResourceText(3974);

                                    foreach (SearchResult res in mySearchResultColl)
                                    {
                                        try
                                        {
                                            // The names are reset for each object so that a
                                            // failure logs only the names of the object that
                                            // failed.
                                            strObjectName = strCloudUserName = "";
                                            using (var mydir = res.GetDirectoryEntry())
                                            {
                                                var objclass = mydir.SchemaClassName;
                                                var upperClass = objclass.ToUpper();

                                                // Objects without the key property are skipped
                                                // silently unless their class matches
                                                // strSpecialClass; that comparison uses the
                                                // upper-cased class, so it matches only when the
                                                // resource text is upper case.
                                                if (res.Properties[strKeyProperty].Count > 0 || upperClass == strSpecialClass)
                                                {
                                                    var strAdName = "";
                                                    if (upperClass != strSpecialClass)
                                                    {
                                                        try
                                                        {
                                                            // A missing name leaves strAdName empty, which later
                                                            // prevents any rename for this object.
                                                            strAdName = res.Properties[strNameProperty][0].ToString();
                                                        }
                                                        catch
                                                        {
                                                            // ignored
                                                        }

                                                        strObjectName = res.Properties[strKeyProperty][0].ToString();
                                                    }
                                                    else
                                                    {
                                                        strObjectName = res.Properties[strNameProperty][0].ToString();
                                                    }

                                                    // These three collections carry the object's data
                                                    // into the cloud sync call: group members, attribute
                                                    // values keyed by name, and the thumbnail bytes.
                                                    var groupMembers = new List<string>();
                                                    var attributeValues = new Dictionary<string, string>();
                                                    byte[] thumbNailImage = null;

                                                    // Collect all attribute values from LDAP
                                                    for (var i = 0; i < attributeNames.Length; i++)
                                                    {
                                                        var values = res.Properties[attributeNames[i]];
                                                        // Attributes without values are skipped, except when
                                                        // both CISComparison checks match the object class
                                                        // and attribute name, so that case is processed even
                                                        // with an empty value list.
                                                        if (!(CISComparison(objclass, (string)GetResourceText(3880)) && CISComparison(attributeNames[i], (string)GetResourceText(3014)))
                                                            && values.Count <= 0)
                                                            continue;

                                                        var upperName = attributeNames[i].ToUpper();
                                                        // The key property is left out of the dictionary
                                                        // because it is already passed as strObjectName.
                                                        if (upperName == strKeyProperty.ToUpper())
                                                            continue;

                                                        if (upperName == UpperText(3014))
                                                        {
                                                            var groupKey = res.Properties[strGroupKeyProperty][0].ToString();
                                                            groupMembers = GetAllGroupMembers(groupKey, strLdapPath);
                                                        }
                                                        else if (upperName == UpperText(3894))
                                                        {
                                                            // Only the first value is kept for this attribute.
                                                            attributeValues.Add(attributeNames[i], values[0].ToString());
                                                        }
                                                        else if (upperName == UpperText(3916))
                                                        {
                                                            // The dictionary gets an empty placeholder so the
                                                            // name is present, while the raw bytes travel
                                                            // separately as thumbNailImage.
                                                            attributeValues.Add(attributeNames[i], "");
                                                            thumbNailImage = (byte[])values[0];
                                                        }
                                                        else if (upperName == UpperText(3948))
                                                        {
                                                            // Leading ';' characters are trimmed, which drops
                                                            // the separator that JoinPropertyValues puts before
                                                            // the first value when that separator consists of
                                                            // them.
                                                            attributeValues.Add(attributeNames[i], JoinPropertyValues(values, strMultiValueSeparator).TrimStart(';'));
                                                        }
                                                        else if (upperName == UpperText(3980)
                                                                 || upperName == UpperText(4012)
                                                                 || upperName == UpperText(4042)
                                                                 || upperName == UpperText(4104)
                                                                 || upperName == UpperText(4136)
                                                                 || upperName == UpperText(4168)
                                                                 || upperName == UpperText(4194)
                                                                 || upperName == UpperText(4218))
                                                        {
                                                            // These attributes keep the leading separator, since
                                                            // their joined value is not trimmed.
                                                            attributeValues.Add(attributeNames[i], JoinPropertyValues(values, strMultiValueSeparator));
                                                        }
                                                        else if (upperName == lockoutName)
                                                        {
                                                            long lockoutTimestamp;
                                                            try
                                                            {
                                                                // A value that cannot be converted becomes 0 before
                                                                // conversion to a date.
                                                                lockoutTimestamp = Convert.ToInt64(values[0]);
                                                            }
                                                            catch (Exception)
                                                            {
                                                                lockoutTimestamp = 0;
                                                            }

                                                            var parsedLockoutTime = FileTimeToDateTime(lockoutTimestamp);
                                                            // An object counts as locked while lockout time plus
                                                            // duration is later than the controller's time; for
                                                            // example, a lockout at 10:00 with a 45-minute
                                                            // duration is True at 10:30 and False at 10:50.
                                                            var isLocked = !(parsedLockoutTime.AddMinutes(intLockoutDuration) <= dcCurrentTime);
                                                            attributeValues.Add(attributeNames[i], isLocked.ToString());
                                                        }
                                                        else if (upperName != UpperText(4246) && upperName != UpperText(4264))
                                                        {
                                                            // The ContainsKey check keeps a name listed twice
                                                            // from throwing on the second Add; the first value
                                                            // stays.
                                                            if (!attributeValues.ContainsKey(attributeNames[i]))
                                                                attributeValues.Add(attributeNames[i], values[0].ToString());
                                                        }
                                                        else
                                                        {
                                                            // The value is resolved to a cloud user and added
                                                            // only when a GUID is found, a DN is found and the
                                                            // object is confirmed to exist; otherwise the
                                                            // attribute is left out.
                                                            var lpAttributeVal = values[0].ToString();
                                                            var cloudGUID = GetCloudUserGUID(lpAttributeVal);
                                                            if (cloudGUID != "")
                                                            {
                                                                var cloudUser = GetCloudUserDN(cloudGUID);
                                                                if (cloudUser != "" && CheckCloudObjectExistenceEx(cloudUser))
                                                                    attributeValues.Add(attributeNames[i], cloudUser);
                                                            }
                                                        }
                                                    }

                                                    var strCloudId = "";
                                                    var strCloudName = "";
                                                    // The Enterprise connector uses CloudADAttSync and
                                                    // all other types use CloudADAttSyncEx; both fill
                                                    // the cloud user name, cloud name and cloud id by
                                                    // reference.
                                                    if (GetConnectorType(oRegVal) == (int)General.ConnectorType.Enterprise)
                                                        vRes = CloudADAttSync(attributeValues, strObjectName, attributeNames, groupMembers, thumbNailImage, objclass, ref strCloudUserName, ref strCloudName, ref strCloudId);
                                                    else
                                                        vRes = CloudADAttSyncEx(attributeValues, strObjectName, attributeNames, groupMembers, thumbNailImage, objclass, ref strCloudUserName, ref strCloudName, ref strCloudId);
                                                    // A single failed object keeps the overall result
                                                    // false even if later objects succeed.
                                                    vAllSucceeded = vAllSucceeded && vRes;

                                                    // Update failure - touch the object so it is picked up again, then log
                                                    if (!vRes)
                                                    {
                                                        // The touch writes the attribute twice: it is first
                                                        // set to 1 if empty or cleared if set, then the
                                                        // original value is restored, with each change
                                                        // committed separately.
                                                        var strTouchAttribute = (string)GetResourceText(4286);
                                                        var touchValue = mydir.Properties[strTouchAttribute].Value != null
                                                            ? mydir.Properties[strTouchAttribute].Value.ToString()
                                                            : "";
                                                        if (touchValue == "")
                                                            mydir.Properties[strTouchAttribute].Value = 1;
                                                        else
                                                            mydir.Properties[strTouchAttribute].Value = null;
                                                        mydir.CommitChanges();
                                                        if (touchValue == "")
                                                            mydir.Properties[strTouchAttribute].Value = null;
                                                        else
                                                            mydir.Properties[strTouchAttribute].Value = int.Parse(touchValue);
                                                        mydir.CommitChanges();
                                                        if (log != null)
                                                            WriteLog(log, Logging.actType.AttSyncUnknown, strObjectName, strCloudUserName, Logging.resType.Error, GetResourceText(4306));
                                                    }
                                                    else if (strCloudId != "")
                                                    {
                                                        // A rename needs every condition: a successful sync
                                                        // that returned a cloud id, renaming enabled in the
                                                        // registry, a non-empty directory name different
                                                        // from the cloud name, and the Enterprise connector.
                                                        if (boolRenameEnabled && strAdName != string.Empty && strAdName != strCloudName && GetConnectorType(oRegVal) == (int)General.ConnectorType.Enterprise)
                                                            RenameCloudUser(strCloudId, strCloudName, strAdName);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception properr)
                                        {
                                            // A per-object exception marks the run as failed but
                                            // lets the loop continue with the next result.
                                            vAllSucceeded = false;
                                            if (log != null)
                                                WriteLog(log, Logging.actType.AttSyncUnknown, GetResourceText(2552) + strObjectName, GetResourceText(2584) + strCloudUserName, Logging.resType.Exception, properr.Message);
                                        }
                                    }
                                    // The last object's vRes is replaced by the aggregate, so the
                                    // method returns true only if every processed object
                                    // succeeded.
                                    vRes = vAllSucceeded;
                                }
                                else
                                {
                                    vRes = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Missing registry values make the run fail without any directory search.
                        vRes = false;
                        if (log != null)
                            WriteLog(log, Logging.actType.AttSyncUnknown, GetResourceText(1780), "", Logging.resType.Error, GetResourceText(1810));
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions outside the per-object loop, such as a failed search or
                    // configuration load, end the run with false and log the last object names
                    // that were set.
                    if (log != null)
                        WriteLog(log, Logging.actType.AttSyncUnknown, GetResourceText(2552) + strObjectName, GetResourceText(2584) + strCloudUserName, Logging.resType.Exception, ex.Message);
                    vRes = false;
                }

                if (log != null)
                    CloseLog(log);
            }

            // Iteration details are logged even when the instance was not initialized, reporting
            // the count from the search result or 0.
            LogIterationActionDetails(iterationId, (string)GetResourceText(4464), intUsersProcessed, strProcessTime, strPagedMemory, strNPMemory, (string)GetLocalAdRootPath(oRegVal));
            return vRes;
        }

        // Joins all values of a multi-valued attribute, each prefixed by the separator
        private static string JoinPropertyValues(ResultPropertyValueCollection values, string separator)
        {
            // Each value is prefixed by the separator, so values a and b with separator s give
            // "sab" with s before each value, and an empty collection gives an empty string.
            var joined = "";
            for (var ind = 0; ind < values.Count; ind++)
                joined = joined + separator + values[ind].ToString();
            return joined;
        }

        #endregion
    }
}
