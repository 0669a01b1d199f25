/*
 * Starts the Windows Forms app only if no other process holds the named mutex; a second instance
 * exits with code 1 before any form appears.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace PrintService
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // The mutex stays owned for the whole run and is released when the using block ends
            // after the form closes.
            using (Mutex mutex = new Mutex(true, "OnlyRunOnePrintService", out createdNew))
            {
                if (!createdNew)
                {
                    Environment.Exit(1);
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
        }
    }
    /// <summary>
    /// IsSuccess and Type default to 0, and Msg can hold any object.
    /// </summary>
    class Result
    {
        public int IsSuccess = 0;
        
        public int Type = 0;
        public object Msg = "";
    }
}
