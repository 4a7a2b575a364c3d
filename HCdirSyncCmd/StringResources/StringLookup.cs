// Stand-in for HCdirSyncCmd's string lookup that the first commit hides (StringResources.StringLookup.ol99ukmDA):
// it returns one fixed placeholder for every id and decodes nothing.
namespace StringResources
{
    public static class StringLookup
    {
        public static string ol99ukmDA(int id)
        {
            return "hidden string";
        }
    }
}
