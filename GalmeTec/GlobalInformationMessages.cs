// Information messages of the instance selector (selectInstances_SelectedIndexChanged).
namespace GalmeTec
{
    public static class GlobalInformationMessages
    {
        public static string GetConfigurationMessage()
        {
            return "Configuration Loaded!";
        }

        // {0} = the number of the new instance
        public static string GetNewInstancePromptMessage()
        {
            return "Name of instance {0}:";
        }
    }
}
