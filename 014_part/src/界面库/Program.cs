/*
 * Enables visual styles, chooses GDI+ text rendering by default, then runs Form1 as the main
 * window on an STA thread until it closes.
 */
using System;

namespace 界面库
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new Form1());
        }
    }
}
