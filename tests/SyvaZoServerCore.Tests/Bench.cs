using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SyvaZo.InternalServices;
using Xunit;

// One server binds the fixed loopback port, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvaZoServerCore.Tests
{
    /// <summary>What stubs/bench.sh hands to the tests, as connection data.</summary>
    static class Bench
    {
        // The tests block pool threads while the code under test answers on others; with only a
        // few at hand the pool adds one every half second, and replies would pile up meanwhile.
        static Bench() => ThreadPool.SetMinThreads(32, 32);

        public static string ControllerIp => Environment.GetEnvironmentVariable("SZ_CONTROLLER_IP");
        public static string HostIp => Environment.GetEnvironmentVariable("SZ_HOST_IP");
        public static string Ethernet => $"Bench!@!-1!@!{Environment.GetEnvironmentVariable("SZ_CONTROLLER_PORT")}!@!{ControllerIp}";
        public static string RS232 => $"Bench!@!-1!@!{Environment.GetEnvironmentVariable("SZ_RS232_PORT")}!@!115200!@!None";
        public static string User1 => $"Bench!@!-1!@!{Environment.GetEnvironmentVariable("SZ_USER1_PORT")}!@!115200!@!None!@!DUMMY1!@!DUMMY2!@!DUMMY3";

        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// The console program, started as a person would in a pseudo-terminal (its ReadKey needs one);
    /// started again when a test made the server end itself.
    /// </summary>
    sealed class ServerConsole
    {
        private static ServerConsole _Current;
        private readonly Process _Process;
        private readonly StringBuilder _Output = new StringBuilder();

        public static ServerConsole Running => _Current != null && !_Current._Process.HasExited ? _Current : _Current = new ServerConsole();

        private ServerConsole()
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "SyvaZoServerCoreConsole.dll");
            _Process = Process.Start(new ProcessStartInfo("script", new[] { "-qfec", $"dotnet \"{dll}\"", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            new Thread(() =>
            {
                var buffer = new char[1024];
                int n;
                while ((n = _Process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    lock (_Output) _Output.Append(buffer, 0, n);
            }) { IsBackground = true }.Start();
            Assert.True(Bench.WaitFor(() => Output.Contains("SyvaZoServerCore Console started")), Output);
        }

        public string Output { get { lock (_Output) return _Output.ToString(); } }

        public bool Exits(int ms = 5000) => _Process.WaitForExit(ms);

        /// <summary>Presses a key and returns what the console printed after it.</summary>
        public string Press(char key)
        {
            int from = Output.Length;
            _Process.StandardInput.Write(key);
            _Process.StandardInput.Flush();
            Thread.Sleep(400);
            return Output.Substring(from);
        }
    }

    /// <summary>A client application on the server's loopback socket.</summary>
    sealed class Client : IDisposable
    {
        private readonly Socket _Sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
        public string Conn { get; }

        public Client(string conn)
        {
            Conn = conn;
            _ = ServerConsole.Running;
            _Sock.Connect(CommCommons.SocketIP, CommCommons.GetOS_SpecificSocketPort());
        }

        public void Send(string type, string request = "", int timeoutMs = 2000) =>
            _Sock.Send(Encoding.Latin1.GetBytes($"{Conn}#@#{type}#@#{timeoutMs}#@#{request}>\r"));

        public string Request(string type, string request = "", int timeoutMs = 2000)
        {
            Send(type, request, timeoutMs);
            return Read();
        }

        /// <summary>One reply, up to its "&gt;\r"; "" when the server closed this client.</summary>
        public string Read()
        {
            var reply = "";
            var buffer = new byte[100000];
            while (!reply.EndsWith(">\r"))
            {
                int n;
                try { n = _Sock.Receive(buffer); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { n = 0; }
                if (n == 0) break;
                reply += Encoding.Latin1.GetString(buffer, 0, n);
            }
            return reply;
        }

        public void Close()
        {
            Send("Close");
            Assert.Equal("", Read());
        }

        public void Dispose() => _Sock.Close();
    }
}
