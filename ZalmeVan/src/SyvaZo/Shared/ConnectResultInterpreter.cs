/*
 * Turns each ConnectResult code into one line of text for users or logs. Interpert switches on the
 * code, picks one of four error categories and a fixed description, and hands them to GetInterp.
 * GetInterp formats the category label from ErrTypeToStr, the enum name, its numeric value and the
 * description. A tip is appended only for codes that forward provideSyvaZoTip, and codes with no
 * case fall through to a generic line.
 */
namespace SyvaZo.Shared
{
    public static class ConnectResultInterpreter
    {
        /// <summary>
        /// The category only decides the label at the start of the text; it has no other effect on
        /// the result.
        /// </summary>
        private enum ErrTypes { Api, System, Comms, Connect }

        /// <summary>
        /// Maps every ConnectResult to one readable line. The tip text is used only for the few
        /// codes that pass provideSyvaZoTip through; all other codes ignore the flag.
        /// </summary>
        public static string Interpert(this ConnectResult cr, bool provideSyvaZoTip)
        {
            // Success is the only code that bypasses GetInterp, so its text carries no category
            // label, enum name or number.
            switch (cr)
            {
                // No error
                case ConnectResult.Success:
                    return "Operation successful";
                // API problems - e.g. incorrect usage
                case ConnectResult.InvalidConnectionData:
                    return GetInterp(ErrTypes.Api, cr, "Invalid connection data object was passed to 'CommAPI.Connect' method");
                case ConnectResult.AlreadyConnected:
                    // With provideSyvaZoTip true this yields 'API usage error: AlreadyConnected
                    // (n) - ...while already connected. (Disconnect first).', where n is the
                    // enum's numeric value. With false, the text ends at the period after the
                    // description.
                    return GetInterp(ErrTypes.Api, cr, "'CommAPI.Connect' method was invoked while already connected", "Disconnect first", provideSyvaZoTip);
                // System errors (.NET unrelated)
                case ConnectResult.FailIOOperation:
                    // System is used for host-side failures: file access, the loopback socket, the
                    // CAN library and the network interfaces.
                    return GetInterp(ErrTypes.System, cr, "IO read/write failure. Make sure no application files are locked/used");
                case ConnectResult.FailSocketConnect:
                    return GetInterp(ErrTypes.System, cr, "Failed initializing loopback communications socket");
                case ConnectResult.CANLibMissing:
                    return GetInterp(ErrTypes.System, cr, "'canlibCLSNET.dll' CAN library is missing. Try reinstalling PCSuite and/or Kvaser CAN Lib drivers");
                // System errors (network related)
                case ConnectResult.NoEthernetInterfaces:
                    return GetInterp(ErrTypes.System, cr, "No Ethernet interfaces detected");
                case ConnectResult.EthernetInterfaceDisconnected:
                    return GetInterp(ErrTypes.System, cr, "Ethernet cable not connected");
                case ConnectResult.EthernetInterfaceAbnormal:
                    return GetInterp(ErrTypes.System, cr, "Failed detecting Ethernet interfaces");
                // Communications errors for all supported devices
                case ConnectResult.EthernetFailARP:
                    // Comms covers reaching the controller or channel: ARP, subnet match, channel
                    // availability, the RS-232 buffer, simulation limits and the Open command to
                    // SyvaZoServer.
                    return GetInterp(ErrTypes.Comms, cr, "Failed sending an ARP request to the controller IP");
                case ConnectResult.EthernetInterfaceMismatch:
                    return GetInterp(ErrTypes.Comms, cr, "Ethernet ipv4 subnet doesn't match the controller IP address defined in 'ConnectionData' object");
                case ConnectResult.RequiredConnectionUnavailable:
                    return GetInterp(ErrTypes.Comms, cr, "The connection channel specified in 'ConnectionData' is unavailable. Check communications hardware setup");
                case ConnectResult.FailRS232ClearBuffer:
                    return GetInterp(ErrTypes.Comms, cr, "Failed clearing RS-232 buffer. Usually indicated faulty connection");
                case ConnectResult.SimNotEnabled:
                    return GetInterp(ErrTypes.Comms, cr, "'Simulation' mode isn't enabled in SyvaZoServer");
                case ConnectResult.SimOnlyOneSupported:
                    return GetInterp(ErrTypes.Comms, cr, "Only one 'Simulation' channel is supported");
                case ConnectResult.OpenChannelTimeout:
                    return GetInterp(ErrTypes.Comms, cr, "Timed out sending the 'Open' command to SyvaZoServer");
                case ConnectResult.FailOpenCommHandler:
                    return GetInterp(ErrTypes.Comms, cr, "General error sending the 'Open' command to SyvaZoServer. See SyvaZoServer log for details");
                // SyvaZo specific errors
                case ConnectResult.SyvaZoServerNotRunning:
                    // This is one of four codes that pass provideSyvaZoTip through; the other
                    // three are AlreadyConnected, CorruptAboutFile and FwInfoMismatch.
                    return GetInterp(ErrTypes.Connect, cr, "SyvaZoServer is not running", "It's possible to call 'CommAPI.StartSyvaZoServer' method to restart it", provideSyvaZoTip);
                case ConnectResult.CorruptAboutFile:
                    return GetInterp(ErrTypes.Connect, cr, "Problem with reading/parsing the controller 'About' data", "It's possible to try call the 'CommAPI.Connect' method with 'forceAboutData = true'", provideSyvaZoTip);
                // Failures signaled by controller to host - sent back in reply to "AIdentity"
                case ConnectResult.FailControllerInBootMode:
                    // Connect also covers failures the controller reports back, and steps during
                    // connection that time out or fail parsing.
                    return GetInterp(ErrTypes.Connect, cr, "The controller is in BOOT mode. Firmware must be downloaded for proper connection");
                case ConnectResult.FailControllerType:
                    return GetInterp(ErrTypes.Connect, cr, "Error reading Controller Type ('AIdentity[1]')");
                case ConnectResult.FailRS232CableType:
                    return GetInterp(ErrTypes.Connect, cr, "Error reading RS-232 Cable Type ('AIdentity[22]')");
                case ConnectResult.FailCANDelay:
                    return GetInterp(ErrTypes.Connect, cr, "Error setting 'ACANDelay' (for CAN bus connection)");
                // Failures during connection
                case ConnectResult.FailIdentity:
                    return GetInterp(ErrTypes.Connect, cr, "Timeout reading controller 'Identity' data");
                case ConnectResult.FailAboutData:
                    return GetInterp(ErrTypes.Connect, cr, "Timeout reading or failed parsing controller 'About' data");
                case ConnectResult.InvalidControllerType:
                    return GetInterp(ErrTypes.Connect, cr, "Connected controller doesn't match the controller type defined in 'ConnectionData' object");
                case ConnectResult.FwInfoMismatch:
                    // Uses the same tip text as CorruptAboutFile, suggesting a retry with
                    // forceAboutData set.
                    return GetInterp(ErrTypes.Connect, cr, "Indicates a mismatch between local and controller FwInfo data", "It's possible to try call the 'CommAPI.Connect' method with 'forceAboutData = true'", provideSyvaZoTip);
                case ConnectResult.FailFwInfo:
                    return GetInterp(ErrTypes.Connect, cr, "Timeout reading controller 'FwInfo' data");
                case ConnectResult.FailMacAddress:
                    return GetInterp(ErrTypes.Connect, cr, "Timeout reading controller 'MACAddress' data");
                case ConnectResult.FailUserProgInfo:
                    return GetInterp(ErrTypes.Connect, cr, "Timeout reading controller 'ProgInfo' data");
                case ConnectResult.InvalidCANBaud:
                    return GetInterp(ErrTypes.Connect, cr, "Invalid CAN bus baud rate");

                default:
                    // Any ConnectResult value without a case above is labelled a System error with
                    // 'Unresolved code', but its name and numeric value still appear in the text.
                    return GetInterp(ErrTypes.System, cr, "Unresolved code");
            }
        }

        /// <summary>
        /// Example with provideTip false: Comms and EthernetFailARP give 'Communication error:
        /// EthernetFailARP (n) - Failed sending an ARP request to the controller IP.' The tip
        /// argument is ignored unless provideTip is true.
        /// </summary>
        private static string GetInterp(ErrTypes et, ConnectResult cr, string interp, string tip = "", bool provideTip = false) =>
            $"{ErrTypeToStr(et)}: {cr} ({(int)cr}) - {interp}{(provideTip ? $". ({tip})." : ".")}";

        /// <summary>
        /// Maps each category to its label; all four members have cases, so the default only
        /// appears for a value cast from outside the enum.
        /// </summary>
        private static string ErrTypeToStr(ErrTypes et)
        {
            switch (et)
            {
                case ErrTypes.Api:
                    return "API usage error";
                case ErrTypes.System:
                    return "System error";
                case ErrTypes.Comms:
                    return "Communication error";
                case ErrTypes.Connect:
                    return "Connection error";
                default:
                    return $"Unknown ({et})";
            }
        }
    }
}
