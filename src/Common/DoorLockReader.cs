/*
 * Wraps native proRFL.dll functions for a door-lock card device on a USB port. Each public card
 * operation first calls rdCard to read the raw card data string, treating a failed call or a
 * buffer without the expected prefix as no card. That string then goes to the native function that
 * decodes, writes or erases the card. Results come back as a bool plus resultMsg, which holds
 * either the useful value or a message, and exceptions from the native calls are caught and turned
 * into messages. InitializeUSB must succeed before the card operations are used.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PrintService.Common
{
    public class YFDoorLockReader
    {
        /// <summary>
        /// Every native entry point below is loaded from this library by name; a missing DLL
        /// surfaces as DllNotFoundException at the first call.
        /// </summary>
        private const string DLLFile = "proRFL.dll";

        /// <summary>
        /// Passed unchanged as the first argument to every device call.
        /// </summary>
        private byte flagUSB = 0X01;

        /// <summary>
        /// Set only by the constructor, and passed to each native call that takes it.
        /// </summary>
        private int dlsCoID = 0;


        public YFDoorLockReader(int dlsCoID)
        {
            this.dlsCoID = dlsCoID;
        }


        [DllImport(DLLFile, EntryPoint = "initializeUSB")]
        private static extern int initializeUSB(byte flagUSB);


        [DllImport(DLLFile, EntryPoint = "Buzzer")]
        private static extern int Buzzer(byte flagUSB, int t);


        /// <summary>
        /// Fills the caller's 128-byte buffer; a nonzero return counts as a failed read.
        /// </summary>
        [DllImport(DLLFile, EntryPoint = "ReadCard")]
        private static extern int ReadCard(byte flagUSB, byte[] buffer);


        /// <summary>
        /// The string arguments are marshaled as ANSI, which is the DllImport default.
        /// </summary>
        [DllImport(DLLFile, EntryPoint = "GuestCard")]
        private static extern int GuestCard(byte flagUSB, int dlsCoID, int CardNo, int dai, byte llock, byte pdoors,
            string BTime, string ETime, string LockNo, string bufHexStr);


        [DllImport(DLLFile, EntryPoint = "CardErase")]
        private static extern int CardErase(byte flagUSB, int dlsCoID, string bufHexStr);


        /// <summary>
        /// Writes the lock number into the 6-byte buffer that ReadCard passes; ReadCard maps the
        /// return codes 1 to 3 to messages.
        /// </summary>
        [DllImport(DLLFile, EntryPoint = "GetGuestLockNoByCardDataStr")]
        private static extern int GetGuestLockNoByCardDataStr(int dlsCoID,
            string CardDataStr, byte[] LockNo);


        [DllImport(DLLFile, EntryPoint = "GetCardTypeByCardDataStr")]
        private static extern int GetCardTypeByCardDataStr(string CardDataStr, byte[] CardType);


        /// <summary>
        /// 初始化USB端口
        /// </summary>
        /// <returns></returns>
        public bool InitializeUSB()
        {
            bool returnResult = false;
            try
            {
                // Zero means success; any other code is logged and false is returned.
                int checkResult = initializeUSB(flagUSB);
                if (checkResult == 0)
                {
                    returnResult = true;
                }
                else
                {
                    Logs.Custom("酒店门锁", "初始化USB端口失败, 错误代号为: " + checkResult.ToString());
                }
            }
            catch (Exception e)
            {
                // Catches load and call failures, such as a missing DLL, so the caller just gets
                // false.
                Logs.Custom("酒店门锁", "初始化USB端口失败，请确认" + e.Message);
            }

            return returnResult;
        }


        /// <summary>
        /// 获取卡类型
        /// </summary>
        /// <param name="cardDataStr">卡数据串</param>
        /// <param name="resultMsg">卡类型名称或错误信息</param>
        /// <returns>卡类型代号</returns>
        private string GetCardType(string cardDataStr, out string resultMsg)
        {
            resultMsg = "";
            // Default code returned if the native call throws before the type is read.
            string cardType = "6";

            try
            {
                byte[] type = new byte[128];
                int checkResult = GetCardTypeByCardDataStr(cardDataStr, type);
                // A nonzero result sets an error text, but the first character is still decoded
                // below, and for 0 to F its name replaces that text.
                if (checkResult != 0)
                    resultMsg = "卡数据串无效, 错误代号为: " + checkResult.ToString();

                // Only the first character counts. For example, a buffer starting with "B" yields
                // the code "B" and sets resultMsg to that code's name.
                cardType = Encoding.Default.GetString(type).Substring(0, 1);
                switch (cardType)
                {
                    case "0":
                        resultMsg = "授权卡";
                        break;
                    case "1":
                        resultMsg = "记录卡";
                        break;
                    case "2":
                        resultMsg = "房号设置卡";
                        break;
                    case "3":
                        resultMsg = "时间设置卡";
                        break;
                    case "4":
                        resultMsg = "限制卡[挂失卡]";
                        break;
                    case "5":
                        resultMsg = "组号设置卡";
                        break;
                    case "6":
                        resultMsg = "客人卡";
                        break;
                    case "7":
                        resultMsg = "退房卡";
                        break;
                    case "8":
                        resultMsg = "组控卡";
                        break;
                    case "9":
                        resultMsg = "未知卡[无此类型]";
                        break;
                    case "A":
                        resultMsg = "应急卡";
                        break;
                    case "B":
                        resultMsg = "总控卡";
                        break;
                    case "C":
                        resultMsg = "楼栋卡";
                        break;
                    case "D":
                        resultMsg = "楼层卡";
                        break;
                    case "E":
                        resultMsg = "未知卡[无此类型]";
                        break;
                    case "F":
                        resultMsg = "空白卡";
                        break;
                }
            }
            catch (Exception e)
            {
                resultMsg = "未知错误: " + e.Message;
            }

            return cardType;
        }


        /// <summary>
        /// 读卡
        /// </summary>
        /// <param name="resultMsg">错误信息</param>
        /// <returns>返回是否成功</returns>
        public bool ReadCard(out string resultMsg)
        {
            bool isSuccess = false;
            try
            {
                // On success, rdCard leaves the raw card data string in resultMsg, which is used
                // as input here; on failure its message is returned as is, with false.
                bool isValid = rdCard(out resultMsg);
                if (isValid)
                {
                    string cardDataStr = resultMsg;
                    // On success all six bytes are decoded as the lock number.
                    byte[] LockNo = new byte[6];
                    int checkResult = GetGuestLockNoByCardDataStr(dlsCoID, cardDataStr, LockNo);
                    switch (checkResult)
                    {
                        case 0:
                            resultMsg = Encoding.Default.GetString(LockNo);
                            isSuccess = true;
                            break;
                        case 1:
                            resultMsg = "卡数据串无效";
                            break;
                        case 2:
                            resultMsg = "非本酒店卡";
                            break;
                        case 3:
                            resultMsg = "不是客人卡";
                            break;
                        default:
                            // Other codes are reported with their number; for example, 7 gives
                            // 未知返回值: 7.
                            resultMsg = "未知返回值: " + checkResult.ToString();
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                resultMsg = "未知错误: " + e.Message;
            }

            return isSuccess;
        }


        /// <summary>
        /// 发客人卡
        /// </summary>
        /// <param name="LockNo">储物柜号码</param>
        /// <param name="CheckOutTime">截至时间</param>
        /// <param name="resultMsg">错误信息</param>
        /// <returns>返回是否成功</returns>
        public bool GuestCard(string LockNo, DateTime CheckOutTime, out string resultMsg)
        {
            resultMsg = "";
            bool isSuccess = false;

            try
            {
                // The card must be on the device first; the raw data string read here is what the
                // native GuestCard receives as bufHexStr.
                bool isValid = rdCard(out resultMsg);
                if (isValid)
                {
                    // Fixed card settings passed to the library; the byte CardNo widens to the int
                    // parameter.
                    byte llock = 1;
                    byte pdoors = 1;
                    byte dai = 0X00;
                    byte CardNo = 0X00;
                    // Both times use the ten-digit yyMMddHHmm form, two digits each for year,
                    // month, day, hour and minute; the start is the local current time.
                    string BTime = DateTime.Now.ToString("yyMMddHHmm");
                    string ETime = CheckOutTime.ToString("yyMMddHHmm");
                    int checkResult = GuestCard(flagUSB, dlsCoID, CardNo, dai, llock, pdoors, BTime, ETime, LockNo,
                        resultMsg);
                    // Beeps after every write attempt, whether it succeeded or not.
                    Buzzer(flagUSB, 50);
                    if (checkResult != 0)
                    {
                        resultMsg = "发卡失败, 错误代号为: " + checkResult.ToString();
                    }
                    else
                    {
                        isSuccess = true;
                        resultMsg = "调用发卡函数成功";
                    }
                }
            }
            catch (Exception e)
            {
                resultMsg = "未知错误: " + e.Message;
            }

            return isSuccess;
        }


        /// <summary>
        /// 销卡
        /// </summary>
        /// <param name="resultMsg">错误信息</param>
        /// <returns>返回是否成功</returns>
        public bool CardErase(out string resultMsg)
        {
            resultMsg = "";
            bool isSuccess = false;

            try
            {
                bool isValid = rdCard(out resultMsg);
                if (isValid)
                {
                    // Erasing also takes the raw card data that was just read.
                    int checkResult = CardErase(flagUSB, dlsCoID, resultMsg);
                    Buzzer(flagUSB, 50);
                    if (checkResult != 0)
                    {
                        resultMsg = "注销失败, 错误代号为: " + checkResult.ToString();
                    }
                    else
                    {
                        isSuccess = true;
                        resultMsg = "调用注销函数成功";
                    }
                }
            }
            catch (Exception e)
            {
                resultMsg = "未知错误: " + e.Message;
            }

            return isSuccess;
        }


        /// <summary>
        /// 读卡
        /// </summary>
        /// <param name="resultMsg">错误信息</param>
        /// <returns>返回是否成功</returns>
        public bool rdCard(out string resultMsg)
        {
            // Has no try of its own, so exceptions reach the caller; the methods above call it
            // inside their own try blocks.
            bool isSuccess = false;

            byte[] buffer = new byte[128];
            int checkResult = ReadCard(flagUSB, buffer);
            if (checkResult != 0)
            {
                resultMsg = "请正确放置对应房卡";
            }
            else
            {
                // The whole buffer is decoded, trailing bytes included, and this string is what
                // callers pass on as card data.
                resultMsg = Encoding.Default.GetString(buffer);
                // A read that returns zero but whose text doesn't start with this six-character
                // prefix is treated as no card on the reader.
                if (resultMsg.Substring(0, 6) != "551501")
                {
                    resultMsg = "发卡器的感应区无卡,请正确放置对应房卡";
                }
                else
                {
                    isSuccess = true;
                }
            }

            return isSuccess;
        }
    }

    /// <summary>
    /// Response shape sent to door-lock clients, with the same fields as CardReaderResponse.
    /// </summary>
    public class YFDoorLockReaderRes
    {
        public string MsgTypeKey { get; set; }

        public bool IsError { get; set; } = false;

        public string Msg { get; set; }
    }
}
