// Connector types of an instance (registry value ConnectorType): 0 = the cloud directory is an AD reached over LDAP.
namespace GalmeTec
{
    internal static class Connector
    {
        public const int Office365 = 0;
    }
}
