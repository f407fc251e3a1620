using System;
using System.Windows.Forms;

namespace GPSEQ
{
    static class Program
    {
        /// <summary>
        /// The main entry point: the main window on a new sequence, and the tcp/ip service.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            MainForm f = new MainForm();
            new server(MainForm.tcpport);
            Application.Run(f);
        }
    }
}
