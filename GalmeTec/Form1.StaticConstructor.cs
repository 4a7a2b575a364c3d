/*
 * Static constructor creates the shared Mutex once, before Form1 first use.
 */
using System.Threading;
using System.Windows.Forms;

namespace GalmeTec
{
    public partial class Form1 : Form
    {
        // Singleton
        static Form1()
        {
            // Unnamed and not initially owned, so only this process sees it.
            localMutex = new Mutex();
        }
    }
}
