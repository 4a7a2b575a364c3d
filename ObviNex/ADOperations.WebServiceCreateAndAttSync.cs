/*
 * Creates or links directory objects (users, contacts, groups) in a remote service through
 * serviceClient, and pushes attribute changes to objects that are already linked. CreateUserEx
 * first asks CheckIdentityExistInEx whether a matching remote object exists. If one exists but is
 * not yet tied to the local GUID, it asks the service to map it. If none exists and creation is
 * enabled, it sends a create request using a suffix from GetSuffix, then records the new link in a
 * local SQLite store through AddLinkingInDB. CloudADAttSyncEx removes the linking, membership and
 * photo entries from an attribute dictionary and sends the rest in one update call. The methods
 * share serviceClient, oRegVal, instanceName and log, and CreateUserEx and CloudADAttSyncEx log
 * exceptions and return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// Function to create user in AD
        /// </summary>
        /// <param name="szNewUserName">User cn as a combination of max chars from first name and last name</param>
        /// <param name="szNewUserPassword"></param>
        /// <param name="szLocalUserGUID"></param>
        /// <param name="szUserUPN"></param>
        /// <param name="szCommonName"></param>
        /// <param name="szObjectType"></param>
        /// <param name="szGroupType"></param>
        /// <param name="szCloudUserGUID"></param>
        /// <param name="szCloudUserName"></param>
        /// <param name="bIsMapped"></param>
        /// <param name="bUserCreationEnabled"></param>
        /// <param name="bUserRenameEnabled"></param>
        /// <param name="szLocalUserCN"></param>
        /// <returns></returns>
        private bool CreateUserEx(string szNewUserName,
                            string szNewUserPassword,
                            string szLocalUserGUID,
                            string szUserUPN,
                            string szCommonName,
                            string szObjectType,
                            string szGroupType,
                            ref string szCloudUserGUID,
                            ref string szCloudUserName,
                            ref bool bIsMapped,
                            bool bUserCreationEnabled,
                            bool bUserRenameEnabled,
                            string szLocalUserCN)
        {
            bool bRetVal = false;
            // bIsMapped becomes true only when this call performs a new mapping. An object that is
            // already linked returns true with bIsMapped still false.
            bIsMapped = false;
            string szUserPrincipalName = szUserUPN;
            string szLogCN = "";
            Logging objLog = null;
            try
            {
                // When creation is enabled, a separate per-call log is opened and the finally
                // block closes it later. Otherwise the shared log is reused and this method never
                // closes it.
                if (bUserCreationEnabled)
                    InitiateLogging((string)GetResourceText(2044), ref objLog);
                else
                    objLog = log;

                // Contacts send no SAM account name, so it stays empty, and their log entries use
                // the common name. Every other type uses szNewUserName for both.
                string szSamAccountName = "";
                if (szObjectType.ToUpper() != ObjectTypesAndAttributes.szContactObjectType)
                    szSamAccountName = szLogCN = szNewUserName;
                else
                    szLogCN = szCommonName;

                ObbeLix.ObjectResponseModel result = null;

                if (szObjectType.ToUpper() == ObjectTypesAndAttributes.szUserObjectType)
                {
                    bool bAlreadyMapped = true;
                    string szRetUserGUID = "";
                    string szRetCN = "";
                    string szRetSamAccntName = "";

                    if (!string.IsNullOrEmpty(szUserUPN) && !string.IsNullOrEmpty(oRegVal.DefaultSuffix))
                    {
                        string szUPNPrefix = szUserUPN.Split('@')[0];
                        szUserPrincipalName = szUPNPrefix + (string)GetResourceText(5302) + oRegVal.DefaultSuffix;
                    }

                    // Users are looked up by their original UPN. On a hit, the remote GUID and SAM
                    // name are copied to the ref outputs before deciding whether mapping is
                    // needed.
                    if (CheckIdentityExistInEx(szUserUPN, szLocalUserGUID, szNewUserName, true, ref szRetUserGUID, ref szRetCN, ref szRetSamAccntName, ref bAlreadyMapped, (string)GetResourceText(1274)))
                    {
                        szCloudUserGUID = szRetUserGUID;
                        szCloudUserName = szRetSamAccntName;
                        // The remote object already points at this local GUID, so no mapping call
                        // is made.
                        if (bAlreadyMapped)
                            return true;

                        // Links the existing remote object to the local GUID, naming it by the
                        // identifier the lookup returned.
                        ObbeLix.MapObjectModel objMapModel = new ObbeLix.MapObjectModel();
                        objMapModel.LocalGUID = szLocalUserGUID;
                        objMapModel.UniqueIdentifier = szCloudUserName;
                        objMapModel.ObjectType = szObjectType;
                        result = serviceClient.MapExternalObject(objMapModel);

                        if (result.IsSuccess && objLog != null)
                        {
                            objLog.Log(Logging.actType.UserMapping,
                                szNewUserName,
                                szCloudUserName,
                                Logging.resType.Success,
                                string.Concat(new string[] { szObjectType, (string)GetResourceText(5114), szNewUserName, (string)GetResourceText(5122), szCloudUserName, (string)GetResourceText(5188) }));

                            // Only the per-call log opened above is closed here; the shared log is
                            // left open.
                            if (bUserCreationEnabled)
                                objLog.Close();
                        }

                        // Both the return value and bIsMapped come from the mapping call, so a
                        // failed mapping returns false without trying to create the object.
                        bIsMapped = result.IsSuccess;
                        return result.IsSuccess;
                    }
                }

                // Contacts are looked up by common name rather than UPN.
                if (szObjectType.ToUpper() == ObjectTypesAndAttributes.szContactObjectType)
                {
                    bool bAlreadyMapped = true;
                    string szRetUserGUID = "";
                    string szRetCN = "";
                    string szRetSamAccntName = "";

                    if (CheckIdentityExistInEx(szCommonName, szLocalUserGUID, szNewUserName, true, ref szRetUserGUID, ref szRetCN, ref szRetSamAccntName, ref bAlreadyMapped, (string)GetResourceText(11052)))
                    {
                        szCloudUserGUID = szRetUserGUID;
                        // CheckIdentityExistInEx fills the CN and SAM outputs with the same
                        // UniqueIdentifier, so taking the CN here gives the same value as the user
                        // branch.
                        szCloudUserName = szRetCN;
                        if (bAlreadyMapped)
                            return true;

                        ObbeLix.MapObjectModel objMapModel = new ObbeLix.MapObjectModel();
                        objMapModel.LocalGUID = szLocalUserGUID;
                        objMapModel.UniqueIdentifier = szCloudUserName;
                        objMapModel.ObjectType = szObjectType;
                        result = serviceClient.MapExternalObject(objMapModel);

                        if (result.IsSuccess && objLog != null)
                        {
                            objLog.Log(Logging.actType.UserMapping,
                                szCommonName,
                                szCloudUserName,
                                Logging.resType.Success,
                                string.Concat(new string[] { szObjectType, (string)GetResourceText(5114), szCommonName, (string)GetResourceText(5194), szCloudUserName, (string)GetResourceText(5188) }));

                            if (bUserCreationEnabled)
                                objLog.Close();
                        }

                        bIsMapped = result.IsSuccess;
                        return result.IsSuccess;
                    }
                }

                // Groups are looked up by szNewUserName, but the mapping log entry below names
                // them by szCommonName.
                if (szObjectType.ToUpper() == ObjectTypesAndAttributes.szGroupObjectType)
                {
                    bool bAlreadyMapped = true;
                    string szRetUserGUID = "";
                    string szRetCN = "";
                    string szRetSamAccntName = "";

                    if (CheckIdentityExistInEx(szNewUserName, szLocalUserGUID, szNewUserName, true, ref szRetUserGUID, ref szRetCN, ref szRetSamAccntName, ref bAlreadyMapped, (string)GetResourceText(3880)))
                    {
                        szCloudUserGUID = szRetUserGUID;
                        szCloudUserName = szRetCN;
                        if (bAlreadyMapped)
                            return true;

                        // Map and attach group
                        ObbeLix.MapObjectModel objMapModel = new ObbeLix.MapObjectModel();
                        objMapModel.LocalGUID = szLocalUserGUID;
                        objMapModel.UniqueIdentifier = szCloudUserName;
                        objMapModel.ObjectType = szObjectType;
                        result = serviceClient.MapExternalObject(objMapModel);

                        if (result.IsSuccess && objLog != null)
                        {
                            objLog.Log(Logging.actType.UserMapping,
                                szCommonName,
                                szCloudUserName,
                                Logging.resType.Success,
                                string.Concat(new string[] { szObjectType, (string)GetResourceText(5114), szCommonName, (string)GetResourceText(5194), szCloudUserName, (string)GetResourceText(5188) }));

                            if (bUserCreationEnabled)
                                objLog.Close();
                        }

                        bIsMapped = result.IsSuccess;
                        return result.IsSuccess;
                    }
                }

                // Control reaches this point when no lookup found a remote object, or when the
                // type is none of user, contact or group. Without creation enabled the method
                // stops here with false.
                if (!bUserCreationEnabled)
                    return false;

                // Only users with an exactly empty password get a generated one; a null password
                // is not replaced, and other types keep whatever was passed.
                if (szNewUserPassword == "" && string.Equals(szObjectType.ToUpper(), ObjectTypesAndAttributes.szUserObjectType))
                {
                    szNewUserPassword = GetRandomPassword(22);
                }

                // The create request carries the type in lower case, even though every comparison
                // in this file uses ToUpper.
                ObbeLix.CreateObjectModel objCreateModel = new ObbeLix.CreateObjectModel();
                objCreateModel.CommonName = szCommonName;
                objCreateModel.UserPassword = szNewUserPassword;
                objCreateModel.SAMAccountName = szSamAccountName;
                objCreateModel.LocalGUID = szLocalUserGUID;
                objCreateModel.ObjectType = szObjectType.ToLowerInvariant();
                objCreateModel.GroupType = szGroupType;
                objCreateModel.UserPrincipalName = szUserPrincipalName;
                // GetSuffix returns an empty string when the configured pattern cannot be
                // generated, so the request may go out with no suffix.
                objCreateModel.Suffix = GetSuffix(oRegVal);
                result = serviceClient.CreateObject(objCreateModel);

                if (result.IsSuccess)
                {
                    bRetVal = true;
                    // The remote GUID and identifier become the caller's outputs. LocalGUID is
                    // written into the response because AddLinkingInDB reads it from there.
                    szCloudUserGUID = result.CloudGUID;
                    szCloudUserName = result.UniqueIdentifier;
                    result.LocalGUID = szLocalUserGUID;

                    // The local link is skipped when the lower-cased instance name equals a
                    // resource-text value.
                    if (!string.Equals(instanceName.ToLowerInvariant(), (string)GetResourceText(11070)))
                        AddLinkingInDB(result, true);

                    if (objLog != null)
                    {
                        objLog.Log(Logging.actType.UserMapping,
                            szNewUserName,
                            szCloudUserName,
                            Logging.resType.Success,
                            string.Concat(new string[] { szObjectType, (string)GetResourceText(5114), szNewUserName, (string)GetResourceText(5122), szCloudUserName, (string)GetResourceText(5188) }));

                        if (bUserCreationEnabled)
                            objLog.Close();
                    }

                    // Two success entries go to the shared log, separate from the mapping entry
                    // written to the per-call log.
                    if (log != null)
                    {
                        log.Log(Logging.actType.UserCreateSync,
                            szLogCN,
                            szCloudUserName,
                            Logging.resType.Success,
                            (string)GetResourceText(5480));

                        log.Log(Logging.actType.UserCreateSync,
                            szLogCN,
                            szCloudUserName,
                            Logging.resType.Success,
                            szObjectType + (string)GetResourceText(5114) + szLogCN + (string)GetResourceText(5718));
                    }
                }
                else
                {
                    // The service's ErrorMessage is appended so the log shows why creation failed,
                    // and the method returns false.
                    log.Log(Logging.actType.UserCreateSync,
                        szLogCN,
                        szCloudUserName,
                        Logging.resType.Error,
                        string.Concat(new string[] { szObjectType, (string)GetResourceText(5114), szLogCN, (string)GetResourceText(11088), result.ErrorMessage }));
                    if (bUserCreationEnabled && objLog != null)
                        objLog.Close();
                }
            }
            catch (System.Exception Ex)
            {
                // Any exception, including one from AddLinkingInDB, makes the method return false
                // after logging the message.
                bRetVal = false;
                if (log != null)
                    log.Log(Logging.actType.UserCreateSync,
                        szLogCN,
                        szCloudUserName,
                        Logging.resType.Exception,
                        Ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns in the mapping branches, so the
                // per-call log is closed even when no branch closed it.
                if (bUserCreationEnabled && objLog != null)
                    objLog.Close();
            }
            return bRetVal;
        }

        private void AddLinkingInDB(ObbeLix.ObjectResponseModel objInfo, bool isCloudLinking = true)
        {
            // The link is keyed by the remote UniqueIdentifier and the LocalGUID set by the
            // caller. isCloudLinking is passed through unchanged.
            string accountName = objInfo.UniqueIdentifier;
            // A new SQLite connection is opened for each call, for the installation path and
            // instance, and closed right after the single write.
            SQLite objSqlite = new SQLite(oRegVal.InstallationPath, instanceName, false);

            objSqlite.SetLinkedUserGUID(accountName, objInfo.LocalGUID, isCloudLinking);
            objSqlite.Close();
        }

        /// <summary>
        /// Gets the suffix from the regex value present in registry.
        /// </summary>
        /// <param name="reg">The registry values.</param>
        /// <returns></returns>
        private string GetSuffix(RegistryValues reg)
        {
            string suffix = string.Empty;
            try
            {
                // Xeger produces a random string that matches the ObjSyncCreateRegex pattern; for
                // example, the pattern "[a-z]{3}" could yield "qwe". Any exception, such as an
                // invalid pattern, is swallowed and the suffix stays empty.
                Fare.Xeger generator = new Fare.Xeger(reg.ObjSyncCreateRegex.ToString());
                suffix = generator.Generate();
            }
            catch
            {
            }

            return suffix;
        }

        /// <summary>
        /// Function to check whether Identity ( UPN, SamAccount, CommonName) exist in Extended remote
        /// </summary>
        /// <param name="szIdentity"></param>
        /// <param name="szLocalUserGUID"></param>
        /// <param name="szSamAccountName"></param>
        /// <param name="bDoMapping"></param>
        /// <param name="szCloudUserGUID"></param>
        /// <param name="szCloudUserCN"></param>
        /// <param name="szCloudSamAccntName"></param>
        /// <returns>if object exist, returns true, otherwise returns false.</returns>
        private bool CheckIdentityExistInEx(string szIdentity,
                                            string szLocalUserGUID,
                                            string szSamAccountName,
                                            bool bDoMapping,
                                            ref string szCloudUserGUID, ref string szCloudUserCN,
                                            ref string szCloudSamAccntName, ref bool bIsAlreadyMapped, string objectType = "user")
        {
            ObbeLix.ObjectTemplateModel objTemplate;
            ObbeLix.ObjectResponseModel result;
            bool bRetVal = false;
            try
            {

                // The lookup template combines the local GUID, the identity (a UPN, common name or
                // name, depending on the caller) and the object type. The type defaults to "user"
                // when the caller omits it.
                objTemplate = new ObbeLix.ObjectTemplateModel();
                objTemplate.LocalGUID = szLocalUserGUID;
                objTemplate.UniqueIdentifier = szIdentity;
                objTemplate.ObjectType = objectType;

                result = serviceClient.GetObjectDetails(objTemplate);

                // The service's success flag decides the result: success means a remote object
                // matched.
                bRetVal = result.IsSuccess;

                if (bRetVal)
                {
                    szCloudUserGUID = result.CloudGUID;
                    // The CN and SAM outputs both receive the same remote UniqueIdentifier.
                    szCloudSamAccntName = szCloudUserCN = result.UniqueIdentifier;
                    // The object counts as already mapped when the remote side's local GUID equals
                    // ours, ignoring case. For example, "AB12-CD" and "ab12-cd" match.
                    bIsAlreadyMapped = string.Equals(result.LocalGUID, szLocalUserGUID, StringComparison.OrdinalIgnoreCase);

                    // The informational entry is written only when bDoMapping is false; every call
                    // in this file passes true.
                    if (!bDoMapping)
                        log.Log(Logging.actType.UserMapping, szIdentity, (string)GetResourceText(9160), Logging.resType.Information);

                    bRetVal = true;
                }
                else
                {
                    // A miss is logged as information and the method returns false, which lets
                    // CreateUserEx fall through to creation.
                    log.Log(Logging.actType.UserMapping, szIdentity, (string)GetResourceText(9094), Logging.resType.Information);
                }
            }
            catch (System.Exception)
            {
            }
            return bRetVal;
        }

        /// <summary>
        /// Function to perform Attribute Synchronization in Cloud Extended
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="szLoggingUserName"></param>
        /// <param name="szUserAttr"></param>
        /// <param name="szCloudUserName"></param>
        /// <param name="szObjectType"></param>
        /// <param name="targetCN"></param>
        /// <param name="targetGUID"></param>
        /// <returns></returns>
        private bool CloudADAttSyncEx(Dictionary<string, string> dictionary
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
            // When no linking attribute matches the object type, the log type stays AttSyncUnknown
            // and cloudUserGUID stays empty, yet the update is still sent.
            Logging.actType eActionType = Logging.actType.AttSyncUnknown;
            try
            {
                string cloudUserGUID = "";
                // The linking attribute holds the remote GUID. It is taken out so it is not sent
                // as a property to update, and the removal changes the caller's dictionary. Only
                // the user branch also writes targetGUID.
                if (szObjectType.ToUpper() == ObjectTypesAndAttributes.szUserObjectType && dictionary.ContainsKey(oRegVal.UserLinkingAttribute))
                {
                    cloudUserGUID = targetGUID = dictionary[oRegVal.UserLinkingAttribute];
                    dictionary.Remove(oRegVal.UserLinkingAttribute);
                    eActionType = Logging.actType.AttSyncUser;
                }
                else if (szObjectType.ToUpper() == ObjectTypesAndAttributes.szGroupObjectType && dictionary.ContainsKey(oRegVal.GroupLinkingAttribute))
                {
                    cloudUserGUID = dictionary[oRegVal.GroupLinkingAttribute];
                    dictionary.Remove(oRegVal.GroupLinkingAttribute);
                    eActionType = Logging.actType.AttSyncGroup;
                }
                else if (szObjectType.ToUpper() == ObjectTypesAndAttributes.szContactObjectType && dictionary.ContainsKey(oRegVal.ContactLinkingAttribute))
                {
                    cloudUserGUID = dictionary[oRegVal.ContactLinkingAttribute];
                    dictionary.Remove(oRegVal.ContactLinkingAttribute);
                    eActionType = Logging.actType.AttSyncContact;
                }

                // Both spellings of the membership key are removed because ContainsKey matches
                // exact keys. Group members travel separately in GroupMembersCloudGUIDs.
                if (dictionary.ContainsKey(ObjectTypesAndAttributes.szATTRMemberofLowerCase))
                {
                    dictionary.Remove(ObjectTypesAndAttributes.szATTRMemberofLowerCase);
                }
                
                // The thumbnail entry is kept only when its value is the string "32" and is
                // removed otherwise. The photo itself travels separately in ThumbnailPhotoBytes.
                if (dictionary.ContainsKey(ObjectTypesAndAttributes.szATTRThumbnailPhoto) && dictionary[ObjectTypesAndAttributes.szATTRThumbnailPhoto].ToString() != "32")
                {
                    dictionary.Remove(ObjectTypesAndAttributes.szATTRThumbnailPhoto);
                }

                if (dictionary.ContainsKey(ObjectTypesAndAttributes.szATTRMemberOf))
                {
                    dictionary.Remove(ObjectTypesAndAttributes.szATTRMemberOf);
                }

                // The attribute names are copied into a list that becomes PropertiesList. A null
                // array throws here, and the catch below turns that into a false return.
                List<string> li = new List<string>(szUserAttr);

                ObbeLix.ObjectPropertiesUpdateModel obj = new ObbeLix.ObjectPropertiesUpdateModel();
                obj.CloudGUID = cloudUserGUID;
                // LocalGUID is left empty, so the update names its target only by CloudGUID.
                obj.LocalGUID = "";
                obj.ThumbnailPhotoBytes = thumbnailPhotoBytes;
                obj.GroupMembersCloudGUIDs = liCloudUsersGUIDs;
                obj.PropertiesToUpdate = dictionary;
                obj.PropertiesList = li;
                obj.ObjectType = szObjectType;

                // A failed status is turned into an exception so the catch logs the service's
                // ErrorMessage with the Exception result type.
                ObbeLix.StatusModel oStatus = serviceClient.UpdateObject(obj);
                if (!oStatus.IsSuccess)
                    throw new System.Exception(oStatus.ErrorMessage);

                bRetVal = true;
                // The success entry has an empty message. szCloudUserName and targetCN are ref
                // parameters but are only read here, never assigned.
                if (log != null)
                    log.Log(eActionType, szLoggingUserName, szCloudUserName, Logging.resType.Success, "");
            }
            catch (System.Exception Ex)
            {
                if (log != null)
                    log.Log(eActionType, szLoggingUserName, szCloudUserName, Logging.resType.Exception, Ex.Message);
                bRetVal = false;
            }
            return bRetVal;
        }
    }
}
