// Stand-in for the library's string lookup that the first commit hides (LiteralStrings.StringTable.ol99ukmDA):
// it returns one fixed placeholder for every id and decodes nothing.
namespace LiteralStrings
{
    public static class StringTable
    {
        public static string ol99ukmDA(int id)
        {
            return "hidden string";
        }
    }
}
