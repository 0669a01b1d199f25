/*
 * Checks the print server on port 6969 against the default printer. The first message after
 * connecting carries the paper width. A printed receipt is then found as a new PDF and its text is
 * read back with pdftotext. The second test checks the zero width and the error result for a
 * printer name that does not exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using webKit.Helper;
using Xunit;

namespace PrintService.Tests
{
    [Collection("Program")]
    public class PrintTests
    {
        // cups-pdf puts each job into ~/PDF of the user who printed.
        private static readonly string PdfDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        [Fact]
        public void SendsPaperWidthAndPrintsEachMessageOnTheDefaultPrinter()
        {
            Directory.CreateDirectory(PdfDir);
            var before = Directory.GetFiles(PdfDir, "*.pdf");
            using (var client = new Client(6969))
            {
                // The greeting is Type 1 with the default printer's paper width in millimetres,
                // 210 here.
                Assert.Equal("{\"IsSuccess\":0,\"Type\":1,\"Msg\":210}", client.Next());
                client.Send("小票 No.1\n合计 12.50");
                Assert.Equal("{\"IsSuccess\":0,\"Type\":2,\"Msg\":\"打印成功\"}", client.Next(10000));

                string pdf = null;
                // Polls at most 40 times at 250 ms, about ten seconds, for a PDF that was not
                // there before sending.
                for (int i = 0; i < 40 && pdf == null; i++)
                {
                    Thread.Sleep(250);
                    pdf = Directory.GetFiles(PdfDir, "*.pdf").Except(before).FirstOrDefault();
                }

                Assert.NotNull(pdf);
                // Waits before reading so the PDF is not read while still being written.
                Thread.Sleep(500);
                var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -")
                {
                    UseShellExecute = false, RedirectStandardOutput = true
                });
                string text = pdftotext.StandardOutput.ReadToEnd();
                Assert.Contains("小票 No.1\n合计 12.50", text);
            }
        }

        [Fact]
        public void WithNoSuchPrinterTheWidthIsZeroAndPrintingReportsTheError()
        {
            Assert.Equal(0, PrinterHelper.GetPrinterPaperWidth("NoSuchPrinter"));
            // The result must differ from both the success text and the plain failure text.
            string result = Form1.printFormat("小票", "NoSuchPrinter");
            Assert.NotEqual("打印成功", result);
            Assert.NotEqual("打印失败", result);
        }
    }
}
