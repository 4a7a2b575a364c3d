// The product's registry entry names used by Form1.AppliedSettingsAndFormEvents.cs:
// HKLM\SYSTEM\CurrentControlSet\Services\<RootRegistryEntry> is the service. The code gives no plain value for
// TaskRegistryEntryVal: it holds the hidden-string placeholder.
namespace GalmeTec
{
    public static class ValueNames
    {
        public const string RootRegistryEntry = "HCdirSync";
        public const string TaskRegistryEntryVal = "hidden string";
    }
}
