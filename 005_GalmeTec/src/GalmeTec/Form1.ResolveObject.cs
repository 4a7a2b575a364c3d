// Restored string table of the main window: the obfuscator's ResolveObject(id) was not in the repository.
// Each id is the byte offset of its string in the original table of [4-byte length][UTF-16 text] entries, stored in
// order of first use, so the gap to the next id gives the length (DESIGN.md "Strings", notes/form1.md §4.2).
// Registry names follow the one configuration (HKLM\SOFTWARE\HCdirSync and its instance keys); an unknown id throws.
using System.Collections.Generic;

namespace GalmeTec
{
    public partial class Form1
    {
        #region String table

        private static readonly Dictionary<int, string> dicResolveStrings = new Dictionary<int, string>
        {
            { 74, "HCdirSync" },
            { 310, "2" },
            { 316, "3" },
            { 488, "" },
            { 644, "SOFTWARE\\HCdirSync" },
            { 742, "ReleaseDate" },
            { 768, "InstallPath" },
            { 794, "PasswordSyncAttribute" },
            { 840, "MultipleInstances" },
            { 878, "MemoryLog" },
            { 900, "{0}\\{1}" },
            { 918, "LogFolder" },
            { 940, "LogType" },
            { 958, "PushType" },
            { 978, "0" },
            { 984, "PushURL" },
            { 1002, "SecurityKey" },
            { 1028, "LocalDomain" },
            { 1054, "LocalADRoot" },
            { 1080, "LocalAdmin" },
            { 1104, "LocalPassword" },
            { 1134, "UniversalGroupDN" },
            { 1170, "LocalSSL" },
            { 1190, "UserLinkingAttribute" },
            { 1234, "GroupLinkingAttribute" },
            { 1280, "ContactLinkingAttribute" },
            { 1330, "ConnectorType" },
            { 1360, "CloudDomain" },
            { 1386, "CloudAdmin" },
            { 1410, "CloudPassword" },
            { 1440, "CloudSSL" },
            { 1460, "AttSyncEnabled" },
            { 1492, "PasswordSyncEnabled" },
            { 1534, "ObjSyncCreateEnabled" },
            { 1578, "ObjSyncDeleteEnabled" },
            { 1622, "ObjSyncCreateRegex" },
            { 1662, "GlobalSyncAttributes" },
            { 1706, "SyncInterval" },
            { 1734, "1" },
            { 1740, "Please enter the local directory domain name." },
            { 1836, "Please enter the administrator account of the local directory." },
            { 1970, "Please enter the password of the local administrator." },
            { 2082, "One or more local roots could not be found with these credentials." },
            { 2278, "FAIL" },
            { 2290, "OK" },
            { 5862, "/" },
            { 6292, "The settings could not be saved, please make sure you have administrator rights." },
            { 7088, "{0}/Configs/{1}" },
            { 7916, "Service started from the configuration tool." },
            { 8064, "Service stopped from the configuration tool." },
            { 8724, "The license has no expiration date" },
            { 8796, "The subscription renews on this date" },
            { 8872, "Not Activated" },
            { 8902, "Enter activation key" },
            { 8946, "Trial " },
            { 8962, " days left" },
            { 9476, "xedit" },
            { 9502, "/HCAttributeConfig.xml" },
            { 9550, "Attribute configuration file opened for editing." },
            { 9744, "The object exists in the local directory." },
            { 10054, "The object is not linked to a cloud object yet." },
            { 10202, "User" },
            { 10436, "/Logs/" }
        };

        #endregion

        internal static object ResolveObject(int id)
        {
            return dicResolveStrings[id];
        }
    }
}
