/*
 * Common contract for communicators: Open with connection data, Send text, Close, and deliver
 * replies through OnMsgReceived.
 */
using System;

namespace ZalmeVan.Comms
{
	interface ICommunicator
	{
		#region properties
		Action<string> OnMsgReceived { get; }
		int InternalTimeoutMs { get; set; }
		#endregion

		#region public_Methods
		void Open(SocketMessageData connData);

		void Send(string message);

		void Close();
		#endregion
	}
}
