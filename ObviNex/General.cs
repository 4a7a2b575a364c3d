using System;
using System.DirectoryServices;

namespace ObviNex
{
    public static class General
    {
        public enum ConnectorType
        {
            Enterprise = 0,
            External = 1
        }

        /// <summary>
        /// Reads the default naming context of the given server (or of the computer's domain) from its RootDSE.
        /// </summary>
        public static string[] GetRootDSE(string szServer)
        {
            try
            {
                string szPath = string.IsNullOrEmpty(szServer) ? "LDAP://RootDSE" : "LDAP://" + szServer + "/RootDSE";
                using (DirectoryEntry oRootDSE = new DirectoryEntry(szPath))
                {
                    return new string[] { oRootDSE.Properties["defaultNamingContext"].Value.ToString() };
                }
            }
            catch (Exception)
            {
                return new string[0];
            }
        }
    }
}
