/*
 * Owns one TCP socket to a controller. Connect opens it and starts an asynchronous receive loop
 * that raises MsgReceived with a copy of each chunk read. Send writes raw bytes and reports
 * whether it succeeded, and Disconnect closes the socket. Server and Port keep the last requested
 * endpoint.
 */
using System;
using System.Net.Sockets;

namespace ZalmeVan.Comms
{
	public class EthernetWrapper
	{
		#region private_variables
		/// <summary>
		/// Each receive reads at most 1450 bytes. The buffer is reused, so DoReceive copies the
		/// bytes out before raising the event.
		/// </summary>
		readonly byte[] _recvBuffer = new byte[1450];
		Socket _commSocket;
		#endregion

		#region events
		public event Action<byte[]> MsgReceived;
		#endregion

		#region properties
		public string Server { get; private set; }
		public int    Port   { get; private set; }
		#endregion

		#region public_Methods
		public void Connect(string server, int port)
		{
			Port = port;
			Server = server;

			Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			// A socket that fails to connect is closed before the error goes on to the caller.
			try { sock.Connect(Server, port); }
			catch { sock.Close(); throw; }
			SetCommSocket(sock);
			sock.BeginReceive(_recvBuffer, 0, _recvBuffer.Length, SocketFlags.None, DoReceive, this);
		}
		
		void SetCommSocket(Socket sock)
		{
			sock.ReceiveTimeout = 0;
			// Sends block for at most 200 ms, and a receive timeout of 0 means no limit.
			sock.SendTimeout = 200;
			sock.Blocking = true;
			sock.NoDelay = true;
			_commSocket = sock;

			// A zero-timeout linger makes Close drop unsent data and reset the connection instead
			// of shutting it down gracefully.
			LingerOption lingerOption = new LingerOption(true, 0);
			sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);
		}

		public void Disconnect()
		{
			if (_commSocket != null) { _commSocket.Close(); }
		}

		public bool Send(byte[] msg)
		{
			try
			{ _commSocket.Send(msg); return true; }
			catch (Exception ex)
			{
				// A failed send closes the socket, which also ends the receive loop.
				Disconnect();
				GlobalLogger.LogDebug("Ethernet Wrapper", "_commSocket.Send() ex: " + ex.Message);
				return false;
			}
		}
		#endregion

		#region private_Methods
		void DoReceive(IAsyncResult ar)
		{
			try
			{
				var nBytesRec = _commSocket.EndReceive(ar, out SocketError errorCode);

				if (errorCode != SocketError.Success) { GlobalLogger.LogDebug("Ethernet Wrapper", $"_commSocket.EndReceive() err: {errorCode}"); }
				// Zero bytes means the peer closed the connection, so the loop stops without
				// starting another receive. An exception, such as after Disconnect, stops it the
				// same way.
				if (nBytesRec == 0) { return; }
				var receivedBytes = new byte[nBytesRec];
				Array.Copy(_recvBuffer, receivedBytes, nBytesRec);
				GlobalLogger.LogDebug("Ethernet Wrapper", $"Number of received bytes: {nBytesRec}", true);
				GlobalLogger.LogDebug("Ethernet Wrapper", BitConverter.ToString(receivedBytes), true);
				MsgReceived?.Invoke(receivedBytes);
				_commSocket.BeginReceive(_recvBuffer, 0, _recvBuffer.Length, SocketFlags.None, DoReceive, this);
			}
			catch (Exception e)
			{
				GlobalLogger.LogDebug("Ethernet Wrapper", "DoReceive() ex: " + e.Message);
			}
		}
		#endregion
	}
}
