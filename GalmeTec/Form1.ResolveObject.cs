// Stand-in for the main window's hidden string lookup (ResolveObject(id)):
// it returns one fixed placeholder for every id and decodes nothing.
namespace GalmeTec
{
    public partial class Form1
    {
        internal static object ResolveObject(int id)
        {
            return "hidden string";
        }
    }
}
