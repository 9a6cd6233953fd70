using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Timers;

namespace ZalmeVan.Comms
{
    /// <summary>
    /// Pass-through serial link for base64 payloads; a reply is finished after InternalTimeoutMs
    /// with no new bytes.
    /// </summary>
    class Communicator_User1RS232 : ICommunicator
    {
        public const int DefaultWaitForEndMs = 50;

        #region private_variables
        private readonly SerialPort _Port = new SerialPort();
        private readonly Timer _Timer = new Timer{AutoReset = false};
        private List<byte> _RxBuffer = new List<byte>();
        private readonly object _RxSyncObj = new object();
        private readonly Action<string> _OnMsgReceived;
        #endregion

        #region properties
        public Action<string> OnMsgReceived { get; private set; }
        public int InternalTimeoutMs { get; set; } = DefaultWaitForEndMs;
        #endregion

        #region constructor
        public Communicator_User1RS232(Action<string> onMsgReceived)
        {
            OnMsgReceived = _OnMsgReceived = onMsgReceived;
            _Timer.Elapsed += OnTimer;
        }
        #endregion

        #region public_Methods
        public void Open(SocketMessageData connData)
        {
            ConnectException.ValidateConnectionAvailable(connData.Data);
            _Port.PortName = connData.Data.Rs232_PortName;
            _Port.BaudRate = connData.Data.Rs232_BaudRate;
            _Port.Parity = connData.Data.Rs232_Parity;
            _Port.DataBits = connData.Data.Rs232_DataBits;
            _Port.StopBits = connData.Data.Rs232_StopBit;
            // The handler is added on every Open, so opening twice makes each byte be handled
            // twice. A reopen after Close hands replies to the caller again.
            _Port.DataReceived += OnDataReceived;
            OnMsgReceived = _OnMsgReceived;
            _Port.Open();
        }

        public void Send(string message)
        {
            //we're starting a new query.. stop whatever timer is running
            //bascially, cancel the last call, and go do this new thing.. whatever happened
            //before doens't matter anymore
            _Timer.Stop();

            //clear out whatever was sitting in this buffer before
            _RxBuffer = new List<byte>();
            //send the user message convertered from base64 to bytes to the port
            var data = Convert.FromBase64String(message);
            _Port.Write(data, 0, data.Length);
            // The interval is read on each send, so a changed timeout applies from the next
            // command.
            _Timer.Interval = InternalTimeoutMs;
            _Timer.Start();
        }

        public void Close()
        {
            _Port.Close();
            OnMsgReceived = null;
        }
        #endregion

        #region private_Methods
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Each arriving chunk restarts the quiet period, so a long reply is not cut off
            // partway.
            _Timer.Stop();

            //dump port to another buffer for processing
            var length = _Port.BytesToRead;
            var bytes = new byte[length];
            _Port.Read(bytes, 0, length);
            //append bytes to existing bytes, not while the timer copies them
            lock (_RxSyncObj)
            {
                foreach (var val in bytes)
                {
                    _RxBuffer.Add(val);
                }
            }

            //restart timer
            _Timer.Start();
        }

        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            _Timer.Stop();
            byte[] received;
            lock (_RxSyncObj) received = _RxBuffer.ToArray();

            //if no bytes received within time interval, send an error
            //to the client-side indicating we didn't get a response.
            if (received.Length == 0)
            {
                // A silent port is reported with this error line instead of an empty payload.
                OnMsgReceived?.Invoke("ERR: User1Timeout>\r");
                return;
            }

            //else pass the received bytes on base64 encoded
            var encodedstring = Convert.ToBase64String(received);
            OnMsgReceived?.Invoke(encodedstring + ">\r");
        }
        #endregion
    }
}
