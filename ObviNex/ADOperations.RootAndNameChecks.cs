/*
 * Checks that a directory root can be reached and holds at least one organizational unit, finds
 * free sAMAccountName and CN values for new objects, and looks up cloud users by sAMAccountName or
 * UPN, optionally linking them to a local user GUID. The root checks bind with credentials that
 * are either passed in or read from oRegVal. They return false when the class is not initialized
 * or when any step throws. GetAvailableSAMAccountName and GetAvailableCN build candidate names and
 * probe the directory until one is free; the sAMAccountName probe goes through
 * CheckSAMAccountNameExistInAD against the cloud domain. Values placed into the user search
 * filters pass through EscapeLdapFilterValue first.
 */
using System;
using System.DirectoryServices;

namespace ObviNex
{
    using System.Net;
    using System.Text;
    using Fare;

    public partial class ADOperations
    {
        /// <summary>
        /// Picks the local or cloud credential set from oRegVal and delegates to the domain-only
        /// overload, so no DN is appended to the bind path.
        /// </summary>
        public bool CheckADRootExistence(bool isCloud) {
            if (isCloud == false)
            {
                // Local AD

                return CheckADRootExistence(oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, oRegVal.LocalADDomain, oRegVal.LocalSSL);
            }
            else
            {
                // Cloud AD

                return CheckADRootExistence(oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, oRegVal.CloudADDomain, oRegVal.CloudSSL);
            }
        }
        public bool CheckADRootExistence(string Admin, string Password, string Domain, string ADRoot, int iSSL)
        {
            bool bRetVal = false;

            if (!ADOperationInitialized)
            {
                return bRetVal;
            }

            try
            {
                // Only value 2 acts here. It sets ServicePointManager.SecurityProtocol, which is
                // process-wide and stays set for later connections; 0, 1 and any other value leave
                // it untouched.
                switch (iSSL) //index
                {
                    case 0: // no ssl
                        break;
                    case 1: // SSL (protocol version negotiated by the system)
                        break;
                    case 2: // TLS 1.2
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;
                }


                AuthenticationTypes cAuthTypeTemp = new AuthenticationTypes();
                // Any nonzero iSSL, including values outside 0 to 2, binds over SSL; 0 uses Secure
                // with Signing and Sealing instead.
                cAuthTypeTemp = iSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

                string szPath = string.Concat("LDAP://", Domain, "/", ADRoot); // ADRoot is the DN of the root

                using (DirectoryEntry ouEntry = new DirectoryEntry(szPath, Admin, Password, cAuthTypeTemp))
                {
                    using (DirectorySearcher ouSearcher = new DirectorySearcher(ouEntry))
                    {
                        ouSearcher.Filter = "(objectclass=organizationalUnit)";

                        SearchResult ouResult = null;

                        // DirectoryEntry binds lazily, so a bad path or bad credentials throw
                        // here. The empty catch then turns that into false. FindOne searches the
                        // subtree by default, so any OU at or below the root counts.
                        ouResult = ouSearcher.FindOne();

                        if (ouResult != null)
                        {
                            bRetVal = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return bRetVal;
        }
        public bool CheckADRootExistence(string Admin, string Password, string Domain, int iSSL)
        {
            bool bRetVal = false;

            if (!ADOperationInitialized)
            {
                return bRetVal;
            }

            try
            {
                switch (iSSL) //index
                {
                    case 0: // no ssl
                        break;
                    case 1: // SSL (protocol version negotiated by the system)
                        break;
                    case 2: // TLS 1.2
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;
                }


                AuthenticationTypes cAuthTypeTemp = new AuthenticationTypes();
                cAuthTypeTemp = iSSL != 0 ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

                string szPath = string.Concat("LDAP://", Domain);

                using (DirectoryEntry ouEntry = new DirectoryEntry(szPath, Admin, Password, cAuthTypeTemp))
                {
                    using (DirectorySearcher ouSearcher = new DirectorySearcher(ouEntry))
                    {
                        ouSearcher.Filter = "(objectclass=organizationalUnit)";

                        SearchResult ouResult = null;

                        ouResult = ouSearcher.FindOne();

                        if (ouResult != null)
                        {
                            bRetVal = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return bRetVal;
        }

        /// <summary>
        /// Returns a sAMAccountName of at most 20 characters that CheckSAMAccountNameExistInAD
        /// reports as unused in the cloud domain, or an empty string if a lookup throws. szRetVal
        /// holds the current candidate and szUserName the base for numbered retries. The base is
        /// kept one character shorter so that base plus one digit still fits in 20.
        /// </summary>
        private string GetAvailableSAMAccountName(string szUserName)
        {
            bool bIsSAMAccntAvailable = false;
            int iLoop = 1;

            string szRetVal = string.Empty;

            try
            {
                szRetVal = szUserName;
                bool isCheckAllowed = false;
                // A non-empty ObjSyncCreateRegex turns on a random suffix generated from that
                // pattern.
                if (string.Compare(oRegVal.ObjSyncCreateRegex, string.Empty) != 0)
                {
                    isCheckAllowed = true;
                }

                // A 25-character name becomes a 20-character first candidate and a 19-character
                // retry base.
                if (szUserName.Length >= 20)
                {
                    szRetVal = szUserName.Substring(0, 20);
                    szUserName = szUserName.Substring(0, 19);
                }

                if (isCheckAllowed)
                {
                    // Xeger produces a random string matching the pattern; an empty result adds no
                    // suffix.
                    Xeger xeger = new Xeger(oRegVal.ObjSyncCreateRegex);
                    string randomtext = xeger.Generate();
                    if(randomtext.Length > 0)
                    {
                        try
                        {
                            // When the suffix will not fit, both names are cut to make room. A
                            // 17-character name with suffix "XYZ" gives a 19-character base (16+3)
                            // and a 20-character candidate (17+3). A suffix longer than 19 makes
                            // Substring throw, and the empty catch keeps both names without the
                            // suffix.
                            if (szUserName.Length + randomtext.Length > 19)
                            {
                                string szTrimmedUserName = szUserName.Substring(0, 19 - randomtext.Length) + randomtext;
                                szRetVal = szRetVal.Substring(0, 20 - randomtext.Length) + randomtext;
                                szUserName = szTrimmedUserName;
                            }
                            else
                            {
                                szRetVal = szRetVal + randomtext;
                                szUserName = szUserName + randomtext;
                            }
                        }
                        catch
                        {}
                    }
                }

                // Each pass tests the current candidate, and a taken name is replaced by base plus
                // counter. With a 19-character base, the candidate built with 9 is 20 characters,
                // so at counter 10 the base drops to 18 to fit "10" through "99", and at 100 it
                // drops to 17 for three digits. Shorter bases are trimmed only once a candidate
                // reaches exactly 20.
                while (!bIsSAMAccntAvailable)
                {
                    bool bIsAlreadyMapped = false;
                    string szCheckSAMAccntName = "";
                    string szCheckCloudSamAccntName = "";

                    // Mapping is off here, so the call only reads and the ref outputs are
                    // discarded. It rethrows lookup errors, which the outer catch turns into an
                    // empty result.
                    if (CheckSAMAccountNameExistInAD(szRetVal, "", false, ref szCheckSAMAccntName, ref szCheckCloudSamAccntName, ref bIsAlreadyMapped))
                    {
                        szRetVal = szUserName + iLoop;
                        iLoop++;

                        if (szRetVal.Length == 20 && iLoop == 10)
                        {
                            szUserName = szUserName.Substring(0, 18);
                        }

                        if (szRetVal.Length == 20 && iLoop == 100)
                        {
                            szUserName = szUserName.Substring(0, 17);
                        }

                        // After counter 999 the loop stops and returns the last candidate it
                        // built.
                        if (iLoop == 1000)
                        {
                            break;
                        }
                    }
                    else
                    {
                        bIsSAMAccntAvailable = true;
                    }
                }
            }
            catch (Exception ex)
            {
                szRetVal = string.Empty;
            }

            return szRetVal;
        }
        /// <summary>
        /// Probes the same way as GetAvailableSAMAccountName but with no length limit: "Report" is
        /// tried, then "Report1", "Report2" and so on, while CheckCNExistence returns true. Any
        /// exception yields an empty string.
        /// </summary>
        private string GetAvailableCN(string szCommonName)
        {
            bool bIsCNAvailable = false;
            int iLoop = 1;

            string szRetVal = string.Empty;

            try
            {
                szRetVal = szCommonName;

                while (!bIsCNAvailable)
                {
                    bool bIsCNCheckInOU = false;
                    string szCheckCN = "";
                    string szCheckFullCN = "";

                    if (CheckCNExistence(szRetVal, "", false, ref szCheckCN, ref szCheckFullCN, ref bIsCNCheckInOU))
                    {
                        szRetVal = szCommonName + iLoop;
                        iLoop++;

                        if (iLoop == 1000)
                        {
                            break;
                        }
                    }
                    else
                    {
                        bIsCNAvailable = true;
                    }
                }
            }
            catch (Exception ex)
            {
                szRetVal = string.Empty;
            }

            return szRetVal;
        }
        /// <summary>
        /// Looks up a user by sAMAccountName in the cloud domain and returns whether one exists.
        /// With bDoMapping, a user whose linking attribute is empty gets szLocalUserGUID written to
        /// it, and its GUID and sAMAccountName come back through the refs. A user that is already
        /// linked is only flagged through bIsAlreadyMapped.
        /// </summary>
        private bool CheckSAMAccountNameExistInAD(string szSamAccntName, string szLocalUserGUID, bool bDoMapping,
            ref string szCloudUserGUID, ref string szCloudSamAccntName, ref bool bIsAlreadyMapped)
        {
            bool bRetVal = false;

            try
            {
                string cloudPath = string.Concat("LDAP://", oRegVal.CloudADDomain);

                using (DirectoryEntry cloudOUEntry = new DirectoryEntry(cloudPath, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
                using (DirectorySearcher cloudOUSearcher = new DirectorySearcher(cloudOUEntry))
                {
                    // The name is escaped so that characters such as '*' or '(' match literally
                    // instead of changing the filter.
                    cloudOUSearcher.Filter = string.Concat("(&(objectclass=user)(samaccountname=", EscapeLdapFilterValue(szSamAccntName), "))");
                    SearchResult cloudUser = cloudOUSearcher.FindOne();

                    if (cloudUser != null)
                    {
                        bRetVal = true;

                        if (bDoMapping == true)
                        {
                            using (DirectoryEntry cloudUserEntry = cloudUser.GetDirectoryEntry())
                            {
                                string szLinkedUserGUID = cloudUserEntry.Properties[oRegVal.UserLinkingAttribute].Count > 0 ? cloudUserEntry.Properties[oRegVal.UserLinkingAttribute][0].ToString() : "";
                                bIsAlreadyMapped = string.Compare(szLinkedUserGUID, "") != 0 ? true : false;

                                if (!bIsAlreadyMapped)
                                {
                                    szCloudUserGUID = cloudUserEntry.Guid.ToString();
                                    szCloudSamAccntName = cloudUserEntry.Properties["samaccountname"].Count > 0 ? cloudUserEntry.Properties["samaccountname"][0].ToString() : "";
                                    cloudUserEntry.Properties[oRegVal.UserLinkingAttribute].Value = szLocalUserGUID;
                                }

                                // Commits even when the user was already mapped and nothing was
                                // changed.
                                cloudUserEntry.CommitChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw; // a failed lookup is the caller's failure, not a free name
            }

            return bRetVal;
        }
        /// <summary>
        /// UPN counterpart of CheckSAMAccountNameExistInAD that also returns the cloud CN and logs
        /// every outcome. On a member-server instance the link is read from and written to the
        /// local SQLite store instead of the directory attribute.
        /// </summary>
        private bool CheckUPNExistInAD(string szUPN, string szLocalUserGUID, bool bDoMapping,
            ref string szCloudUserGUID, ref string szCloudUserCN, ref string szCloudSamAccntName, ref bool bIsAlreadyMapped)
        {
            string szDBLinkedUserGUID;
            SQLite cCloudDB = null, cMemCloudDB = null;
            bool bRetVal = false;

            try
            {
                string cloudPath = string.Concat("LDAP://", oRegVal.CloudADDomain);

                using (DirectoryEntry cloudOUEntry = new DirectoryEntry(cloudPath, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
                using (DirectorySearcher cloudOUSearcher = new DirectorySearcher(cloudOUEntry))
                {
                    cloudOUSearcher.Filter = string.Concat("(&(objectclass=user)(userprincipalname=", EscapeLdapFilterValue(szUPN), "))");
                    SearchResult cloudUser = cloudOUSearcher.FindOne();

                    if (cloudUser == null)
                    {
                        log.Log(Logging.actType.UserMapping, szUPN, "No user found in the cloud with the given userprincipalname", Logging.resType.Information);
                    }
                    else
                    {
                        bRetVal = true;

                        if (bDoMapping == false)
                        {
                            log.Log(Logging.actType.UserMapping, szUPN, "User available in the cloud - skipped for mapping as the input parameters dictated", Logging.resType.Information);
                        }
                        else
                        {
                            using (DirectoryEntry cloudUserEntry = cloudUser.GetDirectoryEntry())
                            {
                                if (cloudUserEntry.Properties[oRegVal.UserLinkingAttribute].Count > 0)
                                {
                                    szDBLinkedUserGUID = cloudUserEntry.Properties[oRegVal.UserLinkingAttribute][0].ToString();
                                }
                                else
                                {
                                    szDBLinkedUserGUID = "";
                                }

                                // Case-insensitive instance check. The database value replaces the
                                // attribute value read above, even when the database returns an
                                // empty string.
                                if (string.Equals(instanceName.ToLower(), CSConstants.MemberServer.ToLower()))
                                {
                                    cCloudDB = new SQLite(oRegVal.InstallationPath, instanceName, false);
                                    szDBLinkedUserGUID = cCloudDB.GetLinkedUserGUID(szUPN, true);
                                }

                                bIsAlreadyMapped = string.Compare(szDBLinkedUserGUID, "") != 0 ? true : false;

                                if (bIsAlreadyMapped)
                                {
                                    log.Log(Logging.actType.UserMapping, szUPN, string.Concat("This user is already mapped to local user ", szDBLinkedUserGUID), Logging.resType.Information);
                                }
                                else
                                {
                                    szCloudUserGUID = cloudUserEntry.Guid.ToString();
                                    // Unlike samaccountname, cn is read without a count check. If
                                    // cn is absent, the resulting exception is logged by the catch
                                    // below and the method still returns true, since the user was
                                    // already found.
                                    szCloudUserCN = cloudUserEntry.Properties["cn"].Value.ToString();
                                    szCloudSamAccntName = cloudUserEntry.Properties["samaccountname"].Count > 0 ? cloudUserEntry.Properties["samaccountname"][0].ToString() : "";

                                    if (string.Equals(instanceName.ToLower(), CSConstants.MemberServer.ToLower()))
                                    {
                                        cMemCloudDB = new SQLite(oRegVal.InstallationPath, instanceName, false);
                                        cMemCloudDB.SetLinkedUserGUID(szUPN, szLocalUserGUID, true);
                                    }
                                    else
                                    {
                                        // Off a member server the link goes into the directory
                                        // attribute, and the CommitChanges below persists it.
                                        cloudUserEntry.Properties[oRegVal.UserLinkingAttribute].Value = szLocalUserGUID;
                                    }

                                    log.Log(Logging.actType.UserMapping, string.Concat(szUPN, " -- ", szCloudUserGUID),
                                        string.Concat("user successfully mapped to -- ", szLocalUserGUID), Logging.resType.Information);
                                }

                                cloudUserEntry.CommitChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so callers see true whenever the user
                // was found before the failure.
                if (log != null) log.Log(Logging.actType.UserMapping, szUPN, "", Logging.resType.Exception, ex.Message);
            }

            // The database handles are closed outside the try, so they are released after both
            // success and a logged failure.
            if (cCloudDB != null)
            {
                cCloudDB.Close();
            }

            if (cMemCloudDB != null)
            {
                cMemCloudDB.Close();
            }

            return bRetVal;
        }

        /// <summary>
        /// Replaces backslash, '*', '(', ')' and NUL with a backslash and two hex digits; for
        /// example, "a*(b)" becomes "a\2a\28b\29". Other characters pass through unchanged, and
        /// null or empty input is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string szValue)
        {
            if (string.IsNullOrEmpty(szValue))
            {
                return szValue;
            }

            StringBuilder sbEscaped = new StringBuilder();

            foreach (char c in szValue)
            {
                switch (c)
                {
                    // Backslash gets its own escape so that a backslash in the input cannot
                    // combine with the following characters into what reads as an escape sequence.
                    case '\\':
                        sbEscaped.Append("\\5c");
                        break;
                    case '*':
                        sbEscaped.Append("\\2a");
                        break;
                    case '(':
                        sbEscaped.Append("\\28");
                        break;
                    case ')':
                        sbEscaped.Append("\\29");
                        break;
                    case '\0':
                        sbEscaped.Append("\\00");
                        break;
                    default:
                        sbEscaped.Append(c);
                        break;
                }
            }

            return sbEscaped.ToString();
        }
    }
}
