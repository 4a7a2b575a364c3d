// Stand-in for Form5's hidden string lookup (HCDirSync.DecryptStringSilent):
// it returns one fixed placeholder for every text and decodes nothing.
namespace GalmeTec
{
    internal static class HCDirSync
    {
        internal static object DecryptStringSilent(string szCipherText, object oKey, object oVector)
        {
            return "hidden string";
        }
    }
}
