// Stand-in for the ActiveDs COM interop assembly (activeds.tlb), which exists only on Windows.
// It holds just the two types the project uses: the group-type flags and the large-integer interface.
using System.Runtime.InteropServices;

namespace ActiveDs
{
    public enum ADS_GROUP_TYPE_ENUM
    {
        ADS_GROUP_TYPE_GLOBAL_GROUP = 2,
        ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP = 4,
        ADS_GROUP_TYPE_UNIVERSAL_GROUP = 8,
        ADS_GROUP_TYPE_SECURITY_ENABLED = unchecked((int)0x80000000)
    }

    [Guid("9068270B-0939-11D1-8BE1-00C04FD8D503")]
    public interface IADsLargeInteger
    {
        int HighPart { get; set; }
        int LowPart { get; set; }
    }
}
