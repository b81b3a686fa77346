using System;
using System.Windows.Forms;

namespace kontroller_vc2008
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
