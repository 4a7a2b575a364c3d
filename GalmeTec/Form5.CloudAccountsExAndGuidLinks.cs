/*
 * Searches a directory over LDAP, using stored cloud credentials, for users, groups and contacts,
 * and links them to local objects by GUID. Each search method lowercases the object type and picks
 * a per-type filter built from values passed through EscapeLdapFilterValue. The cSSL setting
 * chooses the bind options and may also change the process-wide TLS protocols. GetCloudAccountsEx
 * lists matches that have no link in the local SQLite store. SetCloudGUIDAttr writes the local
 * GUID into a linking attribute on the first match, and SetCloudGUIDAttrEx records the link in
 * SQLite under the same per-type keys that GetCloudAccountsEx reads. Both setters return the
 * directory object's GUID as a string.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

using System.Xml.XPath;

using System.IO.Compression;
using System.DirectoryServices;

using ObviNex;

namespace GalmeTec
{
    public partial class Form5 : Form
    {
        /// <summary>
        /// Adds to liCloudAccounts the name of every match that GetLinkedUserGUID reports as
        /// unlinked. Any exception is swallowed, so the list keeps whatever was added before the
        /// failure and the caller gets no error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        private void GetCloudAccountsEx(string szObjectType, string szObjectName, ref List<string> liCloudAccounts)
        {                       
            try
            {                
                String queryString = "";
                // The name is escaped first, so a '*' typed by the user matches a literal star.
                // The only wildcard is the one each filter appends after the name.
                string szEscapedName = EscapeLdapFilterValue(szObjectName);

                switch (szObjectType.ToLower())
                {
                    case "user":
                        // This is a prefix match on givenname: for szObjectName "Jo", the filter
                        // becomes (givenname=Jo*). Entries whose cn is exactly "user" are
                        // excluded.
                        queryString = System.String.Format("(&(ObjectClass=User)(objectCategory=user)(&(givenname={0}*)(!(cn=user))))", szEscapedName, "*", "*", "*");
                    break;
                    case "group":
                        // Groups match on an samaccountname prefix, while contacts match on a cn
                        // prefix among contacts or users. For a type that fits none of the cases,
                        // queryString stays empty and neither later switch adds anything.
                        queryString = System.String.Format("(&(|(ObjectClass=Group)(ObjectClass=Msexchsecurityenabledgroup))(&(ObjectClass=Group)(samaccountname={0}*)))", szEscapedName, "*", "*", "*");
                    break;
                    case "contact":                        
                        queryString = System.String.Format("(|(&(ObjectClass=contact)(cn={0}*))(&(objectClass=user)(cn={0}*)(!(cn=user))))", szEscapedName, "*", "*", "*");                        
                    break;
                }

                // Values 1 and 2 set ServicePointManager.SecurityProtocol, a static setting that
                // affects the whole process and not just this search. Value 0, and any value above
                // 2, leave it unchanged.
                switch (cSSL)
                {
                    case 0:
                          break;

                    case 1:                        
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;                        
                        break;
                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;                        
                        break;
                    default:
                        break;
                }

                // Any non-zero cSSL binds with SSL, so a value of 3 still binds with SSL even
                // though the protocols above were not touched. Only 0 uses signing and sealing
                // without SSL.
                AuthenticationTypes Authtype = (cSSL != 0) ? (AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer) : (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
                String ADConnectionString = String.Format("LDAP://{0}/{1}", szCloudDomain, szCloudADRoot);
                DirectoryEntry selADObject = new DirectoryEntry(ADConnectionString, szCloudAdmin, szCloudAdminPwd, Authtype);
                DirectorySearcher ADSearcher = new DirectorySearcher(selADObject);
                ADSearcher.PageSize = Int32.MaxValue;
                ADSearcher.Filter = queryString;
                // These three properties are the per-type keys used below: cn for users,
                // samaccountname for groups and distinguishedname for contacts. They must be
                // loaded here to be read from the results.
                ADSearcher.PropertiesToLoad.Add("cn");                
                ADSearcher.PropertiesToLoad.Add("samaccountname");
                ADSearcher.PropertiesToLoad.Add("distinguishedname");

                SearchResultCollection Users = ADSearcher.FindAll();                
                if (Users!=null)
                {
                    foreach (SearchResult U in Users)
                    {
                        String cloudAccount = String.Empty;
                        // A separate SQLite connection is opened for each result and disposed
                        // before the list is updated.
                        using (SQLite dbcon = new SQLite(installPath, instanceName, false))
                        {
                            switch (szObjectType.ToLower())
                            {
                                case "user":
                                    cloudAccount = dbcon.GetLinkedUserGUID(U.Properties["cn"][0].ToString(), true);
                                    break;

                                case "group":
                                    cloudAccount = dbcon.GetLinkedUserGUID(U.Properties["samaccountname"][0].ToString(), true);
                                    break;

                                case "contact":
                                    cloudAccount = dbcon.GetLinkedUserGUID(U.Properties["distinguishedname"][0].ToString(), true);
                                    break;
                            }
                        }

                        // Only an exact empty string counts as unlinked; a null return is not
                        // added to the list.
                        if (cloudAccount == string.Empty)
                        {
                            switch (szObjectType.ToLower())
                            {
                                case "user":
                                    // If the property is missing or has no values, an empty string
                                    // is added in its place.
                                    liCloudAccounts.Add((U.Properties["cn"]!=null) && (U.Properties["cn"].Count>0) ? U.Properties["cn"][0].ToString() : "");
                                    break;

                                case "group":
                                    liCloudAccounts.Add((U.Properties["samaccountname"]!=null) && (U.Properties["samaccountname"].Count>0) ? U.Properties["samaccountname"][0].ToString() : "");
                                    break;

                                case "contact":
                                    liCloudAccounts.Add((U.Properties["distinguishedname"]!=null) && (U.Properties["distinguishedname"].Count>0) ? U.Properties["distinguishedname"][0].ToString() : "");
                                    break;
                            }
                        }
                    }                    
                }
                // These releases run only on the success path; an exception skips them and goes to
                // the empty catch.
                Users.Dispose();
                ADSearcher.Dispose();
                selADObject.Close();
                selADObject.Dispose();
            }
            catch
            {

            }

        }


        /// <summary>
        /// Finds the first directory object matching szLocalObjectAccountName and writes
        /// szLocalObjectGUID into the linking attribute configured for its type. Returns the
        /// object's GUID, or "" when nothing matched or any step threw, including the commit. The
        /// caller cannot tell these two cases apart.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string SetCloudGUIDAttr(string szLocalObjectGUID, string szLocalObjectAccountName, string szObjectType, ref string szCloudUserCN)
        {
            string cloudGUID = "";

            try
            {               
                string queryString = "";
                bool isUser = false;
                string szEscapedAccountName = EscapeLdapFilterValue(szLocalObjectAccountName);

                switch (szObjectType.ToLower())
                {
                    case "user":
                        // The user filter is an exact match, with no wildcard, against employeeid,
                        // cn or mail. An account name that equals some other user's employee id
                        // can therefore select that user.
                        queryString = String.Format("(&(ObjectClass=User)(objectCategory=user)(|(employeeid={0})(cn={0})(mail={1})))", szEscapedAccountName, szEscapedAccountName);                
                        isUser = true;
                        break;
                    case "group":
                        queryString = String.Format("(&(|(ObjectClass=Group)(ObjectClass=Msexchsecurityenabledgroup))(samaccountname={0}))", szEscapedAccountName);
                        break;
                    case "contact":
                        // For contacts, mail is tried on any object class, alongside name on
                        // contacts and cn on users other than "user".
                        queryString = String.Format("(|(mail={0})(&(ObjectClass=contact)(objectcategory=user)(name={1}))(&(objectClass=user)(cn={2})(!(cn=user))))", szEscapedAccountName, szEscapedAccountName, szEscapedAccountName);
                        break;
                }

                switch (cSSL)
                {
                    case 0:
                        break;
                    case 1:                        
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;                     
                        break;
                    default:
                        break;
                }

                AuthenticationTypes Authtype = (cSSL != 0) ? (AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer) : (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
                String ADConnectionString = String.Format("LDAP://{0}/{1}", szCloudDomain, szCloudADRoot);
                DirectoryEntry selADObject = new DirectoryEntry(ADConnectionString, szCloudAdmin, szCloudAdminPwd, Authtype);
                DirectorySearcher ADSearcher = new DirectorySearcher(selADObject);
                ADSearcher.PageSize = Int32.MaxValue;
                ADSearcher.Filter = queryString;
                // FindOne returns at most one entry, so when several objects match, only the first
                // is linked.
                SearchResult U = ADSearcher.FindOne();

                if (U != null)
                {
                    // GetDirectoryEntry binds to the found object, so its Guid and properties can
                    // be read and written.
                    DirectoryEntry userEntry = U.GetDirectoryEntry();
                    Guid currGUID = userEntry.Guid;
                    cloudGUID = currGUID.ToString();
                    if (isUser)
                    {
                        // szCloudUserCN is set only for users; for groups and contacts the
                        // caller's value is left unchanged.
                        szCloudUserCN = userEntry.Properties["cn"].Value.ToString();
                    }
                    switch (szObjectType.ToLower())
                    {
                        case "user":
                            // The attribute name comes from a configured field. Assigning Value
                            // replaces any existing values of that attribute with the single GUID
                            // string.
                            userEntry.Properties[szUserLinkingAttribute].Value = szLocalObjectGUID;
                            break;                            

                        case "group":
                            userEntry.Properties[szGroupLinkingAttribute].Value = szLocalObjectGUID;                           
                            break;

                        case "contact":
                            userEntry.Properties[szContactLinkingAttribute].Value = szLocalObjectGUID;
                            break;
                    }                    
                    // Without CommitChanges the assignment stays in the local property cache and
                    // never reaches the directory. If the commit throws, the catch resets
                    // cloudGUID, so a GUID is returned only after the write succeeded.
                    userEntry.CommitChanges();
                    userEntry.Close();                    
                    userEntry.Dispose();
                }
                ADSearcher.Dispose();
                selADObject.Close();
                selADObject.Dispose();
                
            }
            catch (Exception)
            {
                // An empty string means both "no match" and "failure" to the caller.
                cloudGUID = "";
            }
            return cloudGUID;
        }

        /// <summary>
        /// Uses the same search and return rules as SetCloudGUIDAttr, but stores the link in the
        /// local SQLite database instead of writing a directory attribute. A database error also
        /// resets the result to "".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string SetCloudGUIDAttrEx(string szLocalObjectGUID, string szLocalObjectAccountName, string szObjectType, ref string szCloudUserCN)
        {
            string cloudGUID = "";

            try
            {
                string queryString = "";
                bool isUser = false;
                string szEscapedAccountName = EscapeLdapFilterValue(szLocalObjectAccountName);

                switch (szObjectType.ToLower())
                {
                    case "user":
                        queryString = String.Format("(&(ObjectClass=User)(objectCategory=user)(|(employeeid={0})(cn={0})(mail={1})))", szEscapedAccountName, szEscapedAccountName);
                        isUser = true;
                        break;
                    case "group":
                        queryString = String.Format("(&(|(ObjectClass=Group)(ObjectClass=Msexchsecurityenabledgroup))(samaccountname={0}))", szEscapedAccountName);
                        break;
                    case "contact":
                        queryString = String.Format("(|(mail={0})(&(ObjectClass=contact)(objectcategory=user)(name={1}))(&(objectClass=user)(cn={2})(!(cn=user))))", szEscapedAccountName, szEscapedAccountName, szEscapedAccountName);
                        break;
                }

                switch (cSSL)
                {
                    case 0:
                        break;
                    case 1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                    default:
                        break;
                }

                AuthenticationTypes Authtype = (cSSL != 0) ? (AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer) : (AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
                String ADConnectionString = String.Format("LDAP://{0}/{1}", szCloudDomain, szCloudADRoot);
                DirectoryEntry selADObject = new DirectoryEntry(ADConnectionString, szCloudAdmin, szCloudAdminPwd, Authtype);
                DirectorySearcher ADSearcher = new DirectorySearcher(selADObject);
                ADSearcher.PageSize = Int32.MaxValue;
                ADSearcher.Filter = queryString;
                SearchResult U = ADSearcher.FindOne();

                if (U != null)
                {
                    DirectoryEntry userEntry = U.GetDirectoryEntry();
                    Guid currGUID = userEntry.Guid;
                    cloudGUID = currGUID.ToString();
                    if (isUser)
                    {
                        szCloudUserCN = userEntry.Properties["cn"].Value.ToString();
                    }
                    // The keys match the ones GetCloudAccountsEx passes to GetLinkedUserGUID: cn
                    // for users, samaccountname for groups and distinguishedname for contacts.
                    // Here they are read from the bound entry, not from loaded search properties.
                    using (SQLite dbcon = new SQLite(installPath, instanceName, false))
                    {
                        switch (szObjectType.ToLower())
                        {
                            case "user":
                                dbcon.SetLinkedUserGUID(userEntry.Properties["cn"].Value.ToString(), szLocalObjectGUID, true);
                                break;

                            case "group":
                                dbcon.SetLinkedUserGUID(userEntry.Properties["samaccountname"].Value.ToString(), szLocalObjectGUID, true);
                                break;

                            case "contact":
                                dbcon.SetLinkedUserGUID(userEntry.Properties["distinguishedname"].Value.ToString(), szLocalObjectGUID, true);
                                break;
                        }
                    }
                    // The entry is committed, closed and disposed after the database write. The
                    // searcher and root entry are released only if no exception occurred.
                    userEntry.CommitChanges();
                    userEntry.Close();
                    userEntry.Dispose();
                }
                ADSearcher.Dispose();
                selADObject.Close();
                selADObject.Dispose();
            }
            catch (Exception)
            {
                cloudGUID = "";
            }
            return cloudGUID;
        }

        /// <summary>
        /// Escapes the characters that would change the structure of an LDAP filter, so user input
        /// can only be matched as a literal value. Null or empty input is returned as it is.
        /// </summary>
        private static string EscapeLdapFilterValue(string szValue)
        {
            if (string.IsNullOrEmpty(szValue))
            {
                return szValue;
            }

            StringBuilder sbEscaped = new StringBuilder();
            // Each special character becomes a backslash followed by its two-digit hex code. For
            // example, "a*(b)" becomes "a\2a\28b\29", and a single backslash becomes "\5c". All
            // other characters are copied unchanged.
            foreach (char ch in szValue)
            {
                switch (ch)
                {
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
                        sbEscaped.Append(ch);
                        break;
                }
            }
            return sbEscaped.ToString();
        }
    }
}
