namespace ObviNex
{
    #region Constants

    /// <summary>
    /// LDAP paths, attribute names, filters and log texts shared by the ADOperations jobs.
    /// </summary>
    public static class Constants
    {
        public const string userClassUser = "USER";
        public const string userClassContact = "CONTACT";
        public const string userClassGroup = "GROUP";

        public const string Ldap = "LDAP://";
        public const string ldapString = "LDAP://";
        public const string ldapGuidPathFormat = "LDAP://{0}/<GUID={1}>";
        public const string cAwsUPNSuffixesPathFormat = "LDAP://{0}/CN=Partitions,CN=Configuration,{1}";
        public const string Comma = ",";
        public const string cEmptyString = "";
        public const string closingBraces = "))";

        public const string attributeCN = "cn";
        public const string attributeDistinguishedName = "distinguishedName";
        public const string attributeMail = "mail";
        public const string attributeObjectGUID = "objectGUID";
        public const string employeeID = "employeeID";
        public const string cPropertyNameUPNSuffixes = "uPNSuffixes";

        public const string linkedCloudUserFilter = "(&(objectClass=user)(";
        public const string linkedCloudContactFilter = "(&(objectClass=contact)(";
        public const string linkedCloudGroupFilter = "(&(objectClass=group)(";
        public const string linkedADUserObjectFilter = "(&(objectClass=user)(userPrincipalName=";
        public const string linkedADContactObjectFilter = "(&(objectClass=contact)(cn=";
        public const string linkedADGroupObjectFilter = "(&(objectClass=group)(sAMAccountName=";

        public const string szPasswordChar = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public const string logValuePrefix = "Remove: ";
        public const string newNameLogPrefix = "New name: ";
        public const string multipleLinkedCloudUsers = "More than one linked cloud object found, nothing deleted";
        public const string deletedCloudObjectPrefix = "DELETED CLOUD OBJECT ";
        public const string deletedCloudObjectSuffix = " VIA LDAP";
    }

    /// <summary>
    /// Object types and attribute names used by the web-service attribute sync.
    /// </summary>
    public static class ObjectTypesAndAttributes
    {
        public const string szUserObjectType = "USER";
        public const string szGroupObjectType = "GROUP";
        public const string szContactObjectType = "CONTACT";
        public const string szATTRMemberOf = "memberOf";
        public const string szATTRMemberofLowerCase = "memberof";
        public const string szATTRThumbnailPhoto = "thumbnailPhoto";
    }

    /// <summary>
    /// Object classes as compared with SchemaClassName.ToUpper().
    /// </summary>
    public static class SecurityPrincipalType
    {
        public const string USR = "USER";
        public const string UG = "GROUP";
        public const string UL = "CONTACT";
    }

    public static class LDAPConstant
    {
        public const string ldapConnectionString = "LDAP://";
        public const string userObject = "USER";
        public const string groupObject = "GROUP";
        public const string organizationalUnitObject = "ORGANIZATIONALUNIT";
    }

    public static class Common
    {
        /// <summary>
        /// groupType values of Active Directory, as text.
        /// </summary>
        public static class GroupType
        {
            public const string SecurityGroupGlobal = "-2147483646";
            public const string SecurityGroupUniversal = "-2147483640";
            public const string SecurityGroupDomainLocal = "-2147483644";
            public const string DistributionGlobal = "2";
            public const string DistributionUniversal = "8";
            public const string DistributionDomainLocal = "4";
        }
    }

    public static class CSConstants
    {
        /// <summary>
        /// The member-server instance: its links are kept in the SQLite database.
        /// </summary>
        public const string MemberServer = "MemberServer";
    }

    #endregion
}
