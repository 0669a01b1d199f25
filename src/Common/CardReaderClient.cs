/*
 * Connects a card reader to WebSocket clients: a background thread polls the selected reader and
 * pushes each non-empty card code as a JSON ReadCard message to every available connection in
 * WebSockets, while HandleMessage runs client commands and returns a CardReaderResponse for each.
 * Both sides share cardReader and the isCanRead flag. Card commands switch isCanRead off while
 * they run and on again afterwards, so the poll loop skips its read in the meantime. Init must
 * come before any card command, because those commands answer with an error while cardReader is
 * null.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Fleck;
using Newtonsoft.Json;

namespace PrintService.Common
{
    public class CardReaderClient
    {
        /// <summary>
        /// Static, so every instance shares one lock; here it guards only the one-time start of the
        /// poll thread.
        /// </summary>
        private static readonly object obj = new object();

        /// <summary>
        /// Set once the poll thread has started; volatile so the unlocked first check in Init sees
        /// a write made on another thread.
        /// </summary>
        private volatile bool isInit = false;

        /// <summary>
        /// Switch for the poll loop, written by Init and by the commands and read by the poll
        /// thread on every pass.
        /// </summary>
        private volatile bool isCanRead = true;

        /// <summary>
        /// Chosen by Init; the poll loop copies it to a local on each pass, so swapping readers
        /// takes effect on the next pass.
        /// </summary>
        private ICardReader cardReader;

        /// <summary>
        /// This class only reads it: the poll loop sends to each available entry.
        /// </summary>
        public ConcurrentDictionary<Guid, IWebSocketConnection> WebSockets =
            new ConcurrentDictionary<Guid, IWebSocketConnection>();


        /// <summary>
        /// Selects a reader by the code "1", "2" or "3"; any other code keeps the previous reader,
        /// or null. Reading is left paused in every case, so a client must send StartReadCard
        /// afterwards. Calling Init again only swaps the reader, because the poll thread starts
        /// just once per instance.
        /// </summary>
        public void Init(string cardType)
        {
            isCanRead = false;
            switch (cardType)
            {
                case "1":
                    cardReader = new RF009CardReader();
                    break;
                case "2":
                    cardReader = new RF008CardReader();
                    break;
                case "3":
                    cardReader = new RF003CardReader();
                    break;
            }

            // Double-checked start: the outer test skips the lock once the thread is running, and
            // the inner test stops two racing first calls from starting two threads.
            if (!isInit)
            {
                lock (obj)
                {
                    if (!isInit)
                    {
                        Thread backgroundThread = new Thread(AutoReadCard);
                        // A background thread doesn't keep the process alive, which matters
                        // because the loop never ends on its own.
                        backgroundThread.IsBackground = true;
                        backgroundThread.Start();
                        // Set after Start and inside the lock, so a second caller waiting on the
                        // lock sees it and skips.
                        isInit = true;
                    }
                }
            }
        }


        /// <summary>
        /// Polls forever. Each pass reads one card when reading is on and a reader is set; a null
        /// or empty code is dropped, and the reader's msg text is ignored.
        /// </summary>
        private void AutoReadCard()
        {
            while (true)
            {
                // Local copy, so a concurrent Init can't change the reader between the null check
                // and the call.
                ICardReader reader = cardReader;
                if (isCanRead && reader != null)
                {
                    string msg = "";
                    string cardCode = reader.ReadCard(out msg);
                    if (!string.IsNullOrEmpty(cardCode))
                    {
                        // With no clients connected, the code just read is discarded, not queued.
                        if (WebSockets.Count > 0)
                        {
                            CardReaderResponse response = new CardReaderResponse()
                            {
                                MsgTypeKey = "ReadCard", IsError = false, Msg = cardCode
                            };

                            // Serialized once, and the same text is sent to each connection.
                            string jsonStr = JsonConvert.SerializeObject(response);
                            // Enumerating a ConcurrentDictionary doesn't throw when entries are
                            // added or removed during the loop.
                            foreach (var item in WebSockets)
                            {
                                // Skips connections that are no longer open.
                                if (item.Value.IsAvailable)
                                {
                                    item.Value.Send(jsonStr);
                                }
                            }
                        }
                    }
                }

                // The 500 ms wait runs on every pass, also while reading is paused, so the loop
                // never spins.
                Thread.Sleep(500);
            }
        }


        /// <summary>
        /// Runs one client command and returns a response that echoes msgTypeKey and starts as a
        /// success with an empty Msg. Card commands pause polling during the call and resume it
        /// afterwards even if reading was paused before, so the state set by EndReadCard is lost
        /// after any of them.
        /// </summary>
        public CardReaderResponse HandleMessage(string msgTypeKey, string msg)
        {
            string resultMsg = "";
            CardReaderResponse response = new CardReaderResponse()
            {
                MsgTypeKey = msgTypeKey,
                IsError = false,
                Msg = "",
            };

            switch (msgTypeKey)
            {
                case "Init": // 初始化
                    // Here msg carries the reader type code.
                    Init(msg);
                    break;

                case "StartReadCard": // 开始读卡
                    isCanRead = true;
                    break;

                case "EndReadCard": // 读卡暂停
                    isCanRead = false;
                    break;

                case "SetCard": // setcard
                    // Checked before pausing, so a null reader leaves isCanRead as it was.
                    if (cardReader == null)
                    {
                        response.IsError = true;
                        response.Msg = "锁柜尚未初始化";
                        break;
                    }

                    isCanRead = false;
                    bool isSuccess = false;
                    try
                    {
                        // msg is the data passed to SetCard; when SetCard returns false, resultMsg
                        // holds the reader's error text.
                        isSuccess = cardReader.SetCard(msg, out resultMsg);
                        if (isSuccess)
                        {
                            response.IsError = false;
                            response.Msg = "发卡成功";
                        }
                        else
                        {
                            response.IsError = true;
                            response.Msg = resultMsg;
                        }
                    }
                    catch (Exception e)
                    {
                        response.IsError = true;
                        // Reader exceptions become an error response instead of leaving
                        // HandleMessage, so isCanRead is still restored below.
                        response.Msg = "未知错误: " + e.Message;
                    }

                    isCanRead = true;
                    break;
                case "ClearCard": // clearcard
                    if (cardReader == null)
                    {
                        response.IsError = true;
                        response.Msg = "锁柜尚未初始化";
                        break;
                    }

                    isCanRead = false;
                    try
                    {
                        // isSuccess was declared in the SetCard section; the whole switch block is
                        // one scope, and this assignment is its first use on this path.
                        isSuccess = cardReader.ClearCard(out resultMsg);
                        if (isSuccess)
                        {
                            response.IsError = false;
                            response.Msg = "销卡成功";
                            // A non-empty msg replaces the success text with the QR code result,
                            // or with GetQrCode's error.
                            if (!string.IsNullOrEmpty(msg))
                            {
                                var qrCodeUrl = cardReader.GetQrCode(msg, out resultMsg);
                                response.IsError = string.IsNullOrEmpty(qrCodeUrl);
                                response.Msg = response.IsError ? resultMsg : qrCodeUrl;
                            }
                        }
                        else
                        {
                            response.IsError = true;
                            response.Msg = resultMsg;
                        }
                    }
                    catch (Exception e)
                    {
                        response.IsError = true;
                        response.Msg = "未知错误: " + e.Message;
                    }

                    isCanRead = true;
                    break;

                case "GetQrCode": // getqrcode
                    if (cardReader == null)
                    {
                        response.IsError = true;
                        response.Msg = "锁柜尚未初始化";
                        break;
                    }

                    isCanRead = false;

                    // msg is the short link code, and it is echoed back as shortSlinkCode on
                    // success.
                    var qrUrl = cardReader.GetQrCode(msg, out resultMsg);
                    // Msg holds a JSON string inside the JSON response, so clients must parse it a
                    // second time. A failed lookup answers with its error instead.
                    response.IsError = string.IsNullOrEmpty(qrUrl);
                    // Example: msg "ab12" and URL u give Msg
                    // {"shortSlinkCode":"ab12","qrCodeUrl":"u"}.
                    response.Msg = response.IsError
                        ? resultMsg
                        : JsonConvert.SerializeObject(new {shortSlinkCode = msg, qrCodeUrl = qrUrl});

                    isCanRead = true;
                    break;
                
                default:
                    // Unknown keys are logged, yet the response still reports success with an
                    // empty Msg.
                    Logs.Error("未知的JAVASCRIPT插件命令名称：" + msgTypeKey);
                    break;
            }
            return response;
        }
    }

    /// <summary>
    /// Shape of every message sent to clients, from both HandleMessage and the poll loop; IsError
    /// tells whether Msg is a result or an error text.
    /// </summary>
    public class CardReaderResponse
    {
        public string MsgTypeKey { get; set; }

        public bool IsError { get; set; } = false;

        public string Msg { get; set; }
    }
}
