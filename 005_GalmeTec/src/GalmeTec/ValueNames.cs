// The product's registry entry name: HKLM\SOFTWARE\<RootRegistryEntry> holds the configuration and
// HKLM\SYSTEM\CurrentControlSet\Services\<RootRegistryEntry> is the service.
namespace GalmeTec
{
    public static class ValueNames
    {
        public const string RootRegistryEntry = "HCdirSync";
    }
}
