/*
 * Reads a group's members from the directory in slices of 1000 through ranged retrieval of the
 * member attribute. It converts each member's distinguished name into a GUID with GetCloudUserGUID
 * and collects the non-empty results. Each slice opens a new root entry and searcher with the
 * configured admin credentials and finds the group by its escaped distinguished name. A helper
 * compares strings without regard to case and treats null and empty as equal.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// Two null-or-empty strings are equal, and exactly one null-or-empty string is unequal.
        /// Otherwise both are lowercased invariantly, so "Admin" matches "ADMIN".
        /// </summary>
        private bool CISComparison(string string1, string string2)
        {
            if (String.IsNullOrEmpty(string1) && String.IsNullOrEmpty(string2))
                return true;
            else
            {
                if (String.IsNullOrEmpty(string1) || String.IsNullOrEmpty(string2))
                    return false;
                else
                    return string1.ToLowerInvariant() == string2.ToLowerInvariant();
            }
        }

        private List<string> GetAllGroupMembers(string groupDN, string DEPath)
        {
            List<string> retVal = new List<string>();

            try
            {
                DEPath = DEPath + "/" + groupDN;
                String sADsPath = String.Format("LDAP://{0}/{1}", oRegVal.LocalADDomain, oRegVal.LocalADRootPath);

                bool lContinue = true;
                int iLow = 0;
                int iCount = 0;

                while (lContinue)
                {
                    // The first pass asks for range 0-999 and the next for 1000-1999.
                    int iHigh = iLow + 1000 - 1;

                    using (DirectoryEntry deLocalRootEntry = new DirectoryEntry(sADsPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                    {
                        using (DirectorySearcher dsLocal = new DirectorySearcher(deLocalRootEntry))
                        {
                            dsLocal.Filter = "(&(objectClass=group)(distinguishedName=" + EscapeLdapFilterValue(groupDN) + "))";
                            dsLocal.PropertiesToLoad.Add(String.Format("member;range={0}-{1}", iLow, iHigh));

                            try
                            {
                                SearchResult srResult = dsLocal.FindOne();

                                if (srResult != null)
                                {
                                    // the slice comes back as "member;range=low-high" while more follow, as "member;range=low-*" when it is the last
                                    ResultPropertyValueCollection rpcMembers = srResult.Properties[String.Format("member;range={0}-{1}", iLow, iHigh)];
                                    // If the exact range key holds values, more slices may follow.
                                    // If it doesn't, the "low-*" key is read as the last slice and
                                    // the loop stops after it. A group with no members yields an
                                    // empty list.
                                    lContinue = rpcMembers.Count > 0;
                                    if (!lContinue)
                                        rpcMembers = srResult.Properties[String.Format("member;range={0}-*", iLow)];

                                    if (rpcMembers.Count > 0)
                                    {
                                        iCount = rpcMembers.Count;

                                        for (int i = 0; i < Math.Min(iCount, 1000); i++)
                                        {
                                            string sUserDN = (string)rpcMembers[i];
                                            string userobjGuid = GetCloudUserGUID(sUserDN);

                                            // Members whose GUID lookup returns null or empty are
                                            // skipped, so the list can be shorter than the member
                                            // count.
                                            if (!String.IsNullOrEmpty(userobjGuid))
                                            {
                                                retVal.Add(userobjGuid);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No group matched the filter, so paging ends.
                                    lContinue = false;
                                }
                            }
                            catch (DirectoryServicesCOMException)
                            {
                                // A directory COM error stops paging, but members already gathered
                                // are kept.
                                break;
                            }
                        }
                    }

                    iLow += 1000;
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged when a logger exists, and the partial list is still
                // returned.
                if (log != null)
                    log.Log(Logging.actType.AttSyncUnknown, "GetAllGroupMembers - " + groupDN, "", Logging.resType.Exception, ex.Message);
            }

            return retVal;
        }

    }
}
