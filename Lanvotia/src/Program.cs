/*
 * Runs MainWindow as the program's message loop on an STA thread, with visual styles and GDI+ text
 * rendering off by default; the test assembly may use internal members.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Lanvotia.Tests")]

namespace Lanvotia
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}
