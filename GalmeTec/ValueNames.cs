// The product's registry entry names used by Form1.AppliedSettingsAndFormEvents.cs: HKLM\SYSTEM\CurrentControlSet\Services\<RootRegistryEntry> is the
// service. The first commit's plain code gives no value for TaskRegistryEntryVal: it holds the placeholder.
namespace GalmeTec
{
    public static class ValueNames
    {
        public const string RootRegistryEntry = "HCdirSync";
        public const string TaskRegistryEntryVal = "hidden string";
    }
}
