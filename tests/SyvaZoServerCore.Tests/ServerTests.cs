/*
 * Drives the running server end to end: each Client connects over loopback with a connection
 * string, sends a request such as Open, Message, Close or ShutDown, and reads replies that end in
 * ">\r". The assertions set the sharing rules: clients with the same connection data share one
 * controller channel, the channel lasts until its last opening client closes, a timeout fails
 * every client on it and drops it, and a shutdown waits for users unless forced. Tests that end
 * the server read ServerConsole.Running again afterwards to get one that runs.
 */
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SyvaZoServerCore.Tests
{
    /// <summary>One test a job: clients on the loopback socket of the console's server, devices from stubs/.</summary>
    public class ServerTests
    {
        /// <summary>
        /// The reply every successful Open gives here.
        /// </summary>
        private const string OpenEnded = "OpenEnded_1.0.0.0>\r";

        [Fact]
        public void OpenEthernet_ThenOnNoInterfacesSubnet_Mismatch()
        {
            using (var client = new Client(Bench.Ethernet))
            {
                Assert.Equal(OpenEnded, client.Request("Open"));
                client.Close();
            }
            var ip = Bench.ControllerIp.Split('.');
            using (var client = new Client($"Bench!@!-1!@!50000!@!{ip[0]}.{ip[1]}.{int.Parse(ip[2]) + 1}.{ip[3]}"))
                Assert.Equal("!@#FATAL: EthernetInterfaceMismatch>\r", client.Request("Open"));
        }

        [Fact]
        public void OpenSerial_ThenUnlistedPort_Unavailable()
        {
            foreach (var conn in new[] { Bench.RS232, Bench.User1 })
                using (var client = new Client(conn))
                {
                    Assert.Equal(OpenEnded, client.Request("Open"));
                    client.Close();
                }
            // A port name that is not in the serial port listing gives
            // RequiredConnectionUnavailable instead of an open attempt.
            using (var client = new Client("Bench!@!-1!@!/dev/ttyZVNone!@!115200!@!None"))
                Assert.Equal("!@#FATAL: RequiredConnectionUnavailable>\r", client.Request("Open"));
        }

        /// <summary>
        /// One request per channel type; the User1 request and reply are base64 text, as in the
        /// communicator cases.
        /// </summary>
        public static TheoryData<string, string, string> RoundTrips => new TheoryData<string, string, string>
        {
            { Bench.Ethernet, "TM,1-2-3,3\r", "6>\r" },
            { Bench.RS232, "VER\r", "REV>\r" },
            { Bench.User1, "AQID", "/v38>\r" },
        };

        [Theory, MemberData(nameof(RoundTrips))]
        public void Message_ReturnsControllerReply(string conn, string request, string reply)
        {
            using (var client = new Client(conn))
            {
                // Message before any Open is refused, because no channel exists for this
                // connection data yet.
                Assert.Equal("!@#FATAL: ChannelNotOpen>\r", client.Request("Message", request));
                Assert.Equal(OpenEnded, client.Request("Open"));
                Assert.Equal(reply, client.Request("Message", request));
                client.Close();
            }
        }

        [Fact]
        public void SecondClient_SharesChannel_NoLongerSingleUser()
        {
            using (var first = new Client(Bench.RS232))
            using (var second = new Client(Bench.RS232))
            {
                Assert.Equal(OpenEnded, first.Request("Open"));
                // The query is answered True while only the first client holds the channel and
                // False once a second client has opened it, and that second client can use the
                // channel right away.
                Assert.Equal("True>\r", first.Request("Message", "@#IA:IsSingleChannelUser\r"));
                Assert.Equal(OpenEnded, second.Request("Open"));
                Assert.Equal("False>\r", first.Request("Message", "@#IA:IsSingleChannelUser\r"));
                Assert.Equal("REV>\r", second.Request("Message", "VER\r"));
                first.Close();
                second.Close();
            }
        }

        [Fact]
        public void Close_KeepsChannelForRemainingUser_ClosesItWithLast()
        {
            using (var first = new Client(Bench.Ethernet))
            using (var second = new Client(Bench.Ethernet))
            {
                Assert.Equal(OpenEnded, first.Request("Open"));
                Assert.Equal(OpenEnded, second.Request("Open"));
                first.Close();
                // A client that never sent Open has no share in the channel, so its Close must not
                // count; the sleep gives the server time to act on it before the remaining user is
                // checked.
                using (var stranger = new Client(Bench.Ethernet)) // never opened: its Close is not the channel's
                    stranger.Send("Close");
                Thread.Sleep(200);
                Assert.Equal("3>\r", second.Request("Message", "TM,1-2,2\r"));
                second.Close();
            }
            // Once the last opening client has closed, the channel is gone for any newcomer.
            using (var late = new Client(Bench.Ethernet))
                Assert.Equal("!@#FATAL: ChannelNotOpen>\r", late.Request("Message", "TM,1-2,2\r"));
        }

        [Fact]
        public void Timeout_FailsEveryQueuedClient_AndDropsChannel()
        {
            using (var first = new Client(Bench.Ethernet))
            using (var second = new Client(Bench.Ethernet))
            using (var idle = new Client(Bench.Ethernet))
            {
                Assert.Equal(OpenEnded, first.Request("Open"));
                Assert.Equal(OpenEnded, second.Request("Open"));
                Assert.Equal(OpenEnded, idle.Request("Open"));
                // The 500 matches the "Timeout (500 ms)" that every client then reads; the second
                // request waits behind the first, and even the idle client with nothing pending
                // gets the same fatal text, after which its connection yields nothing more.
                first.Send("Message", "TM,254-1,2\r", 500); // the stand-in never answers 254
                Thread.Sleep(100);
                second.Send("Message", "TM,1-2,2\r");
                foreach (var client in new[] { first, second, idle })
                {
                    Assert.StartsWith("!@#FATAL: Timeout (500 ms); Sent: TM,254-1,2;", client.Read());
                    Assert.Equal("", client.Read());
                }
            }
            // After the drop the channel must be opened again, and then it works normally.
            using (var client = new Client(Bench.Ethernet))
            {
                Assert.Equal("!@#FATAL: ChannelNotOpen>\r", client.Request("Message", "TM,1-2,2\r"));
                Assert.Equal(OpenEnded, client.Request("Open"));
                Assert.Equal("3>\r", client.Request("Message", "TM,1-2,2\r"));
                client.Close();
            }
        }

        [Fact]
        public void ShutDown_IgnoredWithUsers_HonouredWithout_ForceAlways()
        {
            var server = ServerConsole.Running;
            using (var user = new Client(Bench.RS232))
            using (var admin = new Client("")) // a shutdown needs no connection data
            {
                Assert.Equal(OpenEnded, user.Request("Open"));
                // With a user holding an opened channel, a plain ShutDown is ignored: the user
                // keeps being served and the server is still up after 500 ms.
                admin.Send("ShutDown");
                Assert.Equal("REV>\r", user.Request("Message", "VER\r"));
                Assert.False(server.Exits(500));
                user.Close();
                // With no users left, the same request ends the server.
                admin.Send("ShutDown");
                Assert.True(server.Exits());
            }
            server = ServerConsole.Running;
            using (var user = new Client(Bench.RS232))
            using (var admin = new Client("x"))
            {
                Assert.Equal(OpenEnded, user.Request("Open"));
                // A forced shutdown ends the server even with an open user, and the connection
                // data "x" shows its content does not matter.
                admin.Send("ShutDownForce");
                Assert.True(server.Exits());
            }
        }

        [Fact]
        public void LastOpenedClientDroppingSocket_EndsServer()
        {
            var server = ServerConsole.Running;
            // Disposal drops the socket without a Close; as the last opened client this ends the
            // server.
            using (var client = new Client(Bench.Ethernet))
                Assert.Equal(OpenEnded, client.Request("Open"));
            Assert.True(server.Exits());
        }

        [Fact]
        public void MalformedRequest_ClosesClient()
        {
            using (var client = new Client(Bench.Ethernet))
            {
                // A request name the server does not know gets no reply and closes the connection,
                // yet the server keeps running.
                client.Send("Reopen");
                Assert.Equal("", client.Read());
            }
            Assert.False(ServerConsole.Running.Exits(500));
        }

        [Fact]
        public void ConsoleKeys()
        {
            var console = ServerConsole.Running;
            Assert.Contains("'X' to exit", console.Press('h'));
            // The running total is read first so the check below can expect exactly two more
            // messages from this client's Open and Message.
            int total = int.Parse(Regex.Match(console.Press('t'), @"(\d+) messages").Groups[1].Value);
            Assert.Contains("Communications log Enabled", console.Press('l'));
            string id;
            using (var client = new Client(Bench.Ethernet))
            {
                // Output only grows, so the substring from its current length isolates the log
                // lines and total that this client's requests and the 't' press produce.
                int from = console.Output.Length;
                client.Request("Open");
                client.Request("Message", "TM,1-2-3,3\r");
                console.Press('t');
                var output = console.Output.Substring(from);
                Assert.Contains("Tx: TM,1-2-3,3, From: Bench", output);
                Assert.Contains("Rx: 6>, From: Ethernet", output);
                Assert.Contains($"{total + 2} messages were processed", output);
                // The channel ID listed by 'c' is kept, because after Close the 'd' line must name
                // the same ID.
                id = Regex.Match(console.Press('c'), $@"ID=(\d+), HW=Ethernet \({Bench.ControllerIp}\)").Groups[1].Value;
                Assert.NotEqual("", id);
                Assert.Contains($"Ethernet ({Bench.ControllerIp})", console.Press('w'));
                client.Close();
            }
            // The second 'l' turns the log off; after Close the channel is gone from 'c' and 'w',
            // and 'd' reports it as closed.
            Assert.Contains("Communications log Disabled", console.Press('l'));
            Assert.DoesNotContain("HW=Ethernet", console.Press('c'));
            Assert.DoesNotContain("Ethernet", console.Press('w'));
            Assert.Contains($"Ethernet ({Bench.ControllerIp}), From: Bench (ID={id}). (Channel closed)", console.Press('d'));
            console.Press('x');
            Assert.True(console.Exits());
        }
    }
}
