/*
 * Checks that the program accepts WebSocket connections on all four ports. On the two card ports,
 * text that is not JSON gets no reply, while a JSON command does.
 */
using Xunit;

namespace PrintService.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        [Fact]
        public void AllFourServersAcceptAndTheCardPortsAnswerJsonOnly()
        {
            using (new Client(6969))
            using (new Client(6970))
            {
            }

            foreach (int port in new[] { 6971, 6972 })
            {
                using (var client = new Client(port))
                {
                    // Text that isn't JSON gets no reply, so the first answer is the command's.
                    client.Send("hello");
                    Assert.Equal(Client.Response("StartReadCard", false, ""), client.Ask("StartReadCard", ""));
                    client.Ask("EndReadCard", "");
                }
            }
        }
    }
}
