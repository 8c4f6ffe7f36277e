/*
 * Finds this machine's LAN IPv4 address from its network interfaces and expands it into every host
 * address of the surrounding /24 block. It converts between dotted text and a 32-bit integer to do
 * the arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Tallenia.Utils
{
    class NetworkUtil
    {
        /// <summary>
        /// Get the IP address of the first network interface that has a default gateway
        /// </summary>
        /// <returns>IP address</returns>
        public static string LanIPString()
        {
            // Fallback used when no DHCP address turns up. It holds the first usable address,
            // which the first DNS-eligible address replaces once; a DNS-eligible backup is never
            // replaced.
            UnicastIPAddressInformation backupIP = null;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    IPInterfaceProperties ip = ni.GetIPProperties();
                    // Only interfaces that are up and have at least one gateway are considered.
                    if (ip.GatewayAddresses.Count != 0)
                    {
                        foreach (UnicastIPAddressInformation ua in ip.UnicastAddresses)
                        {
                            if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address))
                            {
                                // IsDnsEligible is known only on Windows; elsewhere every address is a backup.
                                if (!OperatingSystem.IsWindows() || !ua.IsDnsEligible)
                                {
                                    if (backupIP == null)
                                    {
                                        backupIP = ua;
                                    }
                                    continue;
                                }

                                // IsDnsEligible is generally a good indication of whether or not this address was issued by DHCP
                                if (ua.PrefixOrigin == PrefixOrigin.Dhcp)
                                {
                                    // A DNS-eligible address with DHCP origin wins at once and
                                    // ends the scan of all interfaces.
                                    return ua.Address.ToString();
                                }
                                else
                                {
                                    if (backupIP == null || ! backupIP.IsDnsEligible)
                                    {
                                        backupIP = ua;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (backupIP == null)
            {
                // Returns an empty string when there is no candidate, and GenerateLanIPRange then
                // returns an empty list.
                return "";
            } else
            {
                return backupIP.Address.ToString();
            }
        }

        /// <summary>
        /// Formats a 32-bit address, first octet in the top byte, as a dotted quad; 3232235781
        /// gives 192.168.1.5.
        /// </summary>
        public static string ToIpString(uint ip)
        {
            return string.Format("{0}.{1}.{2}.{3}", ip >> 24, (ip >> 16) & 0xFF, (ip >> 8) & 0xFF, ip & 0xFF);
        }

        public static List<string> GenerateLanIPRange()
        {
            string lanIp = LanIPString();
            string[] sArray = lanIp.Split('.');
            if (sArray.Length != 4)
            {
                return new List<string>();
            }
            // Each octet is parsed from text and shifted into place, with the first octet in the
            // top byte.
            uint ip = (Convert.ToUInt32(sArray[0]) << 24) + 
                (Convert.ToUInt32(sArray[1]) << 16) + 
                (Convert.ToUInt32(sArray[2]) << 8) + 
                Convert.ToUInt32(sArray[3]);
            int prefixLength = 24;
            uint mask = uint.MaxValue;
            mask <<= (32 - prefixLength);
            uint network = ip & mask;
            uint broadcast = ip | (mask ^ uint.MaxValue);

            List<string> ips = new List<string>();
            for (uint deviceAddr = network+1; deviceAddr < broadcast; deviceAddr++)
            {
                string deviceIp = ToIpString(deviceAddr);
                ips.Add(deviceIp);
            }
            return ips;
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }
    }
}
