// STAND-IN for the motion-controller hardware, which these machines do not have. It answers the
// server's Ethernet frames on a TCP port and its RS_232 and User1RS232 bytes on serial ports (pty
// ends made by stubs/bench.sh), every reply computed from the request it answers:
//
//   Ethernet (one TCP read is one frame)
//   [0, c1..cn]      normal ("TM,1-2-3,3", also after "@#CT:"):
//                      sum of c == 0  -> OK                     [0, '>']
//                      c1 == 255      -> ERR (sum of c2..cn)    [0, int16, '>']
//                      c1 == 254      -> no reply (lets a request time out)
//                      c1 == 253      -> upload record of c2..cn "RecUploadOK;" + (int32, ',' or '>') each
//                      else           -> the sum of c as a number [0, int32, '>']
//   [2, groups]      bulk ("@#BM:", "@#BMC:", "@#BMCB:"), one reply entry per group in one frame [2, ...]:
//                      "@#BM:" group [n, c1..cn]          -> number: sum of c
//                      "@#BMC:" group [len, 1, 0xD5, v..]  -> OK
//                      "@#BMCB:" group [len, 2, 0xBD, v..] -> number: sum of the int32 values v
//   [1, 1, 0xD5, v..] "@#SBC:"  -> OK
//   [1, 2, 0xBD, v..] "@#SBCB:" -> number: sum of the int32 values v
//   text ending in 0 "@#EA:"    -> its own text, padded with spaces to 7 characters, then '>'
//   anything else    "@#FW:", "@#BUP:" -> number: count of bytes received
//   (int16 and int32 are big-endian)
//
//   RS_232: each command up to '\r' -> the command's text reversed, then '>'
//   User1RS232: each chunk of bytes -> the same bytes, each complemented (~b)
//
// Usage: Controller <ip> <port> <rs232 pty end> <user1 pty end>
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyvaZoStubs
{
    static class Controller
    {
        static void Main(string[] args)
        {
            new Thread(() => Serial(args[2], RS232Replies)).Start();
            new Thread(() => Serial(args[3], data => new[] { data.Select(b => (byte)~b).ToArray() })).Start();
            var listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
            listener.Start();
            Console.WriteLine($"Controller stand-in on {args[0]}:{args[1]}, {args[2]}, {args[3]}");
            while (true)
            {
                var client = listener.AcceptSocket();
                client.NoDelay = true;
                new Thread(() => Ethernet(client)).Start();
            }
        }

        static void Ethernet(Socket client)
        {
            var buffer = new byte[4096];
            int length;
            try
            {
                while ((length = client.Receive(buffer)) > 0)
                {
                    var reply = EthernetReply(buffer.Take(length).ToArray());
                    if (reply != null) client.Send(reply);
                }
            }
            catch (SocketException) { }
            client.Close();
        }

        static byte[] EthernetReply(byte[] frame)
        {
            var ok = new byte[] { 0, (byte)'>' };
            if (frame.Length > 1 && frame[0] == 0)
            {
                var c = frame.Skip(1).ToArray();
                if (c.Sum(b => b) == 0) return ok;
                if (c[0] == 255) return new byte[] { 0 }.Concat(BigEndian(c.Skip(1).Sum(b => b), 2)).Append((byte)'>').ToArray();
                if (c[0] == 254) return null;
                if (c[0] == 253)
                    return Encoding.ASCII.GetBytes("RecUploadOK;").Concat(c.Skip(1).SelectMany((b, i) => BigEndian(b, 4).Append((byte)(i == c.Length - 2 ? '>' : ',')))).ToArray();
                return Number(c.Sum(b => b));
            }
            if (frame.Length > 1 && frame[0] == 2)
            {
                var reply = new List<byte> { 2 };
                for (int i = 1; i < frame.Length; i += frame[i] + 1)
                {
                    var group = frame.Skip(i + 1).Take(frame[i]).ToArray();
                    if (group.Length > 1 && group[0] == 1 && group[1] == 0xD5) reply.Add(0);
                    else reply.AddRange(new byte[] { 4 }.Concat(BigEndian(group.Length > 1 && group[0] == 2 && group[1] == 0xBD ? Values(group.Skip(2)) : group.Sum(b => b), 4)));
                }
                return reply.ToArray();
            }
            if (frame.Length > 2 && frame[0] == 1) return frame[1] == 1 ? ok : Number(Values(frame.Skip(3)));
            if (frame[frame.Length - 1] == 0) return Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(frame, 0, frame.Length - 1).PadRight(7) + ">");
            return Number(frame.Length);
        }

        static byte[] Number(int value) => new byte[] { 0 }.Concat(BigEndian(value, 4)).Append((byte)'>').ToArray();

        static int Values(IEnumerable<byte> bytes)
        {
            var arr = bytes.ToArray();
            return Enumerable.Range(0, arr.Length / 4).Sum(i => arr[i * 4] << 24 | arr[i * 4 + 1] << 16 | arr[i * 4 + 2] << 8 | arr[i * 4 + 3]);
        }

        static IEnumerable<byte> BigEndian(int value, int size) => Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i))));

        static string _RS232Pending = "";

        static IEnumerable<byte[]> RS232Replies(byte[] data)
        {
            _RS232Pending += Encoding.ASCII.GetString(data);
            int end;
            while ((end = _RS232Pending.IndexOf('\r')) >= 0)
            {
                var command = _RS232Pending.Substring(0, end);
                _RS232Pending = _RS232Pending.Substring(end + 1);
                yield return Encoding.ASCII.GetBytes(new string(command.Reverse().ToArray()) + ">");
            }
        }

        static void Serial(string portName, Func<byte[], IEnumerable<byte[]>> replies)
        {
            var port = new SerialPort(portName, 115200);
            port.Open();
            var buffer = new byte[4096];
            while (true)
            {
                int length = port.BaseStream.Read(buffer, 0, buffer.Length);
                foreach (var reply in replies(buffer.Take(length).ToArray())) port.BaseStream.Write(reply, 0, reply.Length);
            }
        }
    }
}
