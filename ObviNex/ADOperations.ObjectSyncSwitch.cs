/*
 * Adds objects to and removes them from the member attribute of one directory group entry, and
 * counts the people, groups and contacts under the configured root. EnableObjectSync and
 * DisableObjectSync build the group's LDAP path the same way. They differ only in whether they add
 * to or remove from member. Each call opens its own connection with the stored admin credentials
 * and lAuthType. Any exception is swallowed and reported as false or 0, and nothing is done unless
 * ADOperationInitialized is set.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Management;
using System.Security;

namespace ObviNex
{
    public partial class ADOperations
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool EnableObjectSync(string szObjectName, string szObjectType, bool bIsUsersMapping)
        {
            bool functionReturnValue = false;
            List<string> memberList = default(List<string>);
            int count = 0;
            string member = "";
            // Returns false straight away, before any path is built or connection opened, when
            // initialization has not happened.
            if (!ADOperationInitialized)
                return functionReturnValue;
            try
            {
                string szOUPath = @"";

                // With no group DN configured, the DN is derived from the root path's first
                // component. For example "DC=corp,DC=example" gives startIdx 2 and endIdx 7, so
                // Substring(3, 4) is "corp" and the path is
                // "GroupWare=True,DC=corp$,DC=corp,DC=example". A root path with no comma makes
                // Substring throw, so the method returns false.
                if (oRegVal.UniversalGroupDN == "")
                {
                    int startIdx = oRegVal.LocalADRootPath.IndexOf("=");
                    int endIdx = oRegVal.LocalADRootPath.IndexOf(",");
                    int idxRange = endIdx - startIdx;
                    string newDomain = oRegVal.LocalADRootPath.Substring(startIdx + 1, idxRange - 1);
                    newDomain = newDomain + "$";
                    szOUPath = "GroupWare=True" + ",DC=" + newDomain + "," + oRegVal.LocalADRootPath;
                }
                else
                {
                    szOUPath = oRegVal.UniversalGroupDN;
                }
                string targetOU = @"LDAP://" + oRegVal.LocalADDomain + "/" + szOUPath;

                using (DirectoryEntry newDirectoryEntry = new DirectoryEntry(targetOU, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                {
                    // In users-mapping mode szObjectName is itself the member value. Existing
                    // values are read first so one already present is not added again.
                    if (bIsUsersMapping)
                    {
                        memberList = new List<string>();
                        count = 0;
                        while (count < newDirectoryEntry.Properties["member"].Count)
                        {
                            // Null entries and empty strings are left out of memberList, so only
                            // real values take part in the Contains check, which compares whole
                            // strings case-sensitively.
                            if (newDirectoryEntry.Properties["member"][count] != null)
                            {
                                member = newDirectoryEntry.Properties["member"][count].ToString();
                            }
                            else
                            {
                                member = "";
                            }
                            if (member != "")
                            {
                                memberList.Add(member);
                            }
                            count += 1;
                        }
                        if (!memberList.Contains(szObjectName))
                        {
                            newDirectoryEntry.Properties["member"].Add(szObjectName);
                        }
                    }
                    else if (szObjectType.ToUpper().Equals("USER"))
                    {
                        // Outside users-mapping mode, szObjectType is compared case-insensitively
                        // and picks which list maps the name to the member value. Any other type
                        // adds nothing but still commits and returns true.
                        newDirectoryEntry.Properties["member"].Add(usersList[szObjectName]);
                    }
                    else if (szObjectType.ToUpper().Equals("GROUP"))
                    {
                        newDirectoryEntry.Properties["member"].Add(groupsList[szObjectName]);
                    }
                    else if (szObjectType.ToUpper().Equals("CONTACT"))
                    {
                        newDirectoryEntry.Properties["member"].Add(contactsList[szObjectName]);
                    }
                    // The edit goes to the directory only here. If the commit fails, for example
                    // on a duplicate member, the exception is swallowed and the result stays
                    // false.
                    newDirectoryEntry.CommitChanges();
                }
                // True is reached only after CommitChanges returns. A failed bind or a failed list
                // lookup leaves it false.
                functionReturnValue = true;
            }

            catch { }
            return functionReturnValue;
        }
        /// <summary>
        /// Mirror of EnableObjectSync that removes instead of adds, using the same path derivation,
        /// mode choice and failure handling.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DisableObjectSync(string szObjectName, string szObjectType, bool bIsUsersMapping)
        {
            bool functionReturnValue = false;
            List<string> memberList = default(List<string>);
            int count = 0;
            string member = "";
            if (!ADOperationInitialized)
                return functionReturnValue;
            try
            {
                string szOUPath = @"";

                if (oRegVal.UniversalGroupDN == "")
                {
                    int startIdx = oRegVal.LocalADRootPath.IndexOf("=");
                    int endIdx = oRegVal.LocalADRootPath.IndexOf(",");
                    int idxRange = endIdx - startIdx;
                    string newDomain = oRegVal.LocalADRootPath.Substring(startIdx + 1, idxRange - 1);
                    newDomain = newDomain + "$";
                    szOUPath = "GroupWare=True" + ",DC=" + newDomain + "," + oRegVal.LocalADRootPath;
                }
                else
                {
                    szOUPath = oRegVal.UniversalGroupDN;
                }
                string targetOU = @"LDAP://" + oRegVal.LocalADDomain + "/" + szOUPath;

                using (DirectoryEntry newDirectoryEntry = new DirectoryEntry(targetOU, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                {
                    if (bIsUsersMapping)
                    {
                        memberList = new List<string>();
                        count = 0;
                        while (count < newDirectoryEntry.Properties["member"].Count)
                        {
                            if (newDirectoryEntry.Properties["member"][count] != null)
                            {
                                member = newDirectoryEntry.Properties["member"][count].ToString();
                            }
                            else
                            {
                                member = "";
                            }
                            if (member != "")
                            {
                                memberList.Add(member);
                            }
                            count += 1;
                        }
                        // Removal in users-mapping mode is tried only when the exact string is
                        // already a member, so a missing name commits without change and still
                        // returns true.
                        if (memberList.Contains(szObjectName))
                        {
                            newDirectoryEntry.Properties["member"].Remove(szObjectName);
                        }
                    }
                    else if (szObjectType.ToUpper().Equals("USER"))
                    {
                        // Outside users-mapping mode, the value from the chosen list is removed
                        // without first checking that it is present.
                        newDirectoryEntry.Properties["member"].Remove(usersList[szObjectName]);
                    }
                    else if (szObjectType.ToUpper().Equals("GROUP"))
                    {
                        newDirectoryEntry.Properties["member"].Remove(groupsList[szObjectName]);
                    }
                    else if (szObjectType.ToUpper().Equals("CONTACT"))
                    {
                        newDirectoryEntry.Properties["member"].Remove(contactsList[szObjectName]);
                    }
                    newDirectoryEntry.CommitChanges();
                }
                functionReturnValue = true;
            }

            catch { }
            return functionReturnValue;
        }
        /// <summary>
        /// Counts person users, groups and contacts under LocalADRootPath in one search. Returns 0
        /// when not initialized, when oRegVal is null, or on any failure.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int TotalObjectsInAD()
        {
            int functionReturnValue = default(int);
            if (!ADOperationInitialized)
            {
                functionReturnValue = 0;
                return functionReturnValue;
            }
            try
            {
                if (oRegVal != null)
                {
                    // Unlike the sync methods, this searches from the root path itself rather than
                    // from the group DN.
                    string targetOU = @"LDAP://" + oRegVal.LocalADDomain + "/" + oRegVal.LocalADRootPath.ToString();

                    using (var newDirectoryEntry = new DirectoryEntry(targetOU, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                    {
                        using (var newDirectorySearcher = new DirectorySearcher(newDirectoryEntry))
                        {
                            // A nonzero PageSize makes the searcher page through results, so the
                            // count is not limited to one server response.
                            newDirectorySearcher.PageSize = int.MaxValue;
                            // objectCategory=person keeps computer accounts, which also carry
                            // objectClass=user, out of the count.
                            newDirectorySearcher.Filter = "(|(&(objectClass=user)(objectCategory=person))(objectClass=group)(objectClass=contact))";
                            // Only one attribute is requested because just the number of results
                            // is used, which keeps each returned entry small.
                            newDirectorySearcher.PropertiesToLoad.Add("sAMAccountName");

                            using (var searchResults = newDirectorySearcher.FindAll())
                            {
                                if (searchResults != null)
                                {
                                    // The value stays 0 when FindAll returns null.
                                    functionReturnValue = searchResults.Count;
                                }
                            }
                        }
                    }
                }
            }

            catch { }
            return functionReturnValue;
        }
    }
}
