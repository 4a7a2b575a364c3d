// Entry point of the GalmeTec configuration tool: runs the main window on an STA thread.
using System;
using System.Windows.Forms;

namespace GalmeTec
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
