/*
 * Lists, counts and creates Active Directory objects in the local directory, measured against a
 * per-installation sync group. Both public listing and counting methods work out the sync group's
 * DN the same way: they use GetUniversalGroupDn when it is non-empty, and otherwise build the DN
 * from the first RDN value of LocalADRootPath. TotalObjectsInADEx fills a ListView and one of
 * three name-to-DN collections, checking rows whose object is a member of that group. CreateGroup
 * calls CheckGroupExistence first, so an existing group counts as success. All directory work
 * needs ADOperationInitialized and the settings in oRegVal, and most methods turn any exception
 * into a default result.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using ActiveDs;

namespace ObviNex
{
	public partial class ADOperations
	{
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int TotalObjectsInADEx(ListView ListObjects, string szObjectName, string szObjectType)
		{
			int objTotalCount = 0;
			// The list is emptied first so that row indices start at 0; the Checked assignment
			// below depends on that.
			ListObjects.Items.Clear();
            if (szObjectType.ToLower() == "user")
			{
				usersList.Clear();
			}
			else if(szObjectType.ToLower() == "contact")
			{
				contactsList.Clear();
			}
			else if (szObjectType.ToLower() == "group")
			{
				groupsList.Clear();
			}
			// The view and the type's collection are cleared even when the method then returns 0
			// without searching.
			if (!ADOperationInitialized)
			{
				return objTotalCount;
			}
			try
			{
				if (oRegVal != null)
				{
                    string szSyncGroupDN = "";
                    // With no configured group DN, the name is taken from the text between the
                    // first '=' and the first ','. For "OU=Sales,DC=corp,DC=local", iEqual=2 and
                    // iComa=8, so iChunk=6 and Substring(3, 5) gives "Sales". Resource text 1000
                    // is then appended to it.
                    if ((string)GetUniversalGroupDn(oRegVal) == "")
                    {
                        int iEqual = oRegVal.LocalADRootPath.IndexOf('=');
                        int iComa = oRegVal.LocalADRootPath.IndexOf(',');
                        int iChunk = iComa - iEqual;
                        string szSyncGroupName = oRegVal.LocalADRootPath.Substring(iEqual + 1, iChunk - 1);
                        szSyncGroupName = szSyncGroupName + (string)GetResourceText(1000);
                        szSyncGroupDN = "CN=" + szSyncGroupName + (string)GetResourceText(1024) + oRegVal.LocalADRootPath;
                    } else {
                        szSyncGroupDN = (string)GetUniversalGroupDn(oRegVal);
                    }
                        
                    string usrfilter = "";
                    // The pattern keeps '*' as a wildcard, and every other piece is escaped before
                    // it goes into the cn clause.
                    string szObjectPattern = EscapeLdapFilterPattern(szObjectName);
                    // An unrecognised type leaves the filter empty; rows of such a type are
                    // skipped in the loop below anyway.
                    if (szObjectType != null)
                    {
                        if (szObjectType.ToLower() == "user")
                        {
                            usrfilter = "(&(objectCategory=person)(objectClass=user)(cn=" + szObjectPattern + "))";
                        }
                        else if (szObjectType.ToLower() == "contact")
                        {
                            usrfilter = "(&(objectCategory=person)(objectClass=contact)(cn=" + szObjectPattern + "))";
                        }
                        else if (szObjectType.ToLower() == "group")
                        {
                            usrfilter = "(&(objectCategory=group)(cn=" + szObjectPattern + "))";
                        }
                    }
                    string directoryPath = string.Format((string)GetResourceText(1030), GetLocalAdDomain(oRegVal), oRegVal.LocalADRootPath);
					DirectoryEntry root = new DirectoryEntry(directoryPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType);
					try
					{
						DirectorySearcher dSearcher = new DirectorySearcher(root);
						try
						{
							// Asks for no client-side cap on the number of results; the server may
							// still apply its own limit.
							dSearcher.SizeLimit = int.MaxValue;
							dSearcher.Filter = usrfilter;
							dSearcher.PropertiesToLoad.Add("cn");
                            dSearcher.PropertiesToLoad.Add("title");
                            dSearcher.PropertiesToLoad.Add("distinguishedName");
                            dSearcher.PropertiesToLoad.Add("memberOf");
                            dSearcher.PropertiesToLoad.Add("mail");
                            SearchResultCollection allUsers = dSearcher.FindAll();
							try
							{
								// The returned count is the raw hit count, so it includes the sync
								// group itself when that group is skipped below.
								if (allUsers != null && allUsers.Count > 0)
								{
									objTotalCount = allUsers.Count;
									int iRowCount = 0;
									foreach (System.DirectoryServices.SearchResult cResult in allUsers)
									{
										string szDN = (cResult.Properties["distinguishedName"].Count > 0) ? cResult.Properties["distinguishedName"][0].ToString() : "";
										if (szObjectType.ToLower() == "group")
										{
											// The sync group is left out of its own list; the DN
											// comparison ignores case.
											if (szSyncGroupDN.ToUpper() == szDN.ToUpper())
											{
												continue;
											}
										}
										else if (szObjectType.ToLower() != "user" && szObjectType.ToLower() != "contact")
										{
											continue;
										}

										string szName = "";
										// Contacts are shown and keyed by their mail value, while
										// users and groups use cn; a missing value becomes an
										// empty string.
										if (szObjectType.ToLower() == "contact")
										{
											szName = (cResult.Properties["mail"].Count > 0) ? cResult.Properties["mail"][0].ToString() : "";
										}
										else
										{
											szName = (cResult.Properties["cn"].Count > 0) ? cResult.Properties["cn"][0].ToString() : "";
										}
										string szDescription = (cResult.Properties["title"].Count > 0) ? cResult.Properties["title"][0].ToString() : "";
										bool bIsSynchronized = false;
										ResultPropertyValueCollection propValues = cResult.Properties["memberOf"];
										// An object is treated as synchronized when any memberOf
										// value equals the sync group DN, ignoring case.
										for (int i = 0; i < propValues.Count; i++)
										{
											if (propValues[i].ToString().ToLower() == szSyncGroupDN.ToLower())
											{
												bIsSynchronized = true;
												break;
											}
										}

										string[] lstObjects = new string[]
										{
											szName,
											szDescription,
											bIsSynchronized ? (string)GetResourceText(8348) : (string)GetResourceText(8340)
										};
										ListViewItem itm = new ListViewItem(lstObjects);
										ListObjects.Items.Add(itm);
										// iRowCount is the index of the item just added, because
										// the list was cleared at the start and a row is added
										// only on this path.
										ListObjects.Items[iRowCount].Checked = bIsSynchronized;
										iRowCount++;

										// The displayed name is mapped to the DN in the collection
										// matching the object type.
										if (szObjectType != null)
										{
											if (szObjectType.ToLower() == "user")
											{
												usersList.Add(szName, szDN);
											}
											else if (szObjectType.ToLower() == "contact")
											{
												contactsList.Add(szName, szDN);
											}
											else if (szObjectType.ToLower() == "group")
											{
												groupsList.Add(szName, szDN);
											}
										}
									}
								}
							}
							finally
							{
								// Results, searcher and root are disposed in reverse order of
								// creation, and this also happens when the loop throws.
								if (allUsers != null)
								{
									allUsers.Dispose();
								}
							}
						}
						finally
						{
							if (dSearcher != null)
							{
								dSearcher.Dispose();
							}
						}
					}
					finally
					{
						if (root != null)
						{
							root.Dispose();
						}
					}
				}
			}
			catch
			{
			}
			return objTotalCount;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int TotalSyncObjectsInAD()
        {
            int objTotalCount = 0;
			if (ADOperationInitialized)
			{
				try
				{
					if (oRegVal != null)
					{
                        string szSyncGroupDN = "";
                        // The sync group DN is derived exactly as in TotalObjectsInADEx, so both
                        // methods compare against the same group.
                        if ((string)GetUniversalGroupDn(oRegVal) == "")
                        {
                            int iEqual = oRegVal.LocalADRootPath.IndexOf('=');
                            int iComa = oRegVal.LocalADRootPath.IndexOf(',');
                            int iChunk = iComa - iEqual;
                            string szSyncGroupName = oRegVal.LocalADRootPath.Substring(iEqual + 1, iChunk - 1);
                            szSyncGroupName = szSyncGroupName + (string)GetResourceText(1000);
                            szSyncGroupDN = "CN=" + szSyncGroupName + (string)GetResourceText(1024) + oRegVal.LocalADRootPath;
                        } else {
                            szSyncGroupDN = (string)GetUniversalGroupDn(oRegVal);
                        }
                        string directoryPath = string.Format((string)GetResourceText(1030), GetLocalAdDomain(oRegVal), oRegVal.LocalADRootPath);
						DirectoryEntry root = new DirectoryEntry(directoryPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType);
						try
						{
							DirectorySearcher dSearcher = new DirectorySearcher(root);
							try
							{
								dSearcher.SizeLimit = int.MaxValue;
								dSearcher.Filter = (string)GetResourceText(8358) + szSyncGroupDN + (string)GetResourceText(1926);
								// Only cn is loaded, because only the number of results is used.
								dSearcher.PropertiesToLoad.Add("cn");
								SearchResultCollection allUsers = dSearcher.FindAll();
								try
								{
									if (allUsers != null)
									{
										objTotalCount = allUsers.Count;
									}
								}
								finally
								{
									if (allUsers != null)
									{
										allUsers.Dispose();
									}
								}
							}
							finally
							{
								if (dSearcher != null)
								{
									dSearcher.Dispose();
								}
							}
						}
						finally
						{
							if (root != null)
							{
								root.Dispose();
							}
						}
					}
				} catch(Exception ex)
				{
				}
			}
			return objTotalCount;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool GetCloudUsersDNs(List<string> liCloudUsersGUIDs, ref List<string> liCloudUsersDNs)
        {
            bool bResult = false;
            try
            {
                string lAdsPath = "";
                foreach (string szUserGUID in liCloudUsersGUIDs)
                {
                    // A GUID that fails to bind or read is skipped, and the remaining GUIDs are
                    // still tried.
                    try
                     {
                        lAdsPath = string.Format("LDAP://{0}/<GUID={1}>", oRegVal.CloudADDomain, szUserGUID);
                        using (DirectoryEntry userObject = new DirectoryEntry(lAdsPath, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
                        {
                            if (userObject != null)
                            {
                                liCloudUsersDNs.Add(userObject.Properties["distinguishedName"].Value.ToString());
                            }
                        }
                        // The result becomes true once any one GUID resolves, and a later failure
                        // does not reset it. An empty GUID list therefore returns false.
                        bResult = true;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Reached only for failures outside the per-GUID try, such as a null list or a
                // failure while iterating it.
                bResult = false;
            }
            return bResult;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CreateGroup(string szGroupName, string szLocalADRootPath)
        {
            bool blResult = false;
            if (ADOperationInitialized)
            {
                try
                {
                    if (oRegVal != null)
                    {
                        // The existence check searches from the domain root, not from
                        // szLocalADRootPath, so a group with this name anywhere in the domain
                        // prevents creation.
                        if (!CheckGroupExistence(szGroupName))
                        {
                            string szSamAccountName = szGroupName;
                            string directoryPath = string.Format((string)GetResourceText(1030), GetLocalAdDomain(oRegVal), szLocalADRootPath);
                            DirectoryEntry root = new DirectoryEntry(directoryPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType);
                            try
                            {
                                // The child is created as "CN=<name>" of class group under the
                                // given container.
                                DirectoryEntry newGroup = root.Children.Add("CN=" + szGroupName, "group");
                                try
                                {
                                    // The property named by resource text 1204 is set to the group
                                    // name itself.
                                    newGroup.Properties[(string)GetResourceText(1204)].Add(szSamAccountName);
                                    // The flags are OR-ed, so the new group is both universal and
                                    // security-enabled.
                                    newGroup.Properties["groupType"].Add(ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_UNIVERSAL_GROUP | ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED);
                                    // Nothing is written to the directory until CommitChanges; if
                                    // it throws, the catch returns false.
                                    newGroup.CommitChanges();
                                }
                                finally
                                {
                                    if (newGroup != null)
                                    {
                                        newGroup.Dispose();
                                    }
                                }
                            }
                            finally
                            {
                                if (root != null)
                                {
                                    root.Dispose();
                                }
                            }
                            // Success is set only after both entries have been disposed without an
                            // exception.
                            blResult = true;
                        }
                        else
                        {
                            blResult = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    blResult = false;
                }
            }
			return blResult;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckGroupExistence(string szGroupName)
        {
            bool bResult = false;
			if (ADOperationInitialized)
			{
				try
				{
					// Binds to the domain root alone, without LocalADRootPath, so the search
					// covers the entire domain.
					string directoryPath = String.Format("LDAP://{0}", GetLocalAdDomain(oRegVal));
					DirectoryEntry root = new DirectoryEntry(directoryPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType);
					try
					{
                        DirectorySearcher dSearcher = new DirectorySearcher(root);
						try
						{
							dSearcher.Filter = (string)GetResourceText(8612) + EscapeLdapFilterValue(szGroupName) + (string)GetResourceText(1926);
							SearchResult groupUser = dSearcher.FindOne();
							if (groupUser != null)
							{
								bResult = true;
							}
						}
						finally
						{
							if (dSearcher != null)
							{
								dSearcher.Dispose();
							}
						}
					}
					finally
					{
						if (root != null)
						{
							root.Dispose();
						}
					}
				}
				catch (Exception ex)
				{
				}
			}
			return bResult;
        }

        private static string EscapeLdapFilterPattern(string szPattern)
        {
            if (string.IsNullOrEmpty(szPattern))
            {
                return szPattern;
            }
            // The pattern is split on '*', each piece goes through EscapeLdapFilterValue, and the
            // pieces are rejoined with '*'. For example, "ab*c" becomes escape("ab") + "*" +
            // escape("c"), and a leading or trailing '*' stays in place because the split produces
            // an empty piece there.
            return string.Join("*", Array.ConvertAll(szPattern.Split('*'), EscapeLdapFilterValue));
        }

    }
}
