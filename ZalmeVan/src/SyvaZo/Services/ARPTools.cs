/*
 * Finds IPv4 Ethernet adapters on the host and probes whether addresses answer on the local
 * network. GetInterNetworkEthernetInterfaces collects the IPv4 addresses of each non-Bluetooth
 * Ethernet adapter into an EthernetLookupResults. That object's subnet helpers test those
 * addresses by text prefix and build a prompt when no adapter matches. PingAddress tries an ARP
 * request through the Windows iphlpapi library and falls back to an ICMP ping when that library
 * cannot be loaded. GetSubnetActiveIPs runs PingAddress on one thread per host of a three-octet
 * range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace SyvaZo.Services
{
    public static class ARPTools
    {
        /// <summary>
        /// Native Windows IP helper call; a return of 0 means the target answered the ARP request
        /// and its hardware address was written into pMacAddr.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint DestIP, uint SrcIP, byte[] pMacAddr, ref int PhyAddrLen);

        public class LookupResult
        {
            public NetworkInterface Ipv4Interface { get; }
            public List<IPAddress> Ipv4IPs { get; } = new List<IPAddress>();
            public LookupResult(NetworkInterface ipv4Interface)
            {
                Ipv4Interface = ipv4Interface;
            }

            public bool DoesIpv4SubnetMatch(string subnet)
            {
                try
                {
                    return Ipv4IPs.Any(d => d.ToString().StartsWith(subnet));
                }
                catch
                {
                    return false;
                }
            }
        }

        public class EthernetLookupResults
        {
            public bool IsSubnetSetOnAny(string subnet)
            {
                try
                {
                    return Results.Any(d => d.Ipv4IPs.Any(ip => ip.ToString().StartsWith(subnet)));
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Builds the prompt from the first adapter in Results and that adapter's first IPv4
            /// address, using 'NA' for either one when it is absent.
            /// </summary>
            public string GetSubnetMismatchString(string requiredSubnet)
            {
                var adapterName = Results.Count > 0 ? Results[0].Ipv4Interface.Name : "NA";
                var adapterIP = Results.Count > 0 && Results[0].Ipv4IPs.Count > 0 ? Results[0].Ipv4IPs[0].ToString() : "NA";
                return $"The required subnet mask '{requiredSubnet}' isn't set on any Ethernet adapter.\n" +
                       $"Attempt setting it automatically on adapter '{adapterName}', currently set to '{adapterIP}'?\n\n" +
                       $"(NOTE: Elevated privileges may be requested!)";
            }

            public string Error { get; set; } = "";
            public List<LookupResult> Results { get; private set; } = new List<LookupResult>();
        }

        public static EthernetLookupResults GetInterNetworkEthernetInterfaces()
        {
            var results = new EthernetLookupResults();

            try
            {
                // Keeps only adapters whose type is Ethernet and whose description does not
                // contain 'Bluetooth'.
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                                  .Where(d => d.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                                         !d.Description.Contains("Bluetooth"))
                                  .ToList();

                foreach (var netAdapter in interfaces)
                {
                    // Created lazily on the first IPv4 address, so an adapter with only IPv6
                    // addresses adds no entry to Results.
                    LookupResult ipv4Result = null;

                    var ipProps = netAdapter.GetIPProperties();
                    foreach (var ip in ipProps.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (ipv4Result is null)
                            {
                                ipv4Result = new LookupResult(netAdapter);
                                results.Results.Add(ipv4Result);
                            }
                            ipv4Result.Ipv4IPs.Add(ip.Address);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure keeps whatever adapters were already added and records only the
                // message, so callers must check Error as well as Results.
                results.Error = e.Message;
            }

            return results;
        }

        /// <summary>
        /// Scans a given sub net (ipv4) with in multiple threads
        /// </summary>
        public static List<IPAddress> GetSubnetActiveIPs(string DeviceSubnet)
        {
            var foundAddresses = new List<IPAddress>();

            var threads = new List<Thread>();

            // One thread per host number from 1 to 254, skipping 0 and 255; the number reaches the
            // lambda as its thread argument j.
            for (int i = 1; i < 255; i++)
            {
                threads.Add(new Thread(j =>
                {
                    // DeviceSubnet must be the first three octets, e.g. '192.168.1' with j = 7
                    // gives 192.168.1.7.
                    var ip = IPAddress.Parse($"{DeviceSubnet}.{j}");
                    if (PingAddress(ip))
                    {
                        // Threads add concurrently, so the list is locked; the returned order
                        // follows which probes finish first, not address order.
                        lock (foundAddresses)
                        {
                            foundAddresses.Add(ip);
                        }
                    }
                }));
            }

            var index = 1;
            foreach (var thread in threads)
            {
                thread.Start(index++);
                // Starts are spaced 50 ms apart, so launching all 254 threads alone takes about
                // 12.7 seconds.
                Thread.Sleep(50);
            }

            // Waits for every probe to finish before the list is returned.
            foreach (var thread in threads)
            {
                thread.Join();
            }

            return foundAddresses;
        }

        public static bool PingAddress(string deviceIP) => PingAddress(IPAddress.Parse(deviceIP));

        public static bool PingAddress(IPAddress deviceIP)
        {
            try
            {
                byte[] mac_addr = new byte[6];
                int phy_addr_len = mac_addr.Length;

                uint intIP = BitConverter.ToUInt32(deviceIP.GetAddressBytes(), 0);
                return (SendARP(intIP, 0, mac_addr, ref phy_addr_len) == 0);
            }
            // Returned 'System.DllNotFoundException' on Linux
            catch (DllNotFoundException)
            {
                // Fallback when the native library cannot be loaded: an ICMP echo with the default
                // timeout, true only for a Success reply.
                using var pingSender = new System.Net.NetworkInformation.Ping();
                var reply = pingSender.Send(deviceIP);
                return reply.Status == IPStatus.Success;
            }
        }
    }
}
