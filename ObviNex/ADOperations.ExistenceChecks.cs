using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.CompilerServices;
using System.Text;

namespace ObviNex {
	public partial class ADOperations {
		#region AD Stuff

		/// <summary>
		/// Searches the cloud domain for a contact whose cn equals szCN and returns true when one
		/// is found. Only when bDoMapping is set does it read the match's linking attribute: if
		/// that attribute has a value, bIsAlreadyMapped becomes true and the other ref values are
		/// left alone; if not, it returns the cloud GUID and cn through the refs and stamps
		/// szLocalContactGUID onto the cloud contact. Every exception reaches the caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		bool CheckCNExistence(string szCN, string szLocalContactGUID, bool bDoMapping, ref string szCloudContactGUID, ref string szCloudCN, ref bool bIsAlreadyMapped) {
			bool bFound = false;
			try {
				// Binding at the domain root lets the searcher's default subtree scope cover the
				// whole cloud domain.
				string szCloudPath = ($"{Constants.ldapString}{oRegVal.CloudADDomain}");
				using (DirectoryEntry objDirectoryEntry = new DirectoryEntry(szCloudPath, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
				using (DirectorySearcher objdirectorysearch = new DirectorySearcher(objDirectoryEntry)) {
					// Escaping keeps characters such as '*' or '(' in a CN from changing the
					// meaning of the filter, and objectClass=contact keeps users and groups with
					// the same cn out of the result.
					objdirectorysearch.Filter = "(&(objectClass=contact)(cn=" + EscapeLdapFilterValue(szCN) + "))";
					// FindOne yields only the first match, so if several contacts share a CN only
					// one of them is checked or mapped. It returns null when nothing matches.
					SearchResult objSearchResults = objdirectorysearch.FindOne();
					if (objSearchResults == null) {
						log.Log(Logging.actType.UserMapping, szCN, "CN NOT exists. New user", Logging.resType.Information);
					} else {
						bFound = true;
						if (bDoMapping == false) {
							log.Log(Logging.actType.UserMapping, szCN, "CN exists. Mapping not requested", Logging.resType.Information);
						} else {
							using (DirectoryEntry objResultEntry = objSearchResults.GetDirectoryEntry()) {
								// An absent attribute and an empty first value both give "", so
								// both count as not mapped.
								string szLinkedGUID = ((objResultEntry.Properties[oRegVal.ContactLinkingAttribute].Count > 0) ? objResultEntry.Properties[oRegVal.ContactLinkingAttribute][0].ToString() : "");
								bIsAlreadyMapped = szLinkedGUID != "" ? true : false;//if its already synched, pass it to attch object to that user/contact
								if (bIsAlreadyMapped) {
									log.Log(Logging.actType.UserMapping, szCN, "Contact exisits in cloud. Already Mapped: " + szLinkedGUID, Logging.resType.Information);
								} else {//already existing cloud contact (not mapped)
									// The entry's Guid is its objectGUID, which is what callers
									// later use to link to this contact.
									szCloudContactGUID = objResultEntry.Guid.ToString();
									szCloudCN = ((objResultEntry.Properties[attr_CN].Count > 0) ? objResultEntry.Properties[attr_CN][0].ToString() : "");//use cn
									// Assigning Value replaces any values already on the
									// attribute. Nothing reaches the directory until CommitChanges
									// below.
									objResultEntry.Properties[oRegVal.ContactLinkingAttribute].Value = szLocalContactGUID;//add GUID to Cloud Contact
									log.Log(Logging.actType.UserMapping, szCN + " szCloudContactGUID: " + szCloudContactGUID, "Contact exisits in cloud. Setting GUID: " + szLocalContactGUID, Logging.resType.Information);
								}
								// This runs in both branches; in the already-mapped branch no
								// property was changed.
								objResultEntry.CommitChanges();
							}
						}
					}
				}
			} catch (Exception) {
				throw;//a failed lookup or mapping is the caller's failure, not "no such contact"
			}
			return bFound;
		}

		/// <summary>
		/// Returns true when any object in the cloud domain has this userPrincipalName. The filter
		/// names no objectClass, so a user, a contact or anything else with that UPN counts.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		bool CheckUPNExistence(string szUPN) {
			SearchResult objSearchResults = null;
			bool bRet = false;
			try {
				string szCloudPath = ($"{Constants.ldapString}{oRegVal.CloudADDomain}");
				using (DirectoryEntry objDirectoryEntry = new DirectoryEntry(szCloudPath, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
				using (DirectorySearcher objdirectorysearch = new DirectorySearcher(objDirectoryEntry)) {
					objdirectorysearch.Filter = "(userPrincipalName=" + EscapeLdapFilterValue(szUPN) + ")";
					objSearchResults = objdirectorysearch.FindOne();
					if (objSearchResults != null) {
						bRet = true;
						log.Log(Logging.actType.UserMapping, szUPN, "UPN exists .. Not Adding", Logging.resType.Information);
					} else {
						log.Log(Logging.actType.UserMapping, szUPN, "UPN NOT exists .. New user", Logging.resType.Information);
					}
				}
			} catch (Exception) {
				throw;//a failed lookup is the caller's failure, not "no such UPN"
			}
			return bRet;
		}

		/// <summary>
		/// Binds to the path formatted from CloudADDomain and szRootPath and copies every value of
		/// the UPN-suffix property as a string. It returns null, never an empty list, when the
		/// property has no values or when any exception occurs, so callers must check for null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public List<string> GetUPNSuffixes(string szRootPath) {
			List<string> upnSuffixList = null;
			try {
				string suffixPath = string.Format(
					Constants.cAwsUPNSuffixesPathFormat,
					oRegVal.CloudADDomain, szRootPath);

				using (DirectoryEntry adsEntry = new DirectoryEntry(
					suffixPath, oRegVal.CloudADAdmin,
					oRegVal.CloudADAdminPwd, cAuthType)) {
					if (null != adsEntry.Properties[Constants.cPropertyNameUPNSuffixes]) {
						// A present but empty property logs the same message as the branch below
						// and leaves the result null.
						if (adsEntry.Properties[Constants.cPropertyNameUPNSuffixes].Count > 0) {
							upnSuffixList = new List<string>();

							// Values are copied in the order the directory returns them, and
							// duplicates are kept.
							for (int upnSfxIdx = 0;
								upnSfxIdx < adsEntry.Properties[Constants.cPropertyNameUPNSuffixes].Count;
								upnSfxIdx++) {
								upnSuffixList.Add(
									adsEntry.Properties[Constants.cPropertyNameUPNSuffixes][upnSfxIdx].ToString());
							}
							log.Log(Logging.actType.AttSyncUnknown, szRootPath,
								$"UPNSuffixes are added for {szRootPath}", Logging.resType.Information);
						} else {
							log.Log(Logging.actType.AttSyncUnknown, szRootPath,
								$"No value found for UPNSuffixes for {szRootPath}", Logging.resType.Information);
						}
					} else {
						log.Log(Logging.actType.AttSyncUnknown, szRootPath,
							$"No value found for UPNSuffixes for {szRootPath}", Logging.resType.Information);
					}
				}
			} catch (Exception) {
			}

			return upnSuffixList;
		}

		/// <summary>
		/// Tests whether the local admin account can both create and delete a user under
		/// LocalADRootPath. It does this by adding a throwaway user and then removing it. It
		/// returns true only when every step succeeds and false otherwise.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool IsUserCapable() {
			bool bIsUserCapable = false;
			// Returns before touching the directory when initialisation has not happened.
			if (ADOperationInitialized == false)
				return false;
			try {
				string szRandom = Constants.szPasswordChar;
				string szTestUserName = "";

				var random = new Random();
				int length = 8;
				// The post-decrement runs the loop for length values 8 down to 1, so it runs eight
				// times. Each character is drawn from szPasswordChar with replacement, so repeated
				// characters are possible.
				while (0 < length--) {
					szTestUserName += szRandom[random.Next(szRandom.Length)];
				}
				string szLocalPath = (Constants.ldapString + oRegVal.LocalADDomain + "/" + oRegVal.LocalADRootPath);
				using (DirectoryEntry objSourceEntry = new DirectoryEntry(szLocalPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
				using (DirectoryEntry objTestUserEntry = objSourceEntry.Children.Add("CN=" + szTestUserName, "user")) {
					objTestUserEntry.Properties["SAMAccountName"].Value = szTestUserName;
					// These flags make a normal account that needs no password, so it can be
					// committed without setting one.
					objTestUserEntry.Properties["userAccountControl"].Value = (int)(ADS_USER_FLAG_ENUM.ADS_UF_NORMAL_ACCOUNT | ADS_USER_FLAG_ENUM.ADS_UF_PASSWD_NOTREQD | ADS_USER_FLAG_ENUM.ADS_UF_DONT_EXPIRE_PASSWD); //enable
					objTestUserEntry.CommitChanges();
					// The Guid is read after the commit, once the directory has assigned it.
					string szObjectGUID = objTestUserEntry.Guid.ToString();
					string szTestUserPath = $"{Constants.ldapString}{oRegVal.LocalADDomain}/<GUID={szObjectGUID}>";
					// Rebinding by GUID makes the delete target exactly the object just created,
					// whatever its DN ends up being.
					using (DirectoryEntry objTestUserEntry_FromOU = new DirectoryEntry(szTestUserPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType)) {
						objTestUserEntry_FromOU.DeleteTree();//recursively deletes all
					}
				}
				// Reached only when creation and deletion both succeed. Any exception leaves the
				// result false.
				bIsUserCapable = true;
			} catch {}
			return bIsUserCapable;
		}

		/// <summary>
		/// Returns true when the local object at szObjectDN has a cloud-object-id value and lies
		/// under LocalADRootPath. bIsSyncEnabled is only ever set to true, never reset, so the
		/// caller's starting value stands otherwise. szLinkingGUID is left unchanged for classes
		/// other than contact, user and group.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CheckLocalObjectExistence(string szObjectDN, ref bool bIsSyncEnabled, ref string szLinkingGUID) {
			bool bRet = false;
			if (!ADOperationInitialized || (szObjectDN == Constants.cEmptyString) || (oRegVal == null))
				return bRet;

			try {
				string szLocalPath = (Constants.ldapString + oRegVal.LocalADDomain + "/" + szObjectDN);
				DirectoryEntry objSourceEntry = new DirectoryEntry(szLocalPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType);

				if (objSourceEntry != null) {
					string szObjectId = string.Empty;
					try {
						// DirectoryEntry binds on first property access, so a DN that does not
						// exist also fails here. The empty id then gives false.
						szObjectId = objSourceEntry.Properties[attr_CloudObjectId].Value.ToString();
					} catch (Exception) {
						//no value present, will throw System.NullReferenceException exception
					}
					// Example: "CN=Ann,OU=Sales,DC=corp,DC=local" ends with
					// "OU=Sales,DC=corp,DC=local", compared ignoring case.
					if (szObjectId != string.Empty && szObjectDN.EndsWith(oRegVal.LocalADRootPath, StringComparison.OrdinalIgnoreCase)) {//the object lies under this root
						bRet = true;
						string szSyncGroupDN = oRegVal.UniversalGroupDN;//enabled for sync = member of the sync group the jobs read
						if (szSyncGroupDN == string.Empty) {
							// The root name is the text between the first '=' and the first ','.
							// For "OU=Sales,DC=corp" the indexes are 2 and 8, _length is 6, and
							// Substring(3, 5) gives "Sales". A root path with no comma makes the
							// length negative and Substring throws, which the outer catch turns
							// into false.
							int _indexOF1stEqual = oRegVal.LocalADRootPath.IndexOf('=');
							int _indexOF1stComma = oRegVal.LocalADRootPath.IndexOf(',');
							int _length = _indexOF1stComma - _indexOF1stEqual;
							string _rootName = oRegVal.LocalADRootPath.Substring(_indexOF1stEqual + 1, _length - 1);
							szSyncGroupDN = string.Concat(GetResourceText(1014), _rootName, GetResourceText(1000), GetResourceText(1024), oRegVal.LocalADRootPath);//as the jobs build it
						}
						// The group DN must match the value stored in memberOf for this to count.
						if (objSourceEntry.Properties["memberOf"].Contains(szSyncGroupDN))
							bIsSyncEnabled = true;

						string szSchemaClassName = (objSourceEntry.SchemaClassName);
						if (szSchemaClassName == objectClass_Contact)
							szLinkingGUID = (objSourceEntry.Properties[oRegVal.ContactLinkingAttribute].Value ?? string.Empty).ToString().Trim();
						else if (szSchemaClassName == objectClass_User)
							szLinkingGUID = (objSourceEntry.Properties[oRegVal.UserLinkingAttribute].Value ?? string.Empty).ToString().Trim();
						else if (szSchemaClassName == objectClass_Group)
							szLinkingGUID = (objSourceEntry.Properties[oRegVal.GroupLinkingAttribute].Value ?? string.Empty).ToString().Trim();
						// The database key is the userPrincipalName for users, the sAMAccountName
						// for groups and the mail for anything else. Convert.ToString turns a
						// missing value into an empty string.
						if (string.Equals(instanceName, CSConstants.MemberServer, StringComparison.OrdinalIgnoreCase))//the member server keeps its links in the database, by the name the mapping stores
							using (SQLite oDB = new SQLite(oRegVal.InstallationPath, instanceName, false))
								szLinkingGUID = oDB.GetLinkedUserGUID(Convert.ToString(objSourceEntry.Properties[szSchemaClassName == objectClass_User ? "userPrincipalName" : szSchemaClassName == objectClass_Group ? "sAMAccountName" : "mail"].Value), false);
					}
				}
			} catch {}
			return bRet;
		}

		/// <summary>
		/// Removes szDN from the sync group's member list (bDisable true) or adds it (bDisable
		/// false), with the group DN resolved as in CheckLocalObjectExistence. It returns true only
		/// when a change was committed, and false when the DN was already in the wanted state, the
		/// object is uninitialised, or any step throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool EnableDisableSync(string szDN, bool bDisable) {
			bool bRet = false;
			if (!ADOperationInitialized || (oRegVal == null))
				return false;

			try {
				string szSyncGroupDN = oRegVal.UniversalGroupDN;//the sync group the jobs read
				if (szSyncGroupDN == string.Empty) {
					int _indexOF1stEqual = oRegVal.LocalADRootPath.IndexOf('=');
					int _indexOF1stComma = oRegVal.LocalADRootPath.IndexOf(',');
					int _length = _indexOF1stComma - _indexOF1stEqual;
					string _rootName = oRegVal.LocalADRootPath.Substring(_indexOF1stEqual + 1, _length - 1);
					szSyncGroupDN = string.Concat(GetResourceText(1014), _rootName, GetResourceText(1000), GetResourceText(1024), oRegVal.LocalADRootPath);//as the jobs build it
				}

				string szLocalPath = (Constants.ldapString + oRegVal.LocalADDomain + "/" + szSyncGroupDN);
				DirectoryEntry objSourceEntry = new DirectoryEntry(szLocalPath, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType);

				bool bSkip = false;
				// Example: disabling a DN that is not a member leaves nothing to remove, so no
				// commit is made and the result is false.
				if (bDisable == true) {
					if (!objSourceEntry.Properties["member"].Contains(szDN))//if not a member, then skip
						bSkip = true;
				} else {
					if (objSourceEntry.Properties["member"].Contains(szDN))//if a member already, then skip
						bSkip = true;
				}
				if (bSkip == false) {
					if (bDisable == true) {
						objSourceEntry.Properties["member"].Remove(szDN);
					} else {
						objSourceEntry.Properties["member"].Add(szDN);
					}
					// The membership change reaches the directory only at this commit.
					objSourceEntry.CommitChanges();
					objSourceEntry.Close();

					bRet = true;
				}
			} catch { }
			return bRet;
		}

