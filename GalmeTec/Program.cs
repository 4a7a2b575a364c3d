// Entry point of the GalmeTec configuration tool (the decompiled sources have none; see notes/form1.md §5).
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
