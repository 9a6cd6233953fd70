/*
 * Turns text commands into binary TCP frames for an Ethernet controller, and turns its binary
 * replies back into text ending in '>' and a carriage return. Send either passes a prefixed
 * special message straight to the wrapper or parses the token form into a type byte followed by
 * command bytes. The bulk marker sets a flag and returns false, so the same message is parsed into
 * a grouped frame. Replies arrive through the wrapper's receive event in MsgRecieved, which
 * chooses bulk or normal decoding and hands each finished reply to OnMsgReceived. The continuous,
 * upload and axis-status flags and the partial reply string carry state between packets, so a
 * reply split over several packets is built up across calls.
 */
using System;
using System.Linq;
using System.Threading;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace ZalmeVan.Comms
{
    class Communicator_Ethernet : ICommunicator
    {
        #region private_variables
        /// <summary>
        /// These are the leading bytes of each outgoing frame kind: one zero byte for normal
        /// frames, 2 for bulk frames, and a type plus a code byte for the special bulk forms. The
        /// two Code arrays go after each command's length byte.
        /// </summary>
        private static readonly byte[] MsgTypeNormal = new byte[1];
        private static readonly byte[] MsgTypeSBC   = {1, 1, 0xD5};
        private static readonly byte[] MsgTypeSBCB  = {1, 2, 0xBD};
        private static readonly byte[] MsgTypeBM    = {2};
        private static readonly byte[] MsgTypeBMC   = {2};
        private static readonly byte[] MsgTypeBMCB  = {2};
        private static readonly byte[] MsgTypeBMCCode  = {1, 0xD5};
        private static readonly byte[] MsgTypeBMCBCode = {2, 0xBD};
        /// <summary>
        /// Set by a "@#BM:" message and cleared at the start of the next Send, so it applies to that
        /// message's packet only, even when the message is dropped.
        /// </summary>
        private bool _bulkMessageFlag;
        private readonly EthernetWrapper _comm;
        /// <summary>
        /// True from sending a continuous-prefixed message until a reply is delivered. While it is
        /// set, every received packet goes to the accumulating default branch of
        /// TranslateCanMessageToString.
        /// </summary>
        private bool _handlingCtMsg;
        /// <summary>
        /// Set when a packet's text contains an axis-status marker, and skips the 50 ms delay
        /// before a continuous reply is delivered.
        /// </summary>
        private bool _AxisStatFlag;
        /// <summary>
        /// Reply text built up across the packets of a multi-packet reply; null or empty when
        /// nothing is pending.
        /// </summary>
        private string _continuousReply;
        /// <summary>
        /// Set once a record-upload or axis-status header is seen, and kept across packets until a
        /// value followed by '&gt;' ends the record data.
        /// </summary>
        private bool _uploadRecordFlag;
        #endregion

        #region properties
        public Action<string> OnMsgReceived { get; }
        public int InternalTimeoutMs { get; set; }
        #endregion

        #region constructor
        /// <summary>
        /// The wrapper is created once per communicator and its receive event is wired here, so
        /// packets from every later connection reach MsgRecieved.
        /// </summary>
        public Communicator_Ethernet(Action<string> onMsgReceived)
        {
            OnMsgReceived = onMsgReceived;
            _comm = new EthernetWrapper();
            _comm.MsgReceived += MsgRecieved;
        }
        #endregion

        #region public_Methods
        public void Open(SocketMessageData connData)
        {
            // Returns early when the wrapper's stored server and port already match, so repeated
            // Open calls reuse the connection; Connect sets those values.
            if (_comm.Port == connData.Data.ET_Port && _comm.Server == connData.Data.ET_IP_Str) { return; }
            ConnectException.ValidateConnectionAvailable(connData.Data);

            //attempt to ping address, maybe returns a value immediately
            ARPTools.PingAddress(connData.Data.ET_IP_Str);
            //pings the connecting address
            //if ping is complete and succesful, proceeds to create connection
            if(!ARPTools.PingAddress(connData.Data.ET_IP_Str)) { throw new ConnectException(ConnectResult.EthernetFailARP); }
            // Connect blocks until the TCP connection is made or fails, and starts the receive
            // loop on success.
            _comm.Connect(connData.Data.ET_IP_Str, connData.Data.ET_Port);
        }
        
        public void Close()
        {
            _comm.Disconnect();
        }
        
        public void Send(string message)
        {
            // Null or empty messages send nothing.
            if (string.IsNullOrEmpty(message)) { return; }
            _bulkMessageFlag = false;

            //Handle special case
            if (message.StartsWith(CommCommons.CANSpecialPrefix))
            {
                if (HandleSpecialMessages(message)) { return; }
                // Reached only when no special handler consumed the message. The continuous prefix
                // is stripped and the rest is parsed as a normal token message, and its replies
                // are built up until a terminator arrives.
                if (message.StartsWith(CommCommons.ContinuousStr))
                {
                    _handlingCtMsg = true;
                    _continuousReply = "";
                    message = message.Substring(CommCommons.ContinuousStr.Length);
                }
            }

            #region GetMessage
            var msgType = _bulkMessageFlag ? MsgTypeBM : MsgTypeNormal;
            var msg = CommCommons.Combine(msgType);
            // Example for the normal form: a byte token holding three values and a count token of
            // 3 give the zero type byte followed by those three bytes.
            var tokens = message.Split(CommCommons.splitter, StringSplitOptions.RemoveEmptyEntries);
            var tokenList = tokens.ToList();
            
            // tokenList.Count < 3 (1 Token: TM Header, 1/2 tokens: Count and command data)
            if (tokenList.Count < 3) { return; }

            #region NORMAL Messages
            if (!_bulkMessageFlag)
            {
                // A fourth token is treated as an extra leading token and dropped, so index 1
                // holds the byte list and index 2 the count.
                if (tokenList.Count == 4) { tokenList.RemoveAt(0); }
                var commandToken = tokenList[1].Split(CommCommons.byteSplitter).ToList();
                commandToken.Remove("");
                int.TryParse(tokenList[2], out int countParsed);
                // A count that differs from the number of byte values, or a value outside 0 to
                // 255, drops the message silently and nothing is sent.
                if (commandToken.Count != countParsed) { return; }
                var command = new byte[countParsed];
                for (var i = 0; i < countParsed; i++) { if (!byte.TryParse(commandToken[i], out command[i])) { return; } }
                msg = CommCommons.Combine(msg, command);
            }
            else
            #endregion
            #region BULK Messages
            {
                // Each group of three tokens becomes a length byte followed by that group's bytes,
                // and tokens past the last whole group are ignored. tokens is shifted by three on
                // each pass, so tokens[1] is the current group's byte list, while tokenList keeps
                // the original indexes for reading the count.
                for (var i = 0; i < tokenList.Count / 3; i++)
                {
                    var commandToken = tokens[1].Split(CommCommons.byteSplitter).ToList();
                    int.TryParse(tokenList[2 + i * 3], out int countParsed);
                    // A declared count past the group's byte tokens drops the whole message.
                    if (commandToken.Count < countParsed) { return; }
                    var command = new byte[countParsed];
                    for (var j = 0; j < countParsed; j++) { if (!byte.TryParse(commandToken[j], out command[j])) { return; } }
                    msg = CommCommons.Combine(msg, new byte[] {(byte) countParsed});
                    msg = CommCommons.Combine(msg, command);
                    tokens = tokens.Skip(3).ToArray();
                }
            }
            #endregion

            _bulkMessageFlag = false;
            _comm.Send(msg);
            #endregion
        }

        #endregion

        #region private_Methods
        /// <summary>
        /// Checks the special prefixes in order and sends the matching payload directly, returning
        /// the wrapper's send result. Each payload drops the prefix and the message's final
        /// character. The bulk marker and unknown prefixes return false, so Send carries on parsing
        /// the message.
        /// </summary>
        bool HandleSpecialMessages(string message)
        {
            if (message.StartsWith(CommCommons.FirmwareStr))
            {
                var data = message.Substring(CommCommons.FirmwareStr.Length, message.Length - CommCommons.FirmwareStr.Length - 1);
                // A firmware payload that itself starts with the CAN special prefix has it removed
                // before conversion to bytes.
                if (data.StartsWith(CommCommons.CANSpecialPrefix)) { data = data.Remove(0, CommCommons.CANSpecialPrefix.Length); }
                return _comm.Send(CommCommons.GetBytes(data));
            }
            if (message.StartsWith(CommCommons.UserProgramBinStr))
            {
                var data = message.Substring(CommCommons.UserProgramBinStr.Length, message.Length - CommCommons.UserProgramBinStr.Length - 1);
                return _comm.Send(CommCommons.GetBytes(data));
            }
            if (message.StartsWith(CommCommons.SpecialBulkStr))
            {
                var data = message.Substring(CommCommons.SpecialBulkStr.Length, message.Length - CommCommons.SpecialBulkStr.Length - 1);
                // The comma-separated values are converted by GetBytesFrom32BitStringArray and
                // sent after the three-byte type header.
                return _comm.Send(CommCommons.Combine(MsgTypeSBC, CommCommons.GetBytesFrom32BitStringArray(data.Split(','))));
            }
            if (message.StartsWith(CommCommons.SpecialBulkBStr))
            {
                var data = message.Substring(CommCommons.SpecialBulkBStr.Length, message.Length - CommCommons.SpecialBulkBStr.Length - 1);
                return _comm.Send(CommCommons.Combine(MsgTypeSBCB, CommCommons.GetBytesFrom32BitStringArray(data.Split(','))));
            }
            if (message.StartsWith(CommCommons.BulkMessageCNC))
            {
                var data = message.Substring(CommCommons.BulkMessageCNC.Length, message.Length - CommCommons.BulkMessageCNC.Length - 1);
                var cmds = data.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries);
                var bmc = CommCommons.Combine(MsgTypeBMC);
                foreach (var rawCmd in cmds)
                {
                    var splitCmd = rawCmd.Split(',');
                    var lengthArray = new byte[1];
                    // The length byte counts the two code bytes plus four bytes per value, so a
                    // command of three values gets 3*4+2 = 14.
                    lengthArray[0] = (byte) ((splitCmd.Length) * 4 + 2);
                    bmc = CommCommons.Combine(bmc, lengthArray);
                    bmc = CommCommons.Combine(bmc, MsgTypeBMCCode);
                    bmc = CommCommons.Combine(bmc, CommCommons.GetBytesFrom32BitStringArray(splitCmd));
                }
                return _comm.Send(bmc);
            }
            if (message.StartsWith(CommCommons.BulkMessageCNCB))
            {
                var data = message.Substring(CommCommons.BulkMessageCNCB.Length, message.Length - CommCommons.BulkMessageCNCB.Length - 1);
                var cmds = data.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries);
                // Same layout as the previous branch, using the B header and code bytes.
                var bmc = CommCommons.Combine(MsgTypeBMCB);
                foreach (var rawCmd in cmds)
                {
                    var splitCmd = rawCmd.Split(',');
                    var lengthArray = new byte[1];
                    lengthArray[0] = (byte) (splitCmd.Length * 4 + 2);
                    bmc = CommCommons.Combine(bmc, lengthArray);
                    bmc = CommCommons.Combine(bmc, MsgTypeBMCBCode);
                    bmc = CommCommons.Combine(bmc, CommCommons.GetBytesFrom32BitStringArray(splitCmd));
                }
                return _comm.Send(bmc);
            }
            if (message.StartsWith(CommCommons.BulkMessage))
            {
                _bulkMessageFlag = true;
                return false;
            }
            if (message.StartsWith(CommCommons.EthernetASCII))
            {
                // The ASCII payload is sent with a terminating zero byte appended.
                var data = message.Substring(CommCommons.EthernetASCII.Length, message.Length - CommCommons.EthernetASCII.Length - 1) + "\0";
                return _comm.Send(CommCommons.GetBytes(data));
            }
            return false;
        }

        /// <summary>
        /// Decodes one received packet. Outside an upload, a first byte of 2 marks a bulk reply
        /// made of records, each a length byte followed by that many bytes. Every other packet goes
        /// through TranslateCanMessageToString, where an empty result means the reply is not yet
        /// complete.
        /// </summary>
        private void MsgRecieved(byte[] msg)
        {
            string retStr = "";
            //if we're expecting bulk message
            if (!_uploadRecordFlag && msg[0] == 2)
            {
                msg = msg.Skip(1).ToArray();
                var unexpectedReply = false;
                // Only the first record's length is checked against 0, 2 and 4. Later records with
                // other lengths add no text but are still skipped by their length.
                if (msg.Length == 0 || (msg[0] != 0 && msg[0] != 2 && msg[0] != 4))
                {
                    unexpectedReply = true;
                }
                else
                {
                    // Example: after the type byte, 00 02 00 05 holds an OK record (length 0) and
                    // then an error record (length 2, value bytes 00 05), giving an OK line and
                    // then an ERR line. A record longer than the bytes left marks the reply as
                    // unexpected.
                    do
                    {
                        if (msg.Length < msg[0] + 1)
                        {
                            unexpectedReply = true;
                            break;
                        }
                        switch (msg[0])
                        {
                            //OK Response
                            case 0:
                            retStr += "OK" + CommCommons.RS232ReplyEndStr;
                            break;
                            //ERROR Response
                            case 2:
                            retStr += $"ERR {CommCommons.ReverseBytesInt16(BitConverter.ToInt16(msg, 1))}{CommCommons.RS232ReplyEndStr}";
                            break;
                            //Give some number response
                            case 4:
                            retStr += CommCommons.ReverseBytesInt32(BitConverter.ToInt32(msg, 1)) + CommCommons.RS232ReplyEndStr;
                            break;
                        }
                        msg = msg.Skip(msg[0] + 1).ToArray();
                    } while (msg.Length != 0);
                }
                if (unexpectedReply)
                {
                    GlobalLogger.LogDebug("Communicator_Ethernet", "Unexpected BULK message reply: " + BitConverter.ToString(msg));
                    retStr += "ERR Unexpected BULK message reply! Contact Robin!" + CommCommons.RS232ReplyEndStr;

                }
                // A bulk reply is delivered as one string of per-record lines plus a final
                // carriage return.
                retStr += "\r";
            }
            else
            {
                //see if it's a state status message, if so, remove the proper formatting back to normal data
                if (!_uploadRecordFlag && !_handlingCtMsg)
                {
                    // Outside continuous and upload handling, packets shorter than 8 bytes lose
                    // their first byte before the length-based translation.
                    if (msg.Length < 8) { msg = msg.Skip(1).ToArray(); }
                }
                else if (msg.Length == 4 && _handlingCtMsg)
                {
                    // During a continuous message, a four-byte packet with no upload or
                    // axis-status text has its first byte dropped and ends continuous handling.
                    // Unless an upload is in progress, the three bytes left are then decoded as an
                    // error reply.
                    var msgStr = CommCommons.GetString(msg);
                    if (!(msgStr.Contains("RecUploadOK") || msgStr.Contains("RecUpload") || msgStr.Contains("AxisStatusOK") || msgStr.Contains("AxSt"))) 
                    {
                        msg = msg.Skip(1).ToArray();
                        _handlingCtMsg = false; 
                    }
                }

                var recMsg = CommCommons.GetString(msg);
                if (recMsg.Contains("AxisStatusOK") || recMsg.Contains("AxSt")) { _AxisStatFlag = true; }
                retStr = TranslateCanMessageToString(msg, msg.Length, ref _continuousReply);
                // Returning here keeps _continuousReply and the flags, so the next packet
                // continues the same reply.
                if (string.IsNullOrEmpty(retStr)) { return; }
                
            }
            if (_handlingCtMsg)
            {
                // A continuous reply that carried no axis status is delayed 50 ms on the receive
                // thread before it is delivered.
                if(!_AxisStatFlag) { Thread.Sleep(50); }
            }
            OnMsgReceived?.Invoke(retStr);
            // After any delivery the per-reply state is reset, and any partial text is dropped.
            _handlingCtMsg = false;
            _AxisStatFlag = false;
            _continuousReply = "";//clean up any responses
        }

        /// <summary>
        /// Maps a packet to reply text by its length; an empty return means there is nothing to
        /// deliver yet. continuousReply is the caller's accumulator and lasts between packets, so
        /// value packets ending in ',' add to it and a later terminator emits the whole list.
        /// </summary>
        string TranslateCanMessageToString(byte[] recievedMessage, int messageLength, ref string continuousReply)
        {
            string replyStr = "";

            var storedLength = 0;
            // During an upload or a continuous message the length is forced to 999, so every
            // packet goes to the default accumulating branch.
            if (_uploadRecordFlag || _handlingCtMsg)
            {
                storedLength = messageLength;
                messageLength = 999;
            }
            switch (messageLength)
            {
                // One byte: '>' ends a reply with any accumulated values or a plain OK, and '?'
                // becomes a password prompt. Any other byte gives an empty result.
                case 1:
                if (Convert.ToChar(recievedMessage[0]) == '>')
                {
                    if (!string.IsNullOrEmpty(continuousReply))
                    {
                        replyStr = continuousReply + ">\r";
                        continuousReply = null;
                    }
                    else { replyStr = "OK>\r"; }
                }
                else if (Convert.ToChar(recievedMessage[0]) == '?') { replyStr = "PASSWORD:>\r"; }
                break;
                case 2:
                //!>
                if (Convert.ToChar(recievedMessage[0]) == '!' && Convert.ToChar(recievedMessage[1]) == '>') { replyStr = "BOOT OK>\r"; }
                break;
                case 3:
                // Three bytes hold a 16-bit error code in the first two bytes, passed through
                // ReverseBytesInt16.
                var parsedInt16 = BitConverter.ToInt16(recievedMessage, 0);
                replyStr = "ERR " + CommCommons.ReverseBytesInt16(parsedInt16) + ">\r";
                break;
                case 4:
                // A four-byte boot reply is '!' followed by a 16-bit error code.
                if (Convert.ToChar(recievedMessage[0]) == '!')
                {
                    parsedInt16 = BitConverter.ToInt16(recievedMessage, 1);
                    replyStr = "BOOT " + "ERR " + CommCommons.ReverseBytesInt16(parsedInt16) + ">\r";
                }
                break;
                case 5:
                // Five bytes are a 32-bit value plus a separator. A '>' finishes the reply; a ','
                // appends the value and a comma and returns empty. Example: packets v1 ',' then v2
                // '>' give 'v1,v2>' and a carriage return, with values shown after
                // ReverseBytesInt32.
                if (Convert.ToChar(recievedMessage[4]) == '>')
                {
                    var parsedInt32 = BitConverter.ToInt32(recievedMessage, 0);
                    if (continuousReply != null)
                    {
                        replyStr = continuousReply + CommCommons.ReverseBytesInt32(parsedInt32) + ">\r";
                        continuousReply = null;
                    }
                    else { replyStr = CommCommons.ReverseBytesInt32(parsedInt32) + ">\r"; }
                }
                else if (Convert.ToChar(recievedMessage[4]) == ',')
                {
                    if (continuousReply == null) { continuousReply = ""; }
                    continuousReply += CommCommons.ReverseBytesInt32(BitConverter.ToInt32(recievedMessage, 0)) + ",";
                }
                break;
                case 6:
                // Six bytes are either '!' followed by a value, or a value followed by '!>', which
                // is tagged BOOT.
                if (recievedMessage[0] == '!')
                {
                    var parsedInt32 = BitConverter.ToInt32(recievedMessage, 1);
                    replyStr = CommCommons.ReverseBytesInt32(parsedInt32) + ">\r";
                }
                else if (recievedMessage[4] == '!' && Convert.ToChar(recievedMessage[5]) == '>')
                {
                    var parsedInt32 = BitConverter.ToInt32(recievedMessage, 0);
                    replyStr = CommCommons.ReverseBytesInt32(parsedInt32) + "BOOT>\r";
                }
                break;
                default:
                if (_uploadRecordFlag) { messageLength = storedLength; }
                var skipVal = 0;
                var msg = CommCommons.GetString(recievedMessage);
                // An upload or axis-status header sets _uploadRecordFlag, and skipVal is set to
                // the header's character count. Later packets of the same upload arrive with the
                // flag already set and a skip of 0.
                if (msg.StartsWith("RecUploadOK;")) { _uploadRecordFlag = true; skipVal = 12; }
                else if (msg.StartsWith("AxisStatusOK;")) { _uploadRecordFlag = true; skipVal = 13; }
                else if (msg.StartsWith("RecUpload;")) { _uploadRecordFlag = true; skipVal = 10; }
                else if (msg.StartsWith("AxSt;")) { _uploadRecordFlag = true; skipVal = 5; }
                if (_uploadRecordFlag)
                {
                    //parse out the 4 byte data pieces and cat em together
                    for (var i = 0; i < ((recievedMessage.Length - skipVal) / 5); i++)
                    {
                        var parsedInt32 = BitConverter.ToInt32(recievedMessage, skipVal + i * 5);
                        if (continuousReply == null) { continuousReply = ""; }
                        if (Convert.ToChar(recievedMessage[skipVal + i * 5 + 4]) == '>')
                        {
                            _uploadRecordFlag = false;
                            return continuousReply + CommCommons.ReverseBytesInt32(parsedInt32) + ">\r";
                        }
                        continuousReply += CommCommons.ReverseBytesInt32(parsedInt32) + ",";
                    }
                }
                else
                {
                    // Plain text is collected one character at a time up to '>'. Without a
                    // terminator the text waits in continuousReply for the next packet and an
                    // empty string is returned.
                    var endOfMessage = false;
                    for (var i = 0; i < recievedMessage.Length; i++)
                    {
                        var parsedChar = Convert.ToChar(recievedMessage[i]);
                        if (parsedChar == '>')
                        {
                            endOfMessage = true;
                            break;
                        }
                        continuousReply += parsedChar;
                    }
                    if (endOfMessage)
                    {
                        replyStr = continuousReply + ">\r";
                        continuousReply = null;
                        return replyStr;
                    }
                }
                return "";
            }

            return replyStr;
        }

        #endregion
    }
}
