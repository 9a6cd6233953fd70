namespace ZalmeVan
{
    public enum LogTypes { Rx, Tx, Log }
}

namespace SyvaZo.Shared
{
    /// <summary>
    /// Available Channel types to use to communicate with a controller product.
    /// </summary>
    /// <remarks>int-ed into the .proto schema.</remarks>
    public enum ChannelType
    {
        /// <summary>
        /// RS232/485 serial port. A slow serial port for configuring a controller (e.g. SC1000).
        /// </summary>
        RS_232,
        /// <summary>
        /// A high speed CANbus channel port for configuring a controller (e.g. SC2020CM3)
        /// </summary>
        CAN,
        /// <summary>
        /// A high speed Ethernet port for configuring a controller (e.g. ML5485-EN)
        /// </summary>
        Ethernet,
        /// <summary>
        /// A FAKE/TEST interface that does nothing except let you exercise the GUI basics
        /// </summary>
        Simulator,
        /// <summary>
        /// For communication with a user UDP API over ethernet. This will open UDP ethernet port for communication.
        /// </summary>
        /// <remarks>DEPRECATED - Use User1RS232 for User1 communication.</remarks>
        User1UDP,
        /// <summary>
        /// This will open RS232 port with User1's HW interface.
        /// </summary>
        User1RS232
    }

    /// <summary>
    /// Available results of Connecting and Disconnecting.
    /// </summary>
    public enum ConnectResult
    {
        /// <summary>
        /// Connection success.
        /// </summary>
        Success,
        /// <summary>
        /// Cannot start or find SyvaZoServer process that is needed to handle connections.
        /// </summary>
        SyvaZoServerNotRunning,
        /// <summary>
        /// The About file that gets downloaded from the server is corrupted. This is NOT the same as the controller's personal aabout, which should still be ok.
        /// </summary>
        CorruptAboutFile,
        /// <summary>
        /// The connection data parameters are disallowed or otherwise invalid.
        /// </summary>
        InvalidConnectionData,
        /// <summary>
        /// A channel is already open with the specified connection parameters.
        /// </summary>
        AlreadyConnected,
        RequiredConnectionUnavailable,
        FailIOOperation,
        FailSocketConnect,
        FailOpenCommHandler,
        FailRS232ClearBuffer,
        FailControllerInBootMode,
        FailControllerType,
        FailRS232CableType,
        FailCANDelay,
        FailIdentity,
        FailAboutData,
        /// <summary>
        ///InvalidControllerType (o=16)
        /// </summary>
        InvalidControllerType,
        /// <summary>
        /// The package does not contain the needed IXXAT CAN library files (within the GUI's SyvaZo folder)
        /// </summary>
        CANLibMissing,
        FwInfoMismatch,
        NoEthernetInterfaces,
        EthernetInterfaceDisconnected,
        EthernetInterfaceMismatch,
        EthernetInterfaceAbnormal,
        FailFwInfo,
        FailMacAddress,
        FailUserProgInfo,
        SimNotEnabled,
        SimOnlyOneSupported,
        EthernetFailARP,
        
        /// <summary>
        /// Occurs when attempting to connect using an unevenly divisible CAN baud rate.
        /// </summary>
        /// <remarks>New for 4.3.0 build</remarks>
        InvalidCANBaud,
        /// <summary>
        /// Attempt to open communications channel timed-out.
        /// </summary>
        OpenChannelTimeout
    }

    /// <summary>
    /// These are the default values for new connection data.
    /// </summary>
    public static class ConnectionDataDefaults
    {
        public const int DCD_ControllerType = -1;
        /// <summary>
        /// Ethernet is the default channel type.
        /// </summary>
        public const int DCD_ChannelType = (int)ChannelType.Ethernet;
        public const int DCD_Rs232_BaudRate = 115200;
        /// <summary>
        /// 0 means none, 1 odd and 2 even.
        /// </summary>
        public const int DCD_Rs232_Parity = 0; //0= none, 1= odd, 2= even
        public const int DCD_Rs232_DataBits = 8;
        public const int DCD_Rs232_StopBits = 1;
        public const int DCD_CAN_BaudRate = 1000000;
        public const int DCD_CAN_Channel = 0;
        public const int DCD_CAN_SendAddress = 64; //controller in default binary
        /// <summary>
        /// Replies come on the address one above the send address, 65 by default.
        /// </summary>
        public const int DCD_CAN_ReceiveAddress = DCD_CAN_SendAddress + 1;
        public const int DCD_CAN_Delay = 6;
        public const int DCD_ET_Port = 50000;
        public const int DCD_IP_1 = 172;
        public const int DCD_IP_2 = 1;
        public const int DCD_IP_3 = 1;
        public const int DCD_IP_4 = 101;
    }

    /// <summary>
    /// Timeouts in milliseconds for commands that need more than the default.
    /// </summary>
    public static class TimeoutMs
    {
        public const int Default = 2000;
        public const int SaveToFlash = 35000;
        public const int LoadFromFlash = 20000;
        public const int MotorOn = 20000;
        public const int EventCorrect = 10000;
        public const int ProgErase = 3000;
        public const int SaveUser = 3000;
        public const int EPPCalc = 5000;
        public const int EraseFlash = 22000;
        public const int Reset = 10001;
        public const int ResetMAS02 = 10002;
        public const int FirmwareDownload = 6000;
        public const int ContinuousMessage = 20000;
        public const int AfterResetWait = 3000;
        public const int AfterResetWaitMAS02 = 8000;
        public const int DownloadFPGA = 60000;
    }
}
