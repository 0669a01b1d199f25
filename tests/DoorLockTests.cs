/*
 * Checks the door lock commands on port 6972. A guest card written for lock 010203 is pushed back
 * while reading is on. Under model 2 the same card is reported as an error. After an erase,
 * reading reports an error for the card. Once program.DoorLockCard's file is deleted, a different
 * error is pushed. A second test checks the uninitialized and malformed-JSON answers.
 */
using PrintService.Common;
using Xunit;

namespace PrintService.Tests
{
    [Collection("Program")]
    public class DoorLockTests
    {
        private readonly ProgramFixture program;

        public DoorLockTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void WritesReadsAndErasesAGuestCard()
        {
            System.IO.File.WriteAllText(program.DoorLockCard, "");
            using (var client = new Client(6972))
            {
                client.Ask("Init", "1");
                Assert.Equal(Client.Response("GuestCard", false, "010203"),
                    client.Ask("GuestCard", "{\"LockNo\":\"010203\",\"ETime\":\"2026-12-20 12:00\"}"));
                client.Ask("StartReadCard", "");
                Assert.True(client.Pushed(false, "010203"));
                client.Ask("EndReadCard", "");
                client.AssertNoPushes();

                // Switching the model while the card stays the same shows that the read result
                // depends on the model given to Init.
                client.Ask("Init", "2");
                client.Ask("StartReadCard", "");
                Assert.True(client.Pushed(true, "非本酒店卡"));

                client.Ask("Init", "1");
                Assert.Equal(Client.Response("CardErase", false, "销卡成功"), client.Ask("CardErase", ""));
                // Reading started above is still on, so the next poll reports the erased card
                // without a new StartReadCard.
                Assert.True(client.Pushed(true, "不是客人卡"));

                System.IO.File.Delete(program.DoorLockCard);
                Assert.True(client.Pushed(true, "请正确放置对应房卡"));
                client.Ask("EndReadCard", "");
            }
        }

        [Fact]
        public void GuestCardErrorsAnswerWithTheirText()
        {
            // The client is used directly, without Init, so the answer is the not-initialized
            // error even though the JSON is valid.
            var response = new DoorLockClient().HandleMessage("GuestCard", "{\"LockNo\":\"010203\"}");
            Assert.True(response.IsError);
            Assert.Equal("门锁插件尚未初始化", response.Msg);

            System.IO.File.WriteAllText(program.DoorLockCard, "");
            using (var client = new Client(6972))
            {
                client.Ask("Init", "1");
                // Malformed JSON in the message answers with IsError true and the serialization
                // error text.
                Assert.Equal(Client.Response("GuestCard", true, "发卡参数序列化失败"), client.Ask("GuestCard", "{LockNo"));
                client.Ask("EndReadCard", "");
            }
        }
    }
}