		/// <summary>
		/// Binds to the cloud object by its GUID and returns true when its cloud-object-id
		/// attribute has a value. A bad or unknown GUID fails at binding or property access, and
		/// that is reported as false.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CheckCloudObjectExistence(string szCloudGUID) {
			bool bRet = false;
			if (!ADOperationInitialized || (szCloudGUID == Constants.cEmptyString))
				return bRet;

			try {
				DirectoryEntry objCloudEntry = new DirectoryEntry($"{Constants.ldapString}{oRegVal.CloudADDomain}/<GUID={szCloudGUID}>", oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType);

				if (objCloudEntry != null) {
					string szObjectId = string.Empty;
					try {
						szObjectId = objCloudEntry.Properties[attr_CloudObjectId].Value.ToString();
					} catch {
						//no value present, will throw System.NullReferenceException exception
					}
					if (szObjectId != string.Empty)
						bRet = true;
				}
			} catch { }
			return bRet;
		}

		/// <summary>
		/// Same test as CheckCloudObjectExistence, but the path is ldapString followed by the DN
		/// alone, without CloudADDomain.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CheckCloudObjectExistenceEx(string szCloudDN) {
			bool bRet = false;
			if (!ADOperationInitialized || szCloudDN == Constants.cEmptyString)
				return bRet;

			try {
				DirectoryEntry objCloudEntry = new DirectoryEntry($"{Constants.ldapString}{szCloudDN}", oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType);

				if (objCloudEntry != null) {
					string szObjectId = string.Empty;
					try {
						szObjectId = objCloudEntry.Properties[attr_CloudObjectId].Value.ToString();
					} catch { }
					if (szObjectId != string.Empty) {
						bRet = true;
					}
				}
			} catch { }
			return bRet;
		}
		#endregion
	}
}
