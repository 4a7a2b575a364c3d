// Error messages of the instance selector (selectInstances_SelectedIndexChanged).
namespace GalmeTec
{
    public static class GlobalErrorMessages
    {
        public static string GetLoadConfigErrorMessage()
        {
            return "No registry entry for given instance, please verify your registry and try again.";
        }
    }
}
