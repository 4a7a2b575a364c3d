/*
 * Finds local Active Directory users, groups or contacts whose configured linking attribute equals
 * a given name, and turns each match into a GUID string. GetMappedObjectsEx pairs each local GUID
 * with a cloud account: it looks up the linked cloud GUID in SQLite, then asks one of two cloud
 * lookups chosen by connector type. GetSyncedObjects limits the search to members of a scope
 * group, or to deleted objects, and only collects the GUIDs. Both methods build the LDAP path,
 * credentials and bind options from the same form fields. Both also set the process-wide
 * ServicePointManager protocol before binding.
 */
using ObviNex;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net;
using System.ServiceProcess;
using System.Security.Principal;
using System.Windows.Forms;

namespace GalmeTec
{
	public partial class Form5 : Form
	{
		/// <summary>
		/// Any exception ends the method silently, and the dictionary keeps whatever entries were
		/// added before the failure.
		/// </summary>
		private void GetMappedObjectsEx(string szObjectType, string szObjectName, ref Dictionary<string, string> dictionary)
		{
			try
			{
				string path = string.Format("{0}{1}/{2}", "LDAP://", this.szLocalDomain, this.szLocalADRoot);
				string filter = "";
				string objectType = szObjectType.ToLower();
				if (!(objectType == "user"))
				{
					if (!(objectType == "group"))
					{
						if (objectType == "contact")
						{
							filter = string.Format("(&(ObjectCategory=person)(ObjectClass={0})({1}={2}))", "contact", this.szContactLinkingAttribute, EscapeLdapFilterValue(szObjectName));
						}
					}
					else
					{
						filter = string.Format("(&(ObjectCategory=group)(ObjectClass={0})({1}={2}))", "group", this.szGroupLinkingAttribute, EscapeLdapFilterValue(szObjectName));
					}
				}
				else
				{
					filter = string.Format("(&(ObjectCategory=person)(ObjectClass={0})({1}={2}))", "user", this.szUserLinkingAttribute, EscapeLdapFilterValue(szObjectName));
				}
				// A value of 1 allows only TLS 1.2 and 2 allows TLS 1.0 through 1.2; any other
				// value leaves the current process-wide setting as it was.
				switch (this.lSSL)
				{
				case 1:
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
					break;
				case 2:
					ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
					break;
				}
				// Any nonzero lSSL binds over SSL; zero binds with Kerberos or NTLM signing and
				// sealing instead.
				AuthenticationTypes authenticationType = Convert.ToBoolean(this.lSSL) ? (AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer) : (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
				using (DirectoryEntry directoryEntry = new DirectoryEntry(path, this.szLocalAdmin, this.szLocalAdminPwd, authenticationType))
				{
					using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
					{
						// A nonzero PageSize makes the search paged, so results past the server's
						// size limit are still returned.
						directorySearcher.PageSize = int.MaxValue;
						directorySearcher.Filter = filter;
						// All three GUID attributes are loaded for every type, but only the one
						// picked below for the current type is read.
						directorySearcher.PropertiesToLoad.Add("ms-Ds-ConsistencyGuid");
						directorySearcher.PropertiesToLoad.Add("objectGuid");
						directorySearcher.PropertiesToLoad.Add("msExchMailboxGuid");
						using (SearchResultCollection searchResultCollection = directorySearcher.FindAll())
						{
							if (searchResultCollection != null)
							{
								foreach (object obj in searchResultCollection)
								{
									SearchResult searchResult = (SearchResult)obj;
									string cloudAccount = "";
									string localGuid = "";
									string cloudGuid = "";
									string propertyName = "";
									if (objectType == "user")
									{
										propertyName = "ms-Ds-ConsistencyGuid";
									}
									else if (objectType == "group")
									{
										propertyName = "objectGuid";
									}
									else if (objectType == "contact")
									{
										propertyName = "msExchMailboxGuid";
									}
									if (propertyName != "")
									{
										if (searchResult.Properties[propertyName].Count > 0)
										{
											// The attribute holds a 16-byte binary GUID; any other
											// length makes the Guid constructor throw, which ends
											// the whole lookup through the outer catch.
											localGuid = new Guid((byte[])searchResult.Properties[propertyName][0]).ToString();
										}
										using (SQLite sqlite = new SQLite(this.installPath, this.instanceName, false))
										{
											cloudGuid = sqlite.GetLinkedUserGUID(localGuid, false);
										}
										// An object with no link in SQLite is left out of the
										// dictionary completely.
										if (cloudGuid == string.Empty)
										{
											continue;
										}
									}
									if (cloudGuid != "")
									{
										// Office 365 connectors resolve the account with
										// GetCloudObjectAccount; every other connector uses
										// GetCloudObjectAccountExternal.
										if (this.connectorType == Connector.Office365)
										{
											cloudAccount = this.GetCloudObjectAccount(cloudGuid, szObjectType);
										}
										else
										{
											cloudAccount = this.GetCloudObjectAccountExternal(cloudGuid, szObjectType);
										}
									}
									// Add throws on a duplicate local GUID, and the outer catch
									// then stops the loop for the remaining results.
									dictionary.Add(localGuid, cloudAccount);
								}
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Unlike GetMappedObjectsEx, failures are rethrown to the caller. Entries already added to
		/// liSyncObjects stay in the list.
		/// </summary>
		private void GetSyncedObjects(string szObjectType, string szObjectName, ref List<string> liSyncObjects)
		{
			try
			{
				string syncGroupDn = "";
				// For a root of "DC=my-corp,DC=local", the equals sign is at index 2 and the comma
				// at index 10, so the length is 8. Substring(3, 7) gives "my-corp", which becomes
				// "mycorp" without hyphens. The resulting DN is
				// "CN=HCDS-TEMP-MIG-SCOPE,DC=mycorp,DC=my-corp,DC=local".
				if (this.uniqueGroupDn == "")
				{
					int equalsIndex = this.szLocalADRoot.IndexOf('=');
					// With no comma in the root, IndexOf returns -1, the length comes out
					// negative, and Substring throws; that exception reaches the caller.
					int commaIndex = this.szLocalADRoot.IndexOf(',');
					int nameLength = commaIndex - equalsIndex;
					string rootName = this.szLocalADRoot.Substring(equalsIndex + 1, nameLength - 1).ToString();
					rootName = rootName.Replace("-", "");
					syncGroupDn = string.Format("{0},{1}={2},{3}", "CN=HCDS-TEMP-MIG-SCOPE", "DC", rootName, this.szLocalADRoot);
				}
				else
				{
					syncGroupDn = this.uniqueGroupDn;
				}
				string filter = "";
				string objectType = szObjectType.ToLower();
				// Each filter requires group membership or isDeleted=TRUE, and also requires the
				// linking attribute to equal the escaped name.
				if (!(objectType == "user"))
				{
					if (!(objectType == "group"))
					{
						if (objectType == "contact")
						{
							filter = string.Concat(new string[]
							{
								"(&(ObjectCategory=person)(ObjectClass=contact)(|(memberOf=",
								syncGroupDn,
								")(isDeleted=TRUE))(",
								this.szContactLinkingAttribute,
								"=",
								EscapeLdapFilterValue(szObjectName),
								"))"
							});
						}
					}
					else
					{
						filter = string.Concat(new string[]
						{
							"(&(ObjectCategory=group)(ObjectClass=group)(|(memberOf=",
							syncGroupDn,
							")(isDeleted=TRUE))(",
							this.szGroupLinkingAttribute,
							"=",
							EscapeLdapFilterValue(szObjectName),
							"))"
						});
					}
				}
				else
				{
					filter = string.Concat(new string[]
					{
						"(&(ObjectCategory=person)(ObjectClass=user)(|(memberOf=",
						syncGroupDn,
						")(isDeleted=TRUE))(",
						this.szUserLinkingAttribute,
						"=",
						EscapeLdapFilterValue(szObjectName),
						"))"
					});
				}
				switch (this.lSSL)
				{
				case 1:
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
					break;
				case 2:
					ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
					break;
				}
				AuthenticationTypes authenticationType = Convert.ToBoolean(this.lSSL) ? (AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer) : (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
				string path = string.Format("{0}{1}/{2}", "LDAP://", this.szLocalDomain, this.szLocalADRoot);
				using (DirectoryEntry directoryEntry = new DirectoryEntry(path, this.szLocalAdmin, this.szLocalAdminPwd, authenticationType))
				{
					using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
					{
						directorySearcher.PageSize = int.MaxValue;
						directorySearcher.Filter = filter;
						directorySearcher.PropertiesToLoad.Add("ms-Ds-ConsistencyGuid");
						directorySearcher.PropertiesToLoad.Add("objectGuid");
						directorySearcher.PropertiesToLoad.Add("msExchMailboxGuid");
						using (SearchResultCollection searchResultCollection = directorySearcher.FindAll())
						{
							if (searchResultCollection != null)
							{
								foreach (object obj in searchResultCollection)
								{
									SearchResult searchResult = (SearchResult)obj;
									string item = "";
									string propertyName = "";
									if (objectType == "user")
									{
										propertyName = "ms-Ds-ConsistencyGuid";
									}
									else if (objectType == "group")
									{
										propertyName = "objectGuid";
									}
									else if (objectType == "contact")
									{
										propertyName = "msExchMailboxGuid";
									}
									// An object without the attribute still adds an empty string,
									// so the list has one entry for every search result.
									if (propertyName != "" && searchResult.Properties[propertyName].Count > 0)
									{
										item = new Guid((byte[])searchResult.Properties[propertyName][0]).ToString();
									}
									liSyncObjects.Add(item);
								}
							}
						}
					}
				}
			}
			catch
			{
				throw;//the tab load shows the error
			}
		}
	}
}
