/*
 * Holds the settings for one controller connection (RS-232, RS-232 through User1, or Ethernet),
 * plus CAN fields, and turns them into a single '!@!'-separated string and back. Serialize writes
 * Name and ControllerType followed by channel-specific fields. Deserialize picks the channel type
 * from the number of fields alone, so the field counts that Serialize writes for each channel must
 * stay distinct. GetChannelTypeStr and GetChannelKeyStr give display and lookup strings for the
 * current channel, and Clone makes a property-by-property copy.
 */
using System;
using System.IO.Ports;
using SyvaZo.Shared;

namespace SyvaZo.Services
{
    public class ConnectionData
    {
        #region file and registry connection options
        public string Name { get; set; } = "New Connection";
        public int ControllerType { get; set; } = ConnectionDataDefaults.DCD_ControllerType; // invalid value
        #endregion

        #region serialization

        private const string ConnDataSeparator = "!@!";

        private static readonly string[] _ConnDataSeparatorArr = new[] { ConnDataSeparator };

        public string Serialize()
        {
            string baseStr = $"{Name}{ConnDataSeparator}{ControllerType}{ConnDataSeparator}";

            switch (CommChannelType)
            {
                case ChannelType.RS_232:
                    return
                      baseStr +
                      $"{Rs232_PortName}{ConnDataSeparator}" +
                      $"{Rs232_BaudRate}{ConnDataSeparator}" +
                      $"{Rs232_Parity}";

                // The three placeholder fields raise the count to eight, which is the only thing
                // that lets Deserialize tell this layout apart from plain RS_232's five.
                case ChannelType.User1RS232:
                    return
                      baseStr +
                      $"{Rs232_PortName}{ConnDataSeparator}" +
                      $"{Rs232_BaudRate}{ConnDataSeparator}" +
                      $"{Rs232_Parity}{ConnDataSeparator}" +
                      $"DUMMY1{ConnDataSeparator}DUMMY2{ConnDataSeparator}DUMMY3";

                case ChannelType.Ethernet:
                    return
                      baseStr +
                      $"{ET_Port}{ConnDataSeparator}" + ET_IP_Str;

                // Any other channel type, such as User1UDP, cannot be serialized.
                default:
                    throw new Exception($"Invalid CommChannelType: {CommChannelType}");
            }
        }

        public static ConnectionData Deserialize(string serialized)
        {
            // Empty fields are dropped, so an empty Name or port name shifts every later field and
            // changes the count used below.
            var parts = serialized.Split(_ConnDataSeparatorArr, StringSplitOptions.RemoveEmptyEntries);
            // Name and ControllerType are read before the count is checked. A string with fewer
            // than two fields throws IndexOutOfRangeException, and a non-numeric type throws
            // FormatException.
            var ret = new ConnectionData { Name = parts[0], ControllerType = int.Parse(parts[1]) };

            switch (parts.Length)
            {
                case 5:
                    ret.CommChannelType = ChannelType.RS_232;
                    ret.Rs232_PortName = parts[2];
                    ret.Rs232_BaudRate = int.Parse(parts[3]);
                    // Parity, data bits and stop bits are set to defaults here; the parity text
                    // that Serialize wrote is not read back.
                    ret.Rs232_Parity = Parity.None;
                    ret.Rs232_DataBits = ConnectionDataDefaults.DCD_Rs232_DataBits;
                    ret.Rs232_StopBit = StopBits.One;
                    return ret;

                case 8:
                    ret.CommChannelType = ChannelType.User1RS232;
                    ret.Rs232_PortName = parts[2];
                    ret.Rs232_BaudRate = int.Parse(parts[3]);
                    ret.Rs232_Parity = Parity.None;
                    ret.Rs232_DataBits = ConnectionDataDefaults.DCD_Rs232_DataBits;
                    ret.Rs232_StopBit = StopBits.One;
                    return ret;

                case 4:
                    ret.CommChannelType = ChannelType.Ethernet;
                    ret.ET_Port = int.Parse(parts[2]);
                    // The address must have four dotted numeric parts; each octet is stored as
                    // parsed, with no range check.
                    var ipAddr = parts[3].Split('.');
                    ret.ET_IP_1 = int.Parse(ipAddr[0]);
                    ret.ET_IP_2 = int.Parse(ipAddr[1]);
                    ret.ET_IP_3 = int.Parse(ipAddr[2]);
                    ret.ET_IP_4 = int.Parse(ipAddr[3]);
                    return ret;

                default:
                    throw new FormatException("Failed parsing SocketMessageData: " + serialized);
            }
        }

