using System;
using System.Linq;
using System.IO.Ports;
using System.Net.NetworkInformation;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace ZalmeVan.Comms
{
    class ConnectException : Exception
    {
        #region properties
        public ConnectResult ConnectResult { get; }
        #endregion

        #region constructor
        public ConnectException(ConnectResult connectResult)
        {
            ConnectResult = connectResult;
        }
        #endregion
        
        #region StaticMethods
        /// <summary>
        /// Throws ConnectException when the chosen channel cannot be used; returns normally
        /// otherwise.
        /// </summary>
        public static void ValidateConnectionAvailable(ConnectionData data)
        {
            switch (data.CommChannelType)
            {
                case ChannelType.Ethernet:
                //works out if an interface on the controller's subnet is up and the controller's address is pingable
                ValidateEthernetConnected(data);
                break;
                case ChannelType.CAN:
                case ChannelType.Simulator:
                case ChannelType.User1UDP:
                //always available
                break;

                case ChannelType.User1RS232:
                case ChannelType.RS_232:
                // Serial channels need the named port to be present on this machine.
                if (SerialPort.GetPortNames().Contains(data.Rs232_PortName)) { break; }
                throw new ConnectException(ConnectResult.RequiredConnectionUnavailable);

                default:
                throw new ConnectException(ConnectResult.RequiredConnectionUnavailable);
            }
        }
        static void ValidateEthernetConnected(ConnectionData data)
        {
            var lookupResults = ARPTools.GetInterNetworkEthernetInterfaces();
            #region fail check
            if (!string.IsNullOrEmpty(lookupResults.Error)) { throw new ConnectException(ConnectResult.RequiredConnectionUnavailable); }
            #endregion
            #region empty check
            if (lookupResults.Results.Count == 0) { throw new ConnectException(ConnectResult.NoEthernetInterfaces); }
            #endregion
            // Stays true only if no interface was looked at or one matching interface was found.
            var interfaceReady = true;
            var connectFailureValue = ConnectResult.EthernetInterfaceAbnormal;
            #region subnet check
            var partialAddressString = $"{data.ET_IP_1}.{data.ET_IP_2}.{data.ET_IP_3}";
            foreach (var result in lookupResults.Results)
            {
                //ethernet port is raising connection issues, so check status
                if (result.Ipv4Interface.OperationalStatus != OperationalStatus.Up)
                {
                    interfaceReady = false;
                    connectFailureValue = ConnectResult.EthernetInterfaceDisconnected;
                    continue;
                }
                //check if any available subnets on any interfaces match the controller's subnet
                if (!result.DoesIpv4SubnetMatch(partialAddressString)) 
                {
                    interfaceReady = false;
                    connectFailureValue = ConnectResult.EthernetInterfaceMismatch; 
                    continue;
                }
                //at this point we have an interface ready to go
                interfaceReady = true;
                break;
            }
            #endregion
            //if no subnets match, fail to connect
            if (interfaceReady == false) { throw new ConnectException(connectFailureValue); }
            //if no controllers with this subnet are available, also fail connection
            var success = ARPTools.PingAddress(System.Net.IPAddress.Parse($"{partialAddressString}.{data.ET_IP_4}"));
            if (!success) { throw new ConnectException(ConnectResult.RequiredConnectionUnavailable); }
        }
        #endregion
    }
}
