// Form5's string lookup (DecryptString, used by SaveMapping_Click) and the service name of an instance.
using System;
using System.Windows.Forms;

namespace GalmeTec
{
    public partial class Form5 : Form
    {
        #region String lookup
        // Stand-in for the hidden string routine: it returns one fixed placeholder for every id and decodes nothing.
        private static object DecryptString(int iId)
        {
            return "hidden string";
        }
        #endregion

        #region Service name
        // The service that runs an instance: the default instance is run by HCdirSync, any other by HCdirSync_<instance>.
        private static string ServiceName(string szInstance)
        {
            if (string.Equals(szInstance, (string)DecryptString(0), StringComparison.OrdinalIgnoreCase))
            {
                return "HCdirSync";
            }
            return "HCdirSync_" + szInstance;
        }
        #endregion
    }
}