        public string GetChannelTypeStr()
        {
            switch (CommChannelType)
            {
                case ChannelType.RS_232:
                    return $"{CommChannelType} ({Rs232_PortName})";
                case ChannelType.User1RS232:
                    return $"{CommChannelType} (User1: {Rs232_PortName})";
                case ChannelType.Ethernet:
                    return $"{CommChannelType} ({ET_IP_Str})";
                default:
                    throw new ArgumentException($@"invalid type! {CommChannelType}");
            }
        }

        /// <summary>
        /// The 'User1_RS232_' prefix keeps a User1 channel on COM4 distinct from a plain RS_232
        /// channel on the same port, whose key is just 'COM4'.
        /// </summary>
        public string GetChannelKeyStr()
        {
            switch (CommChannelType)
            {
                case ChannelType.RS_232:
                    return Rs232_PortName;
                case ChannelType.User1RS232:
                    return "User1_RS232_" + Rs232_PortName;
                case ChannelType.Ethernet:
                    return ET_IP_Str;
                default:
                    throw new ArgumentException($@"invalid type! {CommChannelType}");
            }
        }

        public ConnectionData Clone()
        {
            return new ConnectionData()
            {
                CAN_BaudRate = CAN_BaudRate,
                CAN_Channel = CAN_Channel,
                CAN_Delay = CAN_Delay,
                CAN_ReceiveAddress = CAN_ReceiveAddress,
                CAN_SendAddress = CAN_SendAddress,
                CommChannelType = CommChannelType,
                ControllerType = ControllerType,
                ET_IP_1 = ET_IP_1,
                ET_IP_2 = ET_IP_2,
                ET_IP_3 = ET_IP_3,
                ET_IP_4 = ET_IP_4,
                ET_Port = ET_Port,
                Name = Name,
                Rs232_BaudRate = Rs232_BaudRate,
                Rs232_DataBits = Rs232_DataBits,
                Rs232_PortName = Rs232_PortName,
                Rs232_Parity = Rs232_Parity,
                Rs232_StopBit = Rs232_StopBit
            };
        }

        #endregion

        #region RS-232 options
        public string Rs232_PortName { get; set; } = "COM4";
        public int Rs232_BaudRate { get; set; } = ConnectionDataDefaults.DCD_Rs232_BaudRate;
        /// <summary>
        /// 0 is Parity.None, the same value Deserialize restores.
        /// </summary>
        public Parity Rs232_Parity { get; set; } = 0;
        public StopBits Rs232_StopBit { get; set; } = StopBits.One;
        public int Rs232_DataBits { get; set; } = ConnectionDataDefaults.DCD_Rs232_DataBits;
        public int Rs232_CableType { get; set; }
        #endregion

        public int CAN_BaudRate { get; set; } = ConnectionDataDefaults.DCD_CAN_BaudRate;
        public int CAN_SendAddress { get; set; } = ConnectionDataDefaults.DCD_CAN_SendAddress;
        public int CAN_ReceiveAddress { get; set; } = ConnectionDataDefaults.DCD_CAN_ReceiveAddress;
        public int CAN_Delay { get; set; } = ConnectionDataDefaults.DCD_CAN_Delay;
        public int CAN_Channel { get; set; } = ConnectionDataDefaults.DCD_CAN_Channel;

        public int ET_Port { get; set; } = ConnectionDataDefaults.DCD_ET_Port;
        public int ET_IP_1 { get; set; } = ConnectionDataDefaults.DCD_IP_1;
        public int ET_IP_2 { get; set; } = ConnectionDataDefaults.DCD_IP_2;
        public int ET_IP_3 { get; set; } = ConnectionDataDefaults.DCD_IP_3;
        public int ET_IP_4 { get; set; } = ConnectionDataDefaults.DCD_IP_4;
        /// <summary>
        /// Recomputed from the four octets on each read; this is the IP text that Serialize writes
        /// and Deserialize splits again.
        /// </summary>
        public string ET_IP_Str => $"{ET_IP_1}.{ET_IP_2}.{ET_IP_3}.{ET_IP_4}";


        // SyvaZoServer specific
        public ChannelType CommChannelType { get; set; } = ChannelType.Ethernet;

        // SyvaZoUser specific (not stored or part of serialization)
        public bool IsUser1 =>
          CommChannelType == ChannelType.User1UDP || CommChannelType == ChannelType.User1RS232;
    }
}
