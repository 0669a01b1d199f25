/*
 * Runs a hidden WinForms host that serves four local WebSocket endpoints on loopback ports 6969 to
 * 6972, for printing, call-bell relay, card reader and door lock. Print messages go to
 * PrinterHelper, and each one gets a Result reply. Call-bell connections are tracked in
 * callWebSockets and receive hex frames read from the serial port. Card-reader and door-lock
 * connections are registered in their client objects' WebSockets, and the type and msg fields of
 * each JSON message are passed to HandleMessage, whose result is sent back as JSON. The serial
 * port opened during load is closed when the form closes.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrintService.Common;
using webKit.Helper;

namespace PrintService
{
    public partial class Form1 : Form
    {
        private CardReaderClient cardReaderClient = new CardReaderClient();
        private DoorLockClient doorLockClient = new DoorLockClient();
        /// <summary>
        /// Keyed by connection Id, added on open and removed on close. It is read from the serial
        /// DataReceived handler while socket events update it, so a concurrent dictionary is used.
        /// </summary>
        private ConcurrentDictionary<Guid, IWebSocketConnection> callWebSockets
            = new ConcurrentDictionary<Guid, IWebSocketConnection>();
        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            WebSocketServer printServer = new WebSocketServer("ws://127.0.0.1:6969", false);
            printServer.RestartAfterListenError = true;
            printServer.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    // Every new print connection first gets a Type 1 Result carrying the paper
                    // width as Msg, before it sends any print request.
                    int paperWidth = PrinterHelper.GetPrinterPaperWidth("");

                    //获取当前的打印机纸宽

                    socket.Send(JsonConvert.SerializeObject(new Result
                    {
                        IsSuccess = 0,
                        Type = 1,
                        Msg = paperWidth
                    }));

                };
                socket.OnClose = () =>
                {
                };
                socket.OnMessage = message =>
                {
                    // The raw message text is the print content. IsSuccess is 0 only when the
                    // exact success string comes back, so both the failure string and exception
                    // text give 1.
                    var printResult = printFormat(message);
                    socket.Send(JsonConvert.SerializeObject(new Result
                    {
                        IsSuccess = printResult == "打印成功" ? 0 : 1,
                        Type = 2,
                        Msg = printResult
                    }));
                };
            });

            WebSocketServer callServer = new WebSocketServer("ws://127.0.0.1:6970", false);
            callServer.RestartAfterListenError = true;

            // Fixed at 9600 baud, 8 data bits and one stop bit; parity is left at its default.
            serialPort1.PortName = "COM3";
            serialPort1.BaudRate = 9600;
            serialPort1.DataBits = 8;
            serialPort1.StopBits = StopBits.One;
            try
            {
                serialPort1.Open();
            }
            catch (Exception e1)
            {
                // A failed open is only logged. The call server still starts, but its clients then
                // never receive frames.
                Logs.Custom("呼叫铃串口", "端口打开错误，请检查串口" + e1.Message);
            }
            callServer.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    // Removal on close uses the same Id, so each entry leaves with its own
                    // connection.
                    callWebSockets.TryAdd(socket.ConnectionInfo.Id, socket);
                };
                socket.OnClose = () =>
                {
                    callWebSockets.TryRemove(socket.ConnectionInfo.Id, out _);
                };
                socket.OnMessage = message =>
                {
                };
            });

            WebSocketServer cardReaderServer = new WebSocketServer("ws://127.0.0.1:6971", false);
            cardReaderServer.RestartAfterListenError = true;
            cardReaderServer.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    cardReaderClient.WebSockets.TryAdd(socket.ConnectionInfo.Id, socket);
                };
                socket.OnClose = () =>
                {
                    cardReaderClient.WebSockets.TryRemove(socket.ConnectionInfo.Id, out _);
                };
                socket.OnMessage = message =>
                {
                    JObject obj = null;
                    try
                    {
                        obj = JObject.Parse(message);
                    }
                    catch (Exception)
                    {
                        // A message that is not valid JSON is dropped without any reply.
                        return;
                    }
                    // A missing type or msg field becomes an empty string rather than null before
                    // HandleMessage is called.
                    var type = obj["type"] == null ? "" : obj["type"].Value<string>();
                    var msg = obj["msg"] == null ? "" : obj["msg"].Value<string>();
                    var result = cardReaderClient.HandleMessage(type, msg);
                    socket.Send(JsonConvert.SerializeObject(result));
                };
            });

            WebSocketServer doorLockServer = new WebSocketServer("ws://127.0.0.1:6972", false);
            doorLockServer.RestartAfterListenError = true;
            doorLockServer.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    doorLockClient.WebSockets.TryAdd(socket.ConnectionInfo.Id, socket);
                };
                socket.OnClose = () =>
                {
                    doorLockClient.WebSockets.TryRemove(socket.ConnectionInfo.Id, out _);
                };
                socket.OnMessage = message =>
                {
                    JObject obj = null;
                    try
                    {
                        obj = JObject.Parse(message);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // Unlike the card reader, door-lock messages are handled on the form's UI
                    // thread through BeginInvoke. The reply is therefore sent asynchronously after
                    // this handler returns.
                    this.BeginInvoke(new Action(() =>
                    {
                        var type = obj["type"] == null ? "" : obj["type"].Value<string>();
                        var msg = obj["msg"] == null ? "" : obj["msg"].Value<string>();
                        var result = doorLockClient.HandleMessage(type, msg);
                        socket.Send(JsonConvert.SerializeObject(result));
                    }));
                };
            });

            //隐藏窗口
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            // The form is minimized, removed from the taskbar and made invisible, so only the
            // servers stay active.
            this.Visible = false;
        }

        private void SerialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int n = serialPort1.BytesToRead;//先记录下来，避免某种原因，人为的原因，操作几次之间时间长，缓存不一致 
            // Fewer than 5 buffered bytes are left unread, so they are still there when the next
            // DataReceived event fires.
            if (n < 5) return;//没有数据

            // Exactly one 5-byte frame is read. Any further bytes stay buffered for a later event.
            byte[] buf = new byte[5];//声明一个临时数组存储当前来的串口数据，已知一共5字节
            serialPort1.Read(buf, 0, buf.Length);//读取缓冲数据
            var sb = new StringBuilder();
            // Each byte becomes two uppercase hex digits; for example, bytes FF EB 01 02 03 give
            // "FFEB010203".
            foreach (byte b in buf)
            {
                //转换成16进制
                string str = Convert.ToString(b, 16).PadLeft(2, '0').ToUpper(); //16进制两位，且字母大写
                sb.Append(str);
            }

            var mes = sb.ToString();
            if (mes.StartsWith("FFEB"))
            {
                // Replace removes every "FFEB", not only the prefix, so "FFEB010203" becomes
                // "010203". Frames with any other prefix are discarded.
                var s = mes.Replace("FFEB", "");
                foreach (var socket in callWebSockets)
                {
                    // Closed or unavailable connections that have not yet been removed are
                    // skipped.
                    if (socket.Value.IsAvailable)
                    {
                        socket.Value.Send(s);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the exact success string when PrinterHelper.PrintFormat returns true, the
        /// failure string when it returns false, and the exception message plus stack trace if it
        /// throws. The print handler compares against the success string, so both places must
        /// change together.
        /// </summary>
        public static string printFormat(string context, string printerName = "")
        {
            try
            {
                if (PrinterHelper.PrintFormat(context, printerName))
                {
                    return "打印成功";
                }

                return "打印失败";
            }
            catch (Exception e)
            {
                return e.Message + e.StackTrace;
            }
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The port may never have opened if Open failed during load, so it is closed only when
            // IsOpen is true.
            if (serialPort1.IsOpen)
            {
                serialPort1.Close();
            }
        }
    }
}
