// Stand-in for HCdirSyncCmd's hidden string lookup (StringResources.StringLookup.GetString):
// it returns one fixed placeholder for every id and decodes nothing.
namespace StringResources
{
    public static class StringLookup
    {
        public static string GetString(int id)
        {
            return "hidden string";
        }
    }
}
