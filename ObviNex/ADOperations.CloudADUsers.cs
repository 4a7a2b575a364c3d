/*
 * Deletes, renames and looks up objects in the cloud directory that are linked to objects in the
 * local directory. DeleteCloudUser and DeleteCloudUserEx each find the one linked cloud object
 * with an LDAP search, delete it and its subtree, and return its name or GUID through a ref
 * parameter. GetCloudUserDN and RenameCloudUser bind straight to a cloud object by GUID.
 * GetCloudUserGUID and GetCloudUserGUIDEx work the other way: they read a local object and find
 * its linked cloud GUID, either from a linking attribute or from the local SQLite database. Cloud
 * calls use the CloudAD settings and cAuthType from oRegVal, and local calls use the LocalAD
 * settings and lAuthType. Every method catches its own exceptions and returns false or an empty
 * string.
 */
using System;
using System.Linq;
using System.DirectoryServices;
using System.Web;
using System.Net.Http;
using Newtonsoft.Json;
using System.Windows.Forms.VisualStyles;
using System.Data.SQLite;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// Finds the cloud object whose type-specific linking attribute equals szObjectGUID and
        /// deletes it with DeleteTree. The name goes back through szCloudUserName: the CN for users
        /// and groups, the employeeID for contacts. Returns true only when exactly one object
        /// matched and was deleted. No match, several matches or any exception give false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Boolean DeleteCloudUser(String szObjectGUID, String szLoggingUserName, String szObjectType, Boolean bLoggingEnabled, ref String szCloudUserName)
        {
            // Stays empty when the matched object lacks the attribute read below, so an empty name
            // can still come with a successful delete.
            String szCloudObjectName = "";

            Boolean bRet = false;
            try
            {
                String szLinkedUserFilter = "";

                // The type is upper-cased before the switch, so a case matches only if its
                // Constants.userClass value is written in upper case. A null or unknown type
                // matches no case and leaves the filter empty.
                switch (szObjectType?.ToUpper())
                {
                    case Constants.userClassUser:
                        // The filter is the prefix constant, then the linking attribute name from
                        // oRegVal, "=", the GUID and the closing braces. For attribute "x" and
                        // GUID "g" it ends in "x=g" followed by Constants.closingBraces.
                        szLinkedUserFilter = String.Concat(Constants.linkedCloudUserFilter, oRegVal.UserLinkingAttribute, "=", szObjectGUID, Constants.closingBraces);
                        break;

                    case Constants.userClassContact:
                        szLinkedUserFilter = String.Concat(Constants.linkedCloudContactFilter, oRegVal.ContactLinkingAttribute, "=", szObjectGUID, Constants.closingBraces);
                        break;

                    case Constants.userClassGroup:
                        szLinkedUserFilter = String.Concat(Constants.linkedCloudGroupFilter, oRegVal.GroupLinkingAttribute, "=", szObjectGUID, Constants.closingBraces);
                        break;
                }

                // The search base is Constants.Ldap + cloud domain + "/" + cloud root path, so
                // only objects under that root path can match.
                String szADSI = String.Concat(Constants.Ldap, oRegVal.CloudADDomain, "/", oRegVal.CloudADRootPath);
                using (DirectoryEntry dirEntry = new DirectoryEntry(szADSI, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(dirEntry))
                    {
                        // A non-zero PageSize makes the searcher use paged results, so a result
                        // set larger than the server's size limit is still returned in full.
                        searcher.PageSize = int.MaxValue;
                        searcher.Filter = szLinkedUserFilter;
                        // Only these two attributes are loaded. The branch further down reads one
                        // or the other, depending on the object type.
                        searcher.PropertiesToLoad.Add(Constants.attributeCN);
                        searcher.PropertiesToLoad.Add(Constants.employeeID);

                        // Get Cloud user CN  
                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            if (results != null && results.Count > 0)
                            {
                                // More than one cloud object carries the same link, so the code
                                // cannot tell which one is meant.
                                if (results.Count > 1)
                                {
                                    // More than one linked cloud object matches, so nothing is deleted.
                                    bRet = false;
                                    if (bLoggingEnabled)
                                    {
                                        if (log != null)
                                        {
                                            log.Log(Logging.actType.UserDeleteSync, szLoggingUserName, "", Logging.resType.Error, Constants.multipleLinkedCloudUsers);
                                        }
                                    }
                                }
                                else
                                {
                                    // Contacts are named by employeeID. Every other type,
                                    // including unmatched ones, is named by CN.
                                    if ((szObjectType?.ToUpper()) != Constants.userClassContact)
                                    {
                                        szCloudObjectName = results[0].Properties[Constants.attributeCN] != null && results[0].Properties[Constants.attributeCN].Count > 0 ? results[0].Properties[Constants.attributeCN][0].ToString() : "";
                                    }
                                    else
                                    {
                                        szCloudObjectName = results[0].Properties[Constants.employeeID] != null && results[0].Properties[Constants.employeeID].Count > 0 ? results[0].Properties[Constants.employeeID][0].ToString() : "";
                                    }
                                    // The name is set before the delete, so if DeleteTree throws,
                                    // the catch block can still log which object was being
                                    // removed.
                                    szCloudUserName = szCloudObjectName;

                                    // DeleteTree removes the object and everything beneath it in
                                    // one call. A plain delete would fail on an object that has
                                    // children.
                                    using (DirectoryEntry deCloudObject = results[0].GetDirectoryEntry())
                                        deCloudObject.DeleteTree();
                                    bRet = true;

                                    if (bLoggingEnabled)
                                    {
                                        if (log != null)
                                        {
                                            log.Log(Logging.actType.UserDeleteSync, szLoggingUserName, szCloudUserName, Logging.resType.Success, String.Concat(Constants.deletedCloudObjectPrefix, szCloudObjectName, Constants.deletedCloudObjectSuffix));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Nothing linked was found. The method returns false and writes no
                                // log entry.
                                bRet = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bRet = false;
                if (bLoggingEnabled)
                {
                    if (log != null)
                    {
                        // Both names get logValuePrefix in exception entries. szCloudUserName
                        // holds the cloud name only if the failure came after it was set.
                        log.Log(Logging.actType.UserDeleteSync, String.Concat(Constants.logValuePrefix, szLoggingUserName), String.Concat(Constants.logValuePrefix, szCloudUserName), Logging.resType.Exception, ex.Message);
                    }
                }
            }

            return bRet;
        }

        /// <summary>
        /// Works like DeleteCloudUser, but matches the cloud object by szObjectName through the
        /// type-specific filter constants instead of by a linking attribute. It returns the deleted
        /// object's GUID through szCloudUserGUID. Success, failure and multiple-match outcomes are
        /// the same as in DeleteCloudUser, and log entries name the object by szObjectName.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Boolean DeleteCloudUserEx(String szObjectName, String szLoggingUserName, String szObjectType, Boolean bLoggingEnabled, ref String szCloudUserGUID)
        {
            Boolean bRet = false;

            try
            {
                String szLinkedUserFilter = "";

                switch (szObjectType?.ToUpper())
                {
                    case Constants.userClassUser:
                        // EscapeLdapFilterValue is applied to the name so that characters such as
                        // '*', '(' or ')' match literally and do not change the structure of the
                        // filter.
                        szLinkedUserFilter = String.Concat(Constants.linkedADUserObjectFilter, EscapeLdapFilterValue(szObjectName), Constants.closingBraces);
                        break;

                    case Constants.userClassContact:
                        szLinkedUserFilter = String.Concat(Constants.linkedADContactObjectFilter, EscapeLdapFilterValue(szObjectName), Constants.closingBraces);
                        break;

                    case Constants.userClassGroup:
                        szLinkedUserFilter = String.Concat(Constants.linkedADGroupObjectFilter, EscapeLdapFilterValue(szObjectName), Constants.closingBraces);
                        break;
                }

                String szADSI = String.Concat(Constants.Ldap, oRegVal.CloudADDomain, "/", oRegVal.CloudADRootPath);
                using (DirectoryEntry dirEntry = new DirectoryEntry(szADSI, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(dirEntry))
                    {
                        searcher.PageSize = int.MaxValue;
                        searcher.Filter = szLinkedUserFilter;
                        searcher.PropertiesToLoad.Add(Constants.attributeCN);
                        // These attributes are loaded, but the delete branch below reads only the
                        // entry's Guid.
                        searcher.PropertiesToLoad.Add(Constants.employeeID);

                        // Get Cloud user GUID 
                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            if (results != null && results.Count > 0)
                            {
                                if (results.Count > 1)
                                {
                                    bRet = false;
                                    if (bLoggingEnabled)
                                    {
                                        if (log != null)
                                        {
                                            log.Log(Logging.actType.UserDeleteSync, szLoggingUserName, "", Logging.resType.Error, Constants.multipleLinkedCloudUsers);
                                        }
                                    }
                                }
                                else
                                {
                                    using (DirectoryEntry deCloudObject = results[0].GetDirectoryEntry())
                                    {
                                        // The GUID is captured before DeleteTree, because the
                                        // object cannot be read once it is gone. Guid.ToString
                                        // gives the hyphenated 36-character form.
                                        szCloudUserGUID = deCloudObject.Guid.ToString();
                                        deCloudObject.DeleteTree();
                                    }
                                    bRet = true;

                                    if (bLoggingEnabled)
                                    {
                                        if (log != null)
                                        {
                                            log.Log(Logging.actType.UserDeleteSync, szLoggingUserName, szObjectName, Logging.resType.Success, String.Concat(Constants.deletedCloudObjectPrefix, szObjectName, Constants.deletedCloudObjectSuffix));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // No object matched the name. The method returns false and writes
                                // no log entry.
                                bRet = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bRet = false;
                if (bLoggingEnabled)
                {
                    if (log != null)
                    {
                        log.Log(Logging.actType.UserDeleteSync, String.Concat(Constants.logValuePrefix, szLoggingUserName), String.Concat(Constants.logValuePrefix, szObjectName), Logging.resType.Exception, ex.Message);
                    }
                }
            }

            return bRet;
        }

        /// <summary>
        /// Binds to a cloud object by GUID through Constants.ldapGuidPathFormat, filled with the
        /// cloud domain and szGUID, and returns its distinguishedName. It returns an empty string
        /// on any failure, such as a bad GUID, a bind error or a missing attribute (a null Value
        /// throws when ToString is called on it).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private String GetCloudUserDN(String szGUID)
        {
            String szName = "";
            try
            {
                String szADSI = String.Format(Constants.ldapGuidPathFormat, oRegVal.CloudADDomain, szGUID);
                using (DirectoryEntry dirEntry = new DirectoryEntry(szADSI, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
                {
                    if (dirEntry != null)
                    {
                        // DirectoryEntry binds lazily, so errors in the path or the credentials
                        // first show up here as exceptions and are caught below.
                        szName = dirEntry.Properties[Constants.attributeDistinguishedName].Value.ToString();
                    }
                }
            }
            catch (Exception)
            {
                szName = "";
            }
            return szName;
        }

        /// <summary>
        /// Renames the cloud object found by szGUID to CN=newName, keeping it in the same
        /// container. oldName is used only in the log entry. Logging depends only on log being set,
        /// since no logging flag is passed. Returns true when neither the bind nor the rename
        /// throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Boolean RenameCloudUser(String szGUID, String oldName, String newName)
        {
            Boolean bRet = false;
            try
            {
                String szADSI = String.Format(Constants.ldapGuidPathFormat, oRegVal.CloudADDomain, szGUID);
                using (DirectoryEntry dirEntry = new DirectoryEntry(szADSI, oRegVal.CloudADAdmin, oRegVal.CloudADAdminPwd, cAuthType))
                {
                    if (dirEntry != null)
                    {
                        // Rename takes a relative distinguished name, so the "CN=" prefix is added
                        // here. newName is passed without escaping.
                        dirEntry.Rename("CN=" + newName);
                    }
                }
                // This is reached only after the using block has disposed the entry with no
                // exception. A failed rename jumps to the catch block and returns false.
                bRet = true;
                if (log != null)
                {
                    log.Log(Logging.actType.UserMapping, String.Concat(Constants.logValuePrefix, oldName), String.Concat(Constants.newNameLogPrefix, newName), Logging.resType.Information);
                }
            }
            catch (Exception ex)
            {
                bRet = false;
                if (log != null)
                {
                    log.Log(Logging.actType.UserMapping, String.Concat(Constants.logValuePrefix, oldName), String.Concat(Constants.newNameLogPrefix, newName), Logging.resType.Exception, ex.Message);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Binds to the local object at szDN with the local credentials and returns the value of
        /// its linking attribute, which is the cloud GUID that DeleteCloudUser searches for. The
        /// attribute is chosen by the object's schema class. An unknown class, an attribute that is
        /// not set, or any error gives an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private String GetCloudUserGUID(String szDN)
        {
            String szGUID = "";
            try
            {
                String szADSI = String.Concat(Constants.Ldap, oRegVal.LocalADDomain, "/", szDN);
                using (DirectoryEntry dirEntry = new DirectoryEntry(szADSI, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                {
                    if (dirEntry != null)
                    {
                        // SchemaClassName is the object's schema class, such as user, group or
                        // contact. It is upper-cased for the same case-sensitive comparison used
                        // in the delete methods.
                        String szObjectClass = dirEntry.SchemaClassName;

                        switch (szObjectClass?.ToUpper())
                        {
                            case Constants.userClassUser:
                                // Count > 0 tells a set attribute from an empty value collection.
                                // Only the first value is used if the attribute has several.
                                if (dirEntry.Properties[oRegVal.UserLinkingAttribute] != null && dirEntry.Properties[oRegVal.UserLinkingAttribute].Count > 0)
                                {
                                    szGUID = dirEntry.Properties[oRegVal.UserLinkingAttribute][0].ToString();
                                }
                                else
                                {
                                    szGUID = "";
                                }
                                break;

                            case Constants.userClassContact:
                                if (dirEntry.Properties[oRegVal.ContactLinkingAttribute] != null && dirEntry.Properties[oRegVal.ContactLinkingAttribute].Count > 0)
                                {
                                    szGUID = dirEntry.Properties[oRegVal.ContactLinkingAttribute][0].ToString();
                                }
                                else
                                {
                                    szGUID = "";
                                }
                                break;

                            case Constants.userClassGroup:
                                if (dirEntry.Properties[oRegVal.GroupLinkingAttribute] != null && dirEntry.Properties[oRegVal.GroupLinkingAttribute].Count > 0)
                                {
                                    szGUID = dirEntry.Properties[oRegVal.GroupLinkingAttribute][0].ToString();
                                }
                                else
                                {
                                    szGUID = "";
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                szGUID = "";
            }
            return szGUID;
        }

        /// <summary>
        /// Returns the same kind of linked GUID as GetCloudUserGUID, but looks it up with
        /// sqlite.GetLinkedUserGUID and does not read a linking attribute. The lookup key depends
        /// on the local object's class. Any error, including a missing key attribute, gives an
        /// empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private String GetCloudUserGUIDEx(String szDN)
        {
            SQLite sqlite = null;
            String szGUID = "";
            try
            {
                String szADSI = String.Concat(Constants.Ldap, oRegVal.LocalADDomain, "/", szDN);
                using (DirectoryEntry dirEntry = new DirectoryEntry(szADSI, oRegVal.LocalADAdmin, oRegVal.LocalADAdminPwd, lAuthType))
                {
                    if (dirEntry != null)
                    {
                        String szObjectClass = dirEntry.SchemaClassName;

                        // The linked GUID is read from the local database
                        sqlite = new SQLite(oRegVal.InstallationPath, instanceName, false);

                        // The key is objectGUID for users, CN for groups and mail for contacts. An
                        // unknown class does no lookup and returns an empty string.
                        switch (szObjectClass?.ToUpper())
                        {
                            case Constants.userClassUser:
                                // Indexing [0] throws when the key attribute has no value. The
                                // exception is caught below and the method returns an empty
                                // string.
                                szGUID = sqlite.GetLinkedUserGUID(dirEntry.Properties[Constants.attributeObjectGUID][0].ToString(), false);
                                break;
                            case Constants.userClassGroup:
                                szGUID = sqlite.GetLinkedUserGUID(dirEntry.Properties[Constants.attributeCN][0].ToString(), false);
                                break;
                            case Constants.userClassContact:
                                szGUID = sqlite.GetLinkedUserGUID(dirEntry.Properties[Constants.attributeMail][0].ToString(), false);
                                break;
                        }
                        // Close is reached only after the switch finishes without throwing.
                        sqlite.Close();
                    }
                }
            }
            catch (Exception)
            {
                szGUID = "";
            }
            return szGUID;
        }
    }
}
