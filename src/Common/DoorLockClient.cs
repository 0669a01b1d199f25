/*
 * Connects a door-lock card device, reached through YFDoorLockReader, to WebSocket clients. Init
 * opens the USB device and starts, once per instance, a background thread that every 600 ms reads
 * the card on the device and broadcasts the outcome, success or error, as a ReadCard message to
 * each available connection. HandleMessage runs client commands against the same reader. Card
 * commands switch isCanRead off while they run and on again afterwards. Reading starts paused and
 * needs StartReadCard after Init.
 */
using Fleck;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PrintService.Common
{
    public class DoorLockClient
    {
        // Guards the poll thread's start, and every encoder call, so a command never uses the
        // encoder while it is being read.
        private static readonly object obj = new object();

        private volatile bool isInit = false;

        /// <summary>
        /// Starts false, unlike in CardReaderClient, so nothing is polled before StartReadCard.
        /// </summary>
        private volatile bool isCanRead = false;

        /// <summary>
        /// Null before Init and after a failed Init; commands then answer that the plugin is not
        /// initialized.
        /// </summary>
        private YFDoorLockReader doorLockReader;

        public ConcurrentDictionary<Guid, IWebSocketConnection> WebSockets =
            new ConcurrentDictionary<Guid, IWebSocketConnection>();


        /// <summary>
        /// Replaces any earlier reader with a new one for dlsCoID and opens its USB port. On
        /// failure the field is cleared and no thread starts, but a thread started by an earlier
        /// call keeps running and finds no reader. Reading stays paused in both cases.
        /// </summary>
        public void Init(int dlsCoID)
        {
            isCanRead = false;
            doorLockReader = new YFDoorLockReader(dlsCoID);
            bool isSuccess;
            lock (obj)
            {
                isSuccess = doorLockReader.InitializeUSB();
            }

            if (!isSuccess)
            {
                doorLockReader = null;
                return;
            }

            // Same double-checked start as in CardReaderClient, under the same lock that guards
            // device calls.
            if (!isInit)
            {
                lock (obj)
                {
                    if (!isInit)
                    {
                        Thread backgroundThread = new Thread(AutoReadCard);
                        backgroundThread.IsBackground = true;
                        backgroundThread.Start();
                        isInit = true;
                    }
                }
            }
        }


        /// <summary>
        /// Every read is broadcast, including failures such as no card present, with IsError set
        /// and the reader's message in Msg, so clients get a message on each pass while reading is
        /// on.
        /// </summary>
        private void AutoReadCard()
        {
            while (true)
            {
                // Local copy, so Init clearing or swapping the reader between the check and the
                // call doesn't matter.
                YFDoorLockReader reader = doorLockReader;
                if (isCanRead && reader != null)
                {
                    string msg;
                    bool isSuccess;
                    // Held only around the device call, not while sending.
                    lock (obj)
                    {
                        isSuccess = reader.ReadCard(out msg);
                    }

                    if (WebSockets.Count > 0)
                    {
                        YFDoorLockReaderRes response = new YFDoorLockReaderRes()
                        {
                            MsgTypeKey = "ReadCard", IsError = !isSuccess, Msg = msg
                        };

                        string jsonStr = JsonConvert.SerializeObject(response);
                        foreach (var item in WebSockets)
                        {
                            if (item.Value.IsAvailable)
                            {
                                item.Value.Send(jsonStr);
                            }
                        }
                    }
                }

                Thread.Sleep(600);
            }
        }


        /// <summary>
        /// Runs one command and returns a response that echoes msgTypeKey and is a success with an
        /// empty Msg unless the case changes it; unknown keys fall to default and return that
        /// response untouched.
        /// </summary>
        public YFDoorLockReaderRes HandleMessage(string msgTypeKey, string msg)
        {
            string resultMsg = "";
            YFDoorLockReaderRes response = new YFDoorLockReaderRes()
            {
                MsgTypeKey = msgTypeKey,
                IsError = false,
                Msg = "",
            };

            switch (msgTypeKey)
            {
                case "Init": // 初始化
                    // msg must be decimal integer text: Convert.ToInt32 throws out of
                    // HandleMessage on other text, and it turns null into 0.
                    Init(Convert.ToInt32(msg));
                    break;

                case "StartReadCard": // 开始读卡
                    isCanRead = true;
                    break;

                case "EndReadCard": // 读卡暂停
                    isCanRead = false;
                    break;

                case "GuestCard": // 发客人卡
                    if (doorLockReader == null)
                    {
                        response.IsError = true;
                        response.Msg = "门锁插件尚未初始化";
                        break;
                    }

                    isCanRead = false;
                    GuestCardReq req = null;
                    try
                    {
                        // msg is JSON with LockNo and ETime; a parse exception is swallowed, so it
                        // ends in the null check below, and so does the literal "null".
                        req = JsonConvert.DeserializeObject<GuestCardReq>(msg);
                    }
                    catch (Exception)
                    {
                    }

                    if (req == null)
                    {
                        response.IsError = true;
                        response.Msg = "发卡参数序列化失败";
                    }
                    else
                    {
                        bool isSuccess;
                        // Serializes this call with the poll thread's ReadCard on the same device.
                        lock (obj)
                        {
                            isSuccess = doorLockReader.GuestCard(req.LockNo, req.ETime, out resultMsg);
                        }

                        if (isSuccess)
                        {
                            response.IsError = false;
                            // Success answers with the lock number that was written, not with a
                            // text message.
                            response.Msg = req.LockNo;
                        }
                        else
                        {
                            response.IsError = true;
                            response.Msg = resultMsg;
                        }
                    }

                    // Reading resumes after the command even if it was paused before it.
                    isCanRead = true;
                    break;
                case "CardErase": // 销卡
                    if (doorLockReader == null)
                    {
                        response.IsError = true;
                        response.Msg = "门锁插件尚未初始化";
                        break;
                    }

                    isCanRead = false;
                    bool isErased;
                    lock (obj)
                    {
                        isErased = doorLockReader.CardErase(out resultMsg);
                    }

                    if (isErased)
                    {
                        response.IsError = false;
                        response.Msg = "销卡成功";
                    }
                    else
                    {
                        response.IsError = true;
                        response.Msg = resultMsg;
                    }

                    isCanRead = true;
                    break;

                default:
                    break;
            }

            return response;
        }
    }

    public class GuestCardReq
    {
        public string LockNo { get; set; }

        public DateTime ETime { get; set; }
    }
}
