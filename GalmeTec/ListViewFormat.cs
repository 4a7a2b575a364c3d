// Display helper of the mapping grids: turns on the protected DoubleBuffered property of a control.
using System.Reflection;
using System.Windows.Forms;

namespace GalmeTec
{
    internal static class ListViewFormat
    {
        internal static void SetDoubleBuffered(Control oControl)
        {
            PropertyInfo oProperty = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
            oProperty.SetValue(oControl, true, null);
        }
    }
}
