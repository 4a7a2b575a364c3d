using System.Collections.Generic;

namespace LiteralStrings
{
    /// <summary>
    /// The library's string table, restored: each id is the byte offset of its string in the
    /// original table of [4-byte length][UTF-16 text] entries, stored in order of first use.
    /// </summary>
    public static class StringTable
    {
        #region Table

        private static readonly Dictionary<int, string> dicStrings = new Dictionary<int, string>
        {
            { 216, "SOFTWARE\\HCdirSync" },
            { 328, "{0}\\{1}" },
            { 908, "1" },
            { 1000, "_Sync" },
            { 1014, "CN=" },
            { 1024, "," },
            { 1030, "LDAP://{0}/{1}" },
            { 1204, "sAMAccountName" },
            { 1236, "userPrincipalName" },
            { 1274, "user" },
            { 1780, "Configuration" },
            { 1810, "Registry Values Not Correctly Instantiated" },
            { 1926, "))" },
            { 1934, "ObjSyncCreateEnabled" },
            { 1978, "ObjSyncRenameEnabled" },
            { 2022, "CreateLog" },
            { 2044, "UserMappings" },
            { 2072, "(|(&(objectClass=user)(objectCategory=person)(memberOf=" },
            { 2186, ")(!(" },
            { 2198, "=*)))(&(objectClass=group)(memberOf=" },
            { 2274, "=*)))(&(objectClass=contact)(memberOf=" },
            { 2400, "=*))))" },
            { 2416, "cn" },
            { 2424, "groupType" },
            { 2446, "CONTACT" },
            { 2464, "USER" },
            { 2476, "GROUP" },
            { 2490, "Failed to create " },
            { 2528, " in cloud." },
            { 2552, "Local object: " },
            { 2584, "Cloud object: " },
            { 2616, "ObjCreateSync" },
            { 2646, "))(&(objectClass=group)(memberOf=" },
            { 2716, "))(&(objectClass=contact)(memberOf=" },
            { 2836, ")))" },
            { 2846, "mail" },
            { 2858, "displayName" },
            { 3014, "member" },
            { 3066, "AttrSync_" },
            { 3088, "{0}/Configs/{1}/HCAttributeConfig.xml" },
            { 3166, "{0}/HCAttributeConfig.xml" },
            { 3220, "/*/*/name" },
            { 3246, "lockoutTime" },
            { 3272, "DC" },
            { 3280, "Lockout details" },
            { 3314, "Lockout policy and DC time loaded." },
            { 3386, "Could not read DC current time: " },
            { 3454, "(&(|(&(objectClass=user)(objectCategory=person)(" },
            { 3554, "=*))(&(objectClass=contact)(objectCategory=person)(" },
            { 3660, "=*))(&(objectClass=group)(" },
            { 3716, "=*)))(memberOf=" },
            { 3750, ")(whenChanged>=" },
            { 3784, ".0Z))" },
            { 3798, "distinguishedName" },
            { 3836, "Objects to process: " },
            { 3880, "group" },
            { 3894, "givenName" },
            { 3916, "thumbnailPhoto" },
            { 3948, "description" },
            { 3974, ";" },
            { 3980, "proxyAddresses" },
            { 4012, "postOfficeBox" },
            { 4042, "otherFacsimileTelephoneNumber" },
            { 4104, "otherHomePhone" },
            { 4136, "otherTelephone" },
            { 4168, "otherMobile" },
            { 4194, "otherPager" },
            { 4218, "otherIpPhone" },
            { 4246, "manager" },
            { 4264, "secretary" },
            { 4286, "flags" },
            { 4306, "Attribute sync failed; the object was touched so the next run retries it." },
            { 4464, "AttributesSync" },
            { 4496, "(&(|(&(objectClass=user)(objectCategory=person))(&(objectClass=contact)(objectCategory=person))(objectClass=group))(memberOf=" },
            { 5114, ": " },
            { 5122, " has been mapped to cloud user " },
            { 5188, "." },
            { 5194, " has been mapped to cloud object " },
            { 5302, "@" },
            { 5480, "Object created in the cloud directory." },
            { 5718, " created successfully." },
            { 8340, "No" },
            { 8348, "Yes" },
            { 8358, "(&(|(&(objectClass=user)(objectCategory=person))(objectClass=group)(objectClass=contact))(memberOf=" },
            { 8612, "(&(objectClass=group)(cn=" },
            { 9094, "No cloud object found." },
            { 9160, "Cloud object exists, mapping not requested." },
            { 11052, "contact" },
            { 11070, "default" },
            { 11088, " creation failed: " },
            { 11156, "q=" },
            { 11826, "application/json" }
        };

        #endregion

        public static string ol99ukmDA(int id)
        {
            return dicStrings[id];
        }
    }
}
