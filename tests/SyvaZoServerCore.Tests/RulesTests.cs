/*
 * Exercises the communication library's parts directly, without the server. The Ethernet
 * communicator runs against a local TCP listener that plays the controller. The RS-232 and User1
 * communicators run against a socat pty pair. Further checks cover connection-string
 * serialization, connect-result text, interface and ARP lookups, and byte helpers. EthernetPeer
 * and SerialPeer each own one peer end for a test and gather every decoded reply in a
 * BlockingCollection that the communicator fills through its callback, so assertions block up to
 * five seconds for the next reply.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SyvaZo.Services;
using SyvaZo.Shared;
using Xunit;
using ZalmeVan;
using ZalmeVan.Comms;

namespace SyvaZoServerCore.Tests
{
    /// <summary>The rules the jobs rest on, each part driven directly.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Strips the spaces before parsing, so expected bytes can be written in groups: "0102 03"
        /// becomes the three bytes 01, 02, 03.
        /// </summary>
        private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

        /// <summary>A Communicator_Ethernet opened on the bench's controller address, this test at the other end.</summary>
        private sealed class EthernetPeer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS pick a free port, read back after Start and put into the
            /// connection string, so no fixed port has to be free; the controller address must be
            /// bindable on this host.
            /// </summary>
            private readonly TcpListener _Listener = new TcpListener(IPAddress.Parse(Bench.ControllerIp), 0);
            private readonly Socket _Peer;
            public readonly Communicator_Ethernet Comm;
            /// <summary>
            /// Handed to the communicator as its reply callback, so each decoded reply lands here
            /// as one string, in arrival order.
            /// </summary>
            public readonly BlockingCollection<string> Replies = new BlockingCollection<string>();

            public EthernetPeer()
            {
                _Listener.Start();
                Comm = new Communicator_Ethernet(Replies.Add);
                var port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
                // Start has already run, so the communicator's connection is queued by the
                // listener; AcceptSocket comes after Open because this constructor runs on one
                // thread and would otherwise wait forever.
                Comm.Open(new SocketMessageData($"Peer!@!-1!@!{port}!@!{Bench.ControllerIp}#@#Open#@#2000#@#>\r", null));
                _Peer = _Listener.AcceptSocket();
                // With a five-second receive timeout, Frame throws instead of hanging when the
                // communicator writes nothing.
                _Peer.ReceiveTimeout = 5000;
                // NoDelay sends each of Reply's frames out at once instead of letting Nagle's
                // algorithm hold small writes back.
                _Peer.NoDelay = true;
            }

            /// <summary>
            /// Returns everything that reached the peer in one Receive, as uppercase hex; this
            /// assumes the whole frame arrives in one read of at most 1000 bytes.
            /// </summary>
            public string Frame(string message)
            {
                Comm.Send(message);
                var buffer = new byte[1000];
                return Convert.ToHexString(buffer, 0, _Peer.Receive(buffer));
            }

            /// <summary>
            /// Each frame goes out as its own send, 100 ms apart, and then exactly one reply is
            /// awaited, so multi-frame cases check that the communicator joins the pieces into a
            /// single reply string.
            /// </summary>
            public string Reply(params string[] frames)
            {
                for (int i = 0; i < frames.Length; i++)
                {
                    if (i > 0) Thread.Sleep(100); // one frame to a read, as the controller sends them
                    _Peer.Send(Hex(frames[i]));
                }
                // A false TryTake turns a silent communicator into a failed assertion rather than
                // a hang.
                Assert.True(Replies.TryTake(out var reply, 5000));
                return reply;
            }

            public void Dispose()
            {
                Comm.Close();
                _Peer.Close();
                _Listener.Stop();
            }
        }

        /// <summary>
        /// Each case pairs a command with the exact bytes written on the socket; the prefixes
        /// "@#CT:", "@#BM:", "@#BMC:", "@#BMCB:", "@#SBC:", "@#SBCB:", "@#EA:", "@#FW:" and
        /// "@#BUP:" each choose a framing, and "@#FW:@#AB" and "@#BUP:AB" must give the same frame.
        /// </summary>
        [Theory]
        [InlineData("TM,1-2-3,3\r", "00010203")]
        [InlineData("H,TM,1-2,2\r", "000102")]
        [InlineData("@#CT:TM,5,1\r", "0005")]
        [InlineData("@#BM:TM,1-2,2,TM,3,1\r", "02020102 0103")]
        [InlineData("@#BMC:1,2;3\r", "02 0A01D50000000100000002 0601D500000003")]
        [InlineData("@#BMCB:-1\r", "02 0602BDFFFFFFFF")]
        [InlineData("@#SBC:1,2\r", "0101D50000000100000002")]
        [InlineData("@#SBCB:3\r", "0102BD00000003")]
        [InlineData("@#EA:VER\r", "56455200")]
        [InlineData("@#FW:@#AB\r", "4142")]
        [InlineData("@#BUP:AB\r", "4142")]
        public void Ethernet_FramesEachPrefix(string message, string frame)
        {
            using (var peer = new EthernetPeer())
                Assert.Equal(frame.Replace(" ", ""), peer.Frame(message));
        }

        [Fact]
        public void Ethernet_DropsCommandsThatDoNotParse()
        {
            using (var peer = new EthernetPeer())
            {
                peer.Comm.Send("TM,1-2,3\r"); // count mismatch
                peer.Comm.Send("TM,1-256,2\r"); // not a byte
                peer.Comm.Send("TM,1\r"); // too few tokens
                peer.Comm.Send("@#BM:TM,1-2,3\r"); // bulk count past its bytes
                peer.Comm.Send("@#BM:TM,1\r"); // bulk, too few tokens: the next message is not bulk
                // Frame returns whatever is buffered, so bytes from any of the five rejected sends
                // would come before this frame and fail the comparison; a lone "0007" also shows
                // that the broken bulk commands left no bulk state, and TM,7,1 is framed as a
                // plain command.
                Assert.Equal("0007", peer.Frame("TM,7,1\r"));
            }
        }

        /// <summary>
        /// Each case feeds raw controller frames to the communicator and asserts the text it
        /// reports, always ending "&gt;\r"; extra arguments arrive as separate reads, and the
        /// comma-joined case shows three reads turned into one reply; in the last two cases a bulk
        /// part the decoder does not accept becomes the ERR text shown, after any parts already
        /// decoded.
        /// </summary>
        [Theory]
        [InlineData("OK>\r", "003E")]
        [InlineData("PASSWORD:>\r", "003F")]
        [InlineData("BOOT OK>\r", "00213E")]
        [InlineData("ERR -2>\r", "00FFFE3E")]
        [InlineData("BOOT ERR 7>\r", "002100073E")]
        [InlineData("-2>\r", "00FFFFFFFE3E")]
        [InlineData("5>\r", "0021000000053E")]
        [InlineData("5BOOT>\r", "0000000005213E")]
        [InlineData("HELLO WORLD>\r", "48454C4C4F20574F524C443E")]
        [InlineData("1,2,3>\r", "00000000012C", "00000000022C", "00000000033E")]
        [InlineData("4,5>\r", "52656355706C6F61644F4B3B 000000042C 000000053E")]
        [InlineData("OK>ERR 7>9>\r", "02 00 020007 0400000009")]
        [InlineData("OK>ERR Unexpected BULK message reply! Contact Robin!>\r", "02 00 0400")]
        [InlineData("ERR Unexpected BULK message reply! Contact Robin!>\r", "02 03")]
        public void Ethernet_DecodesEachReplyForm(string expected, params string[] frames)
        {
            using (var peer = new EthernetPeer())
                Assert.Equal(expected, peer.Reply(frames));
        }

        /// <summary>A pty pair listed as serial port ttyZVT in the bench's /sys/class/tty; this test holds the other end.</summary>
        private sealed class SerialPeer : IDisposable
        {
            /// <summary>
            /// The link socat makes for the communicator's side; Dispose deletes it along with the
            /// ttyZVT tree under /sys/class/tty.
            /// </summary>
            public const string Name = "/dev/ttyZVT";
            private readonly string _Dir = Directory.CreateTempSubdirectory().FullName;
            private readonly Process _Socat;
            public readonly SerialPort Port;
            public readonly BlockingCollection<string> Replies = new BlockingCollection<string>();

            public SerialPeer()
            {
                Directory.CreateDirectory("/sys/class/tty/ttyZVT/device/tty");
                // Joins two raw ptys with echo off, one linked at Name and the other in a fresh
                // temp directory, so bytes pass both ways unchanged and nothing written comes back
                // to its writer.
                _Socat = Process.Start("socat", $"pty,raw,echo=0,link={Name} pty,raw,echo=0,link={_Dir}/peer");
                // socat creates the links on its own schedule, so both must exist before the peer
                // end is opened.
                Assert.True(Bench.WaitFor(() => File.Exists(Name) && File.Exists(_Dir + "/peer")));
                Port = new SerialPort(_Dir + "/peer") { ReadTimeout = 5000 };
                Port.Open();
            }

            /// <summary>
            /// Name T, controller type -1, port Name, 115200 baud, parity None; extra adds further
            /// "!@!" fields, which the User1 cases use for their three DUMMY fields.
            /// </summary>
            public SocketMessageData Conn(string extra = "") => new SocketMessageData($"T!@!-1!@!{Name}!@!115200!@!None{extra}#@#Open#@#2000#@#>\r", null);

            public byte[] Read(int count)
            {
                var bytes = new byte[count];
                // SerialPort.Read can return fewer bytes than asked for, so it loops until count
                // bytes are in; each read can still throw TimeoutException after five seconds.
                for (int n = 0; n < count;) n += Port.Read(bytes, n, count - n);
                return bytes;
            }

            public string Reply()
            {
                Assert.True(Replies.TryTake(out var reply, 5000));
                return reply;
            }

            /// <summary>
            /// socat is killed and waited for before the link, the /sys entry and the temp
            /// directory are deleted, so the next SerialPeer can create the same Name again.
            /// </summary>
            public void Dispose()
            {
                Port.Close();
                _Socat.Kill();
                _Socat.WaitForExit();
                File.Delete(Name);
                Directory.Delete("/sys/class/tty/ttyZVT", true);
                Directory.Delete(_Dir, true);
            }
        }

        [Fact]
        public void RS232_SplitsRepliesOnEndMark_AcrossChunks()
        {
            using (var peer = new SerialPeer())
            {
                var comm = new Communicator_RS232(peer.Replies.Add);
                comm.Open(peer.Conn());
                comm.Send("VER\r");
                Assert.Equal("VER\r", peer.Port.Encoding.GetString(peer.Read(4)));
                // Writing "12", pausing, then "3>OK>" splits one reply over two reads and puts two
                // replies in one read; the expected replies show buffering up to each '>' and a
                // "\r" added to each.
                peer.Port.Write("12");
                Thread.Sleep(100);
                peer.Port.Write("3>OK>");
                Assert.Equal("123>\r", peer.Reply());
                Assert.Equal("OK>\r", peer.Reply());
                comm.Close();
                Thread.Sleep(100);
                // Reopening on the same port after Close must still work; "REV>\r" shows that no
                // leftover bytes from the earlier session came before it.
                comm.Open(peer.Conn());
                comm.Send("VER\r");
                peer.Read(4);
                peer.Port.Write("REV>");
                Assert.Equal("REV>\r", peer.Reply());
                comm.Close();
            }
        }

        [Fact]
        public void User1_SendsBase64Decoded_RepliesBase64Encoded_OrTimeout()
        {
            using (var peer = new SerialPeer())
            {
                // A 500 ms internal timeout keeps the final unanswered request short.
                var comm = new Communicator_User1RS232(peer.Replies.Add) { InternalTimeoutMs = 500 };
                comm.Open(peer.Conn("!@!DUMMY1!@!DUMMY2!@!DUMMY3"));
                // With no request pending, a byte from the device is still reported,
                // base64-encoded with ">\r" added.
                peer.Port.Write(new byte[] { 9 }, 0, 1); // before any request
                Assert.Equal("CQ==>\r", peer.Reply());
                // Send base64-decodes the message and writes the raw bytes, here 1, 2 and 3 as
                // read back below.
                comm.Send("AQID");
                Assert.Equal(new byte[] { 1, 2, 3 }, peer.Read(3));
                peer.Port.Write(new byte[] { 4, 5, 255 }, 0, 3);
                Assert.Equal("BAX/>\r", peer.Reply());
                // The peer never answers this one, so once InternalTimeoutMs passes the callback
                // receives the ERR text in place of a reply.
                comm.Send("AA==");
                Assert.Equal("ERR: User1Timeout>\r", peer.Reply());
                comm.Close();
            }
        }

        /// <summary>
        /// One case per channel type: Ethernet keeps its controller type and builds the dotted IP
        /// from four octets, RS-232 writes -1, and User1 gets baud 115200 and three DUMMY fields
        /// even though only the port name is set.
        /// </summary>
        public static TheoryData<ConnectionData, string> Connections => new TheoryData<ConnectionData, string>
        {
            { new ConnectionData { Name = "A", ControllerType = 3, ET_Port = 5000, ET_IP_1 = 10, ET_IP_2 = 1, ET_IP_3 = 2, ET_IP_4 = 3 }, "A!@!3!@!5000!@!10.1.2.3" },
            { new ConnectionData { Name = "B", CommChannelType = ChannelType.RS_232, Rs232_PortName = "COM2", Rs232_BaudRate = 9600 }, "B!@!-1!@!COM2!@!9600!@!None" },
            { new ConnectionData { Name = "C", CommChannelType = ChannelType.User1RS232, Rs232_PortName = "COM3" }, "C!@!-1!@!COM3!@!115200!@!None!@!DUMMY1!@!DUMMY2!@!DUMMY3" },
        };

        [Theory, MemberData(nameof(Connections))]
        public void ConnectionData_SerializesAndDeserializesEachChannelType(ConnectionData data, string serialized)
        {
            // Serialize, deserialize and serialize again must give the same string, and the
            // channel type and channel key must survive the trip.
            Assert.Equal(serialized, data.Serialize());
            var back = ConnectionData.Deserialize(serialized);
            Assert.Equal(serialized, back.Serialize());
            Assert.Equal(data.CommChannelType, back.CommChannelType);
            Assert.Equal(data.GetChannelKeyStr(), back.GetChannelKeyStr());
        }

        /// <summary>
        /// Too few fields for Ethernet, six fields (a count no channel type in Connections uses),
        /// and a non-numeric IP octet must each throw FormatException.
        /// </summary>
        [Theory]
        [InlineData("A!@!-1!@!5000")]
        [InlineData("A!@!-1!@!COM1!@!9600!@!None!@!X")]
        [InlineData("A!@!-1!@!5000!@!10.1.x.3")]
        public void ConnectionData_RejectsWrongFieldCountOrValue(string serialized)
        {
            Assert.Throws<FormatException>(() => ConnectionData.Deserialize(serialized));
        }

        [Fact]
        public void ConnectResultInterpreter_GivesCategoryCodeTextAndTip()
        {
            // The text is "category: name (number) - description", and the bracketed tip is added
            // only when true is passed; the undefined value 99 falls back to "System error" with
            // the number standing in as its name.
            Assert.Equal("API usage error: AlreadyConnected (4) - 'CommAPI.Connect' method was invoked while already connected. (Disconnect first).", ConnectResult.AlreadyConnected.Interpert(true));
            Assert.Equal("API usage error: AlreadyConnected (4) - 'CommAPI.Connect' method was invoked while already connected.", ConnectResult.AlreadyConnected.Interpert(false));
            Assert.Equal("Communication error: EthernetInterfaceMismatch (21) - Ethernet ipv4 subnet doesn't match the controller IP address defined in 'ConnectionData' object.", ConnectResult.EthernetInterfaceMismatch.Interpert(true));
            Assert.Equal("System error: 99 (99) - Unresolved code.", ((ConnectResult)99).Interpert(false));
        }

        [Fact]
        public void ARPTools_FindsBenchInterfacesAndController()
        {
            var subnet = Bench.ControllerIp.Substring(0, Bench.ControllerIp.LastIndexOf('.'));
            var lookup = ARPTools.GetInterNetworkEthernetInterfaces();
            Assert.Equal("", lookup.Error);
            Assert.Contains(lookup.Results, r => r.Ipv4IPs.Contains(IPAddress.Parse(Bench.HostIp)) && r.DoesIpv4SubnetMatch(subnet));
            Assert.True(lookup.IsSubnetSetOnAny(subnet));
            // 192.0.2 is the reserved documentation subnet, which no bench interface should carry.
            Assert.False(lookup.IsSubnetSetOnAny("192.0.2"));
            Assert.True(ARPTools.PingAddress(Bench.ControllerIp));
            var found = ARPTools.GetSubnetActiveIPs(subnet);
            // Sorting makes discovery order irrelevant; the expected array assumes the host
            // address sorts before the controller address as strings.
            Assert.Equal(new[] { Bench.HostIp, Bench.ControllerIp }, found.Select(ip => ip.ToString()).OrderBy(ip => ip));
        }

        [Fact]
        public void CommCommons_ConvertsBytes()
        {
            // Each string is parsed as a signed 32-bit value and written big-endian, so "-2"
            // becomes FFFFFFFE.
            Assert.Equal(Hex("00000001 FFFFFFFE"), new[] { "1", "-2" }.GetBytesFrom32BitStringArray());
            var all = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            // Round-tripping all 256 byte values shows that GetString and GetBytes map one byte to
            // one char without loss.
            Assert.Equal(all, all.GetString().GetBytes());
            Assert.Equal(0x04030201, 0x01020304.ReverseBytesInt32());
            Assert.Equal((short)0x0201, ((short)0x0102).ReverseBytesInt16());
            Assert.Equal(Hex("0102 03"), ZalmeVan.CommCommons.Combine(Hex("0102"), Hex("03")));
        }
    }
}
