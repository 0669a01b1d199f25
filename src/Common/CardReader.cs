/*
 * Wraps each locker reader model's four native SDK functions behind ICardReader. A model subclass
 * binds its DLL's ReadCard, WriteCard, ClearCard and GetQrCode exports and passes them to the base
 * constructor. Every public method then goes through Call, which runs the SDK function under one
 * static lock shared by all models. Call turns a nonzero return or an exception into a false
 * result with a message. ReadCard and GetQrCode let the SDK fill a fixed-size byte buffer, and
 * Decode turns it into a string only when the call succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PrintService.Common
{
    /// <summary>
    /// What the locker readers do alike: each model hands in the four calls of its native SDK,
    /// which answer 0 for success or an error code.
    /// </summary>
    public abstract class CardReader : ICardReader
    {
        private readonly Func<byte[], int> readCard;

        private readonly Func<string, int> writeCard;

        private readonly Func<int> clearCard;

        private readonly Func<string, byte[], int> getQrCode;

        // One SDK call at a time, so a command never uses the reader while the poll reads it.
        private static readonly object device = new object();


        /// <summary>
        /// The four delegates are kept as given and invoked on every command, so each model
        /// supplies all four and none of them may be null.
        /// </summary>
        protected CardReader(Func<byte[], int> readCard, Func<string, int> writeCard, Func<int> clearCard,
            Func<string, byte[], int> getQrCode)
        {
            this.readCard = readCard;
            this.writeCard = writeCard;
            this.clearCard = clearCard;
            this.getQrCode = getQrCode;
        }


        public string ReadCard(out string msg)
        {
            byte[] buffer = new byte[128];
            // On failure the 128-byte buffer is not decoded and the result is an empty string, so
            // callers learn of the failure only from msg.
            return Call(() => readCard(buffer), "读卡失败", out msg) ? Decode(buffer) : "";
        }


        public bool SetCard(string msg, out string resultMsg)
        {
            return Call(() => writeCard(msg), "发卡失败", out resultMsg);
        }


        public bool ClearCard(out string resultMsg)
        {
            return Call(clearCard, "注销失败", out resultMsg);
        }


        public string GetQrCode(string msg, out string resultMsg)
        {
            byte[] url = new byte[256];
            // The URL buffer is 256 bytes; a URL the SDK writes into it is read up to its trailing
            // zero bytes.
            return Call(() => getQrCode(msg, url), "获取二维码失败", out resultMsg) ? Decode(url) : "";
        }


        /// <summary>
        /// Calls the SDK and turns its error code, or a missing SDK, into resultMsg.
        /// </summary>
        private static bool Call(Func<int> sdkCall, string failure, out string resultMsg)
        {
            resultMsg = "";
            try
            {
                int checkResult;
                // Only the SDK call itself is held under the lock. Formatting the message happens
                // after release, so a slow caller of one command does not hold up the others.
                lock (device)
                {
                    checkResult = sdkCall();
                }

                // Any nonzero return counts as failure, with the code appended. For example, a
                // return of 3 from the write gives the write failure text followed by 3.
                if (checkResult != 0)
                {
                    resultMsg = failure + ", 错误代号为: " + checkResult.ToString();
                    return false;
                }
            }
            catch (Exception e)
            {
                // A DLL or export that cannot be loaded surfaces here on first use, because
                // P/Invoke loads the library lazily rather than in the subclass constructor.
                resultMsg = "未知错误: " + e.Message;
                return false;
            }

            return true;
        }


        private static string Decode(byte[] buffer)
        {
            // Only trailing zero bytes are removed, so a 5-byte code in the 128-byte buffer
            // decodes to 5 characters, while a zero inside the data is kept. The bytes are read in
            // the platform's default encoding.
            return Encoding.Default.GetString(buffer).TrimEnd('\0');
        }
    }

    /// <summary>
    /// The three model classes differ only in the DLL file name; export names and signatures are
    /// the same in each.
    /// </summary>
    public class RF009CardReader : CardReader
    {
        private const string DLLFile = "RF009.dll";

        [DllImport(DLLFile, EntryPoint = "ReadCard")]
        private static extern int ReadCardData(byte[] buffer);

        [DllImport(DLLFile, EntryPoint = "WriteCard")]
        private static extern int WriteCardData(string data);

        [DllImport(DLLFile, EntryPoint = "ClearCard")]
        private static extern int ClearCardData();

        [DllImport(DLLFile, EntryPoint = "GetQrCode")]
        private static extern int GetQrCodeUrl(string code, byte[] url);

        /// <summary>
        /// The extern methods convert to the base delegates as method groups; no SDK function is
        /// called at construction.
        /// </summary>
        public RF009CardReader() : base(ReadCardData, WriteCardData, ClearCardData, GetQrCodeUrl)
        {
        }
    }

    public class RF008CardReader : CardReader
    {
        private const string DLLFile = "RF008.dll";

        [DllImport(DLLFile, EntryPoint = "ReadCard")]
        private static extern int ReadCardData(byte[] buffer);

        [DllImport(DLLFile, EntryPoint = "WriteCard")]
        private static extern int WriteCardData(string data);

        [DllImport(DLLFile, EntryPoint = "ClearCard")]
        private static extern int ClearCardData();

        [DllImport(DLLFile, EntryPoint = "GetQrCode")]
        private static extern int GetQrCodeUrl(string code, byte[] url);

        public RF008CardReader() : base(ReadCardData, WriteCardData, ClearCardData, GetQrCodeUrl)
        {
        }
    }

    public class RF003CardReader : CardReader
    {
        private const string DLLFile = "RF003.dll";

        [DllImport(DLLFile, EntryPoint = "ReadCard")]
        private static extern int ReadCardData(byte[] buffer);

        [DllImport(DLLFile, EntryPoint = "WriteCard")]
        private static extern int WriteCardData(string data);

        [DllImport(DLLFile, EntryPoint = "ClearCard")]
        private static extern int ClearCardData();

        [DllImport(DLLFile, EntryPoint = "GetQrCode")]
        private static extern int GetQrCodeUrl(string code, byte[] url);

        public RF003CardReader() : base(ReadCardData, WriteCardData, ClearCardData, GetQrCodeUrl)
        {
        }
    }
}
