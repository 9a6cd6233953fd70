/*
 * Wraps one accepted client socket with a per-process id from a static counter that starts at 1.
 * Send and Close only log their errors. One asynchronous receive fills a fixed 100000-byte buffer,
 * and GetRecievedData copies out the received length.
 */
using System;
using System.Net.Sockets;

namespace ZalmeVan
{
    internal class ClientSocketWrapper
    {
        private static int _UserIdCounter = 1;
        public int UserId { get; }
        private readonly Socket _Sock;
        private readonly byte[] _RxBuff = new byte[100_000];

        public ClientSocketWrapper(Socket socket)
        {
            _Sock = socket;
            UserId = _UserIdCounter++;
        }

        public void Send(byte[] data)
        {
            try {  _Sock.Send(data); }
            catch (Exception e) { GlobalLogger.LogDebug(nameof(ClientSocketWrapper) + "." + nameof(Send) + "()", e.Message); }
        }

        public void Close()
        {
            try { _Sock.Close(); }
            catch (Exception e) { GlobalLogger.LogDebug(nameof(ClientSocketWrapper) + "." + nameof(Close) + "()", e.Message); }
        }

        public void SetReceiveCallback(AsyncCallback callback)
        {
            try
            {
                // This wrapper is passed as the async state, which the receive callback casts back
                // to find the client.
                _Sock.BeginReceive(_RxBuff, 0, _RxBuff.Length, SocketFlags.None, callback, this);
            }
            catch (Exception) {} // No need to report, "read callback" to the model, as "accept callback" has detected the issue when syvazo called connect.
        }

        public byte[] GetRecievedData(IAsyncResult ar)
        {
            int received = _Sock.EndReceive(ar, out SocketError err);
            // Any socket error other than Success throws, and the receive callback's catch then
            // closes the client.
            if (err != SocketError.Success) throw new Exception($"Failed {nameof(_Sock)}.{nameof(_Sock.EndReceive)}(); {nameof(SocketError)}: {err}");

            var arr = new byte[received];
            Array.Copy(_RxBuff, arr, received);
            return arr;
        }
    }
}
