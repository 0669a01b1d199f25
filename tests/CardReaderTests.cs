/*
 * Drives the locker card commands of the running program through a WebSocket on port 6971. For
 * each of models 1 to 3, the first test sets a card and expects its code to be pushed while
 * reading is on and nothing after EndReadCard. It then checks that ClearCard answers with a QR
 * code URL that GetQrCode returns again for the same short code. The second test checks the error
 * text of an uninitialized client, the logging of an unknown command, and a failed write once
 * program.LockerCard is deleted.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using PrintService.Common;
using Xunit;

namespace PrintService.Tests
{
    [Collection("Program")]
    public class CardReaderTests
    {
        private readonly ProgramFixture program;

        public CardReaderTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void EachModelSetsReadsAndClearsTheCard()
        {
            // The file has to exist for the SDK calls to succeed; the second test deletes it and
            // SetCard then fails.
            System.IO.File.WriteAllText(program.LockerCard, "");
            using (var client = new Client(6971))
            {
                foreach (string model in new[] { "1", "2", "3" })
                {
                    client.Ask("Init", model);
                    Assert.Equal(Client.Response("SetCard", false, "发卡成功"), client.Ask("SetCard", "A-012"));
                    client.Ask("StartReadCard", "");
                    Assert.True(client.Pushed(false, "A-012"));
                    client.Ask("EndReadCard", "");
                    client.AssertNoPushes();

                    // ClearCard takes the short code as its message, and its Msg must contain that
                    // code.
                    var cleared = JObject.Parse(client.Ask("ClearCard", "k8Zq"));
                    Assert.False(cleared.Value<bool>("IsError"));
                    string qrCodeUrl = cleared.Value<string>("Msg");
                    Assert.Contains("k8Zq", qrCodeUrl);
                    client.AssertNoPushes();

                    // GetQrCode's Msg is itself a JSON string, so it is parsed a second time to
                    // reach its fields.
                    var qrCode = JObject.Parse(JObject.Parse(client.Ask("GetQrCode", "k8Zq")).Value<string>("Msg"));
                    Assert.Equal("k8Zq", qrCode.Value<string>("shortSlinkCode"));
                    Assert.Equal(qrCodeUrl, qrCode.Value<string>("qrCodeUrl"));
                }
            }
        }

        [Fact]
        public void ErrorsAnswerWithTheirTextAndUnknownCommandsAreLogged()
        {
            // A new CardReaderClient with no Init answers SetCard with the not-initialized error
            // instead of touching a reader.
            var response = new CardReaderClient().HandleMessage("SetCard", "A-012");
            Assert.True(response.IsError);
            Assert.Equal("锁柜尚未初始化", response.Msg);

            // The GUID makes the command unique, so finding it in Error.log shows this run logged
            // it and not an earlier one.
            string command = "NoSuchCommand" + Guid.NewGuid().ToString("N");
            new CardReaderClient().HandleMessage(command, "");
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error.log");
            Assert.Contains(command, System.IO.File.ReadAllText(log, Encoding.GetEncoding("gb2312")));
            // ReadText gives null for a file that does not exist.
            Assert.Null(PrintService.Common.File.ReadText(log + ".missing"));

            System.IO.File.Delete(program.LockerCard);
            using (var client = new Client(6971))
            {
                client.Ask("Init", "1");
                var setCard = JObject.Parse(client.Ask("SetCard", "A-012"));
                Assert.True(setCard.Value<bool>("IsError"));
                Assert.StartsWith("发卡失败", setCard.Value<string>("Msg"));
                client.Ask("EndReadCard", "");
            }
        }
    }
}
