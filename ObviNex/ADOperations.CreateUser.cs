/*
 * Links a local security principal to a cloud Active Directory, either by mapping it onto an
 * existing cloud object or by creating a new one. CreateUser first looks for a mappable cloud
 * object by UPN for the USR type or by common name for the UL type, and returns early when it
 * finds one. Otherwise, if creation is allowed, it picks a free sAMAccountName and CN, chooses the
 * container from the configured sub-OUs, derives the cloud UPN suffix, and adds the object. USR
 * objects then get a password through a second binding by GUID, and a failure there passes the
 * object to DeleteCloudUser. The outcome comes back through the return value and the ref
 * parameters.
 */
using System;
using System.DirectoryServices;
using System.Threading;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// Returns true when the principal was mapped to an existing cloud object, or was created
        /// and, for USR, given a password. Returns false when creation is disabled and nothing was
        /// mapped, when the target UPN is taken, or on any failure. bIsMapped is true only on the
        /// mapping paths. szCloudUserGUID and szCloudUserName receive the found or created object's
        /// values, so after a late failure they can still hold values from a partly completed
        /// creation.
        /// </summary>
        private bool CreateUser(string szNewUserName, string szNewUserPassword, string szLocalUserGUID, string szUserUPN,
            string szCommonName, string szObjectType,string szGroupType, ref string szCloudUserGUID, ref string szCloudUserName,ref bool bIsMapped,bool bUserCreationEnabled,
            bool bUserRenameEnabled,string szLocalUserCN)
        {

            string szTargetUserUPN;
            // Name used in creation log entries: the free sAMAccountName, or the common name for
            // UL. It stays empty if an exception occurs before it is set, so the outer catch then
            // logs with an empty alias.
            string szTargetAlias = "";

            bool bRetVal = false;

            // Reset first so that every return except the mapping ones reports false.
            bIsMapped = false;

            // Falls back to the new user name when the UPN has no '@': IndexOf returns -1,
            // Substring(0, -1) throws, and the empty catch keeps this value. For a UPN such as
            // name@suffix the next step keeps only "name", which later gets a cloud suffix.
            szTargetUserUPN = szNewUserName;
            try
            {
                szTargetUserUPN = szUserUPN.Substring(0, szUserUPN.IndexOf('@'));

            }
            catch { }

            try
            {
                // The type string is upper-cased before each comparison with the
                // SecurityPrincipalType constants. Only USR and UL try a mapping first; UG goes
                // straight to the creation steps.
                if (szObjectType.ToUpper().Equals(SecurityPrincipalType.USR))
                {
                    //Find User by UPN
                    bool bIsUPNExist = true;
                    string szCloudUserGUIDFound = "";
                    string szCloudUserCNFound="", szCloudUserNameFound="";
                    // When the lookup succeeds and leaves bIsUPNExist false, the GUID, CN and name
                    // it found describe the cloud object that this local user is mapped to. Any
                    // other outcome falls through to creation.
                    if (CheckUPNExistInAD(szUserUPN, szLocalUserGUID, true, ref szCloudUserGUIDFound, ref szCloudUserCNFound, ref szCloudUserNameFound,ref bIsUPNExist))
                    {
                        if (!bIsUPNExist)
                        {
                            if (bUserRenameEnabled)
                            {
                                // A rename happens only when a local CN is given and differs from
                                // the cloud CN, so an empty local CN never replaces the cloud
                                // name.
                                if (szLocalUserCN != String.Empty && szLocalUserCN != szCloudUserCNFound)
                                {
                                    RenameCloudUser(szCloudUserGUIDFound, szCloudUserCNFound, szLocalUserCN);
                                }
                            }
                            szCloudUserGUID = szCloudUserGUIDFound;
                            szCloudUserName = szCloudUserNameFound;
                            // Map this local user to specified cloud user
                            Logging log = null;
                            // With creation enabled, a separate log on UserListPath is opened here
                            // and closed after the entry is written. Otherwise the instance log is
                            // used and left open.
                            if (bUserCreationEnabled)
                            {
                                InitiateLogging(UserListPath, ref log);
                            }
                            else
                            {
                                log = this.log;
                            }
                            if (log != null)
                            {
                                log.Log(Logging.actType.UserMapping, szNewUserName, szCloudUserName, Logging.resType.Success, szObjectType + " -  "+ szNewUserName + " has mapped with cloud user " + szCloudUserName + "" );
                                if (bUserCreationEnabled)
                                {
                                    log.Close();
                                }
                            }
                            // Mapping ends the call: nothing is created, and true is returned with
                            // bIsMapped set.
                            bIsMapped = true;
                            return true;
                        }
                    }
                }
                else if (szObjectType.ToUpper().Equals(SecurityPrincipalType.UL))
                {
                    //Find User by CN
                    bool bIsCNExist = true;
                    string szCloudUserGUIDFound = "";
                    string szCloudUserNameFound = "";
                    // UL objects are matched by common name rather than by UPN, and a match is
                    // mapped without any rename.
                    if (CheckCNExistence(szCommonName, szLocalUserGUID, true, ref szCloudUserGUIDFound, ref szCloudUserNameFound, ref bIsCNExist))
                    {
                        if (!bIsCNExist)
                        {
                            szCloudUserGUID = szCloudUserGUIDFound;
                            szCloudUserName = szCloudUserNameFound;
                            // Map this local user to specified cloud user
                            Logging log = null;
                            if (bUserCreationEnabled)
                            {
                                InitiateLogging(UserListPath, ref log);
                            }
                            else
                            {
                                log = this.log;
                            }
                            if (log != null)
                            {
                                log.Log(Logging.actType.UserMapping, szCommonName, szCloudUserName, Logging.resType.Success, szObjectType + " -  " + szCommonName + " has mapped with cloud user " + szCloudUserName + "");
                                if (bUserCreationEnabled)
                                {
                                    log.Close();
                                }
                            }
                            bIsMapped = true;
                            return true;
                        }
                    }

                }
                
                // Past this point no mapping was found. With creation disabled, the call reports
                // false without creating anything.
                if(!bUserCreationEnabled)
                {
                    return false;
                }
                
                string szAvailableSAMAccountName = "";
                // Non-UL objects get a free sAMAccountName derived from the new user name, and it
                // also serves as the log alias. UL objects get no sAMAccountName and are logged
                // under the common name passed in.
                if (!szObjectType.ToUpper().Equals(SecurityPrincipalType.UL))
                {
                    szAvailableSAMAccountName = GetAvailableSAMAccountName(szNewUserName);
                    szTargetAlias = szAvailableSAMAccountName;
                }
                else
                {
                    szTargetAlias = szCommonName;
                }
                // The relative name of the new entry comes from GetAvailableCN on the common name,
                // separately from the sAMAccountName choice.
                string szAvailableCN = GetAvailableCN(szCommonName);

                string ldapConnectionPath = "";
                // Each type goes to its own configured sub-OU under the cloud root, or to the root
                // itself when that setting is empty. Example: CloudSubOUUsers "Staff" with root
                // "DC=example,DC=com" gives "OU=Staff,DC=example,DC=com". A type that matches no
                // case leaves the path empty.
                switch (szObjectType.ToUpper())
                {
                    case (SecurityPrincipalType.USR):
                        ldapConnectionPath = (oRegVal.CloudSubOUUsers == "" ?
                            oRegVal.CloudADRootPath :
                            String.Format("OU={0},{1}", oRegVal.CloudSubOUUsers, oRegVal.CloudADRootPath));
                        break;
                    case (SecurityPrincipalType.UG):
                        ldapConnectionPath = (oRegVal.CloudSubOUGroups == "" ?
                            oRegVal.CloudADRootPath :
                            String.Format("OU={0},{1}", oRegVal.CloudSubOUGroups, oRegVal.CloudADRootPath));
                        break;
                    case (SecurityPrincipalType.UL):
                        ldapConnectionPath = (oRegVal.CloudSubOUContacts == "" ?
                            oRegVal.CloudADRootPath :
                            String.Format("OU={0},{1}", oRegVal.CloudSubOUContacts, oRegVal.CloudADRootPath));
                        break;
                }
                String szConnectionString = String.Format("LDAP://{0}/{1}", oRegVal.CloudADDomain, ldapConnectionPath);
                // Creating LDAP connection path.
                DirectoryEntry oDEForNewUser = new DirectoryEntry(szConnectionString, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType);
                
                        try
                        {
                            // Suffix rewriting applies only to USR objects, and only when a
                            // default suffix is configured or the container entry has
                            // proxyAddresses values. If neither holds, the target keeps the bare
                            // name part with no '@', and that value is what gets compared, checked
                            // and written as userPrincipalName.
                            if (szObjectType.ToUpper().Equals(SecurityPrincipalType.USR) && (oRegVal.DefaultSuffix != String.Empty || oDEForNewUser.Properties["proxyAddresses"]!= null && oDEForNewUser.Properties["proxyAddresses"].Count > 0))
                            {
                                // Ensuring that same domain name is set in the cloud
                                String szDomain = "";
                                // szDomain is the local UPN's suffix, and it stays empty when the
                                // UPN has no '@'.
                                int atIndex = szUserUPN.IndexOf('@');
                                if (atIndex != -1)
                                {
                                    szDomain = szUserUPN.Substring(atIndex + 1);
                                }

                                // override on the local primary UPN
                                if (oRegVal.DefaultSuffix != String.Empty)
                                   szTargetUserUPN = szTargetUserUPN + "@" + oRegVal.DefaultSuffix;
                                else
                                {
                                    // Without a default suffix, the first proxyAddresses value
                                    // becomes the suffix, and the loop below swaps in any value
                                    // equal to the local suffix, ignoring case. Example: with
                                    // values [s1, s2] and a local UPN ending in "@S2", the result
                                    // is name@s2; with no match, name@s1 stays. A configured
                                    // DefaultSuffix takes precedence over both.
                                    szTargetUserUPN = szTargetUserUPN + "@" + oDEForNewUser.Properties["proxyAddresses"][0].ToString();

                                    // Check for matching domain name in the proxyAddress 
                                    for (int i = 0; i < oDEForNewUser.Properties["proxyAddresses"].Count; i++)
                                    {
                                        String szEmailDomainName = oDEForNewUser.Properties["proxyAddresses"][i].ToString();
                                        if (szEmailDomainName.ToLower().Equals(szDomain.ToLower()))
                                        {
                                            // Split('@')[0] recovers the name part already built,
                                            // so only the suffix changes. The first matching value
                                            // ends the search.
                                            szTargetUserUPN = szTargetUserUPN.Split('@')[0] + "@" + oDEForNewUser.Properties["proxyAddresses"][i].ToString();

                                            break;
                                        }
                                    }
                                }
                            }
                            // Check username is available in cloud or not in the format username@domain
                            if (!szTargetUserUPN.ToLower().Equals(szUserUPN.ToLower()) &&
                                szObjectType.ToUpper().Equals(SecurityPrincipalType.USR))
                            {
                                bool bIsUPNExist = true;
                                string szCloudUserGUIDFound = "";
                                string szCloudUserCNFound="", szCloudUserNameFound="";
                                // When the rewritten UPN differs from the local one, the cloud is
                                // searched again under the new UPN, so a user already present
                                // under that suffix is mapped rather than created twice. This
                                // block mirrors the earlier mapping branch, including the optional
                                // rename.
                                if (CheckUPNExistInAD(szTargetUserUPN, szLocalUserGUID, true, ref szCloudUserGUIDFound, ref szCloudUserCNFound, ref szCloudUserNameFound,ref bIsUPNExist))
                                {
                                    if (!bIsUPNExist)
                                    {
                                        if (bUserRenameEnabled)
                                        {
                                            if (szLocalUserCN != String.Empty && szLocalUserCN != szCloudUserCNFound)
                                            {
                                                RenameCloudUser(szCloudUserGUIDFound, szCloudUserCNFound, szLocalUserCN);
                                            }
                                        }
                                        szCloudUserGUID = szCloudUserGUIDFound;
                                        szCloudUserName = szCloudUserNameFound;
                                        // Map this local user to specified cloud user
                                        Logging log = null;
                                        // Creation is known to be enabled here, because the
                                        // disabled case returned earlier, so this always takes the
                                        // InitiateLogging path.
                                        if (bUserCreationEnabled)
                                        {
                                            InitiateLogging(UserListPath, ref log);
                                        }
                                        else
                                        {
                                            log = this.log;
                                        }
                                        if (log != null)
                                        {
                                            log.Log(Logging.actType.UserMapping, szNewUserName, szCloudUserName, Logging.resType.Success, szObjectType + " -  " + szNewUserName + " has mapped with cloud user " + szCloudUserName + "");
                                            if (bUserCreationEnabled)
                                            {
                                                log.Close();
                                            }
                                        }
                                        bIsMapped = true;
                                        return true;
                                    }
                                }

                            }
                            // Checks for availability of username in the cloud or in the intermediate db.
                            if (szObjectType.ToUpper().Equals(SecurityPrincipalType.UG) ||
                                szObjectType.ToUpper().Equals(SecurityPrincipalType.UL) ||
                                (szObjectType.ToUpper().Equals(SecurityPrincipalType.USR)
                                && !CheckUPNExistence(szTargetUserUPN)))
                            {
                                // Reached for UG and UL unconditionally, and for USR only when
                                // CheckUPNExistence reports the target UPN as free. A taken UPN,
                                // or a type other than these three, goes to the "already exists"
                                // branch instead.
                                DirectoryEntry oNewUser = null;
                                try
                                {
                                    // The entry is added under the container as "CN=" plus the
                                    // free CN, with the lowercased type string as its schema
                                    // class. Nothing reaches the directory until CommitChanges.
                                    oNewUser = oDEForNewUser.Children.Add(("CN=" + szAvailableCN), szObjectType.ToLower());

                                    // If the new user is a user then add all the attributes.
                                    // If new user is a group then add only SamAccountName and the necessary attributes.
                                    if (szObjectType.ToUpper().Equals(SecurityPrincipalType.USR))
                                    {
                                        oNewUser.Properties["sAMAccountName"].Value = szAvailableSAMAccountName;

                                        // The "default" instance, compared ignoring case, stores
                                        // the local GUID directly on the cloud object in the
                                        // configured linking attribute. Any other instance records
                                        // the link in its SQLite database instead, and for users
                                        // that record is keyed by the target UPN.
                                        if (instanceName.ToLower() == "default")
                                        {
                                            oNewUser.Properties[oRegVal.UserLinkingAttribute].Value = szLocalUserGUID;
                                        }
                                        else
                                        {
                                            // A new database object is created for each link write
                                            // and is handed to CloseDatabase immediately
                                            // afterwards.
                                            SQLite dbUtility = new SQLite(oRegVal.InstallationPath, instanceName, false);
                                            dbUtility.SetLinkedUserGUID(szTargetUserUPN, szLocalUserGUID, true);
                                            CloseDatabase(dbUtility);
                                        }

                                        // Write the new UPN suffix
                                        oNewUser.Properties["userPrincipalName"].Value = szTargetUserUPN;
                                        // Combines a normal account with the password-not-required
                                        // and password-never-expires flags, which lets the entry
                                        // be committed before a password exists. The password step
                                        // below writes the flags again without
                                        // password-not-required.
                                        oNewUser.Properties["userAccountControl"].Value = (int)(ADS_USER_FLAG_ENUM.ADS_UF_NORMAL_ACCOUNT | ADS_USER_FLAG_ENUM.ADS_UF_PASSWD_NOTREQD | ADS_USER_FLAG_ENUM.ADS_UF_DONT_EXPIRE_PASSWD);
                                    }
                                    else if (szObjectType.ToUpper().Equals(SecurityPrincipalType.UG))
                                    {
                                        oNewUser.Properties["sAMAccountName"].Value = szAvailableSAMAccountName;

                                        if (instanceName.ToLower() == "default")
                                        {
                                            oNewUser.Properties[oRegVal.GroupLinkingAttribute].Value = szLocalUserGUID;
                                        }
                                        else
                                        {
                                            SQLite dbUtility = new SQLite(oRegVal.InstallationPath, instanceName, false);
                                            // Groups are linked in the instance database by their
                                            // sAMAccountName, whereas users are linked by UPN.
                                            dbUtility.SetLinkedUserGUID(szAvailableSAMAccountName, szLocalUserGUID, true);
                                            CloseDatabase(dbUtility);
                                        }

                                        // Security variants combine the scope flag with the
                                        // security-enabled bit, and distribution variants use the
                                        // scope flag alone. An unrecognized szGroupType becomes a
                                        // security domain-local group.
                                        switch (szGroupType)
                                        {
                                            case Common.GroupType.SecurityGroupGlobal:
                                                oNewUser.Properties["groupType"].Value = ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_GLOBAL_GROUP |
                                                        ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED;
                                                break;
                                            case Common.GroupType.SecurityGroupUniversal:
                                                oNewUser.Properties["groupType"].Value = ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_UNIVERSAL_GROUP |
                                                        ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED;
                                                break;
                                            case Common.GroupType.SecurityGroupDomainLocal:
                                                oNewUser.Properties["groupType"].Value = ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP |
                                                        ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED;
                                                break;
                                            case Common.GroupType.DistributionDomainLocal:
                                                oNewUser.Properties["groupType"].Value = ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP;
                                                break;
                                            case Common.GroupType.DistributionGlobal:
                                                oNewUser.Properties["groupType"].Value = ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_GLOBAL_GROUP;
                                                break;
                                            case Common.GroupType.DistributionUniversal:
                                                oNewUser.Properties["groupType"].Value = ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_UNIVERSAL_GROUP;
                                                break;
                                            default:
                                                oNewUser.Properties["groupType"].Value = ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP |
                                                        ActiveDs.ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED;
                                                break;
                                        }
                                    }
                                    else if (szObjectType.ToUpper().Equals(SecurityPrincipalType.UL))
                                    {
                                        if (instanceName.ToLower() == "default")
                                        {
                                            oNewUser.Properties[oRegVal.ContactLinkingAttribute].Value = szLocalUserGUID;
                                        }
                                        else
                                        {
                                            SQLite dbUtility = new SQLite(oRegVal.InstallationPath, instanceName, false);
                                            // UL links are keyed by the alias, which for UL is the
                                            // common name passed in, not the CN picked by
                                            // GetAvailableCN.
                                            dbUtility.SetLinkedUserGUID(szTargetAlias, szLocalUserGUID, true);
                                            CloseDatabase(dbUtility);
                                        }
                                    }

                                    // Commit all the changes.
                                    oNewUser.CommitChanges();

                                    // Read back after the commit: UL objects report their cn and
                                    // all other types their sAMAccountName, as the cloud name
                                    // returned to the caller.
                                    if (!szObjectType.ToUpper().Equals(SecurityPrincipalType.UL))
                                    {
                                        szCloudUserName = oNewUser.Properties["sAMAccountName"][0].ToString();
                                    }
                                    else
                                    {
                                        szCloudUserName = oNewUser.Properties["cn"][0].ToString();
                                    }

                                    int retry = 0;
                                    while (retry < 5 && oNewUser.Guid.ToString() == "")
                                    {
                                        Thread.Sleep(1000);
                                        retry++;
                                    }
                                    // The committed entry's GUID becomes the cloud GUID returned
                                    // to the caller. It is also used below to bind to the new user
                                    // for the password step.
                                    szCloudUserGUID = oNewUser.Guid.ToString();
                                }
                                finally
                                {
                                    if (oNewUser != null)
                                    {
                                        // Disposed in finally, so the entry is released whether or
                                        // not the commit succeeded.
                                        oNewUser.Dispose();
                                    }
                                }

                                // For UG and UL, success is final at this point. For USR, the
                                // password step can still turn it back to false.
                                bRetVal = true;
                                if (szObjectType.ToUpper().Equals(SecurityPrincipalType.USR))
                                {
                                    // Create a random complex password. 
                                    // This password would be randomized so that cloud user is only enabled to login by his/her own domain account. 
                                    if (szNewUserPassword == "")
                                    {
                                        // An empty source password is replaced with a 22-character
                                        // random one from GetRandomPassword, and the substitution
                                        // is logged at Error level through the instance log.
                                        szNewUserPassword = GetRandomPassword(22);
                                        if (log != null)
                                        {
                                            log.Log(Logging.actType.UserCreateSync, szTargetAlias, szCloudUserName, Logging.resType.Error, "Source user's password was empty. created cloud password");

                                        }
                                    }

                                    // Binding to the cloud GUID.
                                    DirectoryEntry oNewUserelem = new DirectoryEntry(String.Format(Constants.ldapGuidPathFormat, oRegVal.CloudADDomain, szCloudUserGUID), oRegVal.CloudADAdmin,
                                        oRegVal.CloudADAdminPwd, cAuthType);
                                    // This new binding uses the GUID through
                                    // Constants.ldapGuidPathFormat and the cloud domain, so it
                                    // reaches the object just created without depending on the
                                    // container path or the CN.
                                    try
                                    {
                                        if (oNewUserelem != null)
                                        {
                                            // The configured password encoding is applied to this
                                            // binding before SetPassword is invoked on it.
                                            oNewUserelem.Options.PasswordEncoding = oPassEnc;
                                            // Setting password of the user.
                                            oNewUserelem.Invoke("SetPassword", new object[] { szNewUserPassword });
                                            oNewUserelem.Properties["userAccountControl"].Value = (int)(ADS_USER_FLAG_ENUM.ADS_UF_NORMAL_ACCOUNT | ADS_USER_FLAG_ENUM.ADS_UF_DONT_EXPIRE_PASSWD); // it has a password now: password-not-required (0x20) dropped

                                            // Save the set password
                                            oNewUserelem.CommitChanges();
                                            if (log != null)
                                            {
                                                log.Log(Logging.actType.UserCreateSync, szTargetAlias, szCloudUserName, Logging.resType.Success, szObjectType + " -  " + szTargetAlias + " is created in the cloud.");
                                            }
                                        }
                                        else
                                        {
                                            bRetVal = false;
                                            if (log != null)
                                            {
                                                log.Log(Logging.actType.UserCreateSync, szTargetAlias, szCloudUserName, Logging.resType.Error, "Initial entry to the Azure cloud, please refresh Arsenal Sync rules and force Sync");
                                            }

                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure while setting the password or committing
                                        // marks the call as failed, and logs both the exception
                                        // message and the inner exception text.
                                        bRetVal = false;
                                        if (log != null)
                                        {
                                            log.Log(Logging.actType.UserCreateSync, szTargetAlias, szCloudUserName, Logging.resType.Exception, "Setting cloud position failed :" + (!String.IsNullOrEmpty(ex.Message) ? ex.Message : ""));
                                            log.Log(Logging.actType.UserCreateSync, szTargetAlias, szCloudUserName, Logging.resType.Exception, "Setting cloud position exception details : " + (!String.IsNullOrEmpty(ex.InnerException?.ToString()) ? ex.InnerException.ToString() : ""));
                                        }
                                    }
                                    finally
                                    {
                                        if (oNewUserelem != null)
                                        {
                                            oNewUserelem.Dispose();
                                        }
                                    }

                                    // A USR object whose password step failed is passed to
                                    // DeleteCloudUser with the local GUID and its type.
                                    // szCloudUserName goes in by reference, so that call can
                                    // change it.
                                    if (!bRetVal)
                                    {
                                        // delete the cloud user
                                        DeleteCloudUser(szLocalUserGUID, "", szObjectType, false, ref szCloudUserName);
                                    }
                                }
                                else if (log != null)
                                {
                                    log.Log(Logging.actType.UserCreateSync, szTargetAlias, szCloudUserName, Logging.resType.Success, szObjectType + " -  " + szTargetAlias + " is created in the cloud.");
                                }
                            }
                            else
                            {
                                // Reached when the target UPN is already in use, or when the type
                                // is none of USR, UG or UL. Nothing is created, and false is
                                // returned.
                                bRetVal = false;
                                if (log != null)
                                {
                                    log.Log(Logging.actType.UserCreateSync, szNewUserName, szCloudUserName, Logging.resType.Error, szObjectType + " -  " + szTargetUserUPN + " already exists.");
                                }
                            }
                        }
                        finally
                        {
                            if (oDEForNewUser != null)
                            {
                                // The container binding is disposed on every path through the
                                // creation block, including the mapping return under the rewritten
                                // UPN.
                                oDEForNewUser.Dispose();
                            }
                        }
            }
            catch (Exception ex)
            {
                // Any exception not handled further in, including those from the lookups, the SAM
                // and CN selection or the initial binding, yields false and one log entry with the
                // exception message.
                bRetVal = false;
                if (log != null)
                {
                    log.Log(Logging.actType.UserCreateSync, szTargetAlias, szCloudUserName, Logging.resType.Exception, ex.Message);
                }
            }
            return bRetVal;
        }
    }
}
