/*
 * Starts the Windows Forms application on a single-threaded apartment and runs MainWindow until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace ExportDecryptor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}
