/*
 * Parses one raw client message into its fields and ties it to the sending client, whose id serves
 * as the user id. The channel handler later fills Reply and IsHandled on the same object.
 */
using System;
using SyvaZo.Services;

namespace ZalmeVan
{
    public class SocketMessageData
    {
        public string ChannelKey { get; }
        public ConnectionData Data { get; }
        public int UserId => Client.UserId;
        internal SyvaZo.InternalServices.CommCommons.SocketMessageType MessageType { get; }
        internal ClientSocketWrapper Client { get; }
        internal string Request { get; set; }
        internal string Reply { get; set; }
        internal int TimeoutMs { get; }
        internal bool IsHandled { get; set; }
        /// <summary>
        /// Removes every trailing CR, for display only.
        /// </summary>
        internal string RequestForLog => Request.TrimEnd(CommCommons.CR_Char);

        private static readonly string[] _CommMessageSeparatorArr = { SyvaZo.InternalServices.CommCommons.CommMsgSprtr }; // Must not exsits in the message

        internal SocketMessageData(string rawMsg, ClientSocketWrapper client)
        {
            Client = client;

            // Empty fields are kept, so each field stays at its index; a shutdown message's
            // connection data may be empty.
            var split = rawMsg.Split(_CommMessageSeparatorArr, StringSplitOptions.None);

            try
            {
                // Field 0 is the connection data, 1 the message type, 2 the timeout in ms and 3
                // the request; a missing field or a bad value throws and becomes a
                // FormatException.
                MessageType = (SyvaZo.InternalServices.CommCommons.SocketMessageType)Enum.Parse(typeof(SyvaZo.InternalServices.CommCommons.SocketMessageType), split[1]);

                TimeoutMs = int.Parse(split[2]);
                // Drops the last two characters, the length of ReplyEnd, whatever they are;
                // "VER>\r" gives "VER".
                Request = split[3].Substring(0, split[3].Length - CommCommons.ReplyEnd.Length);
                // Shutdown messages stop here and leave Data and ChannelKey null.
                if (MessageType == SyvaZo.InternalServices.CommCommons.SocketMessageType.ShutDown || MessageType == SyvaZo.InternalServices.CommCommons.SocketMessageType.ShutDownForce) return;
                Data = ConnectionData.Deserialize(split[0]);
                
                ChannelKey = Data.GetChannelKeyStr();
            }
            catch (Exception e) { throw new FormatException("Failed parsing message from client: " + e.Message); }
        }
    }
}
