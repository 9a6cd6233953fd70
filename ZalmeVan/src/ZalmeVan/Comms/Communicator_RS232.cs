using System;
using System.IO.Ports;

namespace ZalmeVan.Comms
{
	/// <summary>
	/// Serial link that sends text as is and splits the incoming text on '&gt;'.
	/// </summary>
	class Communicator_RS232 : ICommunicator
	{
		#region private_variables
		private readonly SerialPort _Port = new SerialPort();
		private byte[] _PortBuffer;
		private string _UnFinishedMessage = "";
		private readonly Action<string> _OnMsgReceived;
		#endregion

		#region properties
		public Action<string> OnMsgReceived { get; private set; }
		public int InternalTimeoutMs { get; set; }
		#endregion

		#region constructor
		public Communicator_RS232(Action<string> onMsgReceived)
		{
			OnMsgReceived = _OnMsgReceived = onMsgReceived;
		}
		#endregion

		#region public_Methods
		public void Open(SocketMessageData connData)
		{
			// An already open port is reused, so new settings are only applied after Close.
			if (_Port.IsOpen) { return; }
			ConnectException.ValidateConnectionAvailable(connData.Data);
			_Port.PortName = connData.Data.Rs232_PortName;
			_Port.BaudRate = connData.Data.Rs232_BaudRate;
			_Port.Parity = connData.Data.Rs232_Parity;
			_Port.DataBits = connData.Data.Rs232_DataBits;
			_Port.StopBits = connData.Data.Rs232_StopBit;
			// A reopen after Close hands replies to the caller again.
			OnMsgReceived = _OnMsgReceived;
			_Port.Open();
			// Clears bytes that were waiting before the open, and any reply left part-received
			// at Close, so old data is not read as a reply.
			_Port.ReadExisting();
			_UnFinishedMessage = "";
			_PortBuffer = new byte[_Port.ReadBufferSize];
			KickOffRead();
		}
		public void Close()
		{
			// The callback is dropped first so no reply reaches the caller during or after
			// closing; Open restores it.
			OnMsgReceived = null;
			_Port.Close();
		}
		public void Send(string message)
		{
			var buffer = CommCommons.GetBytes(message);
			_Port.Write(buffer, 0, buffer.Length);
		}
		#endregion

		#region private_Methods
		void KickOffRead()
		{
			if (_Port.IsOpen) { _Port.BaseStream.BeginRead(_PortBuffer, 0, _PortBuffer.Length, HandleRead, null); }
		}
		void HandleRead(IAsyncResult ar)
		{
			if (!_Port.IsOpen) { return; }

			try
			{
				var length = _Port.BaseStream.EndRead(ar);
				// A zero-length read ends the read loop without starting another.
				if (length == 0) { return; }
				var msg = new byte[length];
				Buffer.BlockCopy(_PortBuffer, 0, msg, 0, length);
				var recStr = CommCommons.GetString(msg);
				HandleReceivedMessage(recStr);
			}
			catch (Exception ex)
			{
				OnMsgReceived?.Invoke($"!@#FATAL: Error: RS_232 HandleRead() Ex: {ex.Message}>\r");
			}
			// The next read starts after errors too, so a single bad read does not stop reception.
			KickOffRead();
		}
		void HandleReceivedMessage(string message)
		{
			// Fragments are held until a chunk ends with the reply terminator, then joined and
			// split into replies.
			if (!message.EndsWith(CommCommons.RS232ReplyEndStr))
			{
				_UnFinishedMessage += message;
				return;
			}

			if (_UnFinishedMessage != "")
			{
				message = _UnFinishedMessage + message;
				_UnFinishedMessage = "";
			}
			var messages = message.Split('>');
			foreach (var msg in messages)
			{
				if (msg == "") { continue; }
				OnMsgReceived?.Invoke(msg + ">\r");
			}
		}
		#endregion
	}
}
