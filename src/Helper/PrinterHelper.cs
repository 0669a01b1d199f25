using System;
using System.Drawing;
using System.Drawing.Printing;

namespace webKit.Helper
{
    /// <summary>
    /// Prints plain text through System.Drawing.Printing on the printer named, or on the default
    /// printer when the name is empty.
    /// </summary>
    public class PrinterHelper
    {
        /// <summary>
        /// 获取打印机默认纸张宽度(毫米), 没有该打印机时为0
        /// </summary>
        public static int GetPrinterPaperWidth(string printerName)
        {
            try
            {
                // PaperSize.Width is in hundredths of an inch.
                return (int)Math.Round(GetPrinterSettings(printerName).DefaultPageSettings.PaperSize.Width * 0.254);
            }
            catch (Exception)
            {
                // Mono throws InvalidPrinterException with no default printer, and
                // NullReferenceException for a printer name that CUPS does not know.
                return 0;
            }
        }


        /// <summary>
        /// 打印文本, 逐行从上到下, 作为一个打印任务
        /// </summary>
        public static bool PrintFormat(string context, string printerName)
        {
            string[] lines = context.Replace("\r\n", "\n").Split('\n');
            int next = 0;
            using (PrintDocument document = new PrintDocument())
            using (Font font = new Font("SimSun", 10))
            {
                document.PrinterSettings = GetPrinterSettings(printerName);
                document.PrintPage += (sender, e) =>
                {
                    RectangleF area = e.MarginBounds;
                    while (next < lines.Length)
                    {
                        float height = Math.Max(font.GetHeight(e.Graphics),
                            e.Graphics.MeasureString(lines[next], font, (int)area.Width).Height);
                        // A line that does not fit goes on the next page, unless the page is still empty.
                        if (height > area.Height && area.Top > e.MarginBounds.Top)
                        {
                            e.HasMorePages = true;
                            return;
                        }

                        e.Graphics.DrawString(lines[next++], font, Brushes.Black, area);
                        area.Y += height;
                        area.Height -= height;
                    }
                };
                document.Print();
            }

            return true;
        }


        private static PrinterSettings GetPrinterSettings(string printerName)
        {
            PrinterSettings settings = new PrinterSettings();
            if (!string.IsNullOrEmpty(printerName))
            {
                settings.PrinterName = printerName;
            }

            return settings;
        }
    }
}
