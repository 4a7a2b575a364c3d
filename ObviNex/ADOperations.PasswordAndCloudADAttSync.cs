using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ObbeLix;

namespace ObviNex
{
    public partial class ADOperations
    {
        #region Password Sync

        /// <summary>
        /// Sets the password stored (encrypted) on each linked local user of the sync group on its cloud user.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ADPwdSync()
        {
            return PasswordSync(false);
        }

        /// <summary>
        /// Member-server variant: the link and the stored password are read from the SQLite database first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ADPwdSyncEx()
        {
            return PasswordSync(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PasswordSync(bool bLinksInDatabase)
        {
            bool bResult = false;
            int iObjectCount = 0;
            string szStartDate = GetADSyncCurrentDate();
            string szMemory = string.Empty, szNPMemory = string.Empty;
            GetServiceMemoryUsage(ref szMemory, ref szNPMemory);

            if (ADOperationInitialized)
            {
                string szUserName = "";
                InitiateLogging("PasswordSync");
                try
                {
                    if (oRegVal != null)
                    {
                        string szGroupDN = oRegVal.UniversalGroupDN;
                        if (szGroupDN == "")
                        {
                            string szRoot = oRegVal.LocalADRootPath;
                            string szBase = szRoot.Substring(szRoot.IndexOf('=') + 1, szRoot.IndexOf(',') - szRoot.IndexOf('=') - 1);
                            szGroupDN = string.Concat(GetResourceText(1014), szBase, GetResourceText(1000), GetResourceText(1024), szRoot);
                        }
                        string szLinkFilter = bLinksInDatabase ? "" : "(" + oRegVal.UserLinkingAttribute + "=*)";

                        using (DirectoryEntry oRoot = new DirectoryEntry(string.Format((string)GetResourceText(1030), oRegVal.LocalADDomain, oRegVal.LocalADRootPath), oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                        using (DirectorySearcher oSearcher = new DirectorySearcher(oRoot))
                        {
                            oSearcher.PageSize = int.MaxValue;
                            oSearcher.Filter = "(&(objectClass=user)(objectCategory=person)(memberOf=" + EscapeLdapFilterValue(szGroupDN) + ")" + szLinkFilter + ")";
                            oSearcher.PropertiesToLoad.Add(oRegVal.PwdStoringAttribute);
                            oSearcher.PropertiesToLoad.Add(oRegVal.UserLinkingAttribute);
                            oSearcher.PropertiesToLoad.Add((string)GetResourceText(1204));
                            oSearcher.PropertiesToLoad.Add((string)GetResourceText(1236));

                            using (SearchResultCollection colResults = oSearcher.FindAll())
                            {
                                bResult = true;
                                foreach (SearchResult oResult in colResults)
                                {
                                    string szCloudGUID = "", szPassword = "", szUPN = "";
                                    try
                                    {
                                        szUserName = oResult.Properties[(string)GetResourceText(1204)].Count > 0 ? oResult.Properties[(string)GetResourceText(1204)][0].ToString() : "";
                                        szUPN = oResult.Properties[(string)GetResourceText(1236)].Count > 0 ? oResult.Properties[(string)GetResourceText(1236)][0].ToString() : "";
                                        if (bLinksInDatabase)
                                        {
                                            SQLite oDB = new SQLite(oRegVal.InstallationPath, instanceName, false);
                                            szCloudGUID = oDB.GetLinkedUserGUID(szUPN, false);
                                            string szStored = oDB.GetEncryptedPassword(szUPN);
                                            oDB.Close();
                                            if (szStored != "")
                                                szPassword = DecStr(szStored);
                                        }
                                        else
                                        {
                                            szCloudGUID = oResult.Properties[oRegVal.UserLinkingAttribute][0].ToString();
                                        }
                                        if (szPassword == "" && oResult.Properties[oRegVal.PwdStoringAttribute].Count > 0)
                                            szPassword = DecStr(oResult.Properties[oRegVal.PwdStoringAttribute][0].ToString());
                                        if (szCloudGUID == "" || szPassword == "")
                                            continue;

                                        if (oRegVal.ConnectorType == (int)General.ConnectorType.Enterprise)
                                        {
                                            using (DirectoryEntry oCloudUser = new DirectoryEntry(string.Format(Constants.ldapGuidPathFormat, oRegVal.CloudADDomain, szCloudGUID), oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
                                            {
                                                oCloudUser.Options.PasswordEncoding = oPassEnc;
                                                oCloudUser.Invoke("SetPassword", new object[] { szPassword });
                                                oCloudUser.CommitChanges();
                                            }
                                        }
                                        else
                                        {
                                            UpdateUserPasswordModel oModel = new UpdateUserPasswordModel { CloudGUID = szCloudGUID, UserPassword = szPassword, UniqueIdentifier = szUPN };
                                            StatusModel oStatus = serviceClient.UpdateUserPassword(oModel);
                                            if (!oStatus.IsSuccess)
                                                throw new Exception(oStatus.ErrorMessage);
                                        }
                                        iObjectCount++;
                                        if (log != null)
                                            log.Log(Logging.actType.PwdSync, szUserName, szCloudGUID, Logging.resType.Success);
                                    }
                                    catch (Exception ex)
                                    {
                                        bResult = false;
                                        if (log != null)
                                            log.Log(Logging.actType.PwdSync, szUserName, szCloudGUID, Logging.resType.Exception, ex.Message);
                                    }
                                }
                            }
                        }
                    }
                    else if (log != null)
                    {
                        log.Log(Logging.actType.PwdSync, (string)GetResourceText(1780), "", Logging.resType.Error, (string)GetResourceText(1810));
                    }
                }
                catch (Exception ex)
                {
                    bResult = false;
                    if (log != null)
                        log.Log(Logging.actType.PwdSync, szUserName, "", Logging.resType.Exception, ex.Message);
                }

                if (log != null)
                    log.Close();
            }

            LogIterationActionDetails(iterationId, "ADPwdSync", iObjectCount, szStartDate, szMemory, szNPMemory, oRegVal != null ? oRegVal.LocalADRootPath : null);
            return bResult;
        }

        #endregion

        #region Attribute Sync (directory connector)

        /// <summary>
        /// Writes the attributes of one local object to its linked object in the cloud directory over LDAP.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CloudADAttSync(Dictionary<string, string> dictionary
                                    , string szLoggingUserName
                                    , string[] szUserAttr
                                    , List<string> liCloudUsersGUIDs
                                    , byte[] thumbnailPhotoBytes
                                    , string szObjectType
                                    , ref string szCloudUserName
                                    , ref string targetCN
                                    , ref string targetGUID)
        {
            bool bRetVal = false;
            Logging.actType eActionType = Logging.actType.AttSyncUnknown;
            try
            {
                string szLinkAttribute = oRegVal.UserLinkingAttribute;
                eActionType = Logging.actType.AttSyncUser;
                if (szObjectType.ToUpper() == ObjectTypesAndAttributes.szGroupObjectType)
                {
                    szLinkAttribute = oRegVal.GroupLinkingAttribute;
                    eActionType = Logging.actType.AttSyncGroup;
                }
                else if (szObjectType.ToUpper() == ObjectTypesAndAttributes.szContactObjectType)
                {
                    szLinkAttribute = oRegVal.ContactLinkingAttribute;
                    eActionType = Logging.actType.AttSyncContact;
                }
                string szCloudGUID = dictionary.ContainsKey(szLinkAttribute) ? dictionary[szLinkAttribute] : "";
                List<int> liMultiValued = new List<int> { 3948, 3980, 4012, 4042, 4104, 4136, 4168, 4194, 4218 };

                using (DirectoryEntry oCloudEntry = new DirectoryEntry(string.Format(Constants.ldapGuidPathFormat, oRegVal.CloudADDomain, szCloudGUID), oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
                {
                    targetGUID = oCloudEntry.Guid.ToString();
                    targetCN = oCloudEntry.Properties[Constants.attributeCN].Value.ToString();
                    szCloudUserName = targetCN;

                    foreach (KeyValuePair<string, string> kvAttribute in dictionary)
                    {
                        string szName = kvAttribute.Key;
                        if (CISComparison(szName, oRegVal.UserLinkingAttribute) || CISComparison(szName, oRegVal.GroupLinkingAttribute) || CISComparison(szName, oRegVal.ContactLinkingAttribute)
                            || CISComparison(szName, Constants.attributeCN) || CISComparison(szName, ObjectTypesAndAttributes.szATTRMemberOf) || CISComparison(szName, ObjectTypesAndAttributes.szATTRThumbnailPhoto))
                            continue;
                        if (CISComparison(szName, (string)GetResourceText(3246)))
                        {
                            if (kvAttribute.Value == false.ToString())
                                oCloudEntry.Properties[szName].Value = 0;
                        }
                        else if (kvAttribute.Value == "")
                            oCloudEntry.Properties[szName].Value = null;
                        else if (liMultiValued.Exists(id => CISComparison(szName, (string)GetResourceText(id))))
                            oCloudEntry.Properties[szName].Value = kvAttribute.Value.Split(new char[] { kvAttribute.Value[0] == ',' ? ',' : ';' }, StringSplitOptions.RemoveEmptyEntries);
                        else
                            oCloudEntry.Properties[szName].Value = kvAttribute.Value;
                    }

                    if (thumbnailPhotoBytes != null)
                        oCloudEntry.Properties[ObjectTypesAndAttributes.szATTRThumbnailPhoto].Value = thumbnailPhotoBytes;

                    if (eActionType == Logging.actType.AttSyncGroup && Array.Exists(szUserAttr, att => CISComparison(att, (string)GetResourceText(3014))))
                    {
                        List<string> liCloudUsersDNs = new List<string>();
                        GetCloudUsersDNs(liCloudUsersGUIDs, ref liCloudUsersDNs);
                        oCloudEntry.Properties[(string)GetResourceText(3014)].Value = liCloudUsersDNs.Count > 0 ? liCloudUsersDNs.ToArray() : null;
                    }

                    oCloudEntry.CommitChanges();
                }

                bRetVal = true;
                if (log != null)
                    log.Log(eActionType, szLoggingUserName, szCloudUserName, Logging.resType.Success, "");
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.Log(eActionType, szLoggingUserName, szCloudUserName, Logging.resType.Exception, ex.Message);
                bRetVal = false;
            }
            return bRetVal;
        }

        #endregion

        #region Domain Controller

        /// <summary>
        /// Reads the lockout duration (minutes) and threshold of the domain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetDomainContollerLockoutDetails(string szLdapPath, string szAdmin, string szPassword, AuthenticationTypes authType, ref long lLockoutDuration, ref int iLockoutThreshold)
        {
            try
            {
                using (DirectoryEntry oDomain = new DirectoryEntry())
                {
                    SetDirectoryEntryPath(oDomain, szLdapPath);
                    SetDirectoryEntryUsername(oDomain, szAdmin);
                    SetDirectoryEntryPassword(oDomain, szPassword);
                    SetDirectoryEntryAuthenticationType(oDomain, authType);

                    if (oDomain.Properties["lockoutDuration"].Value != null)
                        lLockoutDuration = -GetDateTimeFromLargeInteger2(oDomain.Properties["lockoutDuration"].Value) / TimeSpan.TicksPerMinute;
                    if (oDomain.Properties["lockoutThreshold"].Value != null)
                        iLockoutThreshold = Convert.ToInt32(oDomain.Properties["lockoutThreshold"].Value);
                }
            }
            catch (Exception)
            {
                // the defaults of the caller stay
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private DateTime GetDomainContollerCurrentTime(string szDomain, string szAdmin, string szPassword)
        {
            return GetDomainControllerTime(GetDomainController(new DirectoryContext(DirectoryContextType.DirectoryServer, szDomain, szAdmin, szPassword))).ToLocalTime();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetDateTimeFromLargeInteger(object largeInteger)
        {
            return ((long)GetLargeIntegerHighPart(largeInteger) << 32) | (uint)GetLargeIntegerLowPart(largeInteger);
        }

        #endregion

        /// <summary>
        /// A random password that meets the directory's complexity rules.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetRandomPassword(int iLength)
        {
            byte[] abRandom = new byte[4 * iLength];
            using (RNGCryptoServiceProvider oRandom = new RNGCryptoServiceProvider())
                oRandom.GetBytes(abRandom);
            string szPassword = "";
            while (szPassword.Length < iLength - 4)
                szPassword += Constants.szPasswordChar[(int)(BitConverter.ToUInt32(abRandom, 4 * szPassword.Length) % (uint)Constants.szPasswordChar.Length)];
            // the fixed tail gives every password a lower case letter, an upper case letter, a digit and a symbol
            return szPassword + "aZ7!".Substring(0, Math.Min(4, iLength));
        }
    }
}
