/*
 * Puts the requests of every client sharing one hardware channel through a single communicator,
 * with one request in flight at a time. Open creates the communicator for the first user only and
 * counts each further user, and Send queues requests. SendNextMessage starts the next request only
 * while the timer is stopped, and a reply from the communicator stops the timer, goes back to the
 * client and releases the next request. A timeout or a failed send becomes a fatal reply: every
 * user gets it, and the communicator is closed. All of this state is guarded by _QueueSyncObj.
 */
using SyvaZo.Shared;
using ZalmeVan.Comms;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace ZalmeVan
{
    internal class ChannelHandler
    {
        private readonly Action<SocketMessageData> _OnMessageReceived;
        private readonly Action<SocketMessageData> _OnLogSentMessage;

        /// <summary>
        /// Requests waiting for the communicator, oldest first; the request in flight has already
        /// been dequeued into _CurrentMessage.
        /// </summary>
        private readonly Queue<SocketMessageData> _MessagesQueue = new Queue<SocketMessageData>();
        /// <summary>
        /// AutoReset is false, so each request's timeout fires at most once; while it runs it also
        /// marks a request as in flight, which SendNextMessage checks.
        /// </summary>
        private readonly System.Timers.Timer _Timer = new System.Timers.Timer { AutoReset = false };
        /// <summary>
        /// One lock covers the queue, timer, current message, communicator and user count; every
        /// public entry point and both callbacks take it.
        /// </summary>
        private readonly object _QueueSyncObj = new object();

        private SocketMessageData _CurrentMessage;
        private ICommunicator _Communicator;
        private readonly string _ChannelKey;
        /// <summary>
        /// Kept so that an Ethernet channel can be reopened after a reset pause.
        /// </summary>
        private SocketMessageData _OpenMessage;

        /// <summary>
        /// Number of clients sharing the communicator; it goes up on each Open and down on each
        /// Close, and CloseCommunicator sets it back to zero.
        /// </summary>
        public int NumOfUsers { get; private set; }

        public ChannelHandler(string channelKey, Action<SocketMessageData> onLogSentMessage, Action<SocketMessageData> onMessageReceived)
        {
            _ChannelKey = channelKey;
            _OnMessageReceived = onMessageReceived;
            _OnLogSentMessage = onLogSentMessage;
            _Timer.Elapsed += TimerOnElapsed;
        }

        public void Open(SocketMessageData message, string simParamsFile)
        {
            _OpenMessage = message;
            lock (_QueueSyncObj)
            {
                // Only the first user creates and opens a communicator; later Opens reuse it
                // whatever channel type they carry.
                if (NumOfUsers == 0)
                {
                    switch (message.Data.CommChannelType)
                    {
                        case ChannelType.RS_232: _Communicator = new Communicator_RS232(OnMsgFromHW); break;
                        case ChannelType.User1RS232: _Communicator = new Communicator_User1RS232(OnMsgFromHW); break;
                        case ChannelType.Ethernet: _Communicator = new Communicator_Ethernet(OnMsgFromHW); break;
                        // Any other type, Simulator included, throws before the count changes, so
                        // a failed Open leaves no user counted.
                        default: throw new InvalidOperationException($"Unsupported {nameof(message.Data.CommChannelType)} {message.Data.CommChannelType}");
                    }

                    _Communicator.Open(message);
                }

                ++NumOfUsers;
                // The Open reply goes back through the same callback as hardware replies, so the
                // client receives OpenEndedStr as its answer.
                message.Reply = CommCommons.OpenEndedStr;
                _OnMessageReceived(message);
            }
        }

        public void Send(SocketMessageData message)
        {
            lock (_QueueSyncObj)
            {
                _MessagesQueue.Enqueue(message);
                // The request is sent at once only if nothing is in flight; otherwise it waits for
                // the current reply or timeout.
                SendNextMessage();
            }
        }

        public void Close(int userId)
        {
            lock (_QueueSyncObj)
            {
                // Removes this user's waiting requests and keeps the others in their order; with
                // one user the whole queue is cleared below anyway. A request of this user already
                // in flight is left alone.
                if (NumOfUsers > 1)
                {
                    var remainingClients = new Queue<SocketMessageData>();
                    while (_MessagesQueue.Count != 0)
                    {
                        var currMsg = _MessagesQueue.Dequeue();
                        if (currMsg.UserId != userId) remainingClients.Enqueue(currMsg);
                    }
                    while (remainingClients.Count != 0) _MessagesQueue.Enqueue(remainingClients.Dequeue());
                }

                --NumOfUsers;
                // At zero users the timer, queue and communicator are all reset, so the next Open
                // starts with a new communicator.
                if (NumOfUsers <= 0)
                {
                    CloseCommunicator();
                }
            }
        }

        /// <summary>
        /// Called by the communicator with each reply; stopping the timer first ends the current
        /// timeout, then the reply is delivered and the next waiting request is sent.
        /// </summary>
        private void OnMsgFromHW(string message)
        {
            lock (_QueueSyncObj)
            {
                _Timer.Stop();
                SendReplyToClient(message);
                SendNextMessage();
            }
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            lock (_QueueSyncObj)
            {
                // A timer restarted for the next request while this elapse waited for the lock
                // belongs to that request, so this one is ignored.
                if (_Timer.Enabled) return;
                // Reached when the reply already arrived and no new request was started, so the
                // late elapse is only logged.
                if (_CurrentMessage.IsHandled)
                {
                    LogDebug($@"Timeout ({_CurrentMessage.TimeoutMs} ms) occurred for a Handled message: {_CurrentMessage.RequestForLog}=>{_CurrentMessage.Reply}");
                    return;
                }
                // An unanswered request becomes a fatal reply, which closes every user of the
                // channel.
                OnFatalError($"Timeout ({_CurrentMessage.TimeoutMs} ms); Sent: {_CurrentMessage.RequestForLog}; To HW: {_ChannelKey}");
            }
        }

        private void SendNextMessage()
        {
            // A running timer means a request is in flight, so at most one request is outstanding.
            if (_Timer.Enabled || _MessagesQueue.Count == 0) return;

            _CurrentMessage = _MessagesQueue.Dequeue();
            
            _OnLogSentMessage(_CurrentMessage);

            // The timer starts before the send, so a send that blocks still counts toward the
            // timeout.
            _Timer.Interval = _CurrentMessage.TimeoutMs;
            _Timer.Start();

            try
            {
                // Flash erase and save requests get a 5000 ms internal wait; all others get the
                // default.
                _Communicator.InternalTimeoutMs = (_CurrentMessage.TimeoutMs == TimeoutMs.EraseFlash || _CurrentMessage.TimeoutMs == TimeoutMs.SaveToFlash ? 5000 : Communicator_User1RS232.DefaultWaitForEndMs);
                _Communicator.Send(_CurrentMessage.Request);
            }
            catch (Exception e)
            {
                // A send that throws is handled like a timeout: a fatal reply goes to all users
                // and the communicator is closed.
                OnFatalError($"Error sending message: {_CurrentMessage.RequestForLog}; Ex: {e.Message}");
            }
        }
        
        private void OnFatalError(string err)
        {
            SendReplyToClient(CommCommons.CommFatalErr + err + CommCommons.ReplyEnd);
        }

        private void SendReplyToClient(string message)
        {
            // Data that arrives before any request was sent has no one to go to and is only
            // logged.
            if (_CurrentMessage == null)
            {
                LogDebug("Unexpected data received from controller: " + message + ";");
            }
            else
            {
                if (_CurrentMessage.IsHandled) // case of no response to user program download
                {
                    LogDebug("PUSH data received from controller: " + message + "; Last request: " + _CurrentMessage.RequestForLog+ "=>" +_CurrentMessage.Reply);
                    return;
                }
                else if (message.StartsWith(CommCommons.CommFatalErr))
                {
                    // Each user gets the fatal reply once: the current request's user first, then
                    // the first waiting request of every other user; their sockets are closed and
                    // the queue is emptied.
                    var closed = new HashSet<int>();
                    CloseMsgOnFatal(_CurrentMessage, message, closed);
                    while (_MessagesQueue.Count != 0)
                    {
                        var msg = _MessagesQueue.Dequeue();
                        if (!closed.Contains(msg.UserId)) CloseMsgOnFatal(msg, message, closed);
                    }
                    // Resets the count, queue and communicator, so the handler is left with no
                    // users.
                    CloseCommunicator();
                }
                else
                {
                    // Marked handled so that a late timer elapse or extra data for this request is
                    // only logged.
                    _CurrentMessage.IsHandled = true;
                    _CurrentMessage.Reply = message;
                    _OnMessageReceived(_CurrentMessage);
                }

                // Only Reset and ResetMAS02 requests get a wait, and -1 means no pause. The sleep
                // runs inside the lock, so the whole channel waits with it.
                int sleepTimeMs = _CurrentMessage.TimeoutMs == TimeoutMs.Reset ? TimeoutMs.AfterResetWait : _CurrentMessage.TimeoutMs == TimeoutMs.ResetMAS02 ? TimeoutMs.AfterResetWaitMAS02 : -1;
                if (sleepTimeMs > 0 && !_CurrentMessage.Reply.StartsWith(CommCommons.ErrPrefix))
                {
                    // Simulate a pause in producing the data by the HW. The call to SEND blocks the UI thread until all data is sent to APP
                    // Exclude ERR response as the call blocks UI as well
                    Thread.Sleep(sleepTimeMs);

                    // After the pause an Ethernet channel gets a new communicator opened with the
                    // last Open request; the old one is closed first.
                    if (_Communicator is Communicator_Ethernet)
                    {
                        _Communicator.Close();
                        _Communicator = new Communicator_Ethernet(OnMsgFromHW);
                        _Communicator.Open(_OpenMessage);
                    }
                }
            }
        }

        private void CloseMsgOnFatal(SocketMessageData msg, string message,HashSet<int> closed)
        {
            msg.Reply = message;
            _OnMessageReceived(msg);

            // The socket is closed after the reply is forwarded, and the user is recorded so its
            // other queued requests are skipped.
            msg.Client.Close();
            closed.Add(msg.UserId);
        }

        private void CloseCommunicator()
        {
            // Used by Close at zero users and by the fatal path; an exception from closing is only
            // logged, and the communicator is dropped either way.
            _Timer.Stop();
            NumOfUsers = 0;
            _MessagesQueue.Clear();
            try { _Communicator?.Close(); }
            catch (Exception e)
            {
                LogDebug("Error closing Communicator: " + e.Message);
            }

            _Communicator = null;
        }
        private void LogDebug(string info)
        {
            GlobalLogger.LogDebug("Channel Handler", "HW Key=" + _ChannelKey + "; Event: " + info);
        }
    }
}
