// Form5's hidden literals: the obfuscator replaced them with encrypted base64 texts read through
// HCDirSync.DecryptStringSilent; they are restored here as a ciphertext -> string table (an unknown text throws).
using System.Collections.Generic;

namespace GalmeTec
{
    internal static class HCDirSync
    {
        #region Table
        private static readonly Dictionary<string, string> dicStrings = new Dictionary<string, string>
        {
            { "oK8DcIc9c67jp1JAhXY7hKY1KSwCTza8VH7cZJKIKdQ=", "User" },
            { "74fbvR5rQ7m74KEUopoJzE4H7BQekz1pzrFwSIwp8Is=", "Synced" }
        };
        #endregion

        #region Lookup
        internal static object DecryptStringSilent(string szCipherText, object oKey, object oVector)
        {
            string szText;
            if (!dicStrings.TryGetValue(szCipherText, out szText))
            {
                throw new KeyNotFoundException("Unknown encrypted string " + szCipherText);
            }
            return szText;
        }
        #endregion
    }
}
