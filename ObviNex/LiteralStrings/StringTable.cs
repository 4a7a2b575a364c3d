// Stand-in for the library's hidden string lookup (LiteralStrings.StringTable.LookupString):
// it returns one fixed placeholder for every id and decodes nothing.
namespace LiteralStrings
{
    public static class StringTable
    {
        public static string LookupString(int id)
        {
            return "hidden string";
        }
    }
}
