/*
 * Runs a TCP server that accepts clients, reads each request asynchronously, parses it and
 * dispatches it by message type. Open creates or joins a ChannelHandler keyed by the channel key,
 * Message is forwarded to that handler or answered locally, Close releases the user, and ShutDown
 * requests ask the host to exit. Handler replies come back through OnMessageFromHardware, which
 * writes them to the client's socket. Two dictionaries hold the shared state, and the accept and
 * receive callbacks take _ClientsSyncObj around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZalmeVan
{
    public sealed class SyvaZoServerModel
    {
        /// <summary>
        /// A key is removed when its last user closes or when a fatal reply arrives for it.
        /// </summary>
        private readonly Dictionary<string, ChannelHandler> _CommToChannel = new Dictionary<string, ChannelHandler>();
        /// <summary>
        /// An entry means the client has an open channel; it is added after a successful Open and
        /// removed on close or on a fatal reply, one entry per user id.
        /// </summary>
        private readonly Dictionary<int, SocketMessageData> _UserIdToOpenMsgData = new Dictionary<int, SocketMessageData>();

        public event Action OnMsgReceived;
        public event Action<LogEntry> OnLog;
        public event Action<DebugLogEntry> OnLogDebug;
        public event Action<SocketMessageData, bool> OnClientAdded;
        public event Action<SocketMessageData, int> OnClientRemoved;
        public event Action OnKillRequest;
        
        /// <summary>
        /// Gates the Tx and Rx traffic entries; the error entries from HandleInternalError are
        /// raised regardless.
        /// </summary>
        public bool IsActivateLog { get; set; }
        /// <summary>
        /// Without this, an Open for the Simulator channel type is refused.
        /// </summary>
        public bool AllowSim { get; set; }
        public string SimParamsFile { get; set; }

        private readonly object _ClientsSyncObj = new object();

        public SyvaZoServerModel()
        {
            // Binds the listener to the SyvaZo socket address with a backlog of 10 and arms the
            // first accept, passing the listener as state.
            var listenerSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenerSock.Bind(new IPEndPoint(SyvaZo.InternalServices.CommCommons.SocketIP, SyvaZo.InternalServices.CommCommons.GetOS_SpecificSocketPort()));
            listenerSock.Listen(10);
            listenerSock.BeginAccept(OnSyvaZoConnectRequest, listenerSock);

            // Static log calls from other classes go to this instance's debug event; a later
            // instance replaces this routing.
            GlobalLogger.GlobalDebugLog = LogDebug;
        }

        private void OnSyvaZoConnectRequest(IAsyncResult ar)
        {
            lock (_ClientsSyncObj)
            {
                Socket listener = ar.AsyncState as Socket;
                try
                {
                    if (listener == null) throw new Exception("Invalid Listener AsyncState!");
                    // EndAccept must run before BeginAccept is re-armed; if it throws, the catch
                    // re-arms the listener, so one failed accept does not stop further clients.
                    var client = new ClientSocketWrapper(listener.EndAccept(ar));
                    // Arms the first read; ProcessSyvaZoRequest re-arms each later one.
                    client.SetReceiveCallback(OnSyvaZoRequest); // READ request from SyvaZo
                    listener.BeginAccept(OnSyvaZoConnectRequest, listener); // Recurvisely restart listener of new clients
                }
                catch (Exception e)
                {
                    LogDebug(nameof(OnSyvaZoConnectRequest) + "()", e.Message);
                    listener?.BeginAccept(OnSyvaZoConnectRequest, listener);
                }
            }
        }

        /// <summary>
        /// Receive callback for one client. Each successful request re-arms the receive at the end
        /// of ProcessSyvaZoRequest, so one client has at most one read pending.
        /// </summary>
        private void OnSyvaZoRequest(IAsyncResult ar)
        {
            lock (_ClientsSyncObj)
            {
                var client = ar.AsyncState as ClientSocketWrapper;
                if (client == null)
                {
                    LogDebug(nameof(OnSyvaZoRequest) + "()", "Invalid Socket AsyncState!");
                    return;
                }
                try
                {
                    byte[] rcvData = client.GetRecievedData(ar);
                    // Zero bytes means the peer closed. A client that never opened is closed
                    // without re-arming; an opened one is routed to the catch so its channel use
                    // is released.
                    if (rcvData.Length == 0)
                    {
                        if (!_UserIdToOpenMsgData.ContainsKey(client.UserId)) { client.Close(); return; }
                        throw new Exception("Zero length data: socket received a 'close' command; Indicates a 'dead' client");
                    }
                    // Each completed receive is parsed as one whole message, with the bytes turned
                    // into chars one to one.
                    ProcessSyvaZoRequest(new SocketMessageData(rcvData.GetString(), client));
                }
                catch (Exception e)
                {
                    LogDebug(nameof(OnSyvaZoRequest) + "()", e.Message);
                    // A client that opened is closed through its channel, so the handler drops its
                    // waiting requests; a client that never opened only has its socket closed.
                    if (_UserIdToOpenMsgData.ContainsKey(client.UserId))
                    {
                        CloseConnection(_UserIdToOpenMsgData[client.UserId]); // Add '@#CLOSE...' REQ to client's connection

                        // All is true on an empty dictionary, so closing the last user of the last
                        // channel also raises the kill request.
                        if (_CommToChannel.All(d => d.Value.NumOfUsers == 0)) OnKillRequest?.Invoke();
                    }
                    else
                    {
                        LogDebug(nameof(OnSyvaZoRequest) + "()", $"UserID #{client.UserId} NOT FOUND");
                        client.Close();
                    }
                }
            }
        }

        private void ProcessSyvaZoRequest(SocketMessageData msgData)
        {
            byte[] bytes;
            switch (msgData.MessageType)
            {
                case SyvaZo.InternalServices.CommCommons.SocketMessageType.ShutDownForce:
                    // Asks the host to exit even when users are active.
                    OnKillRequest?.Invoke();
                    break;

                case SyvaZo.InternalServices.CommCommons.SocketMessageType.ShutDown:
                    // Fires only when no handler has users, which includes having no handlers at
                    // all.
                    if (_CommToChannel.All(d => d.Value.NumOfUsers == 0)) OnKillRequest?.Invoke();
                    else LogDebug(nameof(ProcessSyvaZoRequest) + "()", $"{msgData.MessageType} request received: Ignored due to active clients");
                    break;

                case SyvaZo.InternalServices.CommCommons.SocketMessageType.Open:
                    // Open requests are logged here; other requests are logged by the handler when
                    // they are sent.
                    LogSentMessageHandler(msgData);
                    if (msgData.Data.CommChannelType == SyvaZo.Shared.ChannelType.Simulator && !AllowSim) HandleOpenError(msgData, SyvaZo.Shared.ConnectResult.SimNotEnabled);
                    else if (_CommToChannel.ContainsKey(msgData.ChannelKey))
                    {
                        // A second client on a Simulator key is refused; other types join the
                        // existing handler and share its communicator.
                        if (msgData.Data.CommChannelType == SyvaZo.Shared.ChannelType.Simulator) HandleOpenError(msgData, SyvaZo.Shared.ConnectResult.SimOnlyOneSupported);
                        else
                        {
                            _CommToChannel[msgData.ChannelKey].Open(msgData, SimParamsFile);
                            AddClient(msgData, false);
                        }
                    }
                    else
                    {
                        var handler = new ChannelHandler(msgData.ChannelKey, LogSentMessageHandler, OnMessageFromHardware);
                        try
                        {
                            // The handler is stored only after Open succeeds, so a failed Open
                            // leaves no key behind and the next Open tries again.
                            handler.Open(msgData, SimParamsFile);
                            _CommToChannel.Add(msgData.ChannelKey, handler);
                            AddClient(msgData, true);
                        }
                        catch (Comms.ConnectException ex)
                        {
                            // Each failure is mapped to a ConnectResult name and sent as a fatal
                            // reply; CloseConnection then does nothing, because this client never
                            // opened.
                            HandleOpenError(msgData, ex.ConnectResult);
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                            HandleOpenError(msgData, SyvaZo.Shared.ConnectResult.CANLibMissing);
                        }
                        catch (Exception e)
                        {
                            HandleInternalError(msgData, SyvaZo.Shared.ConnectResult.FailOpenCommHandler.ToString(), $"Failed '{nameof(SyvaZo.InternalServices.CommCommons.SocketMessageType.Open)}' request to '{msgData.Data.GetChannelTypeStr()}': {e.Message}");
                        }
                    }

                    break;


                case SyvaZo.InternalServices.CommCommons.SocketMessageType.Message:
                    // The key comes from this message's own connection data, so the channel must
                    // already be open under that key.
                    if (!_CommToChannel.ContainsKey(msgData.ChannelKey))
                        HandleInternalError(msgData, "ChannelNotOpen", $"HW channel {msgData.Data.GetChannelTypeStr()} is not open. Make sure to connect before sending");
                    else
                    {
                        // On RS232 users (e.g. IEC60601-3-3 4.0) where communication reply with start-bit '@' is not supported.
                        if (msgData.Data.CommChannelType == SyvaZo.Shared.ChannelType.RS_232 && msgData.Request.StartsWith(CommCommons.UserProgramBinStr)) msgData.Request = msgData.Request.Remove(0, CommCommons.UserProgramBinStr.Length);
                        if (msgData.Request.StartsWith(CommCommons.InternalPrefix))
                        {
                            // For "@#IA:" followed by a name and CR, the name is matched after its
                            // trailing CRs are trimmed.
                            switch (msgData.Request.Remove(0, CommCommons.InternalPrefix.Length).TrimEnd(CommCommons.CR_Char))
                            {
                                case SyvaZo.InternalServices.CommCommons.IsSingleChannelUser:
                                    bool isSingleUser = _CommToChannel[msgData.ChannelKey].NumOfUsers == 1;
                                    // A bool formats as "True" or "False", so the client gets
                                    // "True>\r" or "False>\r".
                                    msgData.Reply = $"{isSingleUser}{CommCommons.ReplyEnd}";
                                    bytes = msgData.Reply.GetBytes();
                                    // Sent on a separate task, so this callback does not wait on
                                    // the client socket.
                                    new Task(() => { msgData.Client.Send(bytes); }).Start();
                                    break;

                                default:
                                    LogDebug(nameof(ProcessSyvaZoRequest) + "()", "Unresolved 'InternalMessage': " + msgData.Request);
                                    break;
                            }
                        }
                        else _CommToChannel[msgData.ChannelKey].Send(msgData);
                    }
                    break;

                case SyvaZo.InternalServices.CommCommons.SocketMessageType.Close:
                    // A Close for an unknown key is ignored, and the client's socket stays open.
                    if (!_CommToChannel.ContainsKey(msgData.ChannelKey)) break;
                    CloseConnection(msgData);
                    break;

                default:
                    LogDebug(nameof(ProcessSyvaZoRequest) + "()", $"Unresolved 'MessageType': {msgData.MessageType}"); break;
            }
            // Runs after every request that did not throw, including ShutDown and the errors
            // answered above, which keeps one read pending per client.
            msgData.Client.SetReceiveCallback(OnSyvaZoRequest);
        }

        private void OnMessageFromHardware(SocketMessageData msgData)
        {
            // A user dropped with its channel by an earlier fatal reply was given that reply then.
            if (msgData.Reply.StartsWith(CommCommons.CommFatalErr) && !_CommToChannel.ContainsKey(msgData.ChannelKey) && !_UserIdToOpenMsgData.ContainsKey(msgData.UserId)) return;

            // Log
            if (IsActivateLog)
            {
                // Trailing CRs are trimmed for the log only; the client receives the reply
                // unchanged.
                string message = msgData.Reply.TrimEnd('\r');
                OnLog?.Invoke(new LogEntry(LogTypes.Rx, message, msgData.Data.GetChannelTypeStr(), $"{msgData.Data.Name} (ID={msgData.UserId})", msgData.TimeoutMs));
            }

            OnMsgReceived?.Invoke();

            byte[] bytes = msgData.Reply.GetBytes();
            // An empty reply is logged but still sent, as zero bytes.
            if (bytes.Length == 0)
            {
                string errMsg = $"Length == 0 message received from HW {msgData.Data.GetChannelTypeStr()}";
                LogDebug(nameof(OnMessageFromHardware) + "()", errMsg);
            }

            // The reply goes to the client whose request it answers; for an Open, that client gets
            // the OpenEnded reply.
            msgData.Client.Send(bytes);

            // A fatal reply drops the channel key at once, so the next Open for this key creates a
            // fresh handler. Every other user of the channel gets the same reply and is closed too.
            if (msgData.Reply.StartsWith(CommCommons.CommFatalErr))
            {
                LogDebug(nameof(OnMessageFromHardware) + "()", msgData.Reply.TrimEnd('\r') + $"; Removing Channel Key # {msgData.ChannelKey}");
                _CommToChannel.Remove(msgData.ChannelKey);
                // The requesting client's record is removed, with a user count of 0.
                RemoveClient(msgData, 0);
                // ToList takes a snapshot because RemoveClient changes the dictionary inside the
                // loop; the handler's later fatal replies for these users then meet the early
                // return at the top.
                foreach (var user in _UserIdToOpenMsgData.Values.Where(d => d.ChannelKey == msgData.ChannelKey).ToList())
                {
                    OnMsgReceived?.Invoke();
                    user.Client.Send(bytes);
                    user.Client.Close();
                    RemoveClient(user, 0);
                }
            }
        }

        private void HandleOpenError(SocketMessageData msgData, SyvaZo.Shared.ConnectResult err)
        {
            // The ConnectResult name becomes the client reply, and the interpreted text goes to
            // the logs.
            HandleInternalError(msgData, err.ToString(), SyvaZo.Shared.ConnectResultInterpreter.Interpert(err, false));
        }

        /// <summary>
        /// Sends a fatal-prefixed reply, e.g. "!@#FATAL: SimNotEnabled&gt;\r", then closes this
        /// client's use of the channel and its socket, where it is one of the channel's users.
        /// </summary>
        private void HandleInternalError(SocketMessageData msgData, string err, string toLog)
        {
            string client = $"{msgData.Data.Name} (ID={msgData.UserId})";
            LogDebug("OnInternalError()", toLog + $", From: {msgData.Data.GetChannelTypeStr()}, To: {client}");
            OnLog?.Invoke(new LogEntry(LogTypes.Log, toLog, msgData.Data.GetChannelTypeStr(), client, msgData.TimeoutMs));
            msgData.Reply = CommCommons.CommFatalErr + err + CommCommons.ReplyEnd;
            msgData.Client.Send(msgData.Reply.GetBytes());
            CloseConnection(msgData);
        }
        
        /// <summary>
        /// Does nothing if the channel is gone or this client never opened it, so the client
        /// record and socket are then left as they are, and a channel is closed only by its users.
        /// </summary>
        private void CloseConnection(SocketMessageData msgData)
        {
            if (!_CommToChannel.ContainsKey(msgData.ChannelKey) || !_UserIdToOpenMsgData.ContainsKey(msgData.UserId)) return;
            // The handler's Close removes this user's waiting requests and closes the communicator
            // at zero users.
            var channel = _CommToChannel[msgData.ChannelKey];
            channel.Close(msgData.UserId);
            // The key is removed at zero users, so the next Open builds a new handler.
            if(channel.NumOfUsers == 0) _CommToChannel.Remove(msgData.ChannelKey);
            // Subscribers receive the channel's remaining user count.
            RemoveClient(msgData, channel.NumOfUsers);
            msgData.Client.Close();
        }

        private void AddClient(SocketMessageData msgData, bool addChannel)
        {
            _UserIdToOpenMsgData.Add(msgData.UserId, msgData);
            // addChannel is true when this Open created the handler and false when it joined an
            // existing one.
            OnClientAdded?.Invoke(msgData, addChannel);
        }

        private void RemoveClient(SocketMessageData msgData, int numOfUsers)
        {
            _UserIdToOpenMsgData.Remove(msgData.UserId);
            OnClientRemoved?.Invoke(msgData, numOfUsers);
        }

        private void LogSentMessageHandler(SocketMessageData currMsg)
        {
            // Also passed to each handler as its send-log callback, so queued requests are logged
            // when they are dequeued for sending.
            if (!IsActivateLog) return;
            // A request that starts with CR is shown as "CR" with every CR turned into a space, so
            // "\rX\r" becomes "CR X "; other plain requests only lose their CRs.
            string message = currMsg.Request;
            // For binary user-program requests the last char is dropped; eight trailing CRs then
            // mark the end of the download, and otherwise the bytes after the prefix are listed as
            // numbers, so chars 1 and 2 give "(BINARY: 1,2)".
            if (message.StartsWith(CommCommons.UserProgramBinStr))
            {
                message = message.Substring(0, message.Length - 1);
                if (message.EndsWith("\r\r\r\r\r\r\r\r")) message = CommCommons.UserProgramBinStr+" (END of user program download)";
                else
                {
                    var str = "";
                    for (int i = CommCommons.UserProgramBinStr.Length; i < message.Length; i++) str += $"{(byte)message[i]},"; // Display received bytes as numbers
                    message = message + " (BINARY: " + str.TrimEnd(',') + ")";
                }
            }
            else if (message.StartsWith('\r'.ToString())) message = "CR" + message.Replace('\r', ' ');
            else message = message.Replace("\r", "");

            // For Tx entries From is the client and To is the channel, the reverse of Rx entries.
            OnLog?.Invoke(new LogEntry(LogTypes.Tx, message,  $"{currMsg.Data.Name} (ID={currMsg.UserId})", currMsg.Data.GetChannelTypeStr(), currMsg.TimeoutMs));
        }

        private void LogDebug(string source, string eventDesc)
        {
            OnLogDebug?.Invoke(new DebugLogEntry(source, eventDesc));
        }
    }
}
