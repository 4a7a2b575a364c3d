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
		private void GetMappedObjectsEx(string szObjectType, string szObjectName, ref Dictionary<string, string> dictionary)
		{
			try
			{
				string path = string.Format("{0}{1}/{2}", "LDAP://", this.szLocalDomain, this.szLocalADRoot);
				string filter = "";
				string left = szObjectType.ToLower();
				if (!(left == "user"))
				{
					if (!(left == "group"))
					{
						if (left == "contact")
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
									string text3 = "";
									string text2 = "";
									string text = "";
									string propertyName = "";
									if (left == "user")
									{
										propertyName = "ms-Ds-ConsistencyGuid";
									}
									else if (left == "group")
									{
										propertyName = "objectGuid";
									}
									else if (left == "contact")
									{
										propertyName = "msExchMailboxGuid";
									}
									if (propertyName != "")
									{
										if (searchResult.Properties[propertyName].Count > 0)
										{
											text2 = new Guid((byte[])searchResult.Properties[propertyName][0]).ToString();
										}
										using (SQLite sqlite = new SQLite(this.installPath, this.instanceName, false))
										{
											text = sqlite.GetLinkedUserGUID(text2, false);
										}
										if (text == string.Empty)
										{
											continue;
										}
									}
									if (text != "")
									{
										if (this.connectorType == 0)
										{
											text3 = this.GetCloudObjectAccount(text, szObjectType);
										}
										else
										{
											text3 = this.GetCloudObjectAccountExternal(text, szObjectType);
										}
									}
									dictionary.Add(text2, text3);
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

		private void GetSyncedObjects(string szObjectType, string szObjectName, ref List<string> liSyncObjects)
		{
			try
			{
				string whatifpart = "";
				if (this.uniqueGroupDn == "")
				{
					int num = this.szLocalADRoot.IndexOf('=');
					int num2 = this.szLocalADRoot.IndexOf(',');
					int length = num2 - num;
					string text = this.szLocalADRoot.Substring(num + 1, length - 1).ToString();
					text = text.Replace("-", "");
					whatifpart = string.Format("{0},{1}={2},{3}", "CN=HCDS-TEMP-MIG-SCOPE", "DC", text, this.szLocalADRoot);
				}
				else
				{
					whatifpart = this.uniqueGroupDn;
				}
				string filter = "";
				string left = szObjectType.ToLower();
				if (!(left == "user"))
				{
					if (!(left == "group"))
					{
						if (left == "contact")
						{
							filter = string.Concat(new string[]
							{
								"(&(ObjectCategory=person)(ObjectClass=contact)(|(memberOf=",
								whatifpart,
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
							whatifpart,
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
						whatifpart,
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
									if (left == "user")
									{
										propertyName = "ms-Ds-ConsistencyGuid";
									}
									else if (left == "group")
									{
										propertyName = "objectGuid";
									}
									else if (left == "contact")
									{
										propertyName = "msExchMailboxGuid";
									}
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
