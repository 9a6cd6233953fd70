using System;

namespace SyvaZo.InternalServices
{
    /// <summary>
    /// Shared by both the API and SyvaZoServer
    /// via the 'using SyvaZo.InternalServices' statement
    /// </summary>
    internal static class CommCommons
    {
        /// <summary>
        /// The message markers used by the 'SocketMessage' object.
        /// Corresponding messages signaled via the socket.
        /// </summary>
        internal enum SocketMessageType
        {
            /// <summary>
            /// These numeric values are shared by the API and SyvaZoServer, so renumbering one side
            /// breaks the other.
            /// </summary>
            Open = 0, Close = 1, Message = 2, ShutDown = 3, ShutDownForce = 4
        }

        internal const char RS232ReplyEndChar = '>';
        internal const char CR_Char = '\r';
        /// <summary>
        /// Must equal RS232ReplyEndChar followed by CR_Char; change these together.
        /// </summary>
        internal const string ReplyEnd = ">\r";

        #region Scripting insertion commands (protocol-type (pre-)identifiers, prefixes)

        /// <summary>
        /// Every prefix below starts with CommCANPrefix, which is itself the tail of this
        /// separator, so a change to either string affects both parsing and prefix matching.
        /// </summary>
        internal const string CommMsgSprtr = "#@#";
        internal const string CommCANPrefix = "@#";

        internal const string ASCIIP = "EA:";
        internal const string InternalAACSP = "IA:";
        internal const string BulkP = "BM:"; // Mnemonic 'BM' for 'Bulk Mode'
        internal const string SBulkP = "SBC:";
        internal const string SBulkBP = "SBCB:";
        internal const string BulkCncP = "BMC:";
        internal const string BulkCncBP = "BMCB:";

        /// <summary>
        /// Full prefix is CommCANPrefix plus the short marker, e.g. "@#" + "EA:" gives "@#EA:".
        /// </summary>
        internal const string ASCIIPrefix = CommCANPrefix + ASCIIP;
        internal const string InternalPrefix = CommCANPrefix + InternalAACSP;
        internal const string BulkPrefix = CommCANPrefix + BulkP;
        internal const string SpecialBulkPrefix = CommCANPrefix + SBulkP;
        internal const string SpecialBulkBPrefix = CommCANPrefix + SBulkBP;
        internal const string BulkCNCPrefix = CommCANPrefix + BulkCncP;
        internal const string BulkCNCBPrefix = CommCANPrefix + BulkCncBP;
        internal const string ContPrefix = CommCANPrefix + "CT:";
        internal const string FirmwarePrefix = CommCANPrefix + "FW:";
        internal const string UserProgramPrefix = CommCANPrefix + "UP:";
        internal const string UserProgramBinPrefix = CommCANPrefix + "BUP:";

        #endregion

        #region Descriptors

        internal const string OpenEndedStr = "OpenEnded";
        internal const string IsSingleChannelUser = "IsSingleChannelUser";
        internal const string NonSingleErr =
            "Other SyvaZo user(s) are connected to the Controller.\n" +
            "Operation is not possible.\n" +
            "Please disconnect/close other SyvaZo users and retry.";
        internal const string CommFatalErr = "!@#FATAL: ";
        internal const string BootPrefix = "BOOT";
        internal const string ErrPrefix = "ERR";

        #endregion

        #region socket communications

        /// <summary>
        /// Client and server talk only over loopback on the port below, so both must run on the
        /// same machine.
        /// </summary>
        internal static System.Net.IPAddress SocketIP { get; } = System.Net.IPAddress.Loopback; // loopback

        /// <summary>
        /// On Windows the low port 399 is used; elsewhere the first non-privileged port, 1024, is
        /// used, because ports below 1024 cannot be opened there.
        /// </summary>
        internal static int GetOS_SpecificSocketPort()
        {
            // .NET Core doesn't open sockets on non-Windows if port < 1024
            bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            return isWindows ? 399 : 1024;
        }

        #endregion

        internal const string User1Timeout = "User1Timeout";
        internal const string SyvaZoVersion = "4.15.1";

        internal const int MaxUdpPayloadLen = 120;

    }
}
