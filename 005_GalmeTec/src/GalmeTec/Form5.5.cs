// Form5's own string table (DecryptString, used by SaveMapping_Click) and the service name of an instance.
// Each id is the byte offset of its string in the original table of [4-byte length][UTF-16 text] entries,
// stored in order of first use, so the gap to the next id bounds the length (4 + 2 * length).
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GalmeTec
{
    public partial class Form5 : Form
    {
        #region String table
        private static readonly Dictionary<int, string> dicFormStrings = new Dictionary<int, string>
        {
            { 0, "Default" },
            { 644, "\\" },
            { 900, "SOFTWARE\\HCdirSync" },
            { 1734, "1" },
            { 10202, "user" },
            { 21786, "group" },
            { 21800, "contact" },
            { 22632, "LDAP://" },
            { 23080, "userPrincipalName" },
            { 23118, "sAMAccountName" },
            { 23150, "mail" },
            { 24768, "(&(objectCategory=person)(objectClass=user)(userPrincipalName=" },
            { 24898, "))" },
            { 24908, "(&(objectCategory=group)(sAMAccountName=" },
            { 24994, "(&(objectCategory=person)(objectClass=contact)(mail=" },
            { 25524, "ObjSyncRenameEnabled" },
            { 25568, "True" },
            { 25580, "cn" },
            { 25588, "User mapping (local, cloud): " },
            { 25650, "Group mapping (local, cloud): " },
            { 25714, "Contact mapping (local, cloud): " }
        };

        private static object DecryptString(int iId)
        {
            string szText;
            if (!dicFormStrings.TryGetValue(iId, out szText))
            {
                throw new KeyNotFoundException("Unknown string id " + iId);
            }
            return szText;
        }
        #endregion

        #region Service name
        // The service that runs an instance: the default instance is run by HCdirSync, any other by HCdirSync_<instance>.
        private static string ServiceName(string szInstance)
        {
            if (string.Equals(szInstance, (string)DecryptString(0), StringComparison.OrdinalIgnoreCase))
            {
                return "HCdirSync";
            }
            return "HCdirSync_" + szInstance;
        }
        #endregion
    }
}
