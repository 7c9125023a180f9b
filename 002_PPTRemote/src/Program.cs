using System;
using System.Windows.Forms;

namespace PPTRemote
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new PPTRemote());
        }
    }
}
