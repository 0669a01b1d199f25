using System;
using System.IO;

namespace PrintService.Common
{
    /// <summary>
    /// Appends each entry, with its time, to one GB2312 log file per name beside the program.
    /// </summary>
    public class Logs
    {
        private static readonly object obj = new object();

        public static void Custom(string name, string msg)
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".log");
            lock (obj)
            {
                File.WriteText(fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + "\r\n", true);
            }
        }

        public static void Error(string msg)
        {
            Custom("Error", msg);
        }
    }
}
