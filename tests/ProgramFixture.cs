using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace PrintService.Tests
{
    /// <summary>
    /// Starts the built program as the README does (mono, on the display of the test run), with the
    /// card stand-ins' files in a folder of its own, and stops it after the tests.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public readonly string LockerCard;

        public readonly string DoorLockCard;

        private readonly Process process;

        public ProgramFixture()
        {
            string cards = Path.Combine(Path.GetTempPath(), "PrintService.Tests");
            Directory.CreateDirectory(cards);
            LockerCard = Path.Combine(cards, "locker.card");
            DoorLockCard = Path.Combine(cards, "doorlock.card");
            System.IO.File.Delete(LockerCard);
            System.IO.File.Delete(DoorLockCard);

            // tests/bin/<Configuration>/net48 → src/bin/<Configuration>/net48
            string testDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(testDir));
            var start = new ProcessStartInfo("mono", "PrintService.exe")
            {
                WorkingDirectory = Path.Combine(testDir, "..", "..", "..", "..", "src", "bin", configuration, "net48"),
                UseShellExecute = false,
            };
            start.EnvironmentVariables["LOCKER_CARD"] = LockerCard;
            start.EnvironmentVariables["PRORFL_CARD"] = DoorLockCard;
            process = Process.Start(start);

            foreach (int port in new[] { 6969, 6970, 6971, 6972 })
            {
                for (int i = 0; !Accepts(port); i++)
                {
                    Assert.True(i < 60 && !process.HasExited, "the program did not open port " + port);
                    Thread.Sleep(500);
                }
            }
        }

        private static bool Accepts(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// A web page's WebSocket on one of the program's ports.
    /// </summary>
    public class Client : IDisposable
    {
        private readonly WebSocket socket;

        private readonly BlockingCollection<string> received = new BlockingCollection<string>();

        public Client(int port)
        {
            socket = new WebSocket("ws://127.0.0.1:" + port);
            socket.OnMessage += (sender, e) => received.Add(e.Data);
            socket.Connect();
            Assert.Equal(WebSocketState.Open, socket.ReadyState);
        }

        public static string Response(string msgTypeKey, bool isError, string msg)
        {
            return JsonConvert.SerializeObject(new { MsgTypeKey = msgTypeKey, IsError = isError, Msg = msg });
        }

        public void Send(string text)
        {
            socket.Send(text);
        }

        /// <summary>
        /// Sends a command and returns the first message after it that is not a ReadCard push.
        /// </summary>
        public string Ask(string type, string msg)
        {
            Send(JsonConvert.SerializeObject(new { type, msg }));
            string message;
            do
            {
                message = Next();
            } while (message != null && message.Contains("\"MsgTypeKey\":\"ReadCard\""));

            return message;
        }

        /// <summary>
        /// The next message, or null when none comes within the time.
        /// </summary>
        public string Next(int milliseconds = 3000)
        {
            string message;
            return received.TryTake(out message, milliseconds) ? message : null;
        }

        /// <summary>
        /// Waits up to three seconds for the ReadCard push with this result.
        /// </summary>
        public bool Pushed(bool isError, string msg)
        {
            string expected = Response("ReadCard", isError, msg);
            DateTime end = DateTime.Now.AddSeconds(3);
            while (DateTime.Now < end)
            {
                if (Next(Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)) == expected)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lets a poll already under way finish, then asserts that nothing more is pushed.
        /// </summary>
        public void AssertNoPushes()
        {
            Thread.Sleep(700);
            while (Next(0) != null)
            {
            }

            Assert.Null(Next(1300));
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
