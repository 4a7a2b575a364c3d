using System;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.UI.WebControls;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// Uses the ldapDistinguishedName of an active directory object to reset the 
        /// mapped attributes
        /// </summary>
        /// <param name="szObjectDN">Distinguished name of the object</param>
        /// <param name="szMappingGuid">Receives the mapping identifier of the object</param>
        /// <param name="szObjectName">Receives the object name</param>
        /// <param name="szOjbectsToLoad">The object type of the given objectDN</param>
        /// <returns>true if successful, false if not</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ResetObjectMapping(string szObjectDN, ref string szMappingGuid, ref string szObjectName, ref string szOjbectsToLoad)
        {
            if (!this.ADOperationInitialized)
                return false;

            try
            {
                // Build the LDAP connection string to connect to the Active Directory server and initiate setup query
                string szLDAPConnectionString = LDAPConstant.ldapConnectionString + oRegVal.LocalADDomain + "/" + szObjectDN;

                using (DirectoryEntry ADObjectEntry = new DirectoryEntry(szLDAPConnectionString, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                {
                    if(ADObjectEntry.SchemaClassName.ToUpper() == LDAPConstant.userObject)
                    {
                        // Get the users linking attribute
                        szMappingGuid = Convert.ToString(ADObjectEntry.Properties[oRegVal.UserLinkingAttribute].Value);

                        #region Reset the user linking attribute

                        ADObjectEntry.Properties[oRegVal.UserLinkingAttribute].Value = null;

                        #endregion

                        // Get the users logon name (the name Form5 maps users by)
                        szObjectName = ADObjectEntry.Properties["userPrincipalName"].Value.ToString();

                        szOjbectsToLoad = "Users";
                    }
                    else if(ADObjectEntry.SchemaClassName.ToUpper() == LDAPConstant.groupObject)
                    {
                        // Get the groups linking attribute
                        szMappingGuid = Convert.ToString(ADObjectEntry.Properties[oRegVal.GroupLinkingAttribute].Value);

                        #region Reset the group linking attribute

                        ADObjectEntry.Properties[oRegVal.GroupLinkingAttribute].Value = null;

                        #endregion

                        // Get the group name
                        szObjectName = ADObjectEntry.Properties["sAMAccountName"].Value.ToString();

                        szOjbectsToLoad = "Groups";
                    }
                    else if(ADObjectEntry.SchemaClassName.ToUpper() == "CONTACT")
                    {
                        // Get the linking attribute
                        szMappingGuid = Convert.ToString(ADObjectEntry.Properties[oRegVal.ContactLinkingAttribute].Value);

                        #region Reset the linking attribute

                        ADObjectEntry.Properties[oRegVal.ContactLinkingAttribute].Value = null;

                        #endregion

                        // Get the name
                        szObjectName = ADObjectEntry.Properties["mail"].Value.ToString();

                        szOjbectsToLoad = "Contacts";
                    }
                    if (string.Equals(instanceName, CSConstants.MemberServer, StringComparison.OrdinalIgnoreCase))//the member server keeps its links in the database, not in the directory
                        using (SQLite oDB = new SQLite(oRegVal.InstallationPath, instanceName, false))
                            szMappingGuid = oDB.DeleteLinkedUser(szObjectName, false);
                    else
                        // Save the Active Directory object
                        ADObjectEntry.CommitChanges();
                }

                return true;                  
            }
            catch
            {           
                return false;
            }

        }
        /// <summary>
        /// Sets the linking attribute for LDAP object
        /// </summary>
        /// <param name="szObjectDN">Distinguished name of the object</param>
        /// <param name="szMappingGUID">MappingGUID</param>
        /// <returns>true if successful, false if not</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetLocalObjectGUID(string szObjectDN, string szMappingGUID)
        {
            if (!this.ADOperationInitialized)
                return false;

            try
            {
                // Build the LDAP connection string to connect to the Active Directory server and initiate setup query
                string szLDAPConnectionString = LDAPConstant.ldapConnectionString + oRegVal.LocalADDomain + "/" + szObjectDN;

                using (DirectoryEntry ADObjectEntry = new DirectoryEntry(szLDAPConnectionString, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                {
                    if (string.Equals(instanceName, CSConstants.MemberServer, StringComparison.OrdinalIgnoreCase))//the member server keeps its links in the database
                        using (SQLite oDB = new SQLite(oRegVal.InstallationPath, instanceName, false))
                            oDB.SetLinkedUserGUID(Convert.ToString(ADObjectEntry.Properties[ADObjectEntry.SchemaClassName.ToUpper() == LDAPConstant.userObject ? "userPrincipalName" : ADObjectEntry.SchemaClassName.ToUpper() == LDAPConstant.groupObject ? "sAMAccountName" : "mail"].Value), szMappingGUID, false);
                    else if (ADObjectEntry.SchemaClassName.ToUpper() == LDAPConstant.userObject)
                    {
                        ADObjectEntry.Properties[oRegVal.UserLinkingAttribute].Value = szMappingGUID;
                    }
                    else if (ADObjectEntry.SchemaClassName.ToUpper() == LDAPConstant.groupObject)
                    {
                        ADObjectEntry.Properties[oRegVal.GroupLinkingAttribute].Value = szMappingGUID;

                    }
                    else if (ADObjectEntry.SchemaClassName.ToUpper() == "CONTACT")
                    {
                        ADObjectEntry.Properties[oRegVal.ContactLinkingAttribute].Value = szMappingGUID;
                    }

                    // Save the Active Directory object
                    ADObjectEntry.CommitChanges();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Uses the sync limit settings to determine whether active directory objects may be synced
        /// </summary>
        /// <param name="nTotalSyncUsers">Total number of users in the database</param>
        /// <returns>true if  syncing is allowed; otherwise, false </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AllowSync(int nTotalSyncUsers)
        {
            if (!this.ADOperationInitialized)
                return false;

            try
            {
                // Read in the settings
                bool bEvaluation = true, bEvaluationExpired = true, bSyncGroups = false, bSyncOUs = false, bLicenseError = false, bUseMaxLimit = false, bUseExpirationDate = false;
                int nEvaluationDaysLeft = 0, nMaxSyncUsers = 0;
                StringBuilder szExpirationDate = new StringBuilder(256);

                //get the settings
                GetADSyncLimits(ref bEvaluation, ref bEvaluationExpired, ref bSyncGroups, ref bSyncOUs, ref nEvaluationDaysLeft,
                    ref nMaxSyncUsers, ref bLicenseError, ref bUseMaxLimit, ref bUseExpirationDate, ref szExpirationDate);

                InitiateLogging("ObbeLixLogging");

                if (bEvaluation)
                {
                    if (bEvaluationExpired)
                    {
                        if (this.log != null)
                            this.log.Log(Logging.actType.Licensing, "", "", Logging.resType.Error,
                                                "Evaluation license has expired.");
                        return false;
                    }

                    if (nMaxSyncUsers >= nTotalSyncUsers && nEvaluationDaysLeft > 0)
                        return true;

                    if (this.log != null)
                    {
                        if (nTotalSyncUsers > nMaxSyncUsers)
                            this.log.Log(Logging.actType.Licensing, "", "", Logging.resType.Error,
                                                "Evaluation sync limit exceeded.");
                        else
                            this.log.Log(Logging.actType.Licensing, "", "", Logging.resType.Error,
                                                "No evaluation days remaining.");
                    }
                    return false;
                }

                if (bLicenseError)
                {
                    if (this.log != null)
                        this.log.Log(Logging.actType.Licensing, "", "", Logging.resType.Error,
                                            "Sync limits not set, cannot determine license.");
                    return false;
                }

                if (bUseExpirationDate && Convert.ToDateTime(szExpirationDate.ToString()) < DateTime.Now)
                {
                    if (this.log != null)
                        this.log.Log(Logging.actType.Licensing, "", "", Logging.resType.Error,
                                            "License has expired.");
                    return false;
                }

                if (nTotalSyncUsers <= nMaxSyncUsers || nMaxSyncUsers == -1)
                {
                    return true;
                }
                else
                {
                    if (this.log != null)
                        this.log.Log(Logging.actType.Licensing, "", "", Logging.resType.Error,
                                            "Sync limit exceeded.");
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                //ensure that log is shut down gracefully
                if (this.log != null)
                    this.log.Close();
            }
        }
        /// <summary>
        /// Creates a formatted LDAP distinguished name from a string provided
        /// </summary>
        /// <param name="distinguishedName">input string</param>
        /// <returns>formatted LDAP distinguished name</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string FormatDistinguishedName(string distinguishedName)
        {
            string szFormatDN = distinguishedName;

            try
            {
                szFormatDN = szFormatDN.Replace("\\", "\\\\").Replace("/", "\\/")
                    .Replace(",", "\\,")
                    .Replace("+", "\\+")
                    .Replace("<", "\\<")
                    .Replace(">", "\\>")
                    .Replace(";", "\\;")
                    .Replace("\"", "\\\"")
                    .Replace("=", "\\=")
                    .Replace("#", "\\#");
            }
            catch { }

            return szFormatDN;
        }
    }
}
