/*
 * Holds one named group of string settings, a root, a suffix and three container paths for
 * contacts, groups and users, as a plain data record.
 */
namespace HCdirSyncApp {
    public class RegistrySubNodes {
        public string Name;
        public string CloudADRoot;
        public string DefaultSuffix;
        public string CloudOUContacts;
        public string CloudOUGroups;
        public string CloudOUUsers;

        /// <summary>
        /// Every field starts as an empty string, so a fresh instance has no null fields.
        /// </summary>
        public RegistrySubNodes() {
            Name = "";
            CloudADRoot = "";
            DefaultSuffix = "";
            CloudOUContacts = "";
            CloudOUGroups = "";
            CloudOUUsers = "";
        }
    }
}
