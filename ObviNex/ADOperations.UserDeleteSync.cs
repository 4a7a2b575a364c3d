/*
 * Finds objects deleted from the local Active Directory under the configured root path and removes
 * their counterparts in the cloud directory, returning whether the sync succeeded. The method
 * binds with the admin credentials held in oRegVal and searches for tombstoned users, groups and
 * contacts. For each one it derives an account key and a GUID string, then passes them to one of
 * the DeleteCloudUser variants, chosen by instance name and connector type. For named instances, a
 * per-instance SQLite link table maps the AD GUID to a linked name first, and the link records are
 * removed after the cloud call. Successful deletions are counted and reported along with the start
 * time and memory figures once the loop ends.
 */
using Fare;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Data.SQLite;
using System.DirectoryServices;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Forms;
namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// Returns false when ADOperationInitialized is false, when oRegVal is null, or when an
        /// outer exception occurs, and true when the search finds nothing. Otherwise the result is
        /// that of the last object that got past the path filters, so earlier failures show only in
        /// the log and in lDeleteCount. If every result is skipped, the initial false is returned.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool ADUserDeleteSync()
        {
            bool lResult = false;
            int lDeleteCount = 0;
            // The start date and memory figures are taken before any work and reach the
            // performance log at the end even when the sync did not run.
            string lStartDate = GetADSyncCurrentDate();
            string lPagedMemory = String.Empty;
            string lNPMemory = String.Empty;
            GetServiceMemoryUsage(ref lPagedMemory, ref lNPMemory);
            // These are declared outside the loop so both catch blocks can log whatever name
            // values were last set.
            string lUserObjectGuid, lUserName = null;
            string lCloudUser = null;
            if (ADOperationInitialized)
            {
                lUserName = "";
                lCloudUser = "";
                InitiateLogging("UserDeleteSync");
                try
                {
                    if (oRegVal != null)
                    {
                        string lADPath = String.Format("LDAP://{0}", oRegVal.LocalADDomain);
                        using (DirectoryEntry entry =
                              new DirectoryEntry(lADPath, oRegVal.LocalADAdmin,
                                     oRegVal.LocalADAdminPwd, lAuthType))
                        {
                            using (DirectorySearcher src = new DirectorySearcher(entry))
                            {
                                // A non-zero page size makes the searcher request results in pages
                                // rather than a single unpaged query.
                                src.PageSize = Int32.MaxValue;
                                src.Filter = "(|(objectClass=user)(objectClass=group)(objectClass=contact))";
                                src.PropertiesToLoad.Add("lastKnownParent");
                                src.PropertiesToLoad.Add("objectGUID");
                                src.PropertiesToLoad.Add("mail");
                                src.PropertiesToLoad.Add("whenChanged");
                                src.PropertiesToLoad.Add("sAMAccountName");
                                src.PropertiesToLoad.Add("objectClass");
                                // Including tombstoned entries is what lets deleted objects come
                                // back; the lastKnownParent check below then keeps only those.
                                src.Tombstone = true;
                                using (SearchResultCollection searchResults = src.FindAll())
                                {
                                    // An empty search counts as a successful sync with nothing to
                                    // delete.
                                    if (searchResults != null && searchResults.Count > 0)
                                    {
                                        foreach (SearchResult sr in searchResults)
                                        {
                                            // Each object has its own try, so one failing entry is
                                            // logged and the loop moves on.
                                            try
                                            {
                                                string lDeletedPath = "";
                                                if (sr.Properties["lastKnownParent"] != null && sr.Properties["lastKnownParent"].Count > 0)
                                                {
                                                    lDeletedPath = sr.Properties["lastKnownParent"][0].ToString();
                                                }

                                                // Entries with no lastKnownParent value are skipped
                                                // without touching lResult.
                                                if (lDeletedPath == "")
                                                {
                                                    continue;
                                                }

                                                // Case-insensitive substring test: a parent of
                                                // "OU=A,OU=B" passes for a root path of "ou=b",
                                                // while parents outside the root are ignored.
                                                if (!lDeletedPath.ToLower().Contains(oRegVal.LocalADRootPath.ToLower()))
                                                {
                                                    continue;
                                                }

                                                // Reset per object so a failure or an empty field
                                                // never reports the previous object's name or
                                                // result.
                                                lUserName = lCloudUser = "";
                                                lResult = false;

                                                string lObjectType = "";
                                                if (sr.Properties["objectClass"] != null && sr.Properties["objectClass"].Count > 0)
                                                {
                                                    // Picks an objectClass value by position, for
                                                    // example "top, group" gives "group" at index 1. Any
                                                    // other object falls through to index 3, as in "top,
                                                    // person, organizationalPerson, user" giving "user".
                                                    // An entry with fewer values throws, and the
                                                    // per-object catch handles it.
                                                    lObjectType = sr.Properties["objectClass"][1].ToString();
                                                }

                                                if (lObjectType.ToUpper() != "GROUP")
                                                {
                                                    lObjectType = "";
                                                    if (sr.Properties["objectClass"] != null && sr.Properties["objectClass"].Count > 0)
                                                    {
                                                        lObjectType = sr.Properties["objectClass"][3].ToString();
                                                    }
                                                }

                                                // Groups and contacts are keyed by mail, which stays
                                                // empty if absent, while users are keyed by
                                                // sAMAccountName.
                                                if (lObjectType.ToUpper() != "USER")
                                                {
                                                    string mail = "";
                                                    if (sr.Properties["mail"] != null && sr.Properties["mail"].Count > 0)
                                                    {
                                                        mail = sr.Properties["mail"][0].ToString();
                                                    }
                                                    lUserName = mail;
                                                }
                                                else
                                                {
                                                    string key = "";
                                                    if (sr.Properties["sAMAccountName"] != null && sr.Properties["sAMAccountName"].Count > 0)
                                                    {
                                                        key = sr.Properties["sAMAccountName"][0].ToString();
                                                    }
                                                    lUserName = key;
                                                }

                                                object lGuidValue = null;
                                                if (sr.Properties["objectGUID"] != null && sr.Properties["objectGUID"].Count > 0)
                                                {
                                                    lGuidValue = sr.Properties["objectGUID"][0];
                                                }

                                                // Without a GUID nothing is deleted, and the object
                                                // is logged as an error and not counted.
                                                if (lGuidValue == null)
                                                {
                                                    lResult = false;
                                                    if (log != null)
                                                    {
                                                        log.Log(Logging.actType.UserDeleteSync, lUserName, lCloudUser, Logging.resType.Error, "Object GUID Not Found");
                                                    }
                                                }
                                                else
                                                {
                                                    // Guid(byte[]) needs exactly 16 bytes; a value that
                                                    // is not a byte array becomes null and makes the
                                                    // constructor throw into the per-object catch.
                                                    byte[] lGuidBytes = lGuidValue as byte[];
                                                    Guid lGuid = new Guid(lGuidBytes);
                                                    lUserObjectGuid = lGuid.ToString();

                                                    // The "default" instance sends the AD GUID straight
                                                    // to the cloud delete. Enterprise connectors use
                                                    // DeleteCloudUser, others DeleteCloudUserExt, and
                                                    // either one can fill lCloudUser by reference.
                                                    if (instanceName.ToLower() == "default")
                                                    {
                                                        if (oRegVal.ConnectorType == (int)General.ConnectorType.Enterprise)
                                                        {
                                                            lResult = this.DeleteCloudUser(lUserObjectGuid, lUserName, lObjectType, true, ref lCloudUser);
                                                        }
                                                        else
                                                        {
                                                            lResult = this.DeleteCloudUserExt(lUserObjectGuid, lUserName, lObjectType, true, ref lCloudUser);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Named instances keep their own SQLite store under
                                                        // the installation path, used to find the cloud
                                                        // account linked to this AD GUID.
                                                        SQLite sqlLite = new SQLite(oRegVal.InstallationPath, instanceName, false);
                                                        string lLinkedName = sqlLite.GetLinkedUser(lUserObjectGuid, true);

                                                        // With no link found there is no cloud call, so
                                                        // lResult stays false and the object is not counted.
                                                        if (lLinkedName != String.Empty)
                                                        {
                                                            string lCloudUserGUID = String.Empty;
                                                            if (oRegVal.ConnectorType == (int)General.ConnectorType.Enterprise)
                                                            {
                                                                // Enterprise identifies the account by the linked
                                                                // name, while the other connector passes the AD GUID
                                                                // with the linked name as the account name. Both
                                                                // return the cloud GUID by reference for the cleanup
                                                                // below.
                                                                lResult = this.DeleteCloudUserEx(lLinkedName, lUserName, lObjectType, true, ref lCloudUserGUID);
                                                            }
                                                            else
                                                            {
                                                                lResult = this.DeleteCloudUserExt(lUserObjectGuid, lLinkedName, lObjectType, true, ref lCloudUserGUID);
                                                            }

                                                            // Link rows are removed whatever lResult is. The
                                                            // first delete uses the name found by AD GUID, and
                                                            // the second looks up a name by the returned cloud
                                                            // GUID and removes that too.
                                                            sqlLite.DeleteLinkedUser(lLinkedName, true);
                                                            lLinkedName = sqlLite.GetLinkedUser(lCloudUserGUID, false);
                                                            sqlLite.DeleteLinkedUser(lLinkedName, false);
                                                        }

                                                        // Reached only when none of the calls above threw.
                                                        sqlLite.Close();
                                                    }
                                                }

                                                if (lResult)
                                                {
                                                    // Only successful deletes are counted; this count is
                                                    // what the performance log reports.
                                                    lDeleteCount++;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // The "User :" and "Message :" prefixes here hold
                                                // the name values current when the failure happened.
                                                if (log != null) log.Log(Logging.actType.UserDeleteSync, "User : " + lUserName, "Message : " + lCloudUser, Logging.resType.Exception, ex.Message);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        lResult = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        lResult = false;
                        // A null oRegVal means no path or credentials exist, so the search is
                        // never attempted.
                        if (log != null) log.Log(Logging.actType.UserDeleteSync, "Registry", "", Logging.resType.Error, "Registry Values Not Correctly Instantiated ");
                    }

                }
                catch (Exception ex)
                {
                    lResult = false;
                    // Failures outside the loop, such as binding or the search itself, end the
                    // whole sync with false.
                    if (log != null) log.Log(Logging.actType.UserDeleteSync, "User : " + lUserName, "Message : " + lCloudUser, Logging.resType.Exception, ex.Message);
                }

                // The log is closed only inside the initialized branch, after both success and
                // failure paths.
                if (log != null) log.Close();
            }

            // Runs even when ADOperationInitialized is false, with a zero count and a null root
            // path if oRegVal is missing.
            LogIterationActionDetails(iterationId, "PERFORMANCE", lDeleteCount, lStartDate, lPagedMemory, lNPMemory, oRegVal != null ? oRegVal.LocalADRootPath : null);
            return lResult;
        }
    }
}
