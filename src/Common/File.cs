/*
 * Two static helpers read or write a whole text file in the GB2312 encoding, and each closes its
 * stream in a finally block. Inside PrintService.Common, the name File resolves to this class
 * before System.IO.File from the using directive.
 */
using System;
using System.Text;
using System.IO;

namespace PrintService.Common
{
    public class File
    {
        public File()
        {

        }

        /// <summary>
        /// 读取本地文本
        /// </summary>
        /// <param name="fileName">本地文件路径</param>
        /// <returns>文本内容, 读取失败时为null</returns>
        public static string ReadText(string fileName)
        {
            string content = "";
            StreamReader sr = null;
            try
            {
                // Any failure, such as a missing file or an unavailable encoding, yields null
                // instead of an exception; an empty file yields an empty string.
                sr = new StreamReader(fileName, Encoding.GetEncoding("gb2312"));
                content = sr.ReadToEnd();
            }
            catch (Exception)
            {
                content = null;
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
            return content;
        }


        /// <summary>
        /// 写到本地文本
        /// </summary>
        /// <param name="fileName">本地文件路径</param>
        /// <param name="text">文本内容</param>
        /// <param name="append">是否追加</param>
        public static void WriteText(string fileName, string text, bool append)
        {
            // Appends, or overwrites when append is false. Any write error is silently ignored.
            StreamWriter sw = null;
            try
            {
                // The file is created if it doesn't exist.
                sw = new StreamWriter(fileName, append, Encoding.GetEncoding("GB2312"));
                sw.Write(text);
            }
            catch (Exception)
            {

            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }
    }
}
